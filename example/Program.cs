// The host: the game's part, no more. It builds the stand-in world (a flat floor and the local
// player), loads the mod, runs frames in real time and takes one typed command a line from
// standard input. Options: --name N, --lookup ID, --listen PORT or --join ADDRESS:PORT to meet other
// host processes, and --no-mod to run without the mod.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using ForgeCore;
using ForgeEmote;
using ForgeUI;
using Player;
using UnityEngine;

string Option(string name, string fallback) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

var local = new PlayerAgent { PlayerName = Option("--name", "Player"), IsLocallyOwned = true, Owner = { Lookup = ulong.Parse(Option("--lookup", "1")) } };
Players.Local = local;
PlayerManager.PlayerAgentsInLevel!.Add(local);
Time.Tick();
if (Option("--listen", "") is { Length: > 0 } port) Lobby.Listen(int.Parse(port));
if (Option("--join", "") is { Length: > 0 } join) Lobby.Join(join.Split(':')[0], int.Parse(join.Split(':')[1]));
if (Array.IndexOf(args, "--no-mod") < 0) new Plugin().Load();

var commands = new BlockingCollection<string?>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) commands.Add(line);
    commands.Add(null);
}) { IsBackground = true }.Start();

float resume = 0f;
while (true)
{
    Time.Tick();
    Lobby.Poll();
    // One command a frame, so a press and its release fall on different frames.
    if (Time.time >= resume && commands.TryTake(out string? line))
    {
        if (line == null) break;
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#')) continue;
        Console.WriteLine("> " + line);
        string arg = w.Length > 1 ? w[1] : "";
        switch (w[0])
        {
            case "list": Console.WriteLine(EmoteControl.List()); break;
            case "play": Console.WriteLine(EmoteControl.Play(w.Length > 1 ? arg : null)); break;
            case "stop": Console.WriteLine(EmoteControl.Stop()); break;
            case "state": Console.WriteLine(EmoteControl.State()); break;
            case "favourite": Console.WriteLine(EmoteControl.Favourite(arg, w.Length > 2 ? w[2] : "on")); break;
            case "favourites": Console.WriteLine(EmoteControl.Favourites()); break;
            case "highlight": Console.WriteLine(EmoteControl.Highlight()); break;
            case "motion": Players.SetMotion(local, Enum.Parse<PlayerMotion>(arg, true)); break;
            case "press": InputLease.Pressed.Add(arg); break;
            case "release": InputLease.Pressed.Remove(arg); break;
            case "axis": InputLease.Axes[Enum.Parse<InputAction>(arg, true)] = F(w[2]); break;
            case "look": local.TargetLookDir = Vector3.Normalize(new Vector3(F(w[1]), F(w[2]), F(w[3]))); break;
            case "move":
                local.Position = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                if (w.Length > 4) local.DimensionIndex = int.Parse(w[4]);
                break;
            case "health": local.Damage.Health = F(arg); break;
            case "wield": local.Inventory!.WieldedSlot = Enum.Parse<InventorySlot>(arg, true); break;
            case "screen": UIKit.GameScreenOpen = arg == "on"; break;
            case "language": UIKit.Language = arg; break;
            case "levelend": GameEvents.LevelEnded?.Invoke(); break;
            case "checkpoint": GameEvents.CheckpointReloaded?.Invoke(); break;
            case "wait": resume = Time.time + F(arg); break;
            case "quit": return;
            default: Console.WriteLine("unknown command " + w[0]); break;
        }
    }
    GameEvents.Update?.Invoke();
    GameEvents.LateUpdate?.Invoke();
    Thread.Sleep(15);
}
