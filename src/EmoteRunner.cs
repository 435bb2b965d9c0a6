using System;
using System.Collections.Generic;
using UnityEngine;
using Agents;
using ForgeAudio;
using ForgeCore;
using ForgeEmote.Api;
using ForgeVisual;
using ForgeUI;
using Player;
using SNetwork;

namespace ForgeEmote;

/// <summary>Plays recipe entries on this client, and shows other players' entries on their body models.</summary>
internal static partial class EmoteRunner
{
    private sealed partial class PlayedBody
    {
        private nint _agent;
        private JointPlayer? _joints;
        private JointTrack _track;

        /// <summary>Backpack and held item hidden while the clip plays, so they do not show inside the models.</summary>
        private HeldHiding? _held;
        private AudioHandle? _sound;
        internal bool Playing => _track.Playing;
        internal bool SoundPlaying => _sound != null && _sound.State != PlaybackState.Released;

        /// <summary>
        /// A body with no joints yet counts as bound when the agent matches; once bound, it also
        /// needs its root to be alive.
        /// </summary>
        internal bool Bound(PlayerAgent agent) =>
            _agent == agent.Pointer && (_joints == null || (_joints.Root != null && !_joints.Root.WasCollected));

        /// <summary>Plays an entry's clip from <paramref name="start"/> on the bone set chosen by <paramref name="mask"/>.</summary>
        internal bool Play(PlayerAgent agent, Api.Emotes.Entry entry, JointMask mask, float start)
        {
            // The props from a previous clip are handed back before a new one may hide them again.
            _held?.Dispose();
            _held = null;
            if (!Bind(agent)) { return false; }
            Api.EmoteDefinition definition = entry.Definition;
            JointPlayback playback = new JointPlayback(start, definition.Loop, mask, 1f, definition.FadeIn, definition.FadeOut);
            // The previous clip blends into the new one over CrossFade seconds.
            _track = _joints!.CrossFade(ref _track, entry.Clip, ref playback, CrossFade);
            if (definition.HideHeld) { _held = Models.HideHeld(agent); }
            // The previous sound fades out over the same time.
            _sound?.Stop(CrossFade);
            _sound = entry.PlaySound(agent, start);
            return true;
        }

        internal string Readout(PlayerAgent agent)
        {
            if (_joints == null || _joints.Root == null || _joints.Root.WasCollected) { return "no-body"; }
            Transform? pelvis = _joints.Bone(0);
            if (pelvis == null || pelvis.WasCollected) { return "no-body"; }
            // All heights are given relative to the agent's feet position.
            float origin = agent.Position.y;
            float low = float.MaxValue;
            foreach (int bone in new[] { 3, 6 })
            {
                Transform? foot = _joints.Bone(bone);
                // If neither foot bone is found, low stays at float.MaxValue.
                if (foot != null && !foot.WasCollected) { low = MathF.Min(low, foot.position.y); }
            }
            float eye = agent.EyePosition.y - origin;
            bool sync = agent.SyncIK != null && !agent.SyncIK.WasCollected && agent.SyncIK.IsEnabled();
            return "hipY=" + (pelvis.position.y - origin).ToString("0.000") +
                   " footLowY=" + (low - origin).ToString("0.000") +
                   " bodyRootY=" + (_joints.Root.position.y - origin).ToString("0.000") +
                   " bodyScale=" + _joints.Root.lossyScale.y.ToString("0.000") +
                   " eyeY=" + eye.ToString("0.000") +
                   " agentY=" + origin.ToString("0.000") +
                   " syncIk=" + sync + " playing=" + Playing;
        }

        /// <summary>Pins the clip at <paramref name="clipTime"/>.</summary>
        internal void Hold(float clipTime) => _track.Seek(clipTime);

        internal void Stop(float fade)
        {
            _track.Stop(fade);
            _sound?.Stop(fade);
            _sound = null;

            // Hands the hidden props back.
            _held?.Dispose();
            _held = null;
        }
    }

    private sealed class Watched
    {
        internal uint Shown;

        /// <summary>Which of the shown announcements was last played, so a restatement can be told from a new one.</summary>
        internal byte ShownSeq;

        /// <summary>True when an announcement was seen before this client knew its player.</summary>
        internal bool Waiting;
        internal readonly PlayedBody Body = new();
        internal EmotePair.Phase Phase;
        internal ulong Partner;
        internal float Start;
        internal float Hold;
        internal bool Pair;
    }

    private struct State
    {
        internal uint Id;
        internal byte Seq;
        internal byte Phase;
        internal ulong Partner;
    }

    private const float QuickFade = 0.1f;
    private const float CrossFade = 0.15f;
    private const float FollowRange = 8f;

    /// <summary>Prompt that answers an offered pair.</summary>
    private static InteractPrompt? _prompt;
    private static Api.Emotes.Entry? _promptFor;
    private static bool _promptUp;
    private static bool _useWas, _useHeld;
    private static byte _seq;
    private static int _warm;
    private static bool _bindPending;
    private static bool _watching;
    private static bool _anyWaiting;
    private static Api.Emotes.Entry? _current;
    private static float _began;
    private static Player.InventorySlot _wielded;
    private static float _health;
    private static PlayerInventoryBase? _inventory;
    private static FirstPersonArms? _arms;
    private static PlayerAgent? _local;
    private static CameraLease? _lease;
    private static InputLease? _input;
    private static OwnBodyView? _own;
    private static float _yaw;
    private static float _pitch;
    private static float _readAt;
    internal static void Load()
    {
        NetChannel net = Net.Open("EvtaNix.ForgeEmote");
        _slot = net.PlayerState<State>("state");
        _slot.Changed += Seen;
        EmotePeers.Load(net, player =>
        {
            // A peer that loads after announcing gets its current state played.
            if (_slot.TryGet(player, out State _, out _)) { Seen(player, true); }
        });
        net.Refused += (player, reason) => Plugin.Logger.Error("ForgeEmote " + NameOf(player) + " does not match: " + reason);
        net.PeerSilent += player => Plugin.Logger.ErrorOnce("ForgeEmote: " + NameOf(player) +
            " has not answered ForgeEmote (not installed, still loading, or another version); they may not see your actions.");
        _prompt = UIKit.Mod("EvtaNix.ForgeEmote").AddInteractPrompt("Answer");
        // Forces the answer prompt text to be rebuilt in the new language.
        UIKit.LanguageChanged += () => _promptFor = null;
        GameEvents.LevelEnded += Cleanup;
        GameEvents.CheckpointReloaded += Cleanup;
    }

    /// <summary>Name used in messages; falls back to the numeric id when the peer is not bound yet.</summary>
    internal static string NameOf(ulong player)
    {
        PlayerAgent? agent = AgentOf(player);
        return agent != null ? agent.PlayerName : player.ToString();
    }

    private static PlayerAgent? AgentOf(ulong player) => Level.PlayerByLookup(player);

    /// <summary>
    /// Starts an entry on the local player and announces it; returns why it could not start, or null.
    /// </summary>
    internal static string? Start(Api.Emotes.Entry entry)
    {
        PlayerAgent? local = Players.Local;
        if (local == null || local.WasCollected) { return "no local player"; }
        EmoteDefinition definition = entry.Definition;
        PlayerMotion motion = Players.Motion(local);
        if (!EmoteRules.CanStart(motion, definition.Move)) { return "the player is " + motion + " and the action is " + definition.Move; }

        // A game screen owns the mouse.
        if (UIKit.GameScreenOpen) { return "a game screen is open"; }
        // The offer is looked for before Link is cleared and the local announcement changes.
        ulong offerer = definition.Pair ? Offerer(local, entry) : 0;

        // A dance joins one a nearby player is already doing, on their clock, so the two bodies move as one.
        float? synced = definition.Pair ? null : Follow(local, entry);
        // Pair entries start their clip PairHold seconds in: at Time.time 100 with PairHold 1.5
        // the start is 98.5, so the body is 1.5 s into the clip at once and Elapsed reads 1.5.
        float start = synced ?? (definition.Pair ? Time.time - definition.PairHold : Time.time);
        bool thirdPerson = ThirdPerson(definition);
        if (!Body.Play(local, entry, thirdPerson ? entry.Mask : entry.FirstPersonMask, start)) { return "the body cannot play clips"; }
        _local = local;
        _current = entry;
        _began = start;
        // These readings are the baselines Interrupted compares against.
        _damage = local.Damage;
        _inventory = local.Inventory;
        _wielded = _inventory == null ? Player.InventorySlot.None : _inventory.WieldedSlot;
        _health = _damage.Health;
        // No state from an earlier pair carries into this one.
        Link.Clear();
        if (definition.Pair) { StartPair(local, offerer); }
        // Every start increments Seq, so peers replay a restart of the same entry.
        _slot.Publish(new State
        {
            Id = entry.NetId, Seq = ++_seq, Phase = (byte)Link.Now, Partner = Link.Partner,
        }, start);
        EmoteWheel.Used(definition.Id);

        // First person plays the entry's first person clip on the arms, when it has one.
        if (thirdPerson)
        {
            // A local action replaces anything left over on the arms.
            _arms?.Stop();
            EnterView(local);
        }
        else
        {
            EndView();
            if (entry.FirstPerson == null) { _arms?.Stop(); }
            else
            {
                BindArms(local);
                JointPlayback playback = new JointPlayback(start, definition.Loop, null, 1f,
                    definition.FadeIn, definition.FadeOut);
                _arms?.Play(entry.FirstPerson, ref playback, entry.Definition.HideHeld);
            }
        }

        Read("start", local, entry.Definition.Id);
        // Comms 0 means no communication line.
        if (definition.Comms != 0 && !Comms.Say(local, definition.Comms, null))
        {
            Plugin.Logger.ErrorOnce("ForgeEmote: the game has no communication line " + definition.Comms +
                " or its menu is not up (" + entry.Definition.Id + ").");
        }
        Vector3 pinned = default;
        if (definition.Ping && UIKit.AimPoint(ref pinned)) { UIKit.Ping(local, pinned); }
        return null;
    }

    /// <summary>Entry the local player last started; null once ended.</summary>
    internal static Api.Emotes.Entry? Current => _current;

    /// <summary>Announcement counter; shared by the local player's actions and captions.</summary>
    internal static byte Seq => _seq;

    /// <summary>Seconds since the local player's announcement; zero when none is playing.</summary>
    internal static float Elapsed => _current == null ? 0f : Time.time - _began;

    /// <summary>True when the local player is seen from outside; false for first person.</summary>
    internal static bool ThirdPersonView => _lease != null;

    /// <summary>True while the local player's own sound is still playing.</summary>
    internal static bool SoundPlaying => Body.SoundPlaying;

    /// <summary>Ends the local player's playing entry.</summary>
    internal static void StopLocal() => Stop(CrossFade, false);

    internal static bool ThirdPerson(EmoteDefinition definition) =>
        (definition.View == EmoteView.ThirdPerson && Plugin.ThirdPerson.Value) ||
        (definition.Page == "gesture" && Plugin.ThirdPersonGestures.Value);

    /// <summary>
    /// Pairs the local player: answers the offer of <paramref name="offerer"/> when that player is known,
    /// otherwise waits for an answer.
    /// </summary>
    private static void StartPair(PlayerAgent local, ulong offerer)
    {
        PlayerAgent? other = offerer == 0 ? null : AgentOf(offerer);
        // An offerer that cannot be resolved leaves the local player offering.
        if (other == null) { Link.Wait(Time.time); return; }
        Link.Accept(offerer, Time.time);
        Meet(local, other);
    }

    /// <summary>A nearby player whose instance of this entry is waiting for an answer.</summary>
    private static ulong Offerer(PlayerAgent local, Api.Emotes.Entry entry)
    {
        foreach ((ulong player, Watched other) in Others)
        {
            if (other.Shown != entry.NetId || other.Phase != EmotePair.Phase.Offering) { continue; }
            PlayerAgent? agent = AgentOf(player);
            if (agent != null && Near(local, agent)) { return player; }
        }
        return 0;
    }

    /// <summary>Turns an accepted pair face to face, so the models meet instead of standing where they spawned.</summary>
    private static void Meet(PlayerAgent local, PlayerAgent other)
    {
        Vector3 axis = local.Position - other.Position;
        axis.y = 0f;
        // Players closer than 1 cm have no usable direction, so the local player only turns.
        if (axis.sqrMagnitude < 0.0001f) { Players.Face(local, other.Position); return; }
        axis = Vector3.Normalize(axis);
        // The meeting spot is 1.2 m from the other player along the line between them. A warp
        // happens only if that spot is within 0.6 m of the local player and snaps to ground within
        // 0.4 m.
        Vector3 spot = other.Position + axis * EmotePair.Gap;
        Vector3 placed = default;
        if (Vector3.Distance(spot, local.Position) <= EmotePair.MaxStep && Level.TrySnap(spot, 0.4f, ref placed) &&
            !Level.Blocked(local.Position, placed) &&
            Players.Warp(local, local.DimensionIndex, placed, -axis, WarpMode.Clear).Accepted)
        {
            return;
        }

        // Too near a wall to move there; keeping the spot and facing each other still puts the models on one line.
        Players.Face(local, other.Position);
    }

    private static float Distance(PlayerAgent local, PlayerAgent other) => Vector3.Distance(local.Position, other.Position);

    private static bool SameDimension(PlayerAgent local, PlayerAgent other) =>
        local.DimensionIndex == other.DimensionIndex;

    private static bool Near(PlayerAgent local, PlayerAgent other) =>
        EmotePair.InRange(Distance(local, other), SameDimension(local, other));

    /// <summary>
    /// The pair entries a nearby player is offering right now. Empty while the local player is performing, so the
    /// wheel does not offer an answer that could not be taken. One instance is reused.
    /// </summary>
    internal static HashSet<string> Answers(PlayerAgent local)
    {
        Answerable.Clear();
        if (_current != null) { return Answerable; }
        foreach ((ulong player, Watched other) in Others)
        {
            if (other.Phase != EmotePair.Phase.Offering) { continue; }
            Api.Emotes.Entry? entry = Api.Emotes.Find(other.Shown);
            if (entry == null || !entry.Definition.Pair) { continue; }
            PlayerAgent? agent = AgentOf(player);
            if (agent != null && Near(local, agent)) { Answerable.Add(entry.Definition.Id); }
        }
        return Answerable;
    }

    /// <summary>Stops watching once nobody is playing; the next arrival turns it back on.</summary>
    private static void WatchIfAny()
    {
        // The first player still shown keeps watching on.
        foreach (Watched other in Others.Values) { if (other.Shown != 0) { return; } }
        Watching(false);
    }

    private static readonly EmotePair Link = new();
    private static readonly HashSet<string> Answerable = new();
    private static string _promptText = "";
    private static string _promptKey = "";

    private static PlayerStateSlot<State> _slot = null!;

    /// <summary>Binds the first person arms, again only once they are gone.</summary>
    private static void BindArms(PlayerAgent local)
    {
        if (_arms == null || !_arms.Alive) { _arms = Models.BindFirstPersonArms(local); }
    }
    private static int _agentCount = -1;
    private static readonly Dictionary<ulong, Watched> Others = new();
    private static readonly PlayedBody Body = new();
    private static Dam_PlayerDamageBase? _damage;
    private static string _readId = "";

    /// <summary>
    /// Starts a dance another player is doing near enough, with the clock they started it on, so the two bodies are on
    /// the same beat; returns null when the local player starts it on their own.
    /// </summary>
    private static float? Follow(PlayerAgent local, Api.Emotes.Entry entry)
    {
        if (entry.Definition.Page != "dance") { return null; }
        foreach ((ulong player, Watched other) in Others)
        {
            // The announced start time is that player's clock, so both clips stand at the same
            // time.
            if (other.Shown != entry.NetId || !other.Body.Playing || !_slot.TryGet(player, out State _, out float started)) { continue; }
            PlayerAgent? agent = AgentOf(player);
            // A dance is followed only from within FollowRange, 8 m.
            if (agent != null && Vector3.Distance(agent.Position, local.Position) <= FollowRange) { return started; }
        }
        return null;
    }

    /// <summary>Takes the camera and the look input, and shows the local player's own body.</summary>
    private static void EnterView(PlayerAgent local)
    {
        // A new third-person start during the blend back keeps the lease instead of letting
        // LateUpdate return it.
        _leaving = false;
        // A view already held keeps its orbit angles.
        if (_lease != null) { return; }
        _lease = CameraLease.Take("EvtaNix.ForgeEmote");
        _input = InputLease.Take("EvtaNix.ForgeEmote");
        _input.Block(InputAction.LookHorizontal, InputAction.LookVertical);
        Vector3 look = Quaternion.LookRotation(local.TargetLookDir).eulerAngles;
        _yaw = look.y;
        // DeltaAngle maps the pitch into -180..180 before clamping, so 350 degrees becomes -10
        // instead of clamping to 60.
        _pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, look.x), -30f, 60f);
        _own = Models.ShowOwnBody(local);
    }

    /// <summary>Ends the local player's entry; a cut returns the view at once.</summary>
    private static void Stop(float fade, bool cut)
    {
        if (_current == null) { return; }
        // The id is kept for the end readback before _current is cleared.
        _readId = _current.Definition.Id;
        _current = null;
        // The pair state is dropped before the body stops, so Forget and Pairing no longer see a
        // partner.
        Link.Clear();
        Body.Stop(fade);
        if (Plugin.Readback.Value && _local != null)
        {
            Read("end", _local, _readId);
            _readAt = Time.time + 1f;
        }

        // Tells the peers the entry has ended.
        _slot.Clear();

        if (cut) { _arms?.Stop(); }
        else { _arms?.Stop(fade); }

        // Otherwise the view is returned from LateUpdate once the camera has blended back.
        if (cut || _lease == null) { EndView(); return; }
        _leaving = true;
    }

    private static void Read(string when, PlayerAgent local, string id)
    {
        if (!Plugin.Readback.Value) { return; }
        Plugin.Info.LogInfo("ForgeEmote readback " + when + " " + id + " " + Body.Readout(local) +
                            " motion=" + Players.Motion(local) + " view=" + (_lease != null ? "third" : "first"));
    }

    /// <summary>True while the camera blends back before it is returned.</summary>
    private static bool _leaving;

    /// <summary>Returns the camera and restores it; safe to call repeatedly.</summary>
    private static void EndView()
    {
        _input?.Dispose();
        _input = null;
        _lease?.Dispose();
        _lease = null;
        _own?.Dispose();
        _own = null;
        _leaving = false;
    }

    private static void Cleanup()
    {
        // Stop does nothing when no entry plays, so EndView still runs after it to return a view
        // left over from a blend back.
        Stop(0f, true);
        EndView();
        _local = null;
        _damage = null;
        _inventory = null;
        Link.Clear();
        foreach (Watched other in Others.Values) { other.Body.Stop(0f); }
        Others.Clear();
        _anyWaiting = false;
        // Both arm and body warming start over on the next level.
        _warm = 0;
        _agentCount = -1;
        Watching(false);
    }

    // Listens for other players' motion changes only while someone is shown.
    private static void Watching(bool on)
    {
        // Repeated calls do not add the handler twice.
        if (on == _watching) { return; }
        _watching = on;
        if (on) { Players.MotionChanged += MotionChanged; }
        else { Players.MotionChanged -= MotionChanged; }
    }

    private static void Warm(PlayerAgent local)
    {
        if (_warm < 2 && _current == null)
        {
            // The first call binds the local body and the second binds the arms. The second call
            // waits without counting until the arms are ready. Warming runs only while no entry is
            // playing.
            if (_warm == 0) { Body.Bind(local); } else { if (!Models.FirstPersonArmsReady(local)) { return; } BindArms(local); }
            _warm++;
            return;
        }

        Il2CppSystem.Collections.Generic.List<PlayerAgent>? agents = PlayerManager.PlayerAgentsInLevel;
        if (agents == null) { return; }
        int count = agents.Count;
        // A change in the player count triggers a new pass over all agents; -1 forces one after
        // Cleanup.
        if (count != _agentCount) { _agentCount = count; _bindPending = true; }
        if (!_bindPending) { return; }
        _bindPending = false;
        for (int i = 0; i < count; i++)
        {
            PlayerAgent agent = agents[i];
            if (agent == null || agent.WasCollected || agent.IsLocallyOwned) { continue; }
            SNet_Player? owner = agent.Owner;
            if (owner == null) { continue; }
            ulong key = owner.Lookup;
            if (!Others.TryGetValue(key, out Watched? other)) { Others.Add(key, other = new Watched()); }
            // Binds at most one body per call and leaves _bindPending set, so the next call goes
            // on with the remaining players.
            if (!other.Body.Bound(agent)) { other.Body.Bind(agent); _bindPending = true; return; }
        }
    }

    /// <summary>
    /// Whether something ended this entry: a state that forbids it, the held item changed, damage taken, a game
    /// screen, or a key that ends it.
    /// </summary>
    private static bool Interrupted(PlayerMotion motion, EmoteDefinition definition)
    {
        if (EmoteRules.Interrupts(motion) || UIKit.GameScreenOpen) { return true; }
        // A null inventory counts as slot 0 and is compared with the slot recorded at start.
        if ((_inventory == null ? 0 : (int)_inventory.WieldedSlot) != (int)_wielded) { return true; }
        if (definition.CancelOnHit)
        {
            // Start sets _damage, so it is not null here. A drop below the last reading ends the
            // entry, while healing becomes the new baseline: 80 then 90 is kept, and 85 afterwards
            // ends it.
            float health = _damage!.Health;
            if (health < _health) { return true; }
            _health = health;
        }

        bool held = definition.Move == EmoteMove.Locked;

        // A locked entry ends once the player can no longer hold still.
        if (held && !EmoteRules.CanStart(motion, EmoteMove.Locked)) { return true; }

        // While the wheel holds the input, no key ends the entry.
        if (EmoteWheel.HoldsInput) { return false; }

        // The use press that answered a pair is ignored until it is released.
        if (_useHeld) { _useHeld = InputLease.Down(InputAction.Use); }

        // A locked entry ends on an action key or on movement; any other entry on interact or reload.
        if (held) { return GameActionKey(_useHeld) || Moving(); }
        return InputLease.Down(InputAction.Interact) || InputLease.Down(InputAction.Reload);
    }

    /// <summary>True when one of the game's action keys is down; the use key can be left out.</summary>
    private static bool GameActionKey(bool ignoreUse = false) =>
        InputLease.Down(InputAction.FocusState) || InputLease.Down(InputAction.CommunicationMenu) ||
        (!ignoreUse && InputLease.Down(InputAction.Use)) || InputLease.Down(InputAction.Interact) ||
        InputLease.Down(InputAction.Reload);

    /// <summary>
    /// Offers the answer to a pair a nearby player started: one prompt while an offer is in reach, answered with the
    /// use key.
    /// </summary>
    private static void AnswerPrompt(PlayerAgent local)
    {
        Api.Emotes.Entry? shown = null;
        foreach ((ulong player, Watched other) in Others)
        {
            if (other.Phase != EmotePair.Phase.Offering) { continue; }
            Api.Emotes.Entry? entry = Api.Emotes.Find(other.Shown);
            if (entry == null) { continue; }
            PlayerAgent? agent = AgentOf(player);
            if (agent == null || !Near(local, agent)) { continue; }
            shown = entry;
            break;
        }
        if (shown == null || EmoteWheel.IsOpen || UIKit.GameScreenOpen ||
            (local.Interaction != null && local.Interaction.HasWorldInteraction) ||
            !EmoteRules.CanStart(Players.Motion(local), shown.Definition.Move))
        {
            _promptUp = false;
            _prompt?.Hide();
            return;
        }
        // The text is rebuilt only when the offered entry changes; a language change clears
        // _promptFor to force a rebuild.
        if (!ReferenceEquals(_promptFor, shown))
        {
            _promptFor = shown;
            _promptText = UIKit.Mod("EvtaNix.ForgeEmote").Text("pair.answer", shown.Texts.Text(shown.Definition.Name));
            _promptKey = "[" + UIKitKeys.Binding(InputAction.Use, "E") + "]";
        }
        _prompt?.Show(_promptText, _promptKey);
        bool down = InputLease.Down(InputAction.Use);
        // A press counts only on the frame the key goes down, and only if the prompt was already
        // up on the previous call.
        bool pressed = down && !_useWas && _promptUp;
        _useWas = down;
        _promptUp = true;
        if (!pressed) { return; }

        // The use key stays held after answering, so the same press does not also end the entry it starts.
        _prompt?.Hide();
        _useHeld = true;
        // A failed start leaves nothing to protect, so the held press is no longer ignored.
        if (Start(shown) != null) { _useHeld = false; }
    }

    private static bool Moving() =>
        InputLease.Down(InputAction.MoveForward) || InputLease.Down(InputAction.MoveBackwards) ||
        Mathf.Abs(InputLease.Axis(InputAction.MoveHorizontal)) > QuickFade || Mathf.Abs(InputLease.Axis(InputAction.MoveVertical)) > QuickFade;

    /// <summary>
    /// Places the orbit camera around the local player each frame, and returns it once the blend back has ended or
    /// the camera or the player is gone.
    /// </summary>
    internal static void LateUpdate()
    {
        if (_lease == null) { return; }
        // A lease taken away elsewhere, or a lost player, returns the view without blending.
        if (!_lease.IsHeld || _local == null || _local.WasCollected)
        {
            EndView();
            return;
        }

        // The look input orbits the camera, unless the wheel holds the input.
        if (!_leaving && Plugin.Orbit.Value && !EmoteWheel.HoldsInput)
        {
            _yaw += InputLease.Axis(InputAction.LookHorizontal);
            _pitch = Mathf.Clamp(_pitch - InputLease.Axis(InputAction.LookVertical), -30f, 60f);
        }
        Vector3 lookAt = _local.EyePosition + ForgeCore.Vec.Up * Plugin.Height.Value;
        float weight = _lease.Orbit(lookAt, _yaw, _pitch, Plugin.Distance.Value, Plugin.Shoulder.Value, Plugin.BlendSeconds.Value, _leaving);
        // The view is returned only once the blend back has reached zero weight.
        if (_leaving && weight <= 0f) { EndView(); }
    }

    /// <summary>Begins, ends or changes what another player is shown. A refused entry is ended; and a restatement
    /// of an entry already shown replays nothing.</summary>
    private static void Seen(ulong player, bool active)
    {
        if (!Others.TryGetValue(player, out Watched? other)) { Others.Add(player, other = new Watched()); }
        // Cleared on every announcement and set again only if the player still cannot be resolved.
        other.Waiting = false;
        if (!active || !_slot.TryGet(player, out State state, out float start))
        {
            Forget(player, other, CrossFade);
            return;
        }
        // The same id with the same Seq is a restatement; a replay of the same entry carries a new
        // Seq and plays again.
        if (state.Id == other.Shown && state.Seq == other.ShownSeq) { return; }
        Api.Emotes.Entry? entry = Api.Emotes.Find(state.Id);
        // Ended when the peer does not show this id, the id has no entry here, or crude gestures
        // are turned off.
        if (!EmotePeers.Shows(player, state.Id) || entry == null || (entry.Definition.Crude && !Plugin.CrudeGestures.Value))
        {
            Forget(player, other, CrossFade);
            return;
        }
        PlayerAgent? agent = AgentOf(player);
        // Unknown players are marked Waiting and retried by RetryWaiting; nothing is stored as
        // shown until the agent resolves.
        if (agent == null) { other.Waiting = _anyWaiting = true; return; }
        other.Shown = state.Id;
        other.ShownSeq = state.Seq;
        other.Pair = entry.Definition.Pair;
        other.Hold = entry.Definition.PairHold;
        other.Phase = (EmotePair.Phase)state.Phase;
        other.Partner = state.Partner;
        other.Start = start;
        // Pair handshakes run only while the local player is playing a pair entry.
        if (_local != null && _current != null && _current.Definition.Pair) { Pairing(player, other, agent); }
        if (other.Body.Play(agent, entry, entry.Mask, start)) { Watching(true); }
    }

    /// <summary>Ends what a player is shown.</summary>
    private static void Forget(ulong player, Watched other, float fade)
    {
        other.Shown = 0;
        other.Phase = EmotePair.Phase.None;
        other.Partner = 0;
        other.Body.Stop(fade);
        WatchIfAny();

        // A pair with this player ends for this client too.
        if (_current != null && Link.Partner == player && Link.Now is EmotePair.Phase.Accepting or EmotePair.Phase.Paired)
        {
            Stop(CrossFade, false);
        }
    }

    /// <summary>
    /// Follows a partner's announcement while the local player plays a pair: ends the pair once the partner no longer
    /// holds it, answers a matching offer, and seals an accepted one. Two who offer at once are told apart by player
    /// id, so only one of them answers.
    /// </summary>
    private static void Pairing(ulong player, Watched other, PlayerAgent agent)
    {
        PlayerAgent local = _local!;
        ulong self = local.Owner.Lookup;
        // While Accepting, the partner must still be offering or be paired with this player; once
        // Paired, the partner must be paired with this player. Anything else ends the local entry.
        if (_current != null && Link.Partner == player && Link.Now is EmotePair.Phase.Accepting or EmotePair.Phase.Paired)
        {
            bool holding = other.Shown == _current.NetId &&
                           (Link.Now == EmotePair.Phase.Paired
                               ? other.Partner == self && other.Phase == EmotePair.Phase.Paired
                               : other.Phase == EmotePair.Phase.Offering || (other.Phase == EmotePair.Phase.Paired && other.Partner == self));
            if (!holding) { Stop(CrossFade, false); return; }
        }

        // When both players offer the same entry at once, only the one with the larger lookup id
        // answers, so the two never accept each other at the same moment.
        if (Link.Now == EmotePair.Phase.Offering && other.Phase == EmotePair.Phase.Offering && other.Shown == _current!.NetId && self > player && Near(local, agent))
        {
            Link.Accept(player, Time.time);
            Meet(local, agent);
            _slot.Publish(new State { Id = _current.NetId, Seq = ++_seq, Phase = (byte)Link.Now, Partner = player }, _began);
            return;
        }

        // Past this point only announcements of the same entry that name this player as partner
        // matter.
        if (other.Shown != _current!.NetId || other.Partner != self) { return; }
        if (Link.Now == EmotePair.Phase.Offering && other.Phase == EmotePair.Phase.Accepting && Link.Pair(player, Distance(local, agent), SameDimension(local, agent)))
        {
            // The accepter's body starts here, so the clock is moved back and the dancer's body follows.
            _began = Time.time - _current.Definition.PairHold;
            Players.Face(local, agent.Position);
            _slot.Publish(new State { Id = _current.NetId, Seq = ++_seq, Phase = (byte)EmotePair.Phase.Paired, Partner = player }, _began);
        }
        else if (Link.Now == EmotePair.Phase.Accepting && Link.Partner == player && other.Phase == EmotePair.Phase.Paired)
        {
            // The dancer started after this client did; the clock is the one they announced.
            Link.Seal();
            _began = other.Start;
            _slot.Publish(new State { Id = _current.NetId, Seq = ++_seq, Phase = (byte)EmotePair.Phase.Paired, Partner = player }, _began);
        }
    }

    /// <summary>Plays announcements that arrived before their player could be resolved.</summary>
    private static void RetryWaiting()
    {
        // Cleared first; Seen sets it again for any player still unresolved.
        _anyWaiting = false;
        foreach ((ulong player, Watched other) in Others)
        {
            if (other.Waiting) { Seen(player, true); }
        }
    }

    /// <summary>Stops another player's body clip when that player moves in a way that contradicts the recipe.</summary>
    private static void MotionChanged(PlayerAgent agent, PlayerMotion from, PlayerMotion to)
    {
        // Only remote players reach this, and only when their new motion interrupts.
        if (agent.IsLocallyOwned || !EmoteRules.Interrupts(to) || agent.Owner == null ||
            !Others.TryGetValue(agent.Owner.Lookup, out Watched? other))
        { return; }

        other.Waiting = false;
        Forget(agent.Owner.Lookup, other, QuickFade);
    }
}
