/*
 * Single-player behaviour is tested by running command scripts through one Host and matching its
 * log lines. Item and Pack build pack definition files, and PairTests imports them with a using
 * static. The tests cover loading and refusing definition files, how settings choose the view,
 * looking up actions by full or short id, favourites, the things that interrupt an action, the
 * orbit camera, arms clips, sounds, communication lines, pings, readback logging and clean-up at
 * level end and checkpoints.
 */
namespace ForgeEmote.Tests;

// The single player's jobs, run through the host as a player runs them.
public class PlayerTests
{
    /// <summary>
    /// Builds one definition object with the four required fields; extra is pasted inside the
    /// braces, so it has to begin with a comma.
    /// </summary>
    internal static string Item(string id, string extra = "") =>
        "{\"Id\":\"" + id + "\",\"Name\":\"n\",\"Page\":\"p\",\"Clip\":\"c.clip\"" + extra + "}";

    /// <summary>
    /// Puts every item into pack x's a.json, next to the c.clip file the items name.
    /// </summary>
    internal static (string, string)[] Pack(params string[] items) =>
        new[] { ("packs/x/a.json", "[" + string.Join(",", items) + "]"), ("packs/x/c.clip", "1") };

    [Fact]
    public void LoadRefusesABadFileWhole()
    {
        // a.json is refused whole because its second item has Slot 9, which is why the valid x:ok
        // never appears; b.json reuses a built-in id, c.json names a sound the pack lacks, and
        // only d.json loads.
        var host = new Host(("packs/x/a.json", "[" + Item("x:ok") + "," + Item("x:bad", ",\"Slot\":9") + "]"), ("packs/x/c.clip", "1"),
            ("packs/x/b.json", "[" + Item("base:wave") + "]"), ("packs/x/c.json", "[" + Item("x:clipless", ",\"Sound\":\"s.sound\"") + "]"),
            ("packs/x/d.json", "[" + Item("x:good") + "]"));
        string output = host.Run("list");
        Assert.Contains("[Error] ForgeEmote: refused x/a.json: [1].Slot must be from 0 to 7.", output);
        Assert.Contains("refused x/b.json: [0].Id base:wave is installed already.", output);
        Assert.Contains("refused x/c.json: [0].Sound names s.sound, which the pack does not hold.", output);
        Assert.DoesNotContain("emote x:ok", output);
        Assert.Contains("emote base:dance page=dance view=third loop=true sound=dance.sound pair=false body=full move=locked\n", output);
        Assert.Contains("emote x:good page=p view=first", output);
    }

    [Fact]
    public void ListShowsTheViewTheSettingsDecide()
    {
        // ThirdPerson false moves the dance page to first person, while ThirdPersonGestures true
        // moves gestures to third person.
        string output = new Host(("settings.json", "{\"ThirdPerson\":false,\"ThirdPersonGestures\":true}")).Run("list");
        Assert.Contains("emote base:dance page=dance view=first", output);
        Assert.Contains("emote base:wave page=gesture view=third", output);
    }

    [Fact]
    public void PlayFindsAnActionOrSaysWhyNot()
    {
        var host = new Host(Pack(Item("x:wave")));
        // A bare play picks base:point, and seq counts successful plays; "wave" is refused because
        // the short name matches both base:wave and x:wave; a Locked action is refused while the
        // player is Free or a game screen is open.
        string output = host.Run("play; stop; play halt; stop; play base:wave; stop; play wave; play nothing; motion free; play halt; motion idle; screen on; play dance");
        Assert.Contains("playing base:point seq=1 view=first sound=none", output);
        Assert.Contains("playing base:halt seq=2", output);
        Assert.Contains("playing base:wave seq=3 view=first sound=wave.sound", output);
        Assert.Contains("refused: wave matches base:wave, x:wave", output);
        Assert.Contains("refused: no action nothing", output);
        Assert.Contains("refused: the player is Free and the action is Locked", output);
        Assert.Contains("refused: a game screen is open", output);
    }

    [Fact]
    public void StopAndStateReportThePlayedAction()
    {
        // The second stop runs with nothing playing and adds no state line.
        var states = Host.States(new Host().Run("play dance; wait 0.5; state; stop; state; stop"));
        Assert.StartsWith("playing base:dance elapsed=0.5", states[0]);
        Assert.EndsWith(" view=third sound=playing body=full move=locked motion=Idle", states[0]);
        Assert.Equal("idle motion=Idle", states[1]);
    }

    [Fact]
    public void FavouritesFillOnePageAndLast()
    {
        // The eight pack items fill the favourites after wave is toggled on and off again (the
        // count goes back to 0/8), so the ninth request, dance, is refused and the full list is
        // shown.
        var host = new Host(Pack(Enumerable.Range(0, 8).Select(i => Item("x:a" + i)).ToArray()));
        string output = host.Run("favourite wave; favourite wave off; " + string.Join("; ", Enumerable.Range(0, 8).Select(i => "favourite a" + i)) + "; favourite dance");
        Assert.Contains("favourite base:wave on (1/8)", output);
        Assert.Contains("favourite base:wave off (0/8)", output);
        Assert.Contains("refused: favourites 8/8: x:a0 x:a1 x:a2 x:a3 x:a4 x:a5 x:a6 x:a7", output);
        Assert.Contains("favourites 8/8: x:a0", host.Run("favourites"));
    }

    [Fact]
    public void AnActionEndsOnWhatInterruptsIt()
    {
        // Eight states: the dance outlasts 3.5 s, then each following play is ended in turn by a
        // jump, drawing a weapon, a health change, an open screen, MoveForward, Interact, and
        // finally by the wave running to its end within 3 s.
        var states = Host.States(new Host().Run("play dance; wait 3.5; state; motion jump; state; motion idle; play dance; wield primary; state; " +
            "play dance; health 50; state; play dance; screen on; state; screen off; play halt; press MoveForward; state; release MoveForward; " +
            "play point; press Interact; state; release Interact; play wave; wait 3; state"));
        Assert.StartsWith("playing base:dance", states[0]);
        Assert.All(states.Skip(1), state => Assert.StartsWith("idle", state));
        Assert.Equal(8, states.Count);
    }

    [Fact]
    public void TheOrbitCameraFollowsTheLookAndBlendsBack()
    {
        // Half a second at look rate 30 turns the orbit to a three-digit yaw; after stop the
        // weight steps down from 1.0 through 0.5 to 0.0 over the next second before the camera
        // returns.
        string output = new Host().Run("play dance; axis LookHorizontal 30; wait 0.5; axis LookHorizontal 0; stop; wait 1");
        Assert.Matches(@"camera orbit yaw=[1-9]\d\d pitch=0 distance=2.5 weight=1.0", output);
        Assert.Matches(@"stopped base:dance\n> wait 1\ncamera orbit .*weight=0.5\ncamera orbit .*weight=0.0\ncamera returned", output);
    }

    [Fact]
    public void AFirstPersonActionPlaysItsArmsClip()
    {
        string output = new Host().Run("play point; wait 2");
        // Point is first person, so the body clip runs on 3 bones beside an arms clip, and no
        // camera line appears.
        Assert.Matches(@"body Player plays point.clip at 0.00 on 3 bones\narms play point-arms.clip\n", output);
        Assert.Contains("arms stop", output);
        Assert.DoesNotContain("camera", output);
    }

    [Fact]
    public void TheSoundPlaysAndStops()
    {
        string output = new Host().Run("play wave; stop");
        Assert.Contains("sound wave.sound plays at 0.00,0.00,0.00 from 0.00\nplaying base:wave", output);
        Assert.Contains("sound wave.sound stops\nstopped base:wave", output);
    }

    [Fact]
    public void TheCommunicationLineIsSaidOrLoggedOnce()
    {
        string output = new Host(Pack(Item("x:mute", ",\"Comms\":99"))).Run("play point; play mute; play mute");
        Assert.Contains("comms Player says line 12", output);
        Assert.Single(output.Split('\n'), line => line == "[Error] ForgeEmote: the game has no communication line 99 or its menu is not up (x:mute).");
    }

    [Fact]
    public void ThePingIsPlacedWhereThePlayerAims()
    {
        // Looking down and forward along z puts the ping on the z axis in front of the player.
        Assert.Contains("ping by Player at 0.00,0.00,1.60", new Host().Run("look 0 -1 1; play point"));
    }

    [Fact]
    public void ReadbacksAreLoggedAtStartEndAndAfter()
    {
        // The Readback setting logs a line when the action starts, when it ends, and once more in
        // the following 1.2 s.
        string output = new Host(("settings.json", "{\"Readback\":true}")).Run("play wave; stop; wait 1.2");
        Assert.Matches(@"\[Info\] ForgeEmote readback start base:wave hipY=1.000 footLowY=0.050 .* playing=True motion=Idle view=first", output);
        Assert.Contains("ForgeEmote readback end base:wave", output);
        Assert.Contains("ForgeEmote readback after base:wave", output);
    }

    [Fact]
    public void LevelEndAndCheckpointCleanUp()
    {
        // Both levelend and checkpoint stop a running dance and return the camera, so "camera
        // returned" appears twice.
        string output = new Host().Run("play dance; wait 0.2; levelend; state; play dance; wait 0.2; checkpoint; state");
        Assert.Equal(new[] { "idle motion=Idle", "idle motion=Idle" }, Host.States(output));
        Assert.Equal(2, output.Split("camera returned").Length - 1);
    }
}
