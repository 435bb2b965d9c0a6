// Stand-in for the game's player, damage and network-player types: plain holders that the host's
// stand-in world and the stand-in network fill in.
using System.Threading;
using UnityEngine;

namespace Player
{
    public enum InventorySlot { None = 0, Melee, Primary, Special, Tool, Consumable }

    public class PlayerInventoryBase
    {
        public InventorySlot WieldedSlot;
    }

    public class PlayerInteraction
    {
        public bool HasWorldInteraction;
    }

    public class PlayerSyncIK
    {
        public bool WasCollected;
        public bool Enabled = true;
        public bool IsEnabled() => Enabled;
    }

    public class PlayerAgent
    {
        private static long _next;
        public nint Pointer { get; } = (nint)Interlocked.Increment(ref _next);
        public bool WasCollected;
        public string PlayerName = "";
        public Vector3 Position;
        public Vector3 EyePosition => Position + new Vector3(0f, 1.6f, 0f);
        public Vector3 TargetLookDir = new(0f, 0f, 1f);
        public int DimensionIndex;
        public bool IsLocallyOwned;
        public SNetwork.SNet_Player Owner = new();
        public Agents.Dam_PlayerDamageBase Damage = new();
        public PlayerInventoryBase? Inventory = new();
        public PlayerInteraction? Interaction = new();
        public PlayerSyncIK? SyncIK = new();
    }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent>? PlayerAgentsInLevel = new();
    }
}

namespace Agents
{
    public class Dam_PlayerDamageBase
    {
        public float Health = 100f;
    }
}

namespace SNetwork
{
    public class SNet_Player
    {
        public ulong Lookup;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This stub derives from the .NET List, unlike the Il2CppInterop list, which is a proxy over a
    /// list inside the IL2CPP runtime and not a .NET List.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}
