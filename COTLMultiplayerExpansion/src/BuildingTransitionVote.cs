/*
 * Runs a party-wide vote before a co-op group goes through an EnterBuilding door.
 * ShouldBlockBuildingTrigger and BlockCompetingTrigger are the entry points; a true result means
 * this class has taken over that trigger. The first player to touch a door starts a countdown.
 * Later players who touch the same door count as entered, and players still outside can toggle a
 * deny vote. Update drives the countdown and an arrival guard that pushes players off door
 * triggers after a transition. On approval, CommitVote replays the door's private OnTriggerEnter2D
 * through reflection; on denial, CancelVote resets the door's _triggered flag and gathers players
 * back in the room. One component lives on CoopManager's GameObject and is shared through the
 * static _instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MMTools;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Every vote, guard and UI state lives on the one instance created by EnsureRunner, so the
    /// static entry points read and write that object's fields.
    /// </summary>
    internal sealed class BuildingTransitionVote : MonoBehaviour
    {
        /// <summary>
        /// Starting value of _remaining, and the divisor for the progress bar's width; entered
        /// players speed the countdown up but never raise this base.
        /// </summary>
        internal const float BaseCountdownSeconds = 10f;
        /// <summary>
        /// Handle to the door's private trigger method. CommitVote checks it for null before the
        /// replay, and Harmony's AccessTools gives null when the member cannot be found.
        /// </summary>
        private static readonly MethodInfo BuildingTriggerMethod =
            AccessTools.Method(typeof(EnterBuilding), "OnTriggerEnter2D", new Type[] { typeof(Collider2D) });
        /// <summary>
        /// The door's private _triggered flag. A true value lets the trigger through untouched, and
        /// it is set back to false after a cancel or a failed replay so the door works again.
        /// </summary>
        private static readonly FieldInfo TriggeredField =
            AccessTools.Field(typeof(EnterBuilding), "_triggered");
        /// <summary>
        /// The door's private _doorInitialized flag. While it is false the door acts as an arrival
        /// gate. The arrival sweep sets it to true once no player overlaps the door.
        /// </summary>
        private static readonly FieldInfo DoorInitializedField =
            AccessTools.Field(typeof(EnterBuilding), "_doorInitialized");
        /// <summary>
        /// The door's own trigger collider; GetBuildingCollider falls back to GetComponent when
        /// this is null.
        /// </summary>
        private static readonly FieldInfo BuildingColliderField =
            AccessTools.Field(typeof(EnterBuilding), "_collider");
        /// <summary>
        /// The door's Destination member, whose ToString gives the text shown in the vote title.
        /// </summary>
        private static readonly FieldInfo DestinationField =
            AccessTools.Field(typeof(EnterBuilding), "Destination");

        /// <summary>
        /// The single runner. EnsureRunner sets it and OnDestroy clears it, and it is null until
        /// CoopManager exists.
        /// </summary>
        private static BuildingTransitionVote _instance;
        /// <summary>
        /// Non-null only while CommitVote replays the trigger through reflection. That re-entrant
        /// trigger call then reaches ShouldBlockBuildingTrigger, which lets it through instead of
        /// starting another vote.
        /// </summary>
        private static EnterBuilding _replayingBuilding;

        /// <summary>
        /// The door under vote; ClearVoteState nulls it, so it is non-null exactly while _active is
        /// true.
        /// </summary>
        private EnterBuilding _selectedBuilding;
        /// <summary>
        /// Collider of the player who started the vote; it is the first choice of argument for the
        /// replayed trigger call.
        /// </summary>
        private Collider2D _initiatorCollider;
        /// <summary>
        /// Initiator's position when the vote began. Held and denied players are gathered around
        /// it, and ClearVoteState does not reset it.
        /// </summary>
        private Vector3 _roomAnchor;
        /// <summary>
        /// Clamped 0–7 while a vote runs and -1 otherwise. CancelVote uses it for the deny
        /// cooldown.
        /// </summary>
        private int _initiatorSlot = -1;
        /// <summary>
        /// Seconds left. Each frame it drops by unscaled delta time multiplied by
        /// GetCountdownSpeed.
        /// </summary>
        private float _remaining;
        /// <summary>
        /// One-second throttle shared by the several "blocked" log messages, so a player standing
        /// in a trigger does not flood the log.
        /// </summary>
        private float _nextBlockedLogAt;
        private bool _active;
        /// <summary>
        /// True while MMTransition plays and for 0.40 s after it stops. While it is true, idle
        /// doors push players out instead of starting votes.
        /// </summary>
        private bool _arrivalGuardActive;
        private float _arrivalGuardUntil;
        /// <summary>
        /// Earliest unscaled time for the next arrival sweep; sweeps are spaced 0.12 s apart.
        /// </summary>
        private float _nextArrivalSweepAt;
        /// <summary>
        /// Slots of players who touched the selected door. Adding a slot also removes it from
        /// _deniedPlayers.
        /// </summary>
        private readonly HashSet<int> _enteredPlayers = new HashSet<int>();
        /// <summary>
        /// Slots currently voting deny; ToggleDeny flips membership.
        /// </summary>
        private readonly HashSet<int> _deniedPlayers = new HashSet<int>();
        /// <summary>
        /// Slots whose deny input was held at the last poll. It turns a held input into a single
        /// press.
        /// </summary>
        private readonly HashSet<int> _denyHeldPlayers = new HashSet<int>();
        /// <summary>
        /// Per playerID, the time after which the next arrival-ejection log for that player is
        /// allowed.
        /// </summary>
        private readonly Dictionary<int, float> _nextArrivalEjectionLogAt = new Dictionary<int, float>();

        /// <summary>
        /// Vote UI references. CreateVoteUI fills them, and DestroyVoteUI nulls them so
        /// RefreshVoteUI can tell whether a panel exists.
        /// </summary>
        private Canvas _canvas;
        internal TextMeshProUGUI _titleText;
        internal TextMeshProUGUI _statusText;
        internal TextMeshProUGUI _timerText;
        internal RectTransform _progressFill;
        internal Button _denyButton;

        /// <summary>
        /// False when no runner exists yet, so callers need not create one just to ask.
        /// </summary>
        internal static bool HasActiveVote
        {
            get { return _instance != null && _instance._active; }
        }

        /// <summary>
        /// Opens a 0.40 s arrival-guard window. Setting the sweep time to 0 puts it in the past, so
        /// UpdateArrivalGuard sweeps on its next call. Nothing happens when no runner can be
        /// created.
        /// </summary>
        internal static void NotifyTransitionStarted()
        {
            BuildingTransitionVote runner = EnsureRunner();
            if (runner != null)
            {
                runner._arrivalGuardActive = true;
                runner._arrivalGuardUntil = Time.unscaledTime + 0.40f;
                // Sweep for overlapping players on the next update.
                runner._nextArrivalSweepAt = 0f;
            }
        }

        /// <summary>
        /// Returns false (let the trigger run) when co-op is off, during our own replay, for
        /// non-player colliders, for a party of one, or when no runner exists. While a door vote is
        /// active, the player is held and the trigger is blocked; otherwise HandleBuildingTrigger
        /// decides.
        /// </summary>
        internal static bool ShouldBlockBuildingTrigger(EnterBuilding building, Collider2D collision)
        {
            if (building == null || collision == null || !CoopManager.CoopActive || _replayingBuilding == building)
                return false;

            PlayerFarming player = ResolvePlayer(collision);
            // A solo party enters buildings with no vote at all.
            if (player == null || CountActivePlayers() <= 1)
                return false;

            BuildingTransitionVote runner = EnsureRunner();
            if (runner == null)
                return false;

            if (DoorTransitionVote.HasActiveVote)
            {
                // Anchoring on the player's own position makes MovePlayerInside pull them toward
                // the visible group, or leave them where they are if nobody else is visible.
                runner.MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            return runner.HandleBuildingTrigger(building, collision, player);
        }

        /// <summary>
        /// Called for other kinds of transition while a building vote runs. The touching player is
        /// gathered near _roomAnchor and the trigger is swallowed. It returns false whenever no
        /// vote is active.
        /// </summary>
        internal static bool BlockCompetingTrigger(Component transition, Collider2D collision)
        {
            if (!HasActiveVote)
                return false;

            PlayerFarming player = ResolvePlayer(collision);
            // _selectedBuilding is non-null here because HasActiveVote needs _active, and
            // ClearVoteState clears both together.
            if (player != null)
                _instance.MovePlayerInside(_instance._selectedBuilding, player, _instance._roomAnchor);

            if (Time.unscaledTime >= _instance._nextBlockedLogAt)
            {
                _instance._nextBlockedLogAt = Time.unscaledTime + 1f;
                Plugin.Log.LogInfo("[RoomVote] Blocked another transition while the temple/building vote was active.");
            }
            return true;
        }

        /// <summary>
        /// Cancels without the initiator cooldown; it does nothing when no vote is running.
        /// </summary>
        internal static void EmergencyCancel()
        {
            if (HasActiveVote)
                _instance.CancelVote("emergency exit", false);
        }

        /// <summary>
        /// Reuses an existing component on CoopManager's object before adding one, so repeated
        /// calls never stack runners. Returns null while CoopManager is absent.
        /// </summary>
        internal static BuildingTransitionVote EnsureRunner()
        {
            if (_instance != null)
                return _instance;

            if (CoopManager.Instance == null || CoopManager.Instance.gameObject == null)
                return null;

            _instance = CoopManager.Instance.gameObject.GetComponent<BuildingTransitionVote>();
            if (_instance == null)
                _instance = CoopManager.Instance.gameObject.AddComponent<BuildingTransitionVote>();
            return _instance;
        }

        /// <summary>
        /// Restores any hidden players so a destroyed runner does not leave them invisible. The
        /// static reference is cleared only if it points at this instance.
        /// </summary>
        private void OnDestroy()
        {
            TransitionVotePlayerState.RestoreAll();
            DestroyVoteUI();
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Order matters. Temple activity, a playing transition and cinematics hold the player
        /// first. The arrival gate applies only while idle. An already-triggered door passes
        /// through. Only then does the trigger start a vote, join the current one, or get blocked
        /// as a different door.
        /// </summary>
        private bool HandleBuildingTrigger(EnterBuilding building, Collider2D collision, PlayerFarming player)
        {
            // The player is held in place while Patches reports the temple busy, and the trigger
            // is retried on later contact.
            if (Patches.IsTempleBusyForExit())
            {
                MovePlayerInside(building, player, player.transform.position);
                if (Time.unscaledTime >= _nextBlockedLogAt)
                {
                    _nextBlockedLogAt = Time.unscaledTime + 1f;
                    Plugin.Log.LogInfo("[RoomVote] Temple exit held until the active temple interaction finishes.");
                }
                return true;
            }

            // Do not let a door trigger run while COTL's own transition is playing.
            if (MMTransition.IsPlaying)
            {
                MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            // Any letterbox or non-bark conversation holds the player the same way.
            if (IsBlockingCinematicActive())
            {
                MovePlayerInside(building, player, player.transform.position);
                return true;
            }

            // The gate is skipped during a vote, so players joining the selected door are not
            // pushed back out.
            if (!_active)
            {
                // One party-wide arrival gate before any vote starts.
                if (_arrivalGuardActive || !GetDoorInitialized(building))
                {
                    MovePlayerClearOfArrivalTrigger(building, player, "arrival gate");
                    return true;
                }
            }

            // Returning false lets a door that has already fired its own trigger finish without
            // interference.
            if (GetTriggered(building))
                return false;

            if (!_active)
            {
                // A player the state tracker reports as blocked cannot start a new vote. After a
                // denied vote, BlockDeniedInitiator is what places that player's slot on this
                // list.
                if (TransitionVotePlayerState.IsInitiatorBlocked(player, out _))
                {
                    MovePlayerInside(building, player, player.transform.position);
                    return true;
                }

                BeginVote(building, collision, player);
                return true;
            }

            // A second player at the same door counts as entered; this can resolve the vote at
            // once, for example when the last outstanding player arrives.
            if (_selectedBuilding == building)
            {
                RegisterEntry(player);
                EvaluateFullyResolvedVote();
                return true;
            }

            MovePlayerInside(building, player, _roomAnchor);
            if (Time.unscaledTime >= _nextBlockedLogAt)
            {
                _nextBlockedLogAt = Time.unscaledTime + 1f;
                Plugin.Log.LogInfo("[RoomVote] Blocked a different building entrance while a vote was active.");
            }
            return true;
        }

        /// <summary>
        /// Any exception from reading the MM or LetterBox state counts as "not blocking".
        /// </summary>
        private static bool IsBlockingCinematicActive()
        {
            try
            {
                // Barks use MMConversation too. Only normal
                // conversations and COTL letterboxes block the vote.
                if (LetterBox.IsPlaying)
                    return true;
                return MMConversation.isPlaying && !MMConversation.isBark;
            }
            catch { return false; }
        }

        /// <summary>
        /// Snapshots the door, the initiator and the anchor, then counts the initiator as the first
        /// entry, so the countdown starts at x1.0.
        /// </summary>
        private void BeginVote(EnterBuilding building, Collider2D collision, PlayerFarming initiator)
        {
            _selectedBuilding = building;
            _initiatorCollider = collision;
            _roomAnchor = initiator.transform.position;
            // Slots are kept in 0–7, the same range GetActivePlayers admits, so set lookups by
            // playerID match.
            _initiatorSlot = Mathf.Clamp(initiator.playerID, 0, 7);
            _remaining = BaseCountdownSeconds;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _active = true;
            // _active is already true here, so the speed in RegisterEntry's log reads the new
            // vote's sets.
            RegisterEntry(initiator);

            // The gateway arrival trigger is a no-choice transition, not a vote.
            string label = GetBuildingLabel(building);
            // A label of exactly 14 characters that starts with 'D' commits at once. No UI is
            // created, and CommitVote clears the vote state.
            if (label.Length == 14 && label[0] == 'D')
            {
                CommitVote("arrival gate");
                return;
            }

            // CreateVoteUI destroys any earlier canvas first, so the panel is never duplicated.
            CreateVoteUI();
            RefreshVoteUI();
        }

        /// <summary>
        /// HashSet.Add returns false for a repeat touch, so hiding and logging happen once per
        /// player per vote. Entering always withdraws that slot's deny; for example, if slot 2
        /// denied and then walks in, it now counts only as entered.
        /// </summary>
        private void RegisterEntry(PlayerFarming player)
        {
            if (player == null)
                return;

            int slot = Mathf.Clamp(player.playerID, 0, 7);
            bool wasNew = _enteredPlayers.Add(slot);
            _deniedPlayers.Remove(slot);
            if (wasNew)
            {
                TransitionVotePlayerState.Hide(player);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) +
                    " entered the selected building door; countdown speed is now x" +
                    GetCountdownSpeed().ToString("0.0") + ".");
            }
        }

        /// <summary>
        /// The arrival guard runs every frame, even with no vote. Then the vote steps run in order:
        /// cancel if the door vanished, abort during a transition, re-evaluate, poll deny input,
        /// and tick the timer.
        /// </summary>
        private void Update()
        {
            UpdateArrivalGuard();
            if (!_active)
                return;

            // A door that is destroyed or deactivated mid-vote cancels the vote without a
            // cooldown.
            if (_selectedBuilding == null || _selectedBuilding.gameObject == null ||
                !_selectedBuilding.gameObject.activeInHierarchy)
            {
                CancelVote("selected building door disappeared", false);
                return;
            }

            // ClearVoteState(true) shows hidden players again and drops the vote. It writes no
            // approval or denial log and leaves the door's _triggered flag alone.
            if (MMTransition.IsPlaying)
            {
                // The transition has its own checkpoint/respawn system. Do not
                // let our timer or restore coroutine fight with it mid-loading.
                ClearVoteState(true);
                return;
            }

            // COOP join/leave changes the party size under us. Re-evaluate
            // without advancing time so the updated party size is honoured
            // immediately and a stale vote cannot keep driving the timer.
            EvaluateFullyResolvedVote();
            // Each earlier step can end the vote, so _active is checked again before doing more.
            if (!_active)
                return;

            PollDenyInputs();
            if (!_active)
                return;

            // With two players entered the speed is 1.5, so the 10 s base runs out in about 6.7 s
            // of real time; unscaled time keeps it ticking while the game is paused or slowed.
            _remaining -= Time.unscaledDeltaTime * GetCountdownSpeed();
            RefreshVoteUI();

            if (_remaining <= 0f)
                ResolveTimedVote();
        }

        /// <summary>
        /// Keeps the guard on while MMTransition plays and for 0.40 s after it stops. Outside a
        /// vote it sweeps door overlaps at most every 0.12 s.
        /// </summary>
        private void UpdateArrivalGuard()
        {
            // Outside co-op the guard is switched off and no sweep runs.
            if (!CoopManager.CoopActive)
            {
                _arrivalGuardActive = false;
                return;
            }

            if (MMTransition.IsPlaying)
            {
                _arrivalGuardActive = true;
                _arrivalGuardUntil = Time.unscaledTime + 0.40f;
            }
            else if (_arrivalGuardActive && Time.unscaledTime >= _arrivalGuardUntil)
            {
                _arrivalGuardActive = false;
            }

            // No sweeps run during a vote, because players must be able to stand in the selected
            // door.
            if (_active || Time.unscaledTime < _nextArrivalSweepAt)
                return;

            _nextArrivalSweepAt = Time.unscaledTime + 0.12f;
            MaintainArrivalTriggerSafety(_arrivalGuardActive);
        }

        /// <summary>
        /// Moves players out of building triggers they overlap, so a stale overlap after a
        /// transition does not fire an entry. During the post-transition grace every door is
        /// checked; otherwise only doors not yet initialized, which are marked initialized
        /// once no player overlaps them.
        /// </summary>
        private void MaintainArrivalTriggerSafety(bool forceDuringGrace)
        {
            EnterBuilding[] buildings;
            // Every sweep looks up all doors again. If the lookup throws, the whole sweep is
            // skipped.
            try { buildings = UnityEngine.Object.FindObjectsOfType<EnterBuilding>(); }
            catch { return; }

            foreach (EnterBuilding building in buildings)
            {
                if (building == null || building.gameObject == null || !building.gameObject.activeInHierarchy)
                    continue;

                bool initialized = GetDoorInitialized(building);
                // Outside the grace window, only doors not yet initialized are checked.
                if (!forceDuringGrace && initialized)
                    continue;

                Collider2D doorCollider = GetBuildingCollider(building);
                // Disabled or inactive colliders cannot fire a trigger, so they are skipped.
                if (doorCollider == null || !doorCollider.enabled || !doorCollider.gameObject.activeInHierarchy)
                    continue;

                List<Collider2D> overlappingColliders = new List<Collider2D>();
                try
                {
                    // NoFilter includes every layer and depth, so any player collider that touches
                    // the door is found.
                    doorCollider.OverlapCollider(new ContactFilter2D().NoFilter(), overlappingColliders);
                }
                catch { continue; }

                // A player with several colliders overlapping the door is moved only once.
                HashSet<int> handledSlots = new HashSet<int>();
                for (int i = 0; i < overlappingColliders.Count; i++)
                {
                    PlayerFarming player = ResolvePlayer(overlappingColliders[i]);
                    if (player == null || !handledSlots.Add(player.playerID))
                        continue;

                    MovePlayerClearOfArrivalTrigger(building, player,
                        forceDuringGrace ? "post-transition grace" : "door initialization");
                }

                // Once no player overlaps the door, it becomes a live trigger again.
                if (handledSlots.Count == 0 && !initialized)
                    SetDoorInitialized(building, true);
            }

            // Pushes the transform changes made above into the physics scene before any trigger or
            // overlap is evaluated again.
            Physics2D.SyncTransforms();
        }

        /// <summary>
        /// Pushes the player out along the ray from the door's centre through the player. The push
        /// goes past the door bounds, plus the player's own size, plus a 0.45 margin, and then
        /// clears any scripted movement, velocity and locked state.
        /// </summary>
        private void MovePlayerClearOfArrivalTrigger(EnterBuilding building,
            PlayerFarming player, string reason)
        {
            if (building == null || player == null)
                return;

            try
            {
                Collider2D doorCollider = GetBuildingCollider(building);
                if (doorCollider == null)
                {
                    MovePlayerInside(building, player, player.transform.position);
                    return;
                }

                Bounds doorBounds = doorCollider.bounds;
                Vector3 doorCenter = doorBounds.center;
                Vector3 direction = player.transform.position - doorCenter;
                direction.z = 0f;
                // A player at the door's centre has no usable direction, so the ray points away
                // from the visible group instead.
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = GetVisibleGroupAnchor(player, player.transform.position) - doorCenter;
                    direction.z = 0f;
                }
                // With no group either, the player is pushed straight down.
                if (direction.sqrMagnitude < 0.01f)
                    direction = Vector3.down;
                direction = direction.normalized;

                // Distance along the unit direction to leave the box. With extents (1, 0.5) and
                // direction (0.6, 0.8), horizontal is 1.67 and vertical is 0.625, so the exit is
                // at 0.625.
                float horizontalExit = Mathf.Abs(direction.x) > 0.001f ?
                    doorBounds.extents.x / Mathf.Abs(direction.x) : float.MaxValue;
                float verticalExit = Mathf.Abs(direction.y) > 0.001f ?
                    doorBounds.extents.y / Mathf.Abs(direction.y) : float.MaxValue;
                float exitDistance = Mathf.Min(horizontalExit, verticalExit);

                Collider2D playerCollider = player.GetComponent<Collider2D>();
                // Player size is the larger half-extent of their collider, or 0.35 when they have
                // none.
                float playerReach = playerCollider != null ?
                    Mathf.Max(playerCollider.bounds.extents.x, playerCollider.bounds.extents.y) : 0.35f;

                // Keep every forcibly relocated player clear of the trigger and
                // separate them laterally so simultaneous replays cannot simply
                // restack players on one point.
                Vector3 tangent = new Vector3(-direction.y, direction.x, 0f);
                // The offset runs from -0.77 for slot 0 to +0.77 for slot 7, along the
                // perpendicular to the push.
                float lateral = (Mathf.Clamp(player.playerID, 0, 7) - 3.5f) * 0.22f;
                // Continuing the example above with the 0.35 default reach, the player lands 0.625
                // + 0.35 + 0.45 = 1.425 from the door's centre.
                player.transform.position = doorCenter +
                    direction * (exitDistance + playerReach + 0.45f) + tangent * lateral;

                // Cancels any scripted walk and zeroes physics velocity so the player does not
                // drift straight back into the trigger.
                player.AbortGoTo(false);
                player.GoToAndStopping = false;
                Rigidbody2D body = player.GetComponent<Rigidbody2D>();
                if (body != null)
                {
                    body.velocity = Vector2.zero;
                    body.angularVelocity = 0f;
                }

                // Unlocks state changes and moves a player stuck in InActive or SimpleInteraction
                // to Idle.
                if (player.state != null)
                {
                    player.state.LockStateChanges = false;
                    if (player.state.CURRENT_STATE == StateMachine.State.InActive ||
                        player.state.CURRENT_STATE == StateMachine.State.SimpleInteraction)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                }

                float nextLogAt;
                // Each player gets at most one ejection log per 1.5 s.
                if (!_nextArrivalEjectionLogAt.TryGetValue(player.playerID, out nextLogAt) ||
                    Time.unscaledTime >= nextLogAt)
                {
                    _nextArrivalEjectionLogAt[player.playerID] = Time.unscaledTime + 1.5f;
                    Plugin.Log.LogInfo("[RoomVote] Arrival guard moved P" + (player.playerID + 1) +
                        " clear of " + GetBuildingLabel(building) + " (" + reason + ").");
                }
            }
            catch (Exception ex)
            {
                // The position may already have changed before the exception; whatever steps came
                // after it did not run.
                Plugin.Log.LogWarning("[RoomVote] Arrival trigger recovery was partial: " + ex.Message);
            }
        }

        /// <summary>
        /// Gamepad equivalent of pressing the on-screen deny button.
        /// Players who have already entered do not register gamepad votes.
        /// </summary>
        private void PollDenyInputs()
        {
            List<PlayerFarming> players = GetActivePlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (_enteredPlayers.Contains(players[i].playerID))
                    continue;

                try
                {
                    bool held = TransitionDenyInput.IsHeld(players[i]);
                    // A press is either a fresh down event or a hold that was not held at the last
                    // poll, so a held trigger toggles deny only once.
                    bool pressed = TransitionDenyInput.IsDown(players[i]) ||
                        (held && !_denyHeldPlayers.Contains(players[i].playerID));
                    if (held)
                        _denyHeldPlayers.Add(players[i].playerID);
                    else
                        _denyHeldPlayers.Remove(players[i].playerID);

                    if (!pressed)
                        continue;

                    ToggleDeny(players[i]);
                    // ToggleDeny can end the vote, after which the loop must not touch the cleared
                    // sets.
                    if (!_active)
                        return;
                }
                catch
                {
                    // Ignore input errors for this player.
                }
            }
        }

        /// <summary>
        /// Entered players cannot deny. The UI refreshes before evaluation, so the new count is
        /// shown unless the vote resolves right away and the panel is destroyed.
        /// </summary>
        private void ToggleDeny(PlayerFarming player)
        {
            if (!_active || player == null)
                return;

            int slot = Mathf.Clamp(player.playerID, 0, 7);
            if (_enteredPlayers.Contains(slot))
                return;

            if (_deniedPlayers.Contains(slot))
            {
                _deniedPlayers.Remove(slot);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " withdrew DENY ENTRY.");
            }
            else
            {
                _deniedPlayers.Add(slot);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " voted DENY ENTRY.");
            }

            RefreshVoteUI();
            EvaluateFullyResolvedVote();
        }

        /// <summary>
        /// Resolves early when the outcome is settled. With 4 players: 1 entered and 2 denied
        /// cancels with a cooldown, while 2 entered and 2 denied commits because a tie is not a
        /// denial. With 1 entered and nothing else, it waits for the timer. Only currently active
        /// players are counted.
        /// </summary>
        private void EvaluateFullyResolvedVote()
        {
            if (!_active)
                return;

            int playerCount = CountActivePlayers();
            int enteredCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);

            // A shrinking party can make this true without any new entry, for example when a
            // player who has not entered leaves.
            if (enteredCount >= playerCount)
                CommitVote("everyone entered");
            else if (deniedCount > enteredCount)
                CancelVote("DENY votes exceeded entered players", true);
            else if (enteredCount + deniedCount >= playerCount)
                CommitVote("all players resolved without DENY exceeding entry");
        }

        /// <summary>
        /// Undecided players count for nothing when time runs out, and a tie favours entry: 1
        /// entered and 1 denied commits.
        /// </summary>
        private void ResolveTimedVote()
        {
            int enteredCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);
            if (deniedCount > enteredCount)
                CancelVote("timer expired with DENY exceeding entry", true);
            else
                CommitVote("timer expired without DENY exceeding entry");
        }

        /// <summary>
        /// Approves and replays the real door trigger. The door and replay collider must be
        /// captured before ClearVoteState nulls the fields. After the replay attempt, whether it
        /// succeeds or throws, a coroutine restores hidden players once the transition ends.
        /// </summary>
        private void CommitVote(string reason)
        {
            if (!_active)
                return;

            EnterBuilding building = _selectedBuilding;
            Collider2D replayCollider = FindReplayCollider();
            int enteredCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);
            Plugin.Log.LogInfo("[RoomVote] BUILDING ENTRY APPROVED (" + enteredCount + " entered, " +
                deniedCount + " denied): " + reason + ".");

            // Called while the vote's sets are still intact, before they are cleared.
            TransitionVotePlayerState.PrepareForApprovedTransition();
            ClearVoteState(false);

            // If nothing can be replayed, the door is re-armed and players are shown again; no
            // transition is started.
            if (building == null || replayCollider == null || BuildingTriggerMethod == null)
            {
                Plugin.Log.LogWarning("[RoomVote] Approved building entry could not replay safely.");
                SetTriggered(building, false);
                TransitionVotePlayerState.RestoreAll();
                return;
            }

            try
            {
                // Marks the replay so the re-entrant trigger call is not intercepted. The finally
                // clears it even if the invoke throws.
                _replayingBuilding = building;
                // MethodInfo.Invoke wraps exceptions from the target in TargetInvocationException,
                // which is why the log digs for the innermost message.
                BuildingTriggerMethod.Invoke(building, new object[] { replayCollider });
            }
            catch (Exception ex)
            {
                SetTriggered(building, false);
                // Wrapped in its own try so a failure there cannot stop the players being
                // restored.
                try { PlayerFarming.SetCollidersActive(true, false); } catch { }
                Plugin.Log.LogWarning("[RoomVote] Approved building replay failed: " +
                    GetInnermostMessage(ex));
                TransitionVotePlayerState.RestoreAll();
            }
            finally
            {
                _replayingBuilding = null;
            }

            StartCoroutine(RestoreHiddenPlayersAfterTransition());
        }

        /// <summary>
        /// Logs the counts before they are cleared, re-arms the door, and restores hidden players
        /// by gathering each one around the saved anchor. Only deny-driven cancels apply the
        /// initiator cooldown.
        /// </summary>
        private void CancelVote(string reason, bool applyInitiatorCooldown = false)
        {
            if (!_active)
                return;

            int enteredCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);
            EnterBuilding building = _selectedBuilding;
            int initiatorSlot = _initiatorSlot;
            Plugin.Log.LogInfo("[RoomVote] BUILDING ENTRY DENIED (" + enteredCount + " entered, " +
                deniedCount + " denied): " + reason + ".");

            SetTriggered(building, false);
            // The callback reads _roomAnchor, which ClearVoteState below does not reset.
            TransitionVotePlayerState.RestoreAndSpread(delegate(PlayerFarming player)
            {
                MovePlayerInside(building, player, _roomAnchor);
            });

            if (applyInitiatorCooldown)
                TransitionVotePlayerState.BlockDeniedInitiator(initiatorSlot);
            ClearVoteState(false);
        }

        /// <summary>
        /// Only the mid-transition abort passes true. The other callers restore players themselves.
        /// The door flag and _roomAnchor are left as they are.
        /// </summary>
        private void ClearVoteState(bool restoreHiddenPlayers = false)
        {
            if (restoreHiddenPlayers)
                TransitionVotePlayerState.RestoreAll();

            _active = false;
            _selectedBuilding = null;
            _initiatorCollider = null;
            _initiatorSlot = -1;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _denyHeldPlayers.Clear();
            DestroyVoteUI();
        }

        /// <summary>
        /// Waits up to 0.6 s for a transition to start, then up to 12 s for it to end, then shows
        /// players again. If no transition starts, restore happens after 0.6 s.
        /// </summary>
        internal IEnumerator RestoreHiddenPlayersAfterTransition()
        {
            float transitionStartDeadline = Time.unscaledTime + 0.6f;
            while (!MMTransition.IsPlaying && Time.unscaledTime < transitionStartDeadline)
                yield return null;

            float transitionEndDeadline = Time.unscaledTime + 12f;
            while (MMTransition.IsPlaying && Time.unscaledTime < transitionEndDeadline)
                yield return null;

            TransitionVotePlayerState.RestoreAll();
        }

        /// <summary>
        /// Prefers the initiator's collider while it still resolves to a player. Otherwise it takes
        /// the first active player that has a Collider2D, and null makes CommitVote give up.
        /// </summary>
        private Collider2D FindReplayCollider()
        {
            if (_initiatorCollider != null && ResolvePlayer(_initiatorCollider) != null)
                return _initiatorCollider;

            List<PlayerFarming> players = GetActivePlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Collider2D collider = players[i].GetComponent<Collider2D>();
                if (collider != null)
                    return collider;
            }

            return null;
        }

        /// <summary>
        /// Speed is 1 + 0.5 × (entered − 1), with at least one entered: 1 gives x1.0, 2 gives x1.5,
        /// 4 gives x2.5, so four entered players finish the 10 s base in 4 s.
        /// </summary>
        private float GetCountdownSpeed()
        {
            int enteredCount = Mathf.Max(1, CountActiveVotes(_enteredPlayers));
            return 1f + 0.5f * (enteredCount - 1);
        }

        /// <summary>
        /// Counts only the slots of currently active players, so the vote of someone who left drops
        /// out of every rule.
        /// </summary>
        internal static int CountActiveVotes(HashSet<int> votes)
        {
            int count = 0;
            List<PlayerFarming> players = GetActivePlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (votes.Contains(players[i].playerID))
                    count++;
            }
            return count;
        }

        internal static int CountActivePlayers()
        {
            return GetActivePlayers().Count;
        }

        /// <summary>
        /// Skips null entries, IDs outside 0–7 and inactive objects. When two players share an ID
        /// it keeps the first, and it returns an empty list when the player list is null.
        /// </summary>
        internal static List<PlayerFarming> GetActivePlayers()
        {
            List<PlayerFarming> result = new List<PlayerFarming>();
            HashSet<int> seenSlots = new HashSet<int>();
            if (PlayerFarming.players == null)
                return result;

            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null || player.playerID < 0 || player.playerID >= 8 ||
                    player.gameObject == null || !player.gameObject.activeInHierarchy)
                    continue;

                if (seenSlots.Add(player.playerID))
                    result.Add(player);
            }
            return result;
        }

        /// <summary>
        /// Checks the collider's own object, then its parents, so child hitboxes resolve to their
        /// player.
        /// </summary>
        internal static PlayerFarming ResolvePlayer(Collider2D collision)
        {
            if (collision == null)
                return null;

            PlayerFarming player = collision.gameObject.GetComponent<PlayerFarming>();
            if (player == null)
                player = collision.gameObject.GetComponentInParent<PlayerFarming>();
            return player;
        }

        /// <summary>
        /// Gathers a held player near the visible group, or near the given anchor when nobody else
        /// is visible. The player is then unlocked from InActive or SimpleInteraction. Exceptions
        /// are swallowed, so the player may be only partly moved.
        /// </summary>
        private void MovePlayerInside(EnterBuilding building, PlayerFarming player, Vector3 roomAnchor)
        {
            if (building == null || player == null)
                return;

            try
            {
                Vector3 insideAnchor = GetVisibleGroupAnchor(player, roomAnchor);

                // Pull the player to the visible group, spread around it by slot.
                if ((insideAnchor - player.transform.position).sqrMagnitude > 0.01f)
                {
                    // Slots sit 45° apart on a 1.25-radius ring; slot 2 gives an angle of π/2,
                    // which places that player 1.25 above the anchor.
                    float angle = Mathf.Clamp(player.playerID, 0, 7) * Mathf.PI * 2f / 8f;
                    player.transform.position = insideAnchor + new Vector3(
                        Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 1.25f;
                }

                // A player still far from the group is placed in a lane near the doorway.
                Vector3 forward = insideAnchor - building.transform.position;
                // 0.04 is 0.2 units squared; closer than that gives no usable direction, so the
                // player's offset is tried next, and then straight down.
                if (forward.sqrMagnitude < 0.04f)
                    forward = player.transform.position - building.transform.position;
                if (forward.sqrMagnitude < 0.04f)
                    forward = Vector3.down;
                forward.z = 0f;
                forward = forward.normalized;
                Vector3 side = new Vector3(-forward.y, forward.x, 0f);
                // Lanes run from -0.98 for slot 0 to +0.98 for slot 7, beside the line from the
                // door to the group.
                float lane = (Mathf.Clamp(player.playerID, 0, 7) - 3.5f) * 0.28f;
                if ((player.transform.position - insideAnchor).sqrMagnitude > 16f)
                    player.transform.position = building.transform.position + forward * 2.25f + side * lane;

                if (player.state != null)
                {
                    player.state.LockStateChanges = false;
                    if (player.state.CURRENT_STATE == StateMachine.State.InActive ||
                        player.state.CURRENT_STATE == StateMachine.State.SimpleInteraction)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Averages the positions of active players, leaving out the given one and any hidden ones.
        /// Players at (0,0) and (2,4) give (1,2), and the fallback is used when nobody counts.
        /// </summary>
        private static Vector3 GetVisibleGroupAnchor(PlayerFarming excluded, Vector3 fallback)
        {
            Vector3 total = Vector3.zero;
            int count = 0;
            List<PlayerFarming> players = GetActivePlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] == excluded || TransitionVotePlayerState.IsHidden(players[i]))
                    continue;

                total += players[i].transform.position;
                count++;
            }

            return count > 0 ? total / count : fallback;
        }

        /// <summary>
        /// A missing field or a failed read counts as not initialized.
        /// </summary>
        private static bool GetDoorInitialized(EnterBuilding building)
        {
            try
            {
                return building != null && DoorInitializedField != null &&
                    Convert.ToBoolean(DoorInitializedField.GetValue(building));
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing silently when the field or the door is missing.
        /// </summary>
        private static void SetDoorInitialized(EnterBuilding building, bool value)
        {
            try
            {
                if (building != null && DoorInitializedField != null)
                    DoorInitializedField.SetValue(building, value);
            }
            catch { }
        }

        /// <summary>
        /// Prefers the private _collider and falls back to the door's own Collider2D, both when
        /// that is null and when the read throws.
        /// </summary>
        private static Collider2D GetBuildingCollider(EnterBuilding building)
        {
            if (building == null)
                return null;
            try
            {
                Collider2D collider = BuildingColliderField != null ?
                    BuildingColliderField.GetValue(building) as Collider2D : null;
                return collider != null ? collider : building.GetComponent<Collider2D>();
            }
            catch { return building.GetComponent<Collider2D>(); }
        }

        /// <summary>
        /// A missing field or a failed read counts as not triggered, which routes the touch into
        /// the vote logic.
        /// </summary>
        private static bool GetTriggered(EnterBuilding building)
        {
            try
            {
                return building != null && TriggeredField != null &&
                    Convert.ToBoolean(TriggeredField.GetValue(building));
            }
            catch { return false; }
        }

        private static void SetTriggered(EnterBuilding building, bool value)
        {
            try
            {
                if (building != null && TriggeredField != null)
                    TriggeredField.SetValue(building, value);
            }
            catch { }
        }

        /// <summary>
        /// The canvas is parented to the runner, so destroying the runner also removes the panel.
        /// The screen-space overlay at sorting order 32700 draws above lower-ordered canvases and
        /// scales from a 1920×1080 reference, blending width and height equally.
        /// </summary>
        internal void CreateVoteUI()
        {
            DestroyVoteUI();

            GameObject canvasObject = new GameObject(
                "COTLMP Building Vote Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            _canvas = canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 32700;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject panelObject = new GameObject("Building Vote Panel", typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(canvasObject.transform, false);
            RectTransform panel = panelObject.GetComponent<RectTransform>();
            // Anchor and pivot both sit at the bottom-right corner, so the offset places the panel
            // 14 units in from each edge.
            panel.anchorMin = new Vector2(1f, 0f);
            panel.anchorMax = new Vector2(1f, 0f);
            panel.pivot = new Vector2(1f, 0f);
            // Compact bottom-right panel.
            panel.anchoredPosition = new Vector2(-14f, 14f);
            panel.sizeDelta = new Vector2(350f, 101f);
            Image background = panelObject.GetComponent<Image>();
            background.sprite = TransitionVoteSkin.GetPanelSprite();
            background.preserveAspect = true;
            // A light translucent tint keeps the sprite's own colours; without a sprite, a dark
            // translucent fill is used.
            background.color = background.sprite != null
                ? new Color(1f, 1f, 1f, 0.88f)
                : new Color(0.018f, 0.015f, 0.013f, 0.76f);
            // The panel ignores raycasts so only the deny button can take clicks.
            background.raycastTarget = false;

            // Text is placed within the fixed 350x101 panel.
            _titleText = CreateText(panelObject.transform, "Vote Title",
                new Vector2(67f, -12f), new Vector2(194f, 29f), 20f,
                TextAlignmentOptions.Left, new Color(0.96f, 0.90f, 0.74f));
            _timerText = CreateText(panelObject.transform, "Vote Timer",
                new Vector2(278f, -12f), new Vector2(52f, 29f), 21f,
                TextAlignmentOptions.Right, new Color(1f, 0.80f, 0.24f));
            _statusText = CreateText(panelObject.transform, "Vote Status",
                new Vector2(67f, -43f), new Vector2(260f, 20f), 14f,
                TextAlignmentOptions.Left, new Color(0.88f, 0.86f, 0.78f));

            // Countdown bar below the title area, left of the deny control.
            GameObject trackObject = new GameObject("Vote Timer Track", typeof(RectTransform), typeof(Image));
            trackObject.transform.SetParent(panelObject.transform, false);
            RectTransform track = trackObject.GetComponent<RectTransform>();
            // The track is anchored top-left at 104×3. The fill inside it is scaled to match.
            track.anchorMin = new Vector2(0f, 1f);
            track.anchorMax = new Vector2(0f, 1f);
            track.pivot = new Vector2(0f, 1f);
            track.anchoredPosition = new Vector2(67f, -78f);
            track.sizeDelta = new Vector2(104f, 3f);
            trackObject.GetComponent<Image>().color = new Color(0.21f, 0.17f, 0.14f, 0.72f);

            GameObject fillObject = new GameObject("Vote Timer Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(trackObject.transform, false);
            _progressFill = fillObject.GetComponent<RectTransform>();
            // The fill's left edge is pinned and its height stretches with the track;
            // RefreshVoteUI sets its width.
            _progressFill.anchorMin = new Vector2(0f, 0f);
            _progressFill.anchorMax = new Vector2(0f, 1f);
            _progressFill.pivot = new Vector2(0f, 0.5f);
            _progressFill.anchoredPosition = Vector2.zero;
            _progressFill.sizeDelta = new Vector2(104f, 0f);
            fillObject.GetComponent<Image>().color = new Color(0.82f, 0.035f, 0.025f, 1f);

            GameObject denyObject = new GameObject("Deny Entry Button",
                typeof(RectTransform), typeof(Image), typeof(Button));
            denyObject.transform.SetParent(panelObject.transform, false);
            RectTransform deny = denyObject.GetComponent<RectTransform>();
            deny.anchorMin = new Vector2(0f, 1f);
            deny.anchorMax = new Vector2(0f, 1f);
            deny.pivot = new Vector2(0f, 1f);
            deny.anchoredPosition = new Vector2(242f, -65f);
            deny.sizeDelta = new Vector2(88f, 25f);
            Image denyImage = denyObject.GetComponent<Image>();
            denyImage.color = new Color(0.58f, 0.035f, 0.025f, 0.94f);
            _denyButton = denyObject.GetComponent<Button>();
            _denyButton.targetGraphic = denyImage;
            Navigation nav = _denyButton.navigation;
            // No navigation, so gamepad UI movement never selects the button; PollDenyInputs
            // handles pad presses instead.
            nav.mode = Navigation.Mode.None;
            _denyButton.navigation = nav;
            // A fresh event so no earlier listeners remain on the button.
            _denyButton.onClick = new Button.ButtonClickedEvent();
            // A mouse click toggles deny for whoever holds slot 0, and does nothing if that slot
            // is empty.
            _denyButton.onClick.AddListener(() =>
            {
                PlayerFarming player = FindPlayerBySlot(0);
                if (player != null)
                    ToggleDeny(player);
            });

            TextMeshProUGUI denyText = CreateText(denyObject.transform, "Deny Entry Label",
                Vector2.zero, new Vector2(88f, 25f), 13f,
                TextAlignmentOptions.Center, new Color(1f, 0.93f, 0.80f));
            denyText.text = "RT  DENY";
        }

        /// <summary>
        /// The timer text is rounded up, so 3.2 s left shows as 4. The bar width is 104 × remaining
        /// / 10, so 2.5 s left gives 26.
        /// </summary>
        private void RefreshVoteUI()
        {
            if (!_active || _titleText == null || _statusText == null || _timerText == null)
                return;

            int playerCount = CountActivePlayers();
            int enteredCount = CountActiveVotes(_enteredPlayers);
            int deniedCount = CountActiveVotes(_deniedPlayers);

            _titleText.text = GetBuildingLabel(_selectedBuilding);
            _timerText.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString();
            _statusText.text = "READY  " + enteredCount + "/" + playerCount +
                "        NO  " + deniedCount;
            if (_progressFill != null)
            {
                _progressFill.sizeDelta = new Vector2(
                    104f * Mathf.Clamp01(_remaining / BaseCountdownSeconds), 0f);
            }
        }

        /// <summary>
        /// Anchors the text at its parent's top-left, applies font, size and colour, draws a thin
        /// black outline, and makes it ignore raycasts.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform parent, string name,
            Vector2 anchoredPosition, Vector2 size, float fontSize,
            TextAlignmentOptions alignment, Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            // Use TMP's default font asset.
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = color;
            text.outlineColor = Color.black;
            text.outlineWidth = 0.16f;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, but the fields are nulled at once
        /// so RefreshVoteUI stops touching the panel immediately.
        /// </summary>
        internal void DestroyVoteUI()
        {
            if (_canvas != null && _canvas.gameObject != null)
                UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
            _titleText = null;
            _statusText = null;
            _timerText = null;
            _progressFill = null;
            _denyButton = null;
        }

        /// <summary>
        /// Searches only active players; returns null when that slot is empty.
        /// </summary>
        internal static PlayerFarming FindPlayerBySlot(int slot)
        {
            List<PlayerFarming> players = GetActivePlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].playerID == slot)
                    return players[i];
            }
            return null;
        }

        /// <summary>
        /// A Destination that is non-empty and does not start with a digit becomes uppercase plus "
        /// ENTRY"; for example, "Shop" gives "SHOP ENTRY". Otherwise the label is "CULT ENTRY" when
        /// the current location's name contains "Church", and "TEMPLE ENTRY" when it does not.
        /// </summary>
        private static string GetBuildingLabel(EnterBuilding building)
        {
            try
            {
                object destination = DestinationField != null ? DestinationField.GetValue(building) : null;
                string label = destination != null ? destination.ToString() : string.Empty;
                if (!string.IsNullOrEmpty(label) && !char.IsDigit(label[0]))
                    return label.ToUpperInvariant() + " ENTRY";
            }
            catch { }

            try
            {
                if (PlayerFarming.Location.ToString().IndexOf("Church",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                    return "CULT ENTRY";
            }
            catch { }

            return "TEMPLE ENTRY";
        }

        /// <summary>
        /// Follows the InnerException chain to its end. A TargetInvocationException wrapping a
        /// NullReferenceException reports "NullReferenceException: …", and a null argument gives
        /// "unknown error".
        /// </summary>
        internal static string GetInnermostMessage(Exception exception)
        {
            Exception current = exception;
            while (current != null && current.InnerException != null)
                current = current.InnerException;
            return current == null ? "unknown error" : current.GetType().Name + ": " + current.Message;
        }
    }
}
