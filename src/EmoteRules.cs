using ForgeEmote.Api;
using ForgeCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeEmote;

// Plain rules.
internal static class EmoteRules
{
    // The slots on one page of the emote wheel.
    internal const int SlotsPerPage = 8;

    // The body parts an action may play on.
    internal static readonly string[] Bodies = { "left-arm", "right-arm", "arms", "upper", "full" };

    // A rejection names its field.
    internal static (string Field, string Reason)? Validate(EmoteDefinition definition)
    {
        // There must be a colon that is neither first nor last: "pack:entry" passes, while
        // ":entry" and "pack:" fail.
        if (string.IsNullOrEmpty(definition.Id) || definition.Id.IndexOf(':') <= 0 || definition.Id[^1] == ':') return ("Id", "Id must be pack:entry.");
        if (string.IsNullOrEmpty(definition.Name)) return ("Name", "Name must be text.");
        if (string.IsNullOrEmpty(definition.Page)) return ("Page", "Page must be text.");
        if (string.IsNullOrEmpty(definition.Clip)) return ("Clip", "Clip must be text.");
        if (definition.Slot < 0 || definition.Slot >= SlotsPerPage) return ("Slot", "Slot must be from 0 to " + (SlotsPerPage - 1) + ".");
        if (Array.IndexOf(Bodies, definition.Body) < 0) return ("Body", "Body must be one of " + string.Join(", ", Bodies) + ".");

        // The enum can hold any underlying number. IsDefined refuses everything but the named
        // values.
        if (!Enum.IsDefined(typeof(EmoteView), definition.View)) return ("View", "View must be first-person or third-person.");
        if (!Enum.IsDefined(typeof(EmoteMove), definition.Move)) return ("Move", "Move must be free or locked.");

        // time ranges
        if (!(definition.FadeIn >= 0 && definition.FadeIn <= 5)) return ("FadeIn", "FadeIn must be from 0 to 5.");
        // Written as !(a && b) so that NaN, which fails every comparison, is refused too.
        if (!(definition.FadeOut >= 0 && definition.FadeOut <= 5)) return ("FadeOut", "FadeOut must be from 0 to 5.");
        if (!(definition.PairHold >= 0 && definition.PairHold <= 60)) return ("PairHold", "PairHold must be from 0 to 60.");
        return null;
    }

    // A free emote may also start while walking; a locked one only while standing still.
    internal static bool CanStart(PlayerMotion motion, EmoteMove move) => motion switch
    {
        PlayerMotion.Idle or PlayerMotion.Coming or PlayerMotion.Crouching => true,
        PlayerMotion.Free => move == EmoteMove.Free,
        _ => false,
    };

    // The transitions that end a running emote: jump, dash, a held item swap, a placement,
    // a prompt, a beam and a ladder.
    internal static bool Interrupts(PlayerMotion motion) => motion switch
            {
                PlayerMotion.Beam or PlayerMotion.Ladder or PlayerMotion.Jump or PlayerMotion.Dash
                    or PlayerMotion.Placement or PlayerMotion.Prompt or PlayerMotion.Swap => true,
                _ => false,
            };

    // The favourite page's order: this save's keep-list first, then this session's order
    // most-recent-first, installed actions only.
    internal static List<string> FavouritePage(IReadOnlyList<string> favourites, IReadOnlyList<string> recent, Func<string, bool> installed)
            => favourites.Concat(recent).Distinct(StringComparer.Ordinal).Where(installed).Take(SlotsPerPage).ToList();

    // Toggle this save's keep-list: true if the id was removed or added, false when the
    // installed favourites already fill a page and the id would be new.
    internal static bool Toggle(List<string> favourites, string id, Func<string, bool> installed)
    {
        // Removal comes first, so a kept id can always be dropped even when the page is full.
        if (favourites.Remove(id)) return true;
        // Only installed favourites count towards the limit. Ids that are not installed stay in
        // the list but take no slot.
        if (favourites.Count(installed) >= SlotsPerPage) return false;
        favourites.Add(id);
        return true;
    }

    // This session's order: most recent first, bounded to one page. False when the id
    // was already first.
    internal static bool Remember(List<string> recent, string id)
    {
        // False means the list is unchanged.
        if (recent.Count > 0 && recent[0] == id) return false;
        recent.Remove(id);
        recent.Insert(0, id);
        // Keeps at most one page. A ninth id drops the oldest.
        if (recent.Count > SlotsPerPage) recent.RemoveRange(SlotsPerPage, recent.Count - SlotsPerPage);
        return true;
    }

    // Loaded order is slot order, page by page; the player's lineup reorders and trims each page
    // (unknown ids refused with a reason rather than shifted).
    internal static List<(string Page, List<EmoteDefinition> Slots)> Arrange(IReadOnlyList<EmoteDefinition> all, IReadOnlyDictionary<string, string[]>? player, List<string> problems)
    {
        // The built-in page names first, in their own order, then any others in file order.
        var pages = new List<string> { "tactical", "gesture", "dance" };
        foreach (var definition in all) if (!pages.Contains(definition.Page)) pages.Add(definition.Page);

        // Keyed over all pages. Two definitions with the same Id make ToDictionary throw.
        var byId = all.ToDictionary(definition => definition.Id, StringComparer.Ordinal);
        var result = new List<(string Page, List<EmoteDefinition> Slots)>();
        foreach (var page in pages)
        {
            // Equal slots are ordered by Id, so the result does not depend on the order in which
            // the files loaded.
            var definitions = all.Where(definition => definition.Page == page).OrderBy(definition => definition.Slot).ThenBy(definition => definition.Id, StringComparer.Ordinal).ToList();

            // A lineup replaces the file order for its page entirely. Because byId spans every
            // page, it may also pull in an action from another page. Repeated names are kept once.
            if (player is not null && player.TryGetValue(page, out var names))
            {
                var chosen = new List<EmoteDefinition>();
                foreach (var name in names)
                    if (byId.TryGetValue(name, out var definition)) { if (!chosen.Contains(definition)) chosen.Add(definition); }
                    else problems.Add("the wheel file names " + name + ", which is not installed");
                definitions = chosen;
            }

            // Trimmed after the lineup, so a lineup naming more than eight actions is cut as well.
            if (definitions.Count > SlotsPerPage)
            {
                problems.Add("page " + page + " has " + definitions.Count + " actions; the wheel shows the first " + SlotsPerPage);
                definitions = definitions.Take(SlotsPerPage).ToList();
            }
            // Empty pages are left out, including a page whose lineup names nothing installed.
            if (definitions.Count > 0) result.Add((page, definitions));
        }
        return result;
    }
}
