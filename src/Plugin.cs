/*
 * Starts the mod. Load binds each option from settings.json, which sits in the assembly's own
 * folder, with the default given here. It then loads the packs folder through Emotes, loads
 * EmoteRunner and EmoteWheel, and hooks their handlers to the game's frame events. Every static
 * Setting stays null until Load assigns it, so nothing may read one before Load runs.
 */
using ForgeCore;
using ForgeEmote.Api;
using System.IO;

namespace ForgeEmote;

// The start: the game creates this class and loads it once.
public sealed class Plugin
{
    internal static readonly Log Logger = new();
    /// <summary>
    /// Info returns the same Log instance as Logger, so messages sent through either end up in one
    /// log.
    /// </summary>
    internal static Log Info => Logger;
    internal static Setting<bool> ThirdPerson = null!, ThirdPersonGestures = null!, CrudeGestures = null!, Readback = null!, Orbit = null!;
    internal static Setting<float> Height = null!, Distance = null!, Shoulder = null!, BlendSeconds = null!;

    // The key held to open the emote wheel.
    internal static Setting<string> WheelKey = null!;

    // The mod's data folder: the folder its assembly lies in.
    internal static string Folder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;

    public void Load()
    {
        var settings = new Settings(Path.Combine(Folder, "settings.json"));
        ThirdPerson = settings.Bind("ThirdPerson", true);
        ThirdPersonGestures = settings.Bind("ThirdPersonGestures", false);
        CrudeGestures = settings.Bind("CrudeGestures", true);
        Readback = settings.Bind("Readback", false);
        Orbit = settings.Bind("Orbit", true);
        Height = settings.Bind("Height", 0.2f);
        Distance = settings.Bind("Distance", 2.5f);
        Shoulder = settings.Bind("Shoulder", 0.4f);
        BlendSeconds = settings.Bind("BlendSeconds", 0.35f);
        WheelKey = settings.Bind("WheelKey", "G");
        Emotes.Load(Path.Combine(Folder, "packs"));
        EmoteRunner.Load();
        EmoteWheel.Load();
        // Handlers are added only after every Load has finished. Each frame, EmoteRunner.Update
        // runs before EmoteWheel.Update, because a multicast delegate calls its targets in the
        // order they were added.
        GameEvents.Update += EmoteRunner.Update;
        GameEvents.Update += EmoteWheel.Update;
        GameEvents.LateUpdate += EmoteRunner.LateUpdate;
    }
}
