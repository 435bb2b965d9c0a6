using ForgeAudio;
using ForgeCore;
using ForgeUI;
using ForgeVisual;
using Player;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace ForgeEmote.Api;

// The installed actions, in load order, for the wheel, the commands and other mods.
public static class Emotes
{
    private static readonly List<Entry> Installed = new();

    // The skeleton's bones: 0 pelvis, 1-6 legs, 7-10 spine to head, 11-13 left arm, 14-16 right arm.
    private static readonly int[] Arms = { 11, 12, 13, 14, 15, 16 };
    private static readonly Dictionary<string, int[]> Bones = new()
    {
        ["left-arm"] = new[] { 11, 12, 13 },
        ["right-arm"] = new[] { 14, 15, 16 },
        ["arms"] = Arms,
        ["upper"] = Enumerable.Range(7, 10).ToArray(),
        ["full"] = Enumerable.Range(0, 17).ToArray(),
    };

    public static IReadOnlyList<Entry> Entries => Installed;

    // Raised whenever the installed set changes.
    public static event Action? Changed;

    public static Entry? Find(string id) => Installed.FirstOrDefault(entry => entry.Definition.Id == id);

    public static Entry? Find(uint netId) => Installed.FirstOrDefault(entry => entry.NetId == netId);

    // Every definition file of every pack folder. A file that fails is refused whole and named in the log.
    internal static void Load(string packs)
    {
        if (!Directory.Exists(packs)) return;
        foreach (string folder in Directory.GetDirectories(packs).Order(StringComparer.Ordinal))
            foreach (string file in Directory.GetFiles(folder, "*.json").Where(file => Path.GetFileName(file) != "texts.json").Order(StringComparer.Ordinal))
            {
                try { Installed.AddRange(Read(file, folder)); }
                catch (Exception e) when (e is JsonException or StrictJsonException or IOException)
                {
                    Plugin.Logger.Error("ForgeEmote: refused " + Path.GetRelativePath(packs, file) + ": " + e.Message);
                }
            }
        Changed?.Invoke();
    }

    private static List<Entry> Read(string file, string folder)
    {
        string texts = Path.Combine(folder, "texts.json");
        var table = new PackTexts(File.Exists(texts) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(texts))! : new());
        var definitions = EmoteFile.Parse(File.ReadAllText(file), folder);
        var entries = new List<Entry>();
        for (int i = 0; i < definitions.Count; i++)
        {
            EmoteDefinition d = definitions[i];
            string at = "[" + i + "].";
            if (Find(d.Id) != null || entries.Any(entry => entry.Definition.Id == d.Id)) throw new StrictJsonException(at + "Id", at + "Id " + d.Id + " is installed already.");
            string clip = Need(at, "Clip", d.Clip, folder);
            string? firstPerson = d.FirstPersonClip == null ? null : Need(at, "FirstPersonClip", d.FirstPersonClip, folder);
            if (d.Sound != null) Need(at, "Sound", d.Sound, folder);
            if (d.Icon != null) Need(at, "Icon", d.Icon, folder);
            int[] bones = Bones[d.Body];
            ulong id = Fnv.Hash64(Encoding.UTF8.GetBytes(d.Id));
            entries.Add(new Entry
            {
                Definition = d,
                NetId = Math.Max(1u, (uint)(id ^ (id >> 32))),
                Hash = File.ReadAllBytes(clip).Concat(firstPerson == null ? Array.Empty<byte>() : File.ReadAllBytes(firstPerson)).ToArray(),
                Clip = JointClip.Load(clip),
                FirstPerson = firstPerson == null ? null : JointClip.Load(firstPerson),
                Mask = new JointMask(bones),
                FirstPersonMask = new JointMask(bones.Intersect(Arms).ToArray()),
                Texts = table,
            });
        }
        return entries;
    }

    private static string Need(string at, string field, string name, string folder)
    {
        string path = Path.Combine(folder, name);
        if (!File.Exists(path)) throw new StrictJsonException(at + field, at + field + " names " + name + ", which the pack does not hold.");
        return path;
    }

    public sealed class Entry
    {
        public EmoteDefinition Definition { get; internal init; } = null!;

        // The same on every client for the same Id; never 0.
        public uint NetId { get; internal init; }

        // The bytes of the clip files: what decides whether two clients play the same clips.
        public byte[] Hash { get; internal init; } = null!;
        public JointClip Clip { get; internal init; } = null!;
        public JointClip? FirstPerson { get; internal init; }
        public JointMask Mask { get; internal init; } = null!;

        // The bones played while the local player stays in first person: the arms of Body.
        public JointMask FirstPersonMask { get; internal init; } = null!;
        public PackTexts Texts { get; internal init; } = null!;

        public AudioHandle? PlaySound(PlayerAgent agent, float start) =>
            Definition.Sound == null ? null : AudioHandle.Play(Path.Combine(Definition.Folder, Definition.Sound), agent.Position, Time.time - start);
    }
}

// A pack's text table: language to key to text.
public sealed class PackTexts
{
    private readonly Dictionary<string, Dictionary<string, string>> _languages;
    internal PackTexts(Dictionary<string, Dictionary<string, string>> languages) { _languages = languages; }

    // The text for the current language, else the key itself.
    public string Text(string key) =>
        _languages.TryGetValue(UIKit.Language, out var table) && table.TryGetValue(key, out var text) ? text : key;
}
