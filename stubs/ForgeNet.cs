// Stand-in for the game's network as the Forge framework wraps it: host processes on this machine
// meet over loopback TCP. The first listens, the others join it, and it passes every line on to
// the rest. Each process's local player appears in the others' level as a remote agent; player
// state slots and content manifests travel as tab-separated text lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Player;
using UnityEngine;

namespace ForgeCore;

public enum ContentMatch { Same, Different, OnlyThere, OnlyHere, NotArrived }

public sealed class ManifestDifference
{
    public IReadOnlyList<uint> OnlyHere = [], Mismatched = [], OnlyThere = [];
    public bool None => OnlyHere.Count == 0 && Mismatched.Count == 0 && OnlyThere.Count == 0;
}

public static class Net
{
    internal static readonly Dictionary<string, NetChannel> Channels = new();

    public static NetChannel Open(string id)
    {
        var channel = new NetChannel(id);
        Channels[id] = channel;
        Lobby.Send("open", id);
        return channel;
    }
}

public sealed class NetChannel
{
    internal readonly string Id;
    internal readonly Dictionary<string, NetSlot> Slots = new();
    internal readonly Dictionary<string, NetManifest> Manifests = new();
    public event Action<ulong, string>? Refused;
    public event Action<ulong>? PeerSilent;

    internal NetChannel(string id) { Id = id; }
    internal void Refuse(ulong player, string reason) => Refused?.Invoke(player, reason);
    internal void Silent(ulong player) => PeerSilent?.Invoke(player);

    public PlayerStateSlot<T> PlayerState<T>(string name) where T : unmanaged
    {
        var slot = new PlayerStateSlot<T>(this, name);
        Slots[name] = slot;
        return slot;
    }

    public NetManifest Manifest(string name)
    {
        var manifest = new NetManifest(this, name);
        Manifests[name] = manifest;
        return manifest;
    }
}

public abstract class NetSlot
{
    internal readonly Dictionary<ulong, (byte[] Value, double Wall)> Values = new();
    internal byte[]? Mine;
    internal double MyWall;
    internal NetSlot() { }
    internal abstract void Receive(ulong player, byte[] value, double wall);
    internal abstract void Drop(ulong player);
}

public sealed class PlayerStateSlot<T> : NetSlot where T : unmanaged
{
    private readonly NetChannel _channel;
    private readonly string _name;
    public event Action<ulong, bool>? Changed;

    internal PlayerStateSlot(NetChannel channel, string name) { _channel = channel; _name = name; }

    public bool TryGet(ulong player, out T value, out float start)
    {
        value = default;
        start = 0f;
        if (!Values.TryGetValue(player, out var held)) return false;
        value = MemoryMarshal.Read<T>(held.Value);
        start = (float)(held.Wall - Lobby.Epoch);
        return true;
    }

    public void Publish(T value, float start)
    {
        Mine = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref value)).ToArray();
        MyWall = Lobby.Epoch + start;
        Lobby.SendSlot(_channel, _name, this);
    }

    public void Clear()
    {
        Mine = null;
        Lobby.SendSlot(_channel, _name, this);
    }

    internal override void Receive(ulong player, byte[] value, double wall)
    {
        if (value.Length != Marshal.SizeOf<T>())
        {
            _channel.Refuse(player, "their " + _name + " holds " + value.Length + " bytes, this side's " + Marshal.SizeOf<T>());
            return;
        }
        Values[player] = (value, wall);
        Changed?.Invoke(player, true);
    }

    internal override void Drop(ulong player)
    {
        if (Values.Remove(player)) Changed?.Invoke(player, false);
    }
}

public sealed class NetManifest
{
    private readonly NetChannel _channel;
    private readonly string _name;
    internal Dictionary<uint, ulong> Mine = new();
    internal readonly Dictionary<ulong, Dictionary<uint, ulong>> Theirs = new();
    public event Action<ulong>? Changed;

    internal NetManifest(NetChannel channel, string name) { _channel = channel; _name = name; }

    public void Set(IEnumerable<(uint Id, ulong Hash)> items)
    {
        Mine = items.ToDictionary(item => item.Id, item => item.Hash);
        Lobby.SendList(_channel, _name, Mine);
    }

    public ContentMatch Match(ulong player, uint id)
    {
        if (!Theirs.TryGetValue(player, out var theirs)) return ContentMatch.NotArrived;
        if (!theirs.TryGetValue(id, out ulong there)) return ContentMatch.OnlyHere;
        if (!Mine.TryGetValue(id, out ulong here)) return ContentMatch.OnlyThere;
        return here == there ? ContentMatch.Same : ContentMatch.Different;
    }

    public ManifestDifference? Differences(ulong player)
    {
        if (!Theirs.TryGetValue(player, out var theirs)) return null;
        return new ManifestDifference
        {
            OnlyHere = Mine.Keys.Where(id => !theirs.ContainsKey(id)).ToList(),
            Mismatched = Mine.Keys.Where(id => theirs.TryGetValue(id, out ulong h) && h != Mine[id]).ToList(),
            OnlyThere = theirs.Keys.Where(id => !Mine.ContainsKey(id)).ToList(),
        };
    }

    internal void Receive(ulong player, Dictionary<uint, ulong> list)
    {
        if (Theirs.TryGetValue(player, out var old) && old.Count == list.Count && !old.Except(list).Any()) return;
        Theirs[player] = list;
        Changed?.Invoke(player);
    }
}

// The transport, driven by the host: Listen or Join once, then Poll every frame.
public static class Lobby
{
    private sealed class Link
    {
        internal TcpClient Client = null!;
        internal StreamWriter Writer = null!;
    }

    private sealed class Peer
    {
        internal PlayerAgent Agent = null!;
        internal Link Via = null!;
        internal float Joined;
        internal readonly HashSet<string> Channels = new(), Silent = new();
    }

    // A peer that has not opened a channel this long after joining is reported silent.
    private const float SilentSeconds = 3f;
    internal static readonly double Epoch = (Time.Started - DateTime.UnixEpoch).TotalSeconds;
    private static readonly List<Link> Links = new();
    private static readonly ConcurrentQueue<(Link Link, string? Line)> Inbox = new();
    private static readonly Dictionary<ulong, Peer> Peers = new();
    private static bool _hub;
    private static string _pose = "";

    public static void Listen(int port)
    {
        _hub = true;
        var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) Adopt(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
    }

    public static void Join(string host, int port)
    {
        Links.Add(Adopt(new TcpClient(host, port)));
        Announce();
    }

    private static Link Adopt(TcpClient client)
    {
        var link = new Link { Client = client, Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
        new Thread(() =>
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                while (reader.ReadLine() is { } line) Inbox.Enqueue((link, line));
            }
            catch (IOException) { }
            Inbox.Enqueue((link, null));
        }) { IsBackground = true }.Start();
        return link;
    }

    private static ulong Self => Players.Local!.Owner.Lookup;

    private static void Write(string line, Link? except)
    {
        foreach (Link link in Links)
            if (link != except)
                try { link.Writer.WriteLine(line); } catch (IOException) { }
    }

    internal static void Send(params string[] parts)
    {
        if (Players.Local != null) Write(string.Join('\t', parts.Prepend(Self.ToString()).ToArray()), null);
    }

    internal static void SendSlot(NetChannel channel, string name, NetSlot slot)
    {
        if (slot.Mine == null) Send("clear", channel.Id, name);
        else Send("slot", channel.Id, name, Convert.ToHexString(slot.Mine), slot.MyWall.ToString("R", CultureInfo.InvariantCulture));
    }

    internal static void SendList(NetChannel channel, string name, Dictionary<uint, ulong> list) =>
        Send("list", channel.Id, name, string.Join(',', list.Select(item => item.Key + ":" + item.Value)));

    // Everything this process holds, for a peer that has just joined.
    private static void Announce()
    {
        _pose = "";
        Send("hello", Players.Local!.PlayerName);
        foreach (NetChannel channel in Net.Channels.Values)
        {
            Send("open", channel.Id);
            foreach ((string name, NetSlot slot) in channel.Slots) if (slot.Mine != null) SendSlot(channel, name, slot);
        }
        SendPose();
        foreach (NetChannel channel in Net.Channels.Values)
            foreach ((string name, NetManifest manifest) in channel.Manifests) SendList(channel, name, manifest.Mine);
    }

    private static void SendPose()
    {
        PlayerAgent local = Players.Local!;
        Vector3 p = local.Position;
        string pose = string.Join('\t', new[] { p.x, p.y, p.z }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)))
                      + '\t' + local.DimensionIndex + '\t' + Players.Motion(local);
        if (pose == _pose) return;
        _pose = pose;
        Send("pose", pose);
    }

    public static void Poll()
    {
        while (Inbox.TryDequeue(out var item))
        {
            if (item.Line == null) { Close(item.Link); continue; }
            // An accepted link is written to from its first line on, so the answer to its hello reaches it.
            if (!Links.Contains(item.Link)) Links.Add(item.Link);
            if (_hub) Write(item.Line, item.Link);
            Handle(item.Link, item.Line.Split('\t'));
        }
        if (Players.Local == null) return;
        SendPose();
        foreach ((ulong lookup, Peer peer) in Peers)
            foreach (NetChannel channel in Net.Channels.Values)
                if (!peer.Channels.Contains(channel.Id) && Time.time - peer.Joined > SilentSeconds && peer.Silent.Add(channel.Id))
                    channel.Silent(lookup);
    }

    private static void Handle(Link link, string[] f)
    {
        ulong from = ulong.Parse(f[0]);
        if (f[1] == "hello")
        {
            if (Peers.ContainsKey(from) || from == Self) return;
            var agent = new PlayerAgent { PlayerName = f[2], Owner = { Lookup = from } };
            Peers.Add(from, new Peer { Agent = agent, Via = link, Joined = Time.time });
            Console.WriteLine("player " + agent.PlayerName + " joined");
            Announce();
            return;
        }
        if (!Peers.TryGetValue(from, out Peer? peer)) return;
        if (f[1] == "bye") { Remove(from); return; }
        if (f[1] == "pose")
        {
            float At(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            peer.Agent.Position = new Vector3(At(2), At(3), At(4));
            peer.Agent.DimensionIndex = int.Parse(f[5]);
            // The agent spawns in the level with its first pose, after its player is known.
            if (!PlayerManager.PlayerAgentsInLevel!.Contains(peer.Agent)) PlayerManager.PlayerAgentsInLevel.Add(peer.Agent);
            Players.SetMotion(peer.Agent, Enum.Parse<PlayerMotion>(f[6]));
            return;
        }
        if (f[1] == "open") { peer.Channels.Add(f[2]); return; }
        if (!Net.Channels.TryGetValue(f[2], out NetChannel? channel)) return;
        if (f[1] == "slot" && channel.Slots.TryGetValue(f[3], out NetSlot? slot))
            slot.Receive(from, Convert.FromHexString(f[4]), double.Parse(f[5], CultureInfo.InvariantCulture));
        else if (f[1] == "clear" && channel.Slots.TryGetValue(f[3], out slot)) slot.Drop(from);
        else if (f[1] == "list" && channel.Manifests.TryGetValue(f[3], out NetManifest? manifest))
            manifest.Receive(from, f[4].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => item.Split(':'))
                .ToDictionary(item => uint.Parse(item[0]), item => ulong.Parse(item[1])));
    }

    private static void Close(Link link)
    {
        Links.Remove(link);
        foreach (ulong lookup in Peers.Where(p => p.Value.Via == link).Select(p => p.Key).ToList())
        {
            Remove(lookup);
            if (_hub) Write(lookup + "\tbye", null);
        }
    }

    private static void Remove(ulong lookup)
    {
        Peer peer = Peers[lookup];
        Peers.Remove(lookup);
        peer.Agent.WasCollected = true;
        PlayerManager.PlayerAgentsInLevel!.Remove(peer.Agent);
        Console.WriteLine("player " + peer.Agent.PlayerName + " left");
        foreach (NetChannel channel in Net.Channels.Values)
        {
            foreach (NetSlot slot in channel.Slots.Values) slot.Drop(lookup);
            foreach (NetManifest manifest in channel.Manifests.Values) manifest.Theirs.Remove(lookup);
        }
    }
}
