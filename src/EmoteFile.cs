using ForgeEmote.Api;
using ForgeCore;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeEmote;

// One definition file: an array of actions. Wrong data names itself and refuses
// the file - half of an unreadable file must never become a wheel the player
// believes is complete.
internal static class EmoteFile
{
    /// <summary>
    /// Every key an item may carry. Any other key refuses the whole file through OnlyKnown,
    /// so a new EmoteDefinition field must be added here as well.
    /// </summary>
    private static readonly string[] Fields =
    {
        "Id", "Name", "Icon", "Page", "Slot", "Clip", "FirstPersonClip", "Body",
        "Loop", "FadeIn", "FadeOut", "View", "Move", "HideHeld", "CancelOnHit",
        "Crude", "Comms", "Ping", "Sound", "Pair", "PairHold",
    };

    /// <summary>
    /// A present field must be non-empty text, even where a default exists. An absent field takes
    /// the fallback, and a null fallback makes the field required.
    /// </summary>
    private static string Text(JsonElement v, string at, string field, string? fallback)
    {
        if (v.TryGetProperty(field, out var e))
        {
            if (e.ValueKind != JsonValueKind.String || e.GetString()!.Length == 0) throw new StrictJsonException(at + field, at + field + " must be text.");
            return e.GetString()!;
        }
        return fallback ?? throw new StrictJsonException(at + field, at + field + " is missing.");
    }

    internal static List<EmoteDefinition> Parse(string json, string folder)
    {
        using var d = JsonDocument.Parse(json);
        if (d.RootElement.ValueKind != JsonValueKind.Array) throw new StrictJsonException("", "A definition file is an array.");
        var list = new List<EmoteDefinition>();
        int index = 0;
        foreach (var v in d.RootElement.EnumerateArray())
        {
            // A prefix such as "[3]." so that every refusal names the item and field, e.g.
            // "[3].Slot".
            string at = "[" + index++ + "].";
            StrictJson.OnlyKnown(v, at, Fields);
            // The page decides every default below, so it is read first; a
            // default is never a guess between two pages.
            string page = Text(v, at, "Page", null);
            bool tactical = page == "tactical";
            bool gesture = page == "gesture";
            bool dance = page == "dance";
            // The defaults depend on the page: tactical gives left-arm, dance gives full, anything
            // else gives upper. Any other text is refused by Validate, not here.
            string body = Text(v, at, "Body", tactical ? "left-arm" : dance ? "full" : "upper");
            string id = Text(v, at, "Id", null);
            string view = Text(v, at, "View", dance ? "third-person" : "first-person");
            // Checked as text here because the conversion below maps every text other than
            // first-person to ThirdPerson.
            if (view != "first-person" && view != "third-person") throw new StrictJsonException(at + "View", at + "View must be first-person or third-person.");
            string move = Text(v, at, "Move", tactical ? "free" : "locked");
            // Checked for the same reason: every text other than free would become Locked.
            if (move != "free" && move != "locked") throw new StrictJsonException(at + "Move", at + "Move must be free or locked.");
            // One action: a value that fails Validate below refuses this file
            // rather than being fixed up.
            var definition = new EmoteDefinition
            {
                Id = id,
                Name = Text(v, at, "Name", null),
                Icon = v.TryGetProperty("Icon", out _) ? Text(v, at, "Icon", null) : null,
                Page = page,
                Slot = (int)StrictJson.Integer(v, at, "Slot", 0, 0, EmoteRules.SlotsPerPage - 1),
                Clip = Text(v, at, "Clip", null),
                FirstPersonClip = v.TryGetProperty("FirstPersonClip", out _) ? Text(v, at, "FirstPersonClip", null) : null,
                Body = body,
                Loop = StrictJson.Bool(v, at, "Loop", dance),
                FadeIn = (float)StrictJson.Number(v, at, "FadeIn", 0.15, 0, 5),
                FadeOut = (float)StrictJson.Number(v, at, "FadeOut", 0.2, 0, 5),
                View = view == "first-person" ? EmoteView.FirstPerson : EmoteView.ThirdPerson,
                Move = move == "free" ? EmoteMove.Free : EmoteMove.Locked,
                HideHeld = StrictJson.Bool(v, at, "HideHeld", gesture || dance),
                CancelOnHit = StrictJson.Bool(v, at, "CancelOnHit", dance),
                Crude = StrictJson.Bool(v, at, "Crude", false),
                Comms = (uint)StrictJson.Integer(v, at, "Comms", 0, 0, uint.MaxValue),
                Ping = StrictJson.Bool(v, at, "Ping", false),
                Sound = v.TryGetProperty("Sound", out _) ? Text(v, at, "Sound", null) : null,
                Pair = StrictJson.Bool(v, at, "Pair", false),
                PairHold = (float)StrictJson.Number(v, at, "PairHold", 0, 0, 60),
                Folder = folder,
            };
            // Only Validate checks the pack:entry form of Id and the Body list. The ranges are
            // checked again there.
            var problem = EmoteRules.Validate(definition);
            if (problem is not null) throw new StrictJsonException(at + problem.Value.Field, at + problem.Value.Reason);
            list.Add(definition);
        }
        // An empty array yields an empty list, not a refusal.
        return list;
    }
}
