/*
 * Turns text commands into calls on Emotes, EmoteRunner and EmoteWheel and answers each with a
 * reply string, never an exception; a refusal is returned as text starting with "refused: ". Play
 * and Favourite resolve the typed id through Find, while Stop and State read whatever
 * EmoteRunner.Current holds.
 */
using ForgeEmote.Api;
using ForgeCore;
using System.Linq;
using System.Text;

namespace ForgeEmote;

// Text commands over the same public Emotes surface the wheel uses.
public static class EmoteControl
{
    /// <summary>
    /// List prints the view that EmoteRunner.ThirdPerson decides for the definition, not the raw
    /// View field.
    /// </summary>
    private static string Effective(EmoteDefinition d) => EmoteRunner.ThirdPerson(d) ? "third" : "first";

    // One action or a refusal naming why: exact id, a local name when exactly one matches, or
    // the candidates.
    private static Emotes.Entry? Find(string? id, out string? refusal)
    {
        refusal = null;
        // An empty id picks the first installed entry, or returns null with no refusal when none
        // are installed, so callers supply their own message.
        if (string.IsNullOrEmpty(id)) return Emotes.Entries.FirstOrDefault();
        if (Emotes.Find(id) is { } exact) return exact;

        // A local name matches by suffix after the colon: "wave" finds "a:wave", but if "b:wave"
        // also exists the refusal lists both ids.
        var named = Emotes.Entries.Where(entry => entry.Definition.Id.EndsWith(":" + id)).ToList();
        if (named.Count == 1) return named[0];
        refusal = "refused: " + (named.Count == 0 ? "no action " + id : id + " matches " + string.Join(", ", named.Select(entry => entry.Definition.Id)));
        return null;
    }

    // One line per installed action.
    public static string List()
    {
        var text = new StringBuilder();
        foreach (var entry in Emotes.Entries)
        {
            var d = entry.Definition;
            // The newline goes only between entries, so the reply has no trailing newline.
            if (text.Length > 0) text.Append('\n');
            text.Append("emote ").Append(d.Id).Append(" page=").Append(d.Page).Append(" view=").Append(Effective(d))
                .Append(" loop=").Append(d.Loop ? "true" : "false").Append(" sound=").Append(d.Sound ?? "none")
                .Append(" pair=").Append(d.Pair ? "true" : "false")
                .Append(" body=").Append(d.Body).Append(" move=").Append(d.Move == EmoteMove.Free ? "free" : "locked");
        }
        return text.Length == 0 ? "no actions" : text.ToString();
    }

    public static string Play(string? id = null)
    {
        var entry = Find(id, out string? refusal);
        // A null refusal here can only come from the empty-id path with nothing installed.
        if (entry is null) return refusal ?? "refused: no actions";
        // Start answers null on success and a reason text when it declines.
        string? reason = EmoteRunner.Start(entry);
        if (reason is not null) return "refused: " + reason;
        return "playing " + entry.Definition.Id + " seq=" + EmoteRunner.Seq + " view="
            + (EmoteRunner.ThirdPersonView ? "third" : "first") + " sound=" + (entry.Definition.Sound ?? "none");
    }

    public static string Stop()
    {
        var entry = EmoteRunner.Current;
        if (entry is null) return "idle";
        // Current is read before StopLocal so the reply can still name the stopped action.
        EmoteRunner.StopLocal();
        return "stopped " + entry.Definition.Id;
    }

    public static string State()
    {
        var entry = EmoteRunner.Current;
        // Motion is reported even while idle, and as "none" without a local player.
        string motion = Players.Local is { } local ? Players.Motion(local).ToString() : "none";
        if (entry is null) return "idle motion=" + motion;
        var d = entry.Definition;
        return "playing " + d.Id + " elapsed=" + EmoteRunner.Elapsed.ToString("0.00") + " view="
            + (EmoteRunner.ThirdPersonView ? "third" : "first") + " sound=" + (d.Sound == null ? "none" : EmoteRunner.SoundPlaying ? "playing" : "silent")
            + " body=" + d.Body + " move=" + (d.Move == EmoteMove.Free ? "free" : "locked") + " motion=" + motion;
    }

    // Turn one action in this save's favourites on or off.
    public static string Favourite(string? id, string? mode = "on")
    {
        var entry = Find(id, out string? refusal);
        // An empty id is refused here because Find would otherwise choose the first entry.
        if (entry is null || string.IsNullOrEmpty(id)) return refusal ?? "refused: no action named";
        if (mode != "on" && mode != "off") return "refused: mode is on or off";

        string full = entry.Definition.Id;
        bool keep = EmoteWheel.IsFavourite(full);
        // Toggle runs only when the current state differs from the requested mode, so asking "on"
        // twice changes nothing; when Toggle declines because a page is full, the reply lists the
        // favourites.
        if (keep != (mode == "on") && !EmoteWheel.Toggle(full)) return "refused: " + Favourites();
        return "favourite " + full + " " + mode + " (" + EmoteWheel.Starred.Count + "/" + EmoteRules.SlotsPerPage + ")";
    }

    // The current favourites and their count.
    public static string Favourites() => "favourites " + EmoteWheel.Starred.Count + "/" + EmoteRules.SlotsPerPage
        + (EmoteWheel.Starred.Count > 0 ? ": " + string.Join(" ", EmoteWheel.Starred) : "");

    // Which gestures the local player can answer, space-joined.
    public static string Highlight()
    {
        var local = Players.Local;
        if (local is null) return "refused: no local player";

        var answers = EmoteRunner.Answers(local);
        return answers.Count == 0 ? "highlight none" : "highlight " + string.Join(" ", answers);
    }
}
