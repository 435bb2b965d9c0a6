using ForgeEmote.Api;
using ForgeVisual;
using Player;
using UnityEngine;

namespace ForgeEmote;

internal static partial class EmoteRunner
{
    private sealed partial class PlayedBody
    {
        /// <summary>Binds the agent's body joints; false while the agent has no body that can play.</summary>
        internal bool Bind(PlayerAgent agent)
        {
            _agent = agent.Pointer;
            _joints = Models.Body(agent);
            return _joints != null;
        }
    }

    /// <summary>Once a frame: warming, waiting announcements, the answer prompt, and what ends or pins a clip.</summary>
    internal static void Update()
    {
        PlayerAgent? local = ForgeCore.Players.Local;
        if (local == null || local.WasCollected) { return; }
        Warm(local);
        if (_anyWaiting) { RetryWaiting(); }
        AnswerPrompt(local);
        if (_current != null)
        {
            EmoteDefinition definition = _current.Definition;
            if (Interrupted(ForgeCore.Players.Motion(local), definition) || Link.Expired(Time.time)) { StopLocal(); }
            else
            {
                if (definition.Pair) { Body.Hold(EmotePair.ClipTime(Link.Now, Elapsed, definition.PairHold)); }
                // A clip that does not loop ends the action when it ends.
                if (!definition.Loop && !Body.Playing) { StopLocal(); }
            }
        }
        foreach (Watched other in Others.Values)
        {
            if (other.Pair && other.Shown != 0) { other.Body.Hold(EmotePair.ClipTime(other.Phase, Time.time - other.Start, other.Hold)); }
        }
        // The third readback, a second after the end.
        if (_readAt > 0f && Time.time >= _readAt)
        {
            _readAt = 0f;
            Read("after", local, _readId);
        }
    }
}
