/*
 * Each tick checks whether the location has just become Hub1_RatauOutside, or whether a screen
 * transition has just finished there, and if so arms three timed recovery passes. Each pass calls
 * two optional static hooks found by reflection in another assembly. It then walks
 * PlayerFarming.players, clearing movement and state locks, snapping non-Lamb players to fixed
 * offsets below the Lamb, and re-registering camera targets. The pass counter, force flag,
 * next-pass time and last-seen location and transition flags carry state between frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace COTLMPKnucklebonesCoop
{
    /// <summary>
    /// Regroups co-op players after the canonical Lamb leaves the Ratau interior.
    /// Once Hub1_RatauOutside is entered or a transition into it completes, a few
    /// delayed passes call the multiplayer mod's recovery hooks and place the other
    /// players in a low formation around the Lamb.
    /// </summary>
    internal sealed class RatauExitStabilityFeature
    {
        private readonly ManualLogSource _log;
        private bool _wasTransitionPlaying;
        /// <summary>
        /// Recovery passes still to run. ScheduleRecovery sets it to 3, each pass decrements it,
        /// and zero means idle.
        /// </summary>
        private int _pendingPasses;
        /// <summary>
        /// True only for the first pass after scheduling, so that pass moves every non-Lamb player
        /// regardless of distance; later passes move only strays.
        /// </summary>
        private bool _forceFormation;
        /// <summary>
        /// Earliest Time.unscaledTime for the next pass. Unscaled time keeps the schedule moving
        /// through time-scale changes.
        /// </summary>
        private float _nextPassAt;
        private MethodInfo _restoreVotePlayers;
        private MethodInfo _emergencyStabilize;

        /// <summary>
        /// Starts empty so that already being in Hub1_RatauOutside on the first active tick counts
        /// as an entry.
        /// </summary>
        private string _lastLocation = string.Empty;

        internal RatauExitStabilityFeature(ManualLogSource log)
        {
            _log = log;
            // StabilizePlayers retries resolution for any handle still null, so a hook that cannot
            // be found here can still be picked up later.
            ResolveCoreRecoveryMethods();
            _log.LogInfo("[RatauExit8P] Integrated low safe formation enabled for Hub1_RatauOutside.");
        }

        internal void Tick()
        {
            // With co-op off, pending work and the remembered location are cleared. The transition
            // flag is still tracked so a stale value cannot fire a false completion edge later.
            if (!CoopManager.CoopActive || PlayerFarming.players == null)
            {
                _lastLocation = string.Empty;
                _pendingPasses = 0;
                _wasTransitionPlaying = MMTools.MMTransition.IsPlaying;
                return;
            }

            string location = PlayerFarming.Location.ToString();
            bool transitionPlaying = MMTools.MMTransition.IsPlaying;
            // Both are edge triggers. Entry fires once when the location changes into the area,
            // and completion fires on the tick IsPlaying drops from true to false while in the
            // area. If both hold, the logged reason is the location change.
            bool enteredRatauOutside = IsRatauOutside(location) && !IsRatauOutside(_lastLocation);
            bool exitedRatauOutside = _wasTransitionPlaying && !transitionPlaying && IsRatauOutside(location);
            if (enteredRatauOutside || exitedRatauOutside)
            {
                ScheduleRecovery(enteredRatauOutside ? "location changed" : "transition completed");
            }

            _lastLocation = location;
            _wasTransitionPlaying = transitionPlaying;

            // Passes wait out any playing transition. Without delays, the three passes land about
            // 0.18, 0.83 and 1.48 s after scheduling.
            if (_pendingPasses <= 0 || transitionPlaying || Time.unscaledTime < _nextPassAt) return;

            StabilizePlayers(_forceFormation);
            _forceFormation = false;
            _pendingPasses--;
            _nextPassAt = Time.unscaledTime + 0.65f;
        }

        private void ScheduleRecovery(string reason)
        {
            // Scheduling again while passes remain restarts the count at 3 and re-arms the forced
            // formation.
            _pendingPasses = 3;
            _forceFormation = true;
            _nextPassAt = Time.unscaledTime + 0.18f;
            _log.LogInfo("[RatauExit8P] Scheduled lower formation after Ratau house exit (" + reason + ").");
        }

        private void StabilizePlayers(bool forceFormation)
        {
            ResolveCoreRecoveryMethods();
            // The hooks run before the Lamb check, so they still fire on a pass that returns
            // early, and Tick still counts that pass as used.
            InvokeRecovery(_restoreVotePlayers, null);
            InvokeRecovery(_emergencyStabilize, new object[] { "RatauOutside lower post-door recovery", false });

            PlayerFarming lamb = FindCanonicalLamb();
            if (lamb == null || lamb.gameObject == null || !lamb.gameObject.activeInHierarchy)
            {
                _log.LogWarning("[RatauExit8P] Canonical Lamb was not ready; retrying on the next pass.");
                return;
            }

            Vector3 center = lamb.transform.position;
            int moved = 0;
            // A later player that maps to a slot already taken, such as a non-Lamb player with
            // playerID 0 after the Lamb, is skipped entirely, state reset included.
            HashSet<int> seenSlots = new HashSet<int>();
            for (int index = 0; index < PlayerFarming.players.Count; index++)
            {
                PlayerFarming player = PlayerFarming.players[index];
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;
                int slot = GetSlot(player);
                if (slot < 0 || slot > 7 || !seenSlots.Add(slot)) continue;

                bool invalid = IsInvalid(player.transform.position);
                // The distance uses only X and Y. For example, a player at (5, 0) with the Lamb at
                // (0, 0) is 5 units away, beyond 4.5, and gets moved.
                bool offFormation = Vector2.Distance(player.transform.position, center) > 4.5f;
                // The Lamb itself is never moved, since it anchors the formation at offset zero.
                bool shouldPosition = player != lamb && (forceFormation || invalid || offFormation);

                try
                {
                    player.AbortGoTo(false);
                    player.GoToAndStopping = false;
                    Rigidbody2D body = player.GetComponent<Rigidbody2D>();
                    if (body != null)
                    {
                        body.velocity = Vector2.zero;
                        body.angularVelocity = 0f;
                    }
                    if (player.state != null)
                    {
                        player.state.LockStateChanges = false;
                        // Only living, non-knocked-out players are forced to Idle; the others keep
                        // their state but still lose the lock.
                        if (!player.IsKnockedOut && (player.health == null || player.health.CurrentHP > 0f))
                        {
                            player.state.CURRENT_STATE = StateMachine.State.Idle;
                        }
                    }
                    if (shouldPosition)
                    {
                        // Example: slot 3 with the Lamb at (10, 5, 0) lands at (8.5, 2.5, 0).
                        player.transform.position = center + SafeOffsets[slot];
                        moved++;
                    }
                    if (player.CoopIndicatorGoat != null && !player.isLamb)
                    {
                        player.CoopIndicatorGoat.SetActive(true);
                    }
                    GameManager manager = GameManager.GetInstance();
                    if (manager != null && player.CameraBone != null && !manager.CameraContains(player.CameraBone))
                    {
                        // The Lamb is added to the camera with weight 1 and other players with
                        // 0.1.
                        manager.AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
                    }
                }
                catch (Exception exception)
                {
                    // One player's failure is logged, and the loop goes on to the next player.
                    _log.LogWarning("[RatauExit8P] Partial recovery for P" + (slot + 1) + ": " + exception.Message);
                }
            }

            PlayerFarming.SetCollidersActive(true, false);
            // Pushes the teleported transforms to the 2D physics engine at once, so later physics
            // queries see the new positions.
            Physics2D.SyncTransforms();
            _log.LogInfo("[RatauExit8P] Lower recovery pass completed; repositioned " + moved + " player(s).");
        }

        private void ResolveCoreRecoveryMethods()
        {
            if (_restoreVotePlayers == null)
            {
                Type type = AccessTools.TypeByName("COTLMultiplayerExpansion.TransitionVotePlayerState");
                // If the type or method is missing, the handle stays null and InvokeRecovery skips
                // it silently.
                _restoreVotePlayers = type == null ? null : AccessTools.Method(type, "RestoreAll");
            }

            if (_emergencyStabilize == null)
            {
                Type type = AccessTools.TypeByName("COTLMultiplayerExpansion.Patches");
                _emergencyStabilize = type == null ? null : AccessTools.Method(
                    type,
                    "EmergencyStabilizeGroup",
                    new Type[] { typeof(string), typeof(bool) });
            }
        }

        private void InvokeRecovery(MethodInfo method, object[] arguments)
        {
            if (method == null) return;
            // Hooks are invoked as static methods with a null target, and a thrown exception only
            // produces a warning.
            try { method.Invoke(null, arguments); }
            catch (Exception exception)
            {
                _log.LogWarning("[RatauExit8P] Core recovery hook was partial: " + exception.Message);
            }
        }

        private static PlayerFarming FindCanonicalLamb()
        {
            for (int index = 0; index < PlayerFarming.players.Count; index++)
            {
                PlayerFarming player = PlayerFarming.players[index];
                if (player != null && player.isLamb && player.gameObject != null && player.gameObject.activeInHierarchy) return player;
            }
            // If no active Lamb is in the list, this falls back to the singleton when it is the
            // Lamb. That singleton may be inactive, and StabilizePlayers then rejects it.
            return PlayerFarming.Instance != null && PlayerFarming.Instance.isLamb ? PlayerFarming.Instance : null;
        }

        private static int GetSlot(PlayerFarming player)
        {
            // The Lamb is always slot 0, and other players use playerID clamped to 0..7, so the
            // result always indexes SafeOffsets.
            return player.isLamb ? 0 : Mathf.Clamp(player.playerID, 0, 7);
        }

        private static bool IsRatauOutside(string location)
        {
            return string.Equals(location, "Hub1_RatauOutside", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInvalid(Vector3 position)
        {
            return float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsInfinity(position.x) || float.IsInfinity(position.y);
        }

        /// <summary>
        /// Indexed by slot. Slot 0 is the Lamb's own position, and slots 1 to 7 form three rows
        /// 1.95 to 3.05 units below it, mirrored around its X.
        /// </summary>
        private static readonly Vector3[] SafeOffsets = new Vector3[]
        {
            Vector3.zero,
            new Vector3(-0.90f, -1.95f, 0f), new Vector3(0.90f, -1.95f, 0f),
            new Vector3(-1.50f, -2.50f, 0f), new Vector3(0.00f, -2.50f, 0f), new Vector3(1.50f, -2.50f, 0f),
            new Vector3(-0.80f, -3.05f, 0f), new Vector3(0.80f, -3.05f, 0f)
        };
    }
}
