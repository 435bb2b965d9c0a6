/*
 * Pair actions and shared dances are tested by running two host scripts side by side and asserting
 * on each host's log. Meet gives both hosts the same files, and in the returned array the first
 * entry is Ann's log and the second is Bob's. Each test checks what one player's actions make the
 * other side show, such as highlights, prompts, warps, facing and stopped clips. Elapsed reads the
 * clip time out of a state line, so tests can tell whether a follower started at zero or joined an
 * action already under way.
 */
using static ForgeEmote.Tests.PlayerTests;

namespace ForgeEmote.Tests;

// Pair actions and following a dance, with two host processes: Ann offers at the origin.
public class PairTests
{
    /// <summary>
    /// Takes the number between "elapsed=" and the next space, so "playing base:dance elapsed=0.5
    /// view=third" gives 0.5; a line without "elapsed=" makes the [1] index throw.
    /// </summary>
    private static float Elapsed(string state) => float.Parse(state.Split("elapsed=")[1].Split(' ')[0]);

    /// <summary>
    /// Two separate Host instances get the same file set; Ann's script comes first, so output[0] is
    /// always hers and output[1] Bob's.
    /// </summary>
    private static string[] Meet(string ann, string bob, params (string, string)[] files) =>
        Host.Meet((new Host(files), ann, "--name Ann"), (new Host(files), bob, "--name Bob"));

    [Fact]
    public void AnOfferIsHeldWhileItWaitsAndLapses()
    {
        // The offer is still held 6 s after it starts and has lapsed by 15.5 s, which brackets the
        // 15 s offer expiry checked in RulesTests (Wait(10) expires at 25).
        var states = Host.States(new Host().Run("play clasp; wait 6; state; wait 9.5; state"));
        Assert.StartsWith("playing base:clasp", states[0]);
        Assert.StartsWith("idle", states[1]);
    }

    [Fact]
    public void AnOfferInRangeIsHighlightedAndMarkedOnTheWheel()
    {
        // Bob is checked three times: at 1.4 m the offer is highlighted, playing his own wave
        // clears it, and at 5,0,5 (about 7.07 m away) nothing is highlighted.
        var output = Meet("wait 1; play clasp; wait 4", "move 0 0 1.4; wait 1.5; highlight; press G; press Reload; release Reload; release G; " +
            "play wave; highlight; stop; move 5 0 5; wait 0.3; highlight");
        Assert.Equal(new[] { "highlight base:clasp", "highlight none", "highlight none" }, output[1].Split('\n').Where(line => line.StartsWith("highlight")));
        // The trailing "!" marks the offered action on the page the two Reload presses turn to.
        Assert.Contains("wheel page 2/3 gesture: 0=Wave(wave.png) 1=Rude(no icon) 2=Clasp(clasp.png)!", output[1]);
    }

    [Fact]
    public void AnsweringThePromptPairsAndMeets()
    {
        // Bob answers with Use; switching the language to de changes the prompt text, and he ends
        // up warped 1.2 m in front of Ann while she turns towards where he stood.
        var output = Meet("wait 1; play clasp; wait 6", "move 0 0 1.4; wait 1.5; language de; wait 0.3; press Use; wait 0.3; release Use; state; wait 5; state");
        Assert.Contains("prompt [E] Answer Clasp\n", output[1]);
        Assert.Contains("prompt [E] Handschlag erwidern\n", output[1]);
        Assert.Contains("warp Bob to 0.00,0.00,1.20", output[1]);
        Assert.Contains("face Ann towards 0.00,0.00,1.40", output[0]);
        var states = Host.States(output[1]);
        // The answer is checked to land inside a window rather than start at zero.
        Assert.True(Elapsed(states[0]) is > 1.2f and < 1.8f, states[0]);
        Assert.StartsWith("idle", states[1]);
    }

    [Fact]
    public void PlayingTheSameActionNearbyAnswersAndAnInterruptionEndsBoth()
    {
        // Ann stands half a metre up, where the meeting spot cannot be placed on the floor, so Bob only turns.
        var output = Meet("move 0 0.5 0; wait 1; play clasp; wait 1.5; motion jump; wait 1", "move 0 0 1.3; wait 1.5; play clasp; wait 1.5; state");
        // With no floor spot to warp to, Bob only turns towards Ann; her jump then interrupts her
        // and also stops Bob's clip.
        Assert.Contains("face Bob towards 0.00,0.50,0.00", output[1]);
        Assert.DoesNotContain("warp", output[1]);
        Assert.Contains("face Ann towards", output[0]);
        Assert.Contains("body Bob stops clasp.clip", output[1]);
        Assert.StartsWith("idle", Host.States(output[1])[0]);
    }

    [Fact]
    public void AnAcceptWithNoAnswerLapses()
    {
        // Ann does not show crude gestures, so she never answers Bob's accept of her crude offer.
        var pack = Pack(Item("x:hug", ",\"Pair\":true,\"Crude\":true,\"PairHold\":0.5"));
        // Only Ann's host has CrudeGestures off, so Bob's accept is shown on his side (the warp)
        // but gets no answer and lapses between the 2 s and 3.5 s states, while Ann keeps
        // offering.
        var output = Host.Meet((new Host(pack.Append(("settings.json", "{\"CrudeGestures\":false}")).ToArray()), "wait 1; play hug; wait 5; state", "--name Ann"),
            (new Host(pack), "move 0 0 1.4; wait 1.5; play hug; wait 2; state; wait 1.5; state", "--name Bob"));
        Assert.Contains("warp Bob", output[1]);
        var states = Host.States(output[1]);
        Assert.StartsWith("playing x:hug", states[0]);
        Assert.StartsWith("idle", states[1]);
        Assert.StartsWith("playing x:hug", Host.States(output[0])[0]);
    }

    [Fact]
    public void ADanceNearbyStartsOnTheirClock()
    {
        // At 7 m Bob's dance follows Ann's, which started a second earlier, so its elapsed is
        // already past 0.6; at 20 m it starts on its own clock near zero.
        var output = Meet("wait 1; play dance; wait 4", "move 0 0 7; wait 2; play dance; state; move 0 0 20; play dance; state; wait 1");
        var states = Host.States(output[1]);
        Assert.True(Elapsed(states[0]) > 0.6f, states[0]);
        Assert.True(Elapsed(states[1]) < 0.2f, states[1]);
    }
}
