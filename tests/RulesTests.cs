/*
 * The rules behind emote definitions, the wheel and pairing are tested by calling EmoteFile,
 * EmoteRules and EmotePair directly, with no host. Parse lets the JSON be written with single
 * quotes and an @ that stands for the required fields, and L splits a string into one-letter ids
 * so lists can be compared as joined strings. The tests cover parse errors, which name the item
 * index and the field, the defaults each page sets, motion rules, favourites and the recent list,
 * how the wheel pages are arranged, and the phases, expiry and clip timing of a pair.
 */
using ForgeCore;
using ForgeEmote.Api;
using static ForgeEmote.EmotePair;

namespace ForgeEmote.Tests;

public class RulesTests
{
    // JSON written with ' for "; @ stands for the required fields other than Id.
    static List<EmoteDefinition> Parse(string json) =>
        EmoteFile.Parse(json.Replace("@", "'Name':'n','Page':'gesture','Clip':'c'").Replace('\'', '"'), "f");

    /// <summary>
    /// "abc" becomes ["a","b","c"], so every id in these tests is one character long.
    /// </summary>
    static List<string> L(string ids) => ids.Select(c => c.ToString()).ToList();

    static string Ids(IEnumerable<EmoteDefinition> d) => string.Concat(d.Select(x => x.Id));

    /// <summary>
    /// Builds a definition directly, which skips parsing and its 0 to 7 slot check.
    /// </summary>
    static EmoteDefinition D(string id, string page, int slot = 0) => new() { Id = id, Page = page, Slot = slot };

    // The bad item is second, so the message must also name the right index.
    [Theory]
    [InlineData(null, "A definition file is an array.")]
    [InlineData("'Id':'p:b',@,'X':1", "[1].X is not a known field.")]
    [InlineData("@", "[1].Id is missing.")]
    [InlineData("'Id':'',@", "[1].Id must be text.")]
    [InlineData("'Id':'p:b',@,'View':'top'", "[1].View must be first-person or third-person.")]
    [InlineData("'Id':'p:b',@,'Move':'run'", "[1].Move must be free or locked.")]
    [InlineData("'Id':'p:b',@,'Slot':8", "[1].Slot must be from 0 to 7.")]
    [InlineData("'Id':'p:b',@,'Loop':1", "[1].Loop must be true or false.")]
    [InlineData("'Id':'p:b',@,'Body':'legs'", "[1].Body must be one of left-arm, right-arm, arms, upper, full.")]
    [InlineData("'Id':'wave',@", "[1].Id must be pack:entry.")]
    public void ParseRefusesNamingItemAndField(string? item, string message)
    {
        // A null item tests a top-level object; otherwise a valid first item is followed by the
        // bad one, so every message must say [1].
        string json = item is null ? "{}" : "[{'Id':'p:a',@},{" + item + "}]";
        Assert.Equal(message, Assert.Throws<StrictJsonException>(() => Parse(json)).Message);
    }

    [Theory]
    [InlineData("tactical", "left-arm FirstPerson Free False False False")]
    [InlineData("gesture", "upper FirstPerson Locked False True False")]
    [InlineData("dance", "full ThirdPerson Locked True True True")]
    public void PageDecidesDefaults(string page, string expected)
    {
        var d = Assert.Single(Parse("[{'Id':'p:a','Name':'n','Page':'" + page + "','Clip':'c'}]"));
        // Each page sets Body, View, Move, Loop, HideHeld and CancelOnHit as a group; for example
        // the dance page gives full, third person, locked and all three flags true.
        Assert.Equal(expected, $"{d.Body} {d.View} {d.Move} {d.Loop} {d.HideHeld} {d.CancelOnHit}");
    }

    [Fact]
    public void ValidateRefusesNaNFadeOut()
    {
        var d = Parse("[{'Id':'p:a',@}]")[0];
        d.FadeOut = float.NaN;
        // Validate returns the failing field, here FadeOut when it is NaN.
        Assert.Equal("FadeOut", EmoteRules.Validate(d)?.Field);
    }

    [Theory]
    [InlineData(PlayerMotion.Idle, EmoteMove.Locked, true, false)]
    [InlineData(PlayerMotion.Free, EmoteMove.Free, true, false)]
    [InlineData(PlayerMotion.Free, EmoteMove.Locked, false, false)]
    [InlineData(PlayerMotion.Ladder, EmoteMove.Free, false, true)]
    public void MotionStartsOrInterrupts(PlayerMotion motion, EmoteMove move, bool starts, bool interrupts)
    {
        Assert.Equal(starts, EmoteRules.CanStart(motion, move));
        Assert.Equal(interrupts, EmoteRules.Interrupts(motion));
    }

    [Fact]
    public void ToggleCountsOnlyInstalledFavourites()
    {
        // Eight installed favourites make the list full, so adding n is refused and leaves it
        // unchanged.
        var fav = L("abcdefgh");
        Func<string, bool> installed = id => id != "x";
        Assert.False(EmoteRules.Toggle(fav, "n", installed));
        Assert.Equal("abcdefgh", string.Concat(fav));
        Assert.True(EmoteRules.Toggle(fav, "a", installed)); // removal while full
        Assert.True(EmoteRules.Toggle(fav, "x", installed));
        // x is not installed, so it is kept in the list without taking one of the eight places,
        // which leaves room for n and gives a list of nine.
        Assert.True(EmoteRules.Toggle(fav, "n", installed)); // x takes no slot
        Assert.Equal("bcdefghxn", string.Concat(fav));
    }

    [Fact]
    public void RememberPutsMostRecentFirstBoundedToEight()
    {
        var r = new List<string>();
        // Nine ids are remembered newest first with a limit of eight, so a drops off the end.
        foreach (var id in L("abcdefghi")) Assert.True(EmoteRules.Remember(r, id));
        Assert.Equal("ihgfedcb", string.Concat(r));
        // Remembering the id already at the front reports no change, while d moves from fifth
        // place to the front.
        Assert.False(EmoteRules.Remember(r, "i"));
        Assert.True(EmoteRules.Remember(r, "d"));
        Assert.Equal("dihgfecb", string.Concat(r));
    }

    [Fact]
    public void FavouritePageKeepsThenRecentDistinctInstalledEight()
    {
        // Favourites come first (a, b, with x left out as not installed), then recent ids that are
        // not already on the page (c, d to h) until there are eight.
        var page = EmoteRules.FavouritePage(L("axb"), L("bcadefghij"), id => id != "x");
        Assert.Equal("abcdefgh", string.Concat(page));
    }

    [Fact]
    public void ArrangeOrdersPagesAndSlots()
    {
        var all = new[] { D("z", "misc"), D("b", "dance", 1), D("a", "dance", 1), D("c", "dance"), D("t", "tactical") };
        var pages = EmoteRules.Arrange(all, null, new List<string>());
        // Pages come in the order tactical, dance, misc, and within a page items are sorted by
        // slot and then by id, so c (slot 0) comes before a and b (both slot 1).
        Assert.Equal("tactical:t dance:cab misc:z", string.Join(" ", pages.Select(p => p.Page + ":" + Ids(p.Slots))));
    }

    [Fact]
    public void ArrangeLineupReordersPullsAndReportsUnknown()
    {
        var all = new[] { D("a", "dance"), D("b", "dance", 1), D("t", "tactical"), D("z", "misc") };
        var lineup = new Dictionary<string, string[]> { ["dance"] = new[] { "t", "b", "1", "b", "a" }, ["misc"] = new[] { "2" } };
        var problems = new List<string>();
        // A lineup replaces a page's contents with the listed ids: t is copied onto dance while it
        // stays on tactical, the repeated b is dropped, and misc, which lists only the unknown
        // "2", disappears with z.
        var pages = EmoteRules.Arrange(all, lineup, problems);
        Assert.Equal("tactical:t dance:tba", string.Join(" ", pages.Select(p => p.Page + ":" + Ids(p.Slots))));
        // Unknown ids are reported in lineup order.
        Assert.Equal(L("12").Select(n => $"the wheel file names {n}, which is not installed"), problems);
    }

    [Fact]
    public void ArrangeTrimsPageToEight()
    {
        // Slots run from 8 down to 0, so sorting gives i first, and trimming to eight drops a,
        // which is in slot 8.
        var all = L("abcdefghi").Select((id, i) => D(id, "gesture", 8 - i)).ToList();
        var problems = new List<string>();
        var page = Assert.Single(EmoteRules.Arrange(all, null, problems));
        Assert.Equal("ihgfedcb", Ids(page.Slots));
        Assert.Contains("9 actions", Assert.Single(problems));
    }

    [Fact]
    public void PairNeedsOfferAndRangeWithSlack()
    {
        var p = new EmotePair();
        p.Accept(5, 0);
        // An accepted action cannot pair; once Wait starts an offer, pairing needs a distance
        // below 2 (2f fails, 1.9f passes) and a true third argument, and only then is the partner
        // set.
        Assert.False(p.Pair(7, 1f, true));
        p.Wait(0);
        Assert.False(p.Pair(7, 2f, true));
        Assert.False(p.Pair(7, 1.9f, false));
        Assert.Equal((Phase.Offering, 0ul), (p.Now, p.Partner));
        Assert.True(p.Pair(7, 1.9f, true));
        Assert.Equal((Phase.Paired, 7ul), (p.Now, p.Partner));
    }

    [Fact]
    public void ExpiryDependsOnPhase()
    {
        var p = new EmotePair();
        // An offer from time 10 expires at 25, and Seal leaves it unchanged.
        p.Wait(10);
        p.Seal(); // only an accepted offer seals
        Assert.False(p.Expired(24.9f));
        Assert.True(p.Expired(25));
        // An accept at time 10 expires at 13; sealing it makes it Paired, which never expires, and
        // Clear resets the phase and partner.
        p.Accept(3, 10);
        Assert.False(p.Expired(12.9f));
        Assert.True(p.Expired(13));
        p.Seal();
        Assert.Equal(Phase.Paired, p.Now);
        Assert.False(p.Expired(1000));
        p.Clear();
        Assert.Equal((Phase.None, 0ul), (p.Now, p.Partner));
    }

    [Theory]
    [InlineData("Paired", 1f, 1f)]
    [InlineData("Paired", 2.25f, 2.3f)]
    [InlineData("Paired", 3.5f, 2f)]
    [InlineData("Paired", 4f, 2.5f)]
    [InlineData("Offering", 4f, 2f)]
    public void ClipTimeHoldsWobblesThenRunsOn(string phase, float elapsed, float expected) =>
        Assert.Equal(expected, ClipTime(Enum.Parse<Phase>(phase), elapsed, 2f), 3);
}
