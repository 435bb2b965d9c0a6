// Stand-in for the Forge framework's audio: a sound file is a placeholder holding its length in
// seconds; a sound runs for that long, then is Released. Starts and stops are printed.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ForgeAudio;

public enum PlaybackState { Playing, Released }

public sealed class AudioHandle
{
    private readonly string _name;
    private readonly float _ends;
    private bool _stopped;

    private AudioHandle(string name, float ends) { _name = name; _ends = ends; }

    public PlaybackState State => _stopped || Time.time >= _ends ? PlaybackState.Released : PlaybackState.Playing;

    // Plays the sound file at a point, offset seconds in.
    public static AudioHandle Play(string path, Vector3 at, float offset)
    {
        float length = float.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture);
        Console.WriteLine("sound " + Path.GetFileName(path) + " plays at " + at + " from " + offset.ToString("0.00"));
        return new AudioHandle(Path.GetFileName(path), Time.time + length - offset);
    }

    public void Stop(float fade)
    {
        if (State == PlaybackState.Released) return;
        _stopped = true;
        Console.WriteLine("sound " + _name + " stops");
    }
}
