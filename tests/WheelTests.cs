/*
 * The emote wheel is driven through key presses and look axes in the host: G holds it open, Reload
 * turns pages, look axes pick a slot and Interact stars the picked action. The pick only plays
 * when G is released, and the wheel file can reorder a page or break with an error.
 */
namespace ForgeEmote.Tests;

// The emote wheel screen, held open with its key (G) in the host.
public class WheelTests
{
    /// <summary>
    /// Opens the wheel and turns two pages, to page 3 of 4 or 2 of 3 depending on whether point is
    /// shown on page 1.
    /// </summary>
    private const string Gesture = "press G; press Reload; release Reload; press Reload; release Reload";

    [Fact]
    public void TheWheelPicksTurnsStarsAndPlaysOnRelease()
    {
        // The look axes pick slot 1 and Interact stars Rude, but point keeps playing until G is
        // released, when Rude replaces it.
        string output = new Host().Run("play point; press G; axis LookHorizontal 1; axis LookVertical 1; press Reload; release Reload; " +
            "press Reload; release Reload; press Interact; release Interact; state; release G; state");
        Assert.Contains("wheel page 2/4 tactical: 0=Point(point.png) >1=Halt(halt.png)\n", output);
        Assert.Contains("wheel page 3/4 gesture: 0=Wave(wave.png) >1=Rude(no icon)* 2=Clasp(clasp.png)\n", output);
        Assert.Equal(new[] { "playing base:point", "playing base:rude" }, Host.States(output).Select(state => state[..state.IndexOf(" elapsed")]));
    }

    [Fact]
    public void TheWheelFileReordersAPageAndNamesWhatIsMissing()
    {
        // The wheel file lists only clasp and wave, so Rude is left off the gesture page and the
        // unknown base:nope is logged.
        string output = new Host(("wheel.json", "{\"gesture\":[\"base:clasp\",\"base:wave\",\"base:nope\"]}")).Run(Gesture);
        Assert.Contains("[Error] ForgeEmote: the wheel file names base:nope, which is not installed.", output);
        Assert.Contains("wheel page 2/3 gesture: 0=Clasp(clasp.png) 1=Wave(wave.png)\n", output);
    }

    [Fact]
    public void AnUnreadableWheelFileKeepsTheFileOrder()
    {
        string output = new Host(("wheel.json", "{bad")).Run(Gesture);
        Assert.Contains("[Error] ForgeEmote: wheel.json cannot be read, the wheel keeps the file order", output);
        Assert.Contains("wheel page 2/3 gesture: 0=Wave(wave.png) 1=Rude(no icon) 2=Clasp(clasp.png)\n", output);
    }

    [Fact]
    public void ARefusedPickIsShown()
    {
        // The pick is a Locked action while the player is Free, so releasing G shows the refusal
        // before the wheel closes.
        string output = new Host().Run("motion free; " + Gesture + "; axis LookVertical 1; release G");
        Assert.Contains("wheel refused: the player is Free and the action is Locked\nwheel closed", output);
    }
}
