// Stand-in for the Forge framework's core: strict JSON reading, FNV hashing, the player and level
// helpers over the host's stand-in world (a flat open floor at height 0), the game's events, its
// communication lines, settings and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Player;
using UnityEngine;

namespace ForgeCore;

public sealed class StrictJsonException : Exception
{
    public string Path { get; }
    public StrictJsonException(string path, string message) : base(message) { Path = path; }
}

public static class StrictJson
{
    public static void OnlyKnown(JsonElement v, string at, string[] fields)
    {
        if (v.ValueKind != JsonValueKind.Object) throw new StrictJsonException(at, at + " must be an object.");
        foreach (var p in v.EnumerateObject())
            if (Array.IndexOf(fields, p.Name) < 0) throw new StrictJsonException(at + p.Name, at + p.Name + " is not a known field.");
    }

    public static long Integer(JsonElement v, string at, string field, long fallback, long min, long max)
    {
        if (!v.TryGetProperty(field, out var e)) return fallback;
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt64(out long n)) throw new StrictJsonException(at + field, at + field + " must be a whole number.");
        if (n < min || n > max) throw new StrictJsonException(at + field, at + field + " must be from " + min + " to " + max + ".");
        return n;
    }

    public static double Number(JsonElement v, string at, string field, double fallback, double min, double max)
    {
        if (!v.TryGetProperty(field, out var e)) return fallback;
        if (e.ValueKind != JsonValueKind.Number) throw new StrictJsonException(at + field, at + field + " must be a number.");
        double n = e.GetDouble();
        if (!(n >= min && n <= max)) throw new StrictJsonException(at + field, at + field + " must be from " + min + " to " + max + ".");
        return n;
    }

    public static bool Bool(JsonElement v, string at, string field, bool fallback)
    {
        if (!v.TryGetProperty(field, out var e)) return fallback;
        if (e.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new StrictJsonException(at + field, at + field + " must be true or false.");
        return e.GetBoolean();
    }
}

public static class Fnv
{
    public static ulong Hash64(ReadOnlySpan<byte> bytes)
    {
        ulong h = 14695981039346656037;
        foreach (byte b in bytes) { h ^= b; h *= 1099511628211; }
        return h;
    }
}

public static class Vec
{
    public static readonly Vector3 Up = new(0f, 1f, 0f);
}

public enum PlayerMotion { Idle, Coming, Crouching, Free, Beam, Ladder, Jump, Dash, Placement, Prompt, Swap }

public enum WarpMode { Clear }

public readonly record struct WarpResult(bool Accepted);

public static class Players
{
    private static readonly Dictionary<PlayerAgent, PlayerMotion> Motions = new();
    public static PlayerAgent? Local;
    public static event Action<PlayerAgent, PlayerMotion, PlayerMotion>? MotionChanged;

    public static PlayerMotion Motion(PlayerAgent agent) => Motions.GetValueOrDefault(agent);

    // The game's own motion change, raised for every player.
    public static void SetMotion(PlayerAgent agent, PlayerMotion motion)
    {
        PlayerMotion from = Motion(agent);
        if (from == motion) return;
        Motions[agent] = motion;
        MotionChanged?.Invoke(agent, from, motion);
    }

    public static void Face(PlayerAgent agent, Vector3 point)
    {
        Vector3 d = point - agent.Position;
        d.y = 0f;
        if (d.sqrMagnitude > 0f) agent.TargetLookDir = Vector3.Normalize(d);
        Console.WriteLine("face " + agent.PlayerName + " towards " + point);
    }

    public static WarpResult Warp(PlayerAgent agent, int dimension, Vector3 position, Vector3 forward, WarpMode mode)
    {
        agent.DimensionIndex = dimension;
        agent.Position = position;
        agent.TargetLookDir = forward;
        Console.WriteLine("warp " + agent.PlayerName + " to " + position);
        return new WarpResult(true);
    }
}

public static class Level
{
    public static PlayerAgent? PlayerByLookup(ulong lookup)
    {
        foreach (PlayerAgent agent in PlayerManager.PlayerAgentsInLevel!) if (agent.Owner.Lookup == lookup) return agent;
        return null;
    }

    // The floor is flat at height 0: a point within reach of it snaps onto it.
    public static bool TrySnap(Vector3 point, float reach, ref Vector3 placed)
    {
        if (MathF.Abs(point.y) > reach) return false;
        placed = new Vector3(point.x, 0f, point.z);
        return true;
    }

    // An open floor has nothing in the way.
    public static bool Blocked(Vector3 from, Vector3 to) => false;
}

public static class GameEvents
{
    public static Action? Update, LateUpdate, LevelEnded, CheckpointReloaded;
}

public static class Comms
{
    // The game's communication lines are numbered 1 to 64.
    public const uint Lines = 64;

    public static bool Say(PlayerAgent agent, uint line, PlayerAgent? target)
    {
        if (line == 0 || line > Lines) return false;
        Console.WriteLine("comms " + agent.PlayerName + " says line " + line);
        return true;
    }
}

public sealed class Setting<T>
{
    public T Value;
    public Setting(T value) { Value = value; }
}

// A plug-in's settings file: one JSON object of setting name to value; an absent name keeps its default.
public sealed class Settings
{
    private readonly JsonElement _values;

    public Settings(string path)
    {
        if (File.Exists(path)) _values = JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();
    }

    public Setting<T> Bind<T>(string name, T fallback) =>
        new(_values.ValueKind == JsonValueKind.Object && _values.TryGetProperty(name, out var v) ? v.Deserialize<T>()! : fallback);
}

public sealed class Log
{
    private readonly HashSet<string> _once = new();
    public void Error(string message) => Console.WriteLine("[Error] " + message);
    public void ErrorOnce(string message) { if (_once.Add(message)) Error(message); }
    public void LogInfo(string message) => Console.WriteLine("[Info] " + message);
}
