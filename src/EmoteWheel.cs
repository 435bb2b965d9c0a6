using ForgeCore;
using ForgeEmote.Api;
using ForgeUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ForgeEmote;

// The emote wheel: open while its key is held, one page of slots at a time, the look input picks a
// slot, Reload turns the page, Interact stars the picked action, and letting go of the key plays it.
internal static class EmoteWheel
{
    private static readonly List<string> Kept = new();
    private static readonly List<string> Recent = new();
    private static List<(string Page, List<EmoteDefinition> Slots)> _pages = new();
    private static InputLease? _lease;
    private static int _page, _picked;
    private static bool _turnWas, _starWas;

    private static string FavouritesFile => Path.Combine(Plugin.Folder, "favourites.json");
    private static string WheelFile => Path.Combine(Plugin.Folder, "wheel.json");
    private static ModKit Kit => UIKit.Mod("EvtaNix.ForgeEmote");

    // This save's keep-list.
    internal static IReadOnlyList<string> Starred => Kept;

    internal static bool IsOpen => _lease != null;

    // While open, the wheel owns the look input and the keys.
    internal static bool HoldsInput => _lease != null;

    internal static bool IsFavourite(string id) => Kept.Contains(id);

    // False when the installed favourites already fill a page.
    internal static bool Toggle(string id)
    {
        if (!EmoteRules.Toggle(Kept, id, other => Emotes.Find(other) != null)) { return false; }
        File.WriteAllText(FavouritesFile, JsonSerializer.Serialize(Kept));
        Rebuild();
        return true;
    }

    internal static void Used(string id)
    {
        if (EmoteRules.Remember(Recent, id)) { Rebuild(); }
    }

    internal static void Load()
    {
        try
        {
            if (File.Exists(FavouritesFile)) { Kept.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FavouritesFile))!); }
        }
        catch (JsonException e) { Plugin.Logger.Error("ForgeEmote: favourites.json cannot be read: " + e.Message); }
        Emotes.Changed += Rebuild;
        Rebuild();
    }

    // The favourites page first when it has any, then the pages in the player's lineup.
    private static void Rebuild()
    {
        // The open page stays open when the favourites page comes or goes before it.
        string? open = _pages.Count > 0 ? _pages[_page % _pages.Count].Page : null;
        var problems = new List<string>();
        _pages = EmoteRules.Arrange(Emotes.Entries.Select(entry => entry.Definition).ToList(), Lineup(), problems);
        foreach (string problem in problems) { Plugin.Logger.ErrorOnce("ForgeEmote: " + problem + "."); }
        var favourites = EmoteRules.FavouritePage(Kept, Recent, id => Emotes.Find(id) != null);
        if (favourites.Count > 0) { _pages.Insert(0, ("favourites", favourites.Select(id => Emotes.Find(id)!.Definition).ToList())); }
        _page = Math.Max(0, _pages.FindIndex(page => page.Page == open));
        Show();
    }

    // The wheel file: page name to the ids in the order the player wants; null without one.
    private static Dictionary<string, string[]>? Lineup()
    {
        try { return File.Exists(WheelFile) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(WheelFile)) : null; }
        catch (JsonException e)
        {
            Plugin.Logger.ErrorOnce("ForgeEmote: wheel.json cannot be read, the wheel keeps the file order: " + e.Message);
            return null;
        }
    }

    internal static void Update()
    {
        bool held = InputLease.Down(Plugin.WheelKey.Value);
        if (_lease == null)
        {
            if (!held || UIKit.GameScreenOpen) { return; }
            _lease = InputLease.Take("EvtaNix.ForgeEmote");
            _lease.Block(InputAction.LookHorizontal, InputAction.LookVertical);
            _page = 0;
            _picked = -1;
            _turnWas = _starWas = false;
        }
        else if (!held)
        {
            Close();
            return;
        }

        // The look input points at one of the eight slots, clockwise from the top.
        float x = InputLease.Axis(InputAction.LookHorizontal), y = InputLease.Axis(InputAction.LookVertical);
        if (x * x + y * y >= 0.25f)
        {
            _picked = (int)MathF.Round(MathF.Atan2(x, y) / (MathF.PI / 4f) + EmoteRules.SlotsPerPage) % EmoteRules.SlotsPerPage;
        }
        bool turn = InputLease.Down(InputAction.Reload), star = InputLease.Down(InputAction.Interact);
        if (turn && !_turnWas && _pages.Count > 0) { _page = (_page + 1) % _pages.Count; }
        if (star && !_starWas && Picked() is { } picked && !Toggle(picked.Id)) { Kit.Show("wheel", "refused: " + EmoteControl.Favourites()); }
        _turnWas = turn;
        _starWas = star;
        Show();
    }

    private static EmoteDefinition? Picked()
    {
        if (_pages.Count == 0) { return null; }
        var slots = _pages[_page % _pages.Count].Slots;
        return _picked >= 0 && _picked < slots.Count ? slots[_picked] : null;
    }

    // Letting go plays the picked action; a refusal is shown.
    private static void Close()
    {
        EmoteDefinition? picked = Picked();
        _lease!.Dispose();
        _lease = null;
        Kit.Show("wheel", null);
        if (picked == null || Emotes.Find(picked.Id) is not { } entry) { return; }
        if (EmoteRunner.Start(entry) is { } reason)
        {
            Kit.Show("wheel", "refused: " + reason);
            Kit.Show("wheel", null);
        }
    }

    // One line: the page, each slot's text and icon, the picked slot (>), favourites (*) and actions
    // that answer a nearby offer (!).
    private static void Show()
    {
        if (_lease == null) { return; }
        if (_pages.Count == 0) { Kit.Show("wheel", "no actions"); return; }
        _page %= _pages.Count;
        var answers = Players.Local is { } local ? EmoteRunner.Answers(local) : new HashSet<string>();
        var (name, slots) = _pages[_page];
        Kit.Show("wheel", "page " + (_page + 1) + "/" + _pages.Count + " " + name + ": " + string.Join(" ", slots.Select((d, i) =>
            (i == _picked ? ">" : "") + i + "=" + Emotes.Find(d.Id)!.Texts.Text(d.Name) + "(" + (d.Icon ?? "no icon") + ")"
            + (IsFavourite(d.Id) ? "*" : "") + (answers.Contains(d.Id) ? "!" : ""))));
    }
}
