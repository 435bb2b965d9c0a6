namespace ForgeEmote;

// The clasp, as pure time so a frame counter can test it. One player offers
// and waits, the other accepts; once paired the shared clip holds, wobbles
// briefly and then runs on.
internal sealed class EmotePair
{
    // How near two players must be to pair.
    internal const float Range = 1.5f;

    // Where they meet, straight ahead.
    internal const float Gap = 1.2f;

    // How far either may move towards the other in one step.
    internal const float MaxStep = 0.6f;

    // How long an offer waits for a partner.
    internal const float WaitSeconds = 15f;

    // How long an accepted request waits before it lapses.
    internal const float AcceptSeconds = 3f;

    // Subtracted from the distance before the range test.
    internal const float Slack = 0.4f;

    // How long the wobble about the hold lasts once paired.
    internal const float ClaspSeconds = 1.5f;

    /// <summary>
    /// At 2 Hz over ClaspSeconds (1.5), the wobble makes three full rises from the hold up to hold
    /// + 0.3 and back.
    /// </summary>
    internal const float WobbleSpan = 0.3f;
    internal const float WobbleHz = 2f;

    /// <summary>
    /// Set by Wait and Accept and measured by Expired. Pair does not reset it.
    /// </summary>
    private float _since;

    // None: nobody is offering. Offering: we asked and wait for a partner.
    // Accepting: we were asked and run our twin as soon as we are near.
    // Paired: the twin runs.
    internal enum Phase : byte { None, Offering, Accepting, Paired }
    internal Phase Now { get; private set; }

    // The player this is about. Zero while none.
    internal ulong Partner { get; private set; }

    // Whether two players count as within range.
    internal static bool InRange(float distance, bool sameDimension)
        => sameDimension && distance <= Range;

    // Start an offer with no partner yet.
    internal void Wait(float now)
    {
        Now = Phase.Offering;
        Partner = 0;
        _since = now;
    }

    // Another player asked us: accept them.
    internal void Accept(ulong partner, float now)
    {
        Now = Phase.Accepting;
        Partner = partner;
        _since = now;
    }

    // A request reached us while our own offer was out: when in range, the
    // two offers pair. Returns true when that happened.
    internal bool Pair(ulong partner, float distance, bool sameDimension)
    {
        // The slack widens the range: a distance of 1.9 counts, since 1.9 - 0.4 = 1.5. If not in
        // range or not offering, the state is left as it was.
        if (!InRange(distance - Slack, sameDimension) || Now != Phase.Offering) return false;
        Now = Phase.Paired;
        Partner = partner;
        return true;
    }

    // An accepted offer, once near: the clip runs.
    internal void Seal() { if (Now == Phase.Accepting) Now = Phase.Paired; }

    /// <summary>
    /// Offering lapses after 15 s and Accepting after 3 s. None and Paired never expire.
    /// </summary>
    internal bool Expired(float now) => Now switch
    {
        Phase.Offering => now - _since >= WaitSeconds,
        Phase.Accepting => now - _since >= AcceptSeconds,
        _ => false,
    };

    internal void Clear()
    {
        Now = Phase.None;
        Partner = 0;
    }

    // The shared clip's time: held at the hold point while the pair forms,
    // played up to it, then a small wobble above it for ClaspSeconds, after
    // which the clip runs on shifted back by ClaspSeconds.
    internal static float ClipTime(Phase phase, float elapsed, float hold)
    {
        // While the pair forms, the clip is held at the hold point.
        if (phase is Phase.Offering or Phase.Accepting) return hold;
        if (elapsed <= hold) return elapsed;
        float held = elapsed - hold;
        // Continuous at both joins. With hold 2: elapsed 1 gives 1, elapsed 2.25 gives 2.3 (cos π
        // = -1), elapsed 3.5 gives 2 (cos 6π = 1, and 3.5 - 1.5 = 2), and elapsed 4 gives 2.5.
        if (held >= ClaspSeconds) return elapsed - ClaspSeconds;
        return hold + WobbleSpan * (0.5f - 0.5f * System.MathF.Cos(2f * System.MathF.PI * WobbleHz * held));
    }
}
