/*
 * Runs two or three hosts together through Host.Meet, each with its own script, name and files,
 * and checks the printed text of each host; output[i] belongs to the i-th host passed in.
 */
using System.Text.RegularExpressions;
using static ForgeEmote.Tests.PlayerTests;

namespace ForgeEmote.Tests;

// Two or three host processes on this machine.
public class NetworkTests
{
    [Fact]
    public void AnotherPlayersActionsPlayOnTheirBody()
    {
        // Bob turns CrudeGestures off, so Ann's final rude action must never show for him. His 5
        // seconds outlast Ann's script: 1+0.5+0.5+0.5+0.3+0.3+1 = 4.1 s.
        var output = Host.Meet((new Host(), "wait 1; play dance; wait 0.5; play dance; wait 0.5; stop; wait 0.5; play wave; wait 0.3; motion jump; " +
            "wait 0.3; motion idle; play rude; wait 1", "--name Ann"), (new Host(("settings.json", "{\"CrudeGestures\":false}")), "wait 5", "--name Bob"));
        Assert.Matches(new Regex("(body Ann plays dance.clip.*){2}body Ann stops dance.clip.*body Ann plays wave.clip.*body Ann stops wave.clip", RegexOptions.Singleline), output[1]);
        Assert.DoesNotContain("rude.clip", output[1]);
    }

    [Fact]
    public void ALateJoinerSeesWhatPlaysOnceAndASilentPeerIsLogged()
    {
        // Ann plays dance before Bob has joined, yet Bob must see it exactly once. Carl runs
        // without the mod, so once he has stayed silent for more than 3 seconds Ann logs him once,
        // and never Bob.
        var output = Host.Meet((new Host(), "play dance; wait 6", "--name Ann"), (new Host(), "wait 5.5", "--name Bob"), (new Host(), "wait 5", "--name Carl --no-mod"));
        Assert.Single(Regex.Matches(output[1], "body Ann plays dance.clip"));
        Assert.Single(Regex.Matches(output[0], "Carl has not answered ForgeEmote"));
        Assert.DoesNotContain("Bob has not answered", output[0]);
    }

    [Fact]
    public void ActionListsAreComparedAndOtherClipsAreNotShown()
    {
        // Bob's host gets an extra x:extra action and its own packs/base/wave.clip, whose
        // different contents make his base:wave differ from Ann's.
        var copy = new Host(Pack(Item("x:extra")).Append(("packs/base/wave.clip", "9")).ToArray());
        var output = Host.Meet((new Host(), "wait 5", "--name Ann"), (copy, "wait 1; play wave; wait 0.5; play extra; wait 1", "--name Bob"));
        Assert.Contains("[Error] ForgeEmote: Bob has different clips for base:wave; these actions are refused both ways.", output[0]);
        Assert.Contains("ForgeEmote: Bob has 1 action(s) this side does not have; they are not shown here.", output[0]);
        Assert.Contains("ForgeEmote: Bob played base:wave but their copy has different clips; it is not shown.", output[0]);
        Assert.Contains("ForgeEmote: Bob played action #", output[0]);
        Assert.DoesNotContain("body Bob plays", output[0]);
        Assert.Contains("ForgeEmote: Ann does not have x:extra; they do not see these actions.", output[1]);
        Assert.Contains("ForgeEmote: Ann has different clips for base:wave", output[1]);
    }
}
