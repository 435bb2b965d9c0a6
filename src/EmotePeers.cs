using ForgeCore;
using ForgeEmote.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeEmote;

// Which actions each player has, published whenever the list changes, so a
// play the other side does not have, or has with different clips, is not
// shown.
internal static class EmotePeers
{
    /// <summary>
    /// Null until Load. Publish, Shows and Report before then throw.
    /// </summary>
    private static NetManifest? _list;

    internal static void Load(NetChannel channel, Action<ulong> recheck)
    {
        _list = channel.Manifest("actions");
        // Published once before subscribing, so the manifest holds the list from the start; every
        // later change republishes it.
        Publish();
        Emotes.Changed += Publish;
        _list.Changed += player =>
        {
            // Reported before the re-match, so the logged difference comes before any play it
            // refuses.
            Report(player);

            // A play already running against this player was decided before
            // their list arrived: re-match it now.
            recheck(player);
        };
    }

    /// <summary>
    /// Each action goes out as its NetId with a 64-bit FNV hash of entry.Hash. Equal ids with
    /// unequal hashes come back as Different.
    /// </summary>
    private static void Publish()
        => _list!.Set(Emotes.Entries.Select(entry => (entry.NetId, Fnv.Hash64(entry.Hash))));

    // Shown only against the same bytes.
    internal static bool Shows(ulong player, uint id)
    {
        switch (_list!.Match(player, id))
        {
            case ContentMatch.Same: return true;
            case ContentMatch.Different:
                // Different implies this side has the id, which the null-forgiving Find relies on.
                Plugin.Logger.ErrorOnce("ForgeEmote: " + EmoteRunner.NameOf(player) + " played " + Emotes.Find(id)!.Definition.Id
                    + " but their copy has different clips; it is not shown.");
                return false;
            case ContentMatch.OnlyThere:
                Plugin.Logger.ErrorOnce("ForgeEmote: " + EmoteRunner.NameOf(player) + " played action #" + id + ", which this side does not have; their log names its pack.");
                return false;
            // Any other match result is not shown and not logged.
            default:
                return false;
        }
    }

    // Once per player per difference.
    private static void Report(ulong player)
    {
        var difference = _list!.Differences(player);
        // A null or empty difference logs nothing.
        if (difference is null || difference.None) return;

        string name = EmoteRunner.NameOf(player);
        if (difference.OnlyHere.Count > 0)
            Plugin.Logger.ErrorOnce("ForgeEmote: " + name + " does not have " + Names(difference.OnlyHere) + "; they do not see these actions.");
        if (difference.Mismatched.Count > 0)
            Plugin.Logger.ErrorOnce("ForgeEmote: " + name + " has different clips for " + Names(difference.Mismatched) + "; these actions are refused both ways.");
        if (difference.OnlyThere.Count > 0) Plugin.Logger.ErrorOnce("ForgeEmote: " + name + " has " + difference.OnlyThere.Count + " action(s) this side does not have; they are not shown here.");
    }

    /// <summary>
    /// Every id passed here must be installed on this side. OnlyThere is therefore reported by
    /// count only.
    /// </summary>
    private static string Names(IReadOnlyList<uint> ids)
        => string.Join(", ", ids.Select(id => Emotes.Find(id)!.Definition.Id));
}
