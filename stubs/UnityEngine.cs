// Stand-in for the Unity engine: the few vector, transform, time and math members the mod calls.
using System;

namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float sqrMagnitude => x * x + y * y + z * z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    public static Vector3 Normalize(Vector3 v) { float m = MathF.Sqrt(v.sqrMagnitude); return m > 1e-5f ? v * (1f / m) : default; }
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
    public override string ToString() => x.ToString("0.00") + "," + y.ToString("0.00") + "," + z.ToString("0.00");
}

/// <summary>
/// Holds only its Euler angles, unlike Unity's Quaternion, which stores x, y, z and w and computes
/// eulerAngles from them.
/// </summary>
public struct Quaternion
{
    // Euler angles in degrees: x pitch (down positive), y yaw.
    public Vector3 eulerAngles;

    public static Quaternion LookRotation(Vector3 forward)
    {
        float yaw = MathF.Atan2(forward.x, forward.z) * 180f / MathF.PI;
        float pitch = -MathF.Atan2(forward.y, MathF.Sqrt(forward.x * forward.x + forward.z * forward.z)) * 180f / MathF.PI;
        return new Quaternion { eulerAngles = new Vector3((pitch + 360f) % 360f, (yaw + 360f) % 360f, 0f) };
    }
}

public class Transform
{
    public Vector3 position;
    public Vector3 lossyScale = new(1f, 1f, 1f);
    public bool WasCollected;
}

public static class Time
{
    public static readonly DateTime Started = DateTime.UtcNow;

    // Seconds since the game started, read at the start of every frame.
    public static float time;

    /// <summary>
    /// Time.time advances only when Tick is called, unlike Unity, where the engine sets it each
    /// frame and code cannot assign it.
    /// </summary>
    public static void Tick() => time = (float)(DateTime.UtcNow - Started).TotalSeconds;
}

public static class Mathf
{
    public static float Abs(float f) => MathF.Abs(f);
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static float DeltaAngle(float current, float target)
    {
        float d = (target - current) % 360f;
        if (d > 180f) d -= 360f;
        if (d < -180f) d += 360f;
        return d;
    }
}
