// Stand-in for the Forge framework's visual side and the game's models: a body is a few transforms
// at the agent, a clip is a placeholder file holding its length in seconds and runs for that long,
// and the orbit camera only blends its weight. What changes is printed, one line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Player;
using UnityEngine;

namespace ForgeVisual;

public sealed class JointClip
{
    public string Name = "";
    public float Length;

    public static JointClip Load(string path) =>
        new() { Name = Path.GetFileName(path), Length = float.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture) };
}

public sealed class JointMask
{
    public readonly int[] Bones;
    public JointMask(params int[] bones) { Bones = bones; }
}

public readonly record struct JointPlayback(float Start, bool Loop, JointMask? Mask, float Weight, float FadeIn, float FadeOut);

public struct JointTrack
{
    internal sealed class Run
    {
        internal string Owner = "";
        internal JointClip Clip = null!;
        internal JointPlayback Playback;
        internal float? Pinned;
        internal bool Stopped;
        internal float At => Pinned ?? Time.time - Playback.Start;
        internal bool Playing => !Stopped && (Playback.Loop || At < Clip.Length);
    }

    internal Run? _run;
    public bool Playing => _run != null && _run.Playing;

    public void Seek(float time) { if (_run != null) _run.Pinned = time; }

    public void Stop(float fade)
    {
        if (!Playing) return;
        _run!.Stopped = true;
        Console.WriteLine("body " + _run.Owner + " stops " + _run.Clip.Name);
    }
}

public sealed class JointPlayer
{
    // Heights above the feet: 0 pelvis, 1-3 left leg (3 the foot), 4-6 right leg (6 the foot),
    // 7-10 spine to head, 11-13 left arm, 14-16 right arm.
    private static readonly float[] Heights = { 1f, .9f, .5f, .05f, .9f, .5f, .05f, 1.2f, 1.4f, 1.55f, 1.7f, 1.45f, 1.2f, 1f, 1.45f, 1.2f, 1f };
    private readonly PlayerAgent _agent;
    private readonly Transform _root = new();
    internal JointPlayer(PlayerAgent agent) { _agent = agent; }

    public Transform Root
    {
        get { _root.position = _agent.Position; _root.WasCollected = _agent.WasCollected; return _root; }
    }

    public Transform? Bone(int index) =>
        index < 0 || index >= Heights.Length ? null : new Transform { position = _agent.Position + new Vector3(0f, Heights[index], 0f) };

    public JointTrack CrossFade(ref JointTrack from, JointClip clip, ref JointPlayback playback, float seconds)
    {
        if (from._run != null) from._run.Stopped = true;
        var track = new JointTrack { _run = new JointTrack.Run { Owner = _agent.PlayerName, Clip = clip, Playback = playback } };
        Console.WriteLine("body " + _agent.PlayerName + " plays " + clip.Name + " at " + track._run.At.ToString("0.00") + " on " + (playback.Mask?.Bones.Length ?? 0) + " bones");
        return track;
    }
}

public sealed class FirstPersonArms
{
    private bool _playing;
    public bool Alive = true;

    public void Play(JointClip clip, ref JointPlayback playback, bool hideHeld)
    {
        _playing = true;
        Console.WriteLine("arms play " + clip.Name + (hideHeld ? " hiding the held item" : ""));
    }

    public void Stop() => Stop(0f);

    public void Stop(float fade)
    {
        if (!_playing) return;
        _playing = false;
        Console.WriteLine("arms stop");
    }
}

public sealed class HeldHiding : IDisposable
{
    public void Dispose() { }
}

public sealed class OwnBodyView : IDisposable
{
    public void Dispose() { }
}

public static class Models
{
    private static readonly Dictionary<PlayerAgent, JointPlayer> Bodies = new();

    // The agent's body joints; null while the agent has no body.
    public static JointPlayer? Body(PlayerAgent agent)
    {
        if (agent.WasCollected) return null;
        if (!Bodies.TryGetValue(agent, out var body)) Bodies.Add(agent, body = new JointPlayer(agent));
        return body;
    }

    public static HeldHiding HideHeld(PlayerAgent agent) => new();
    public static OwnBodyView ShowOwnBody(PlayerAgent agent) => new();
    public static bool FirstPersonArmsReady(PlayerAgent agent) => !agent.WasCollected;
    public static FirstPersonArms BindFirstPersonArms(PlayerAgent agent) => new();
}

public sealed class CameraLease : IDisposable
{
    private static CameraLease? _holder;
    private float _weight, _at;
    private string _shown = "";

    public bool IsHeld => _holder == this;

    public static CameraLease Take(string owner)
    {
        _holder = new CameraLease { _at = Time.time };
        return _holder;
    }

    // The weight of the orbit view moves towards 1, or back to 0 when leaving, over blendSeconds.
    public float Orbit(Vector3 lookAt, float yaw, float pitch, float distance, float shoulder, float blendSeconds, bool leaving)
    {
        float step = blendSeconds <= 0f ? 1f : (Time.time - _at) / blendSeconds;
        _at = Time.time;
        _weight = Math.Clamp(_weight + (leaving ? -step : step), 0f, 1f);
        string shown = "camera orbit yaw=" + (MathF.Round(yaw / 10f) * 10f).ToString("0") + " pitch=" + (MathF.Round(pitch / 10f) * 10f).ToString("0") + " distance=" + distance.ToString("0.0") + " weight=" + (MathF.Round(_weight * 2f) / 2f).ToString("0.0");
        if (shown != _shown) Console.WriteLine(_shown = shown);
        return _weight;
    }

    public void Dispose()
    {
        if (!IsHeld) return;
        _holder = null;
        Console.WriteLine("camera returned");
    }
}
