// Stand-in for the Forge framework's UI and input: what the host's player presses, the current
// language with each mod's text table (texts.json beside the mod: language to key to text), and
// what the UI shows, printed one line per change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Player;
using UnityEngine;

namespace ForgeUI;

public enum InputAction { Use, Interact, Reload, FocusState, CommunicationMenu, MoveForward, MoveBackwards, MoveHorizontal, MoveVertical, LookHorizontal, LookVertical }

public sealed class InputLease : IDisposable
{
    // Keys are InputAction names or the names of plain keys.
    public static readonly HashSet<string> Pressed = new();
    public static readonly Dictionary<InputAction, float> Axes = new();

    public static InputLease Take(string owner) => new();

    // The game's own use of the input is not stood in for, so there is nothing to block.
    public void Block(params InputAction[] actions) { }
    public void Dispose() { }
    public static bool Down(InputAction action) => Pressed.Contains(action.ToString());
    public static bool Down(string key) => Pressed.Contains(key);
    public static float Axis(InputAction action) => Axes.GetValueOrDefault(action);
}

public sealed class InteractPrompt
{
    private string? _shown;

    public void Show(string text, string key)
    {
        string shown = "prompt " + key + " " + text;
        if (shown != _shown) Console.WriteLine(_shown = shown);
    }

    public void Hide()
    {
        if (_shown == null) return;
        _shown = null;
        Console.WriteLine("prompt hidden");
    }
}

public sealed class ModKit
{
    private readonly JsonElement _texts;
    private readonly Dictionary<string, string> _panels = new();

    internal ModKit(string folder)
    {
        string path = Path.Combine(folder, "texts.json");
        if (File.Exists(path)) _texts = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
    }

    public InteractPrompt AddInteractPrompt(string name) => new();

    // The mod's text for the current language, else the key; {0} takes the argument.
    public string Text(string key, string arg) =>
        string.Format(_texts.ValueKind == JsonValueKind.Object && _texts.TryGetProperty(UIKit.Language, out var table) &&
                      table.TryGetProperty(key, out var text) ? text.GetString()! : key, arg);

    // Shows a panel of the mod's as text; null closes it.
    public void Show(string panel, string? text)
    {
        if (_panels.GetValueOrDefault(panel) == text) return;
        if (text == null) _panels.Remove(panel); else _panels[panel] = text;
        Console.WriteLine(panel + " " + (text ?? "closed"));
    }
}

public static class UIKit
{
    private static readonly Dictionary<string, ModKit> Mods = new();
    private static string _language = "en";
    public static event Action? LanguageChanged;
    public static bool GameScreenOpen;

    public static string Language
    {
        get => _language;
        set { _language = value; LanguageChanged?.Invoke(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ModKit Mod(string id)
    {
        string folder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location)!;
        if (!Mods.TryGetValue(id, out var kit)) Mods.Add(id, kit = new ModKit(folder));
        return kit;
    }

    // Where the local player's look meets the floor.
    public static bool AimPoint(ref Vector3 point)
    {
        if (ForgeCore.Players.Local is not { } local || local.TargetLookDir.y >= 0f) return false;
        point = local.EyePosition + local.TargetLookDir * (-local.EyePosition.y / local.TargetLookDir.y);
        return true;
    }

    public static void Ping(PlayerAgent agent, Vector3 point) => Console.WriteLine("ping by " + agent.PlayerName + " at " + point);
}

public static class UIKitKeys
{
    public static string Binding(InputAction action, string fallback) => fallback;
}
