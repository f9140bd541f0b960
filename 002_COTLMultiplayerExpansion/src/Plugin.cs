using System;
using System.Collections.Generic;
using HarmonyLib;
using Lamb.UI;
using MMTools;
using src.UINavigator;
using UnityEngine;
using State = StateMachine.State;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Prevents different players' in-world NPC conversations from blocking one
    /// another. The originating player keeps input authority and any companions
    /// are restored as soon as their local conversation animation allows it.
    /// </summary>
    internal static class CoopConversationSession
    {
        private static PlayerFarming _owner;
        private static bool _active;
        private static bool _lockOwner;
        private static float _restoreOthersUntil;
        private static int _generation;

        public static bool Active
        {
            get { return _active; }
        }

        public static PlayerFarming Owner
        {
            get { return _owner; }
        }

        public static bool ShouldSuppressPresentation()
        {
            // While a session is open presentation is always suppressed; otherwise only in
            // multi-player hub play outside scene transitions, when a conversation, an overlay
            // session or an overlay used within the last 2.5 seconds is present.
            if (_active) return true;
            if (!CoopManager.CoopActive || PlayerFarming.players == null
                || PlayerFarming.players.Count <= 1
                || GameManager.IsDungeon(PlayerFarming.Location)
                || MMTransition.IsPlaying)
            {
                return false;
            }

            return MMConversation.isPlaying || CoopMenuOverlaySession.HasActiveSessions
                || CoopMenuOverlaySession.ResolveRecentOwner(2.5f) != null;
        }

        public static bool AllowAnyPlayerAdvance
        {
            get
            {
                // Church weddings and the funeral ceremony are shared
                // presentations. Every participant must be able to press the
                // standard Cult dialogue confirm button in any input mode.
                return _active && IsChurchLocation();
            }
        }

        public static bool KeepInputWithOwner(UINavigatorNew navigator)
        {
            if (!_active || navigator == null) return false;

            // In church anyone may advance, so no navigator restriction is applied and false is
            // returned.
            if (AllowAnyPlayerAdvance)
            {
                return false;
            }

            // If the owner left the scene or was deactivated, the primary player takes over so
            // input is never pinned to a missing player.
            if (_owner == null || _owner.gameObject == null
                || !_owner.gameObject.activeInHierarchy)
            {
                _owner = PlayerFarming.Instance;
            }

            if (_owner != null && navigator.AllowInputOnlyFromPlayer != _owner)
            {
                navigator.AllowInputOnlyFromPlayer = _owner;
            }

            // True only when some player now holds input authority.
            return _owner != null;
        }

        public static void Prepare(bool setPlayerInactive)
        {
            if (PlayerFarming.players == null
                || PlayerFarming.players.Count <= 1
                || GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }

            // A new conversation while one is open closes the old session first, so players
            // recover, and only then bumps the generation; a late close from the earlier caller
            // then fails the generation check in EndSession.
            if (_active) EndSession(_generation);

            // Callers capture this value through CaptureGeneration and hand it back to EndSession,
            // so each close only affects the session it opened.
            _generation++;
            // The player who most recently used a menu overlay within 2.5 seconds is taken as the
            // initiator, falling back to the primary player; with neither, no session starts and
            // _active stays false.
            _owner = CoopMenuOverlaySession.ResolveRecentOwner(2.5f);
            if (_owner == null) _owner = PlayerFarming.Instance;
            if (_owner == null) return;

            // The snapshot is taken before Activate's pause reversal so non-owners can be put back
            // into the exact state they had, keyed by playerID rather than list position.
            StateSnapshot.Clear();
            foreach (var player in PlayerFarming.players)
            {
                if (player != null && player.state != null)
                    StateSnapshot[player.playerID] = player.state.CURRENT_STATE;
            }

            _lockOwner = setPlayerInactive;
            _active = true;
            // Non-owners are forced back out of InActive every tick for one unscaled second after
            // Prepare, covering the frames where the game's own conversation start locks them
            // again.
            _restoreOthersUntil = Time.unscaledTime + 1.0f;
        }

        public static void Activate()
        {
            if (!_active || _owner == null) return;

            // ConversationObject.Play pauses the simulation. The only player
            // who may remain board-locked is the initiator; everyone else must
            // keep their exact pre-conversation state and all their input.
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            // Starts the church watchdog clock; it is reset to -100 on close so a stale start
            // never trips it.
            _activeSince = Time.unscaledTime;
            RestoreNonOwnerPlayers();
            // The owner is locked only after the others are restored, so the restore loop, which
            // skips the owner, can never undo this lock.
            if (_lockOwner && _owner.state != null)
                _owner.SetInactive();
            RestoreWorldPresentation();

            Plugin.Log.LogInfo("[QoL] Opened non-blocking NPC conversation for player "
                + (_owner.playerID + 1));
        }

        public static void Tick()
        {
            if (_active)
            {
                // Only church sessions get this watchdog: the shared ceremony must close within 20
                // unscaled seconds of Activate, and only while a conversation is still playing; it
                // then ends the session through the emergency path and returns before any owner
                // enforcement runs.
                if (IsChurchLocation() && Time.unscaledTime - _activeSince >= 20f
                    && MMConversation.isPlaying)
                {
                    Plugin.Log.LogWarning("[QoL] Church conversation exceeded 1 second  ; closing it to prevent a permanent temple lock.");
                    CoopEmergencyEscape.TryForceCloseConversation("church conversation watchdog");
                    EmergencyRecoverAll();
                    return;
                }

                KeepInputWithOwner(UINavigatorNew.Instance);
                if (Time.unscaledTime <= _restoreOthersUntil)
                    RestoreNonOwnerPlayers();
                TryRestoreWorldPresentation();
                return;
            }

            if (Time.unscaledTime <= _postCloseRecoveryUntil
                || Time.unscaledTime <= _townEventRecoveryUntil)
            {
                RecoverAllPlayersAfterConversation();
                TryRestoreWorldPresentation();
            }
        }

        public static void BeginTownEventRecovery(float duration, string reason)
        {
            // Town ceremonies/announcements are shared presentations rather
            // than ownership-blocking conversations. A second marriage can
            // drive a follower into a talking/spectator state without the
            // normal dialogue shutdown path running, so keep every local player
            // door-free until the ceremony has unwound.
            if (GameManager.IsDungeon(PlayerFarming.Location)
                || PlayerFarming.players == null
                || PlayerFarming.players.Count <= 1)
            {
                return;
            }

            // Overlapping ceremonies extend the window rather than shorten it; for example a
            // window ending at 10s, then a call at 8s with duration 1, still ends at 10s.
            // Durations below 0.5 are raised to 0.5.
            _townEventRecoveryUntil = Mathf.Max(_townEventRecoveryUntil,
                Time.unscaledTime + Mathf.Max(0.5f, duration));
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();
            Plugin.Log.LogInfo("[QoL] Armed town event movement/camera recovery: " + reason);
        }

        public static int CaptureGeneration() { return _generation; }

        public static void EndSession(int expectedGeneration)
        {
            // A stale generation or an already-closed session is ignored, so double or late close
            // calls are harmless.
            if (!_active || expectedGeneration != _generation) return;

            _active = false;
            // Recovery keeps running from Tick for 1.25 seconds after the close, catching states
            // the game's shutdown path reapplies a frame or two later.
            _postCloseRecoveryUntil = Time.unscaledTime + 1.25f;
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();

            Plugin.Log.LogInfo("[QoL] Closed non-blocking NPC conversation");
            _owner = null;
            _lockOwner = false;
            _activeSince = -100f;
            StateSnapshot.Clear();
        }

        public static void ForceEndSession()
        {
            EndSession(_generation);
        }

        /// <summary>
        /// Unlike EndSession this ignores the generation and clears everything unconditionally,
        /// giving a two-second recovery window; presentation is left untouched inside dungeons.
        /// </summary>
        public static void EmergencyRecoverAll()
        {
            _active = false;
            _owner = null;
            _lockOwner = false;
            _activeSince = -100f;
            StateSnapshot.Clear();
            _postCloseRecoveryUntil = Time.unscaledTime + 2f;
            if (!GameManager.IsDungeon(PlayerFarming.Location))
            {
                RecoverAllPlayersAfterConversation();
                RestoreWorldPresentation();
            }
        }

        private static void RestoreNonOwnerPlayers()
        {
            if (PlayerFarming.players == null) return;

            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player == _owner || TransitionVotePlayerState.IsHidden(player)
                    || player.state == null)
                {
                    continue;
                }

                State snapshot;
                // Only players the game has frozen are touched; any other state a non-owner is in
                // is left as is.
                if (player.state.CURRENT_STATE == State.InActive)
                {
                    // A snapshot of InActive would re-freeze the player, so that case and a
                    // missing snapshot both fall back to Idle.
                    if (StateSnapshot.TryGetValue(player.playerID, out snapshot)
                        && snapshot != State.InActive)
                    {
                        // The lock is released before the state write, otherwise the assignment
                        // may be refused.
                        player.state.LockStateChanges = false;
                        player.state.CURRENT_STATE = snapshot;
                    }
                    else
                    {
                        player.state.LockStateChanges = false;
                        player.state.CURRENT_STATE = State.Idle;
                    }
                }
            }
        }
        private static void RecoverAllPlayersAfterConversation()
        {
            if (PlayerFarming.players == null || GameManager.IsDungeon(PlayerFarming.Location))
                return;

            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null
                    || !player.gameObject.activeInHierarchy
                    || TransitionVotePlayerState.IsHidden(player)
                    || player.state == null)
                {
                    continue;
                }

                // Unlike the non-owner restore this includes the owner and ignores the snapshot,
                // since after close nobody should stay frozen.
                player.state.LockStateChanges = false;
                if (player.state.CURRENT_STATE == State.InActive)
                    player.state.CURRENT_STATE = State.Idle;
            }

            var navigator = UINavigatorNew.Instance;
            // Input authority goes back to the primary player once the session no longer pins it.
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
        }

        private static void RestoreWorldPresentation()
        {
            try
            {
                // NPC dialogue can owe a camera/time-scale recovery to temple
                // events that are still queued behind it. Guarantee a running
                // local clock and put every player back into the camera frame.
                SimulationManager.UnPause();
                Time.timeScale = 1f;
                var gameManager = GameManager.GetInstance();
                if (gameManager != null)
                {
                    var camera = gameManager.CamFollowTarget;
                    if (camera != null)
                    {
                        camera.DisablePlayerLook = false;
                        camera.IN_CONVERSATION = false;
                        camera.SnappyMovement = false;
                        camera.SetOffset(Vector3.zero);
                        camera.CurrentOffset = Vector3.zero;
                        // Deliberately keep cinematic post-processing. Only put
                        // the camera rail back into normal player framing.
                        camera.targetDistance = Mathf.Max(camera.targetDistance, 12f);
                        camera.distance = Mathf.Max(camera.distance, 11f);
                        if (camera.TargetCamera != null) camera.ResetTargetCamera(0f);
                    }
                    gameManager.CameraSetConversationMode(false);
                    gameManager.CameraSetOffset(Vector3.zero);
                    if (PlayerFarming.players != null)
                    {
                        // Leftover local conversation framing/speaker targets
                        // are not valid multiplayer presentation sources. Keep
                        // only the player frames; missing players are added
                        // back below.
                        if (camera != null && camera.targets != null)
                        {
                            // Iterates backwards so RemoveAt does not shift entries still to be
                            // visited.
                            for (int index = camera.targets.Count - 1; index >= 0; index--)
                            {
                                var framed = camera.targets[index];
                                bool expectedPlayer = false;
                                foreach (var player in PlayerFarming.players)
                                {
                                    if (player != null && framed != null && framed.gameObject == player.CameraBone)
                                    {
                                        expectedPlayer = true;
                                        break;
                                    }
                                }
                                if (!expectedPlayer) camera.targets.RemoveAt(index);
                            }
                        }
                        foreach (var player in PlayerFarming.players)
                        {
                            if (player == null || TransitionVotePlayerState.IsHidden(player) || player.CameraBone == null)
                                continue;

                            if (!gameManager.CameraContains(player.CameraBone))
                                gameManager.AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
                        }
                    }
                }

                var biome = BiomeConstants.Instance;
                if (biome != null)
                    biome.DepthOfFieldTween(0.01f, 8.7f, 26f, 200f, 200f);

                LetterBox.Hide(true);
            }
            catch (Exception e)
            {
                // Presentation restore is best-effort and must not override the
                // owner lock or conversation state machine.
                Plugin.Log.LogWarning("[QoL] Conversation presentation recovery was partial: " + e.Message);
            }
        }
        public static void RecoverHubPresentation()
        {
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1
                || GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }

            RestoreWorldPresentation();
        }

        private static void TryRestoreWorldPresentation()
        {
            // Throttled to at most one full restore every 0.2 unscaled seconds, since Tick runs
            // every frame.
            if (Time.unscaledTime < _nextPresentationRecoveryAt) return;
            _nextPresentationRecoveryAt = Time.unscaledTime + 0.20f;
            RestoreWorldPresentation();
        }

        private static bool IsChurchLocation()
        {
            // The location is compared by name; any failure to read it counts as not in church.
            try { return string.Equals(PlayerFarming.Location.ToString(), "Church", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Timers start at -100 so unscaled time is already past them when the game begins and no
        /// window is open.
        /// </summary>
        private static readonly Dictionary<int, State> StateSnapshot = new Dictionary<int, State>();
        private static float _postCloseRecoveryUntil = -100f;
        private static float _townEventRecoveryUntil = -100f;
        private static float _nextPresentationRecoveryAt = -100f;
        private static float _activeSince = -100f;
    }

    /// <summary>
    /// Last-resort recovery for the scene hang that leaves the game visually
    /// loaded but unable to enter any world overlay/action.
    /// </summary>
    internal static class CoopEmergencyEscape
    {
        private static float _nextAllowedAt;

        public static void Tick()
        {
            // Unscaled time keeps the 0.75-second debounce working even when the time scale is
            // zero.
            if (Time.unscaledTime < _nextAllowedAt || !Input.GetKeyDown(KeyCode.F10)) return;
            _nextAllowedAt = Time.unscaledTime + 0.75f;

            try
            {
                if (MMTransition.IsPlaying) MMTransition.ForceStopMMTransition();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Emergency] Transition stop was partial: " + e.Message);
            }

            // Overlay sessions and transition votes are cancelled before the generic menu sweep so
            // their own teardown runs first.
            int closed = CoopMenuOverlaySession.EmergencyCloseAll();
            DoorTransitionVote.EmergencyCancel();
            BuildingTransitionVote.EmergencyCancel();
            TransitionVotePlayerState.RestoreAll();
            // Inactive menus are skipped; each Hide is guarded so one failing menu does not stop
            // the rest from closing.
            foreach (var menu in UnityEngine.Object.FindObjectsOfType<UIMenuBase>())
            {
                if (menu == null || menu.gameObject == null || !menu.gameObject.activeInHierarchy)
                    continue;
                try
                {
                    menu.Hide(true);
                    closed++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Emergency] Could not hide " + menu.GetType().Name + ": "
                        + e.Message);
                }
            }

            if (TryForceCloseConversation("F10 emergency"))
                closed++;

            // Normal menus may show an OS cursor, a zero time scale and an
            // input-lock layer. Restore the world to game ownership first.
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            var manager = UIManager.Instance;
            if (manager != null)
            {
                manager.ForceBlockPause = false;
                manager.ForceBlockMenus = false;
                manager.ForceDisableSaving = false;
            }

            // This is also the last-resort path for the rare conversation state that
            // freezes a second player. Restore non-locking NPC interactions and every
            // in-world remote state before returning input to the emergency path.
            CoopConversationSession.EmergencyRecoverAll();
            RestorePlayers();
            Patches.EmergencyRecoverTempleExit("F10 emergency");
            Patches.EmergencyStabilizeGroup("F10 emergency", true);
            var navigator = UINavigatorNew.Instance;
            if (navigator != null) navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;

            // These are harmless restores; failed Unity objects must never make
            // the shortcut fail after menus are already closed.
            try
            {
                LetterBox.Hide(true);
                if (HUD_Manager.Instance != null) HUD_Manager.Instance.Show(0, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Emergency] Presentation recovery was partial: " + e.Message);
            }

            Plugin.Log.LogWarning("[Emergency] F10 closed " + closed
                + " active menu(s) and restored keyboard/controller ownership");
        }

        internal static bool TryForceCloseConversation(string reason)
        {
            bool playing;
            try { playing = MMConversation.isPlaying; }
            catch { return false; }
            if (!playing) return false;

            try
            {
                // Internal members are reached by reflection; each call tolerates a missing member
                // or a static method, using the singleton instance only when needed.
                object instance = AccessTools.Field(typeof(MMConversation), "mmConversation")?.GetValue(null);
                var close = AccessTools.Method(typeof(MMConversation), "DoClose",
                    new Type[] { typeof(bool), typeof(Action), typeof(bool) });
                if (close != null)
                    close.Invoke(close.IsStatic ? null : instance,
                        new object[] { true, null, MMConversation.isBark });

                var fade = AccessTools.Method(typeof(MMConversation), "FinishCloseFadeTweenByForce",
                    Type.EmptyTypes);
                if (fade != null) fade.Invoke(fade.IsStatic ? null : instance, null);
                // Clearing is used only if the close and fade still left a conversation playing.
                if (MMConversation.isPlaying)
                {
                    var clear = AccessTools.Method(typeof(MMConversation), "ClearConversation",
                        Type.EmptyTypes);
                    if (clear != null) clear.Invoke(clear.IsStatic ? null : instance, null);
                }
                Plugin.Log.LogWarning("[Emergency] Forcibly closed a stuck conversation (" + reason + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Emergency] Stuck conversation close was partial ("
                    + reason + "): " + e.Message);
            }
            // True means a conversation had been playing, even if closing it was only partial.
            return true;
        }

        private static void RestorePlayers()
        {
            if (PlayerFarming.players == null) return;

            bool dungeon = GameManager.IsDungeon(PlayerFarming.Location);
            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null
                    || !player.gameObject.activeInHierarchy || player.state == null)
                {
                    continue;
                }

                player.state.LockStateChanges = false;
                try
                {
                    // Pending scripted walks and leftover velocity are cancelled so the freed
                    // player does not keep sliding toward an old target.
                    player.AbortGoTo(false);
                    player.GoToAndStopping = false;
                    var body = player.GetComponent<Rigidbody2D>();
                    if (body != null)
                    {
                        body.velocity = Vector2.zero;
                        body.angularVelocity = 0f;
                    }
                }
                catch
                {
                    // AbortGoTo can be unavailable while a scene is unwinding;
                    // restoring state below is still useful.
                }

                // Dead is cleared only outside dungeons, where death has no in-hub meaning;
                // InActive is cleared everywhere.
                if (player.state.CURRENT_STATE == State.InActive
                    || (!dungeon && player.state.CURRENT_STATE == State.Dead))
                {
                    player.state.CURRENT_STATE = State.Idle;
                }
            }
        }
    }

    internal sealed class CoopEnemyBalanceMarker : MonoBehaviour
    {
        public bool Applied;
        public int PlayerCount;
        public float Multiplier = 1f;
    }
}
