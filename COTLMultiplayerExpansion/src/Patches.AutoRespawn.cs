/*
 * Re-creates missing extra co-op players after revives, conversations and startup, and also holds
 * Harmony patch bodies for slow motion, follower attention cleanup, on-screen checks and red orb
 * fervour, plus temple exit busy detection and recovery. Wake and conversation postfixes call
 * QueueDelayedRespawnAfterRevive, whose coroutine repeatedly calls
 * TryAutoRespawnMissingExtraSlots, which gates on many conditions and hands the list from
 * GetMissingSpawnableExtraSlots to AutoRespawnMissingSlotsRoutine to spawn one slot at a time.
 * These paths share static state: _pendingSpawnSlots marks slots whose spawn is in flight,
 * _desiredExtraSlots marks slots to restore even without a joystick, _nextAutoRespawnAttemptAt is
 * a cooldown, and _sacrificialReviveWindowUntil is a time window that loosens the revive-flow
 * guard. The temple helpers read altar fields through stored FieldInfo objects and clear a stale
 * altar lock when the altar looks busy with no live evidence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Spine;
using MMRoomGeneration;
using Lamb.UI;
using Lamb.UI.DeathScreen;
using Lamb.UI.PauseMenu;
using TMPro;
using DG.Tweening;
using Lamb.UI.FollowerSelect;
using MMTools;
using src.UINavigator;
using src.Extensions;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {

        /// <summary>
        /// Throttled to one real check every 0.5 s of unscaled time; it scans slots 1 to 7 and
        /// calls TryStopAllRumble once if any slot has a joystick but neither an active player nor
        /// a pending spawn, since such a slot has no player that would ever stop its rumble.
        /// </summary>
        private static void StopOrphanedRumbleHeartbeat(string reason)
        {
            if (Time.unscaledTime < _nextRumbleCleanupAt) return;
            // The next check time is set before the null test on controllers, so even a call that
            // bails out early uses up the half-second window.
            _nextRumbleCleanupAt = Time.unscaledTime + 0.5f;

            if (Rewired.ReInput.controllers == null) return;
            bool hasOrphan = false;

            for (int slot = 1; slot < 8; slot++)
            {
                bool slotHasJoystick = SlotHasJoystick(slot);
                bool hasActivePlayer = FindActivePlayerBySlot(slot) != null;
                bool isPending = _pendingSpawnSlots.Contains(slot);

                if (slotHasJoystick && !hasActivePlayer && !isPending)
                {
                    hasOrphan = true;
                    break;
                }
            }

            if (hasOrphan)
            {
                TryStopAllRumble(reason + ":orphan-slot");
            }
        }

        /// <summary>
        /// Builds the list of extra slots, 2 to 7 in ascending order, that should hold a player but
        /// do not. A slot counts only if it is not already pending, has no active PlayerFarming,
        /// and either has at least one joystick assigned in Rewired or was marked as desired.
        /// Example: slot 3 with no player, no joystick and not desired is skipped; slot 4 with no
        /// player but desired is returned even without a controller.
        /// </summary>
        private static List<int> GetMissingSpawnableExtraSlots()
        {
            List<int> missing = new List<int>();
            for (int slot = 2; slot < 8; slot++)
            {
                if (_pendingSpawnSlots.Contains(slot)) continue;
                if (FindActivePlayerBySlot(slot) != null)
                {
                    // A slot that has a live player again clears its warned flag, so a later
                    // orphan on that slot is logged once more.
                    _warnedOrphanSlotObjects.Remove(slot);
                    continue;
                }

                if (CoopManager.AllPlayerGameObjects != null
                    && slot < CoopManager.AllPlayerGameObjects.Length
                    && CoopManager.AllPlayerGameObjects[slot] != null
                    && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy)
                {
                    // Slot can legitimately have an active companion object while its PlayerFarming
                    // is temporarily nulled during state restore/respawn churn.
                    if (CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer)
                    {
                        continue;
                    }

                    // HashSet.Add returns false when the slot is already present, so the orphan
                    // warning prints once per slot until the slot is cleared again.
                    if (_warnedOrphanSlotObjects.Add(slot))
                    {
                        Plugin.Log.LogWarning($"[MP] Slot {slot} has active player object but no active PlayerFarming; treating as missing.");
                    }
                }
                else
                {
                    _warnedOrphanSlotObjects.Remove(slot);
                }

                Rewired.Player rewiredPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
                bool hasInput = rewiredPlayer != null
                                && rewiredPlayer.controllers != null
                                && rewiredPlayer.controllers.Joysticks != null
                                && rewiredPlayer.controllers.Joysticks.Count > 0;
                bool wantsSlot = _desiredExtraSlots.Contains(slot);

                // Without this check every empty slot up to 7 would be respawned; joystick or
                // desire is what makes a slot worth filling.
                if (!hasInput && !wantsSlot) continue;
                missing.Add(slot);
            }
            return missing;
        }

        /// <summary>
        /// Returns true while spawning extra players would clash with an ongoing flow: an active
        /// death screen overlay, a conversation or letterbox, a missing main player, a main player
        /// in a scripted state, a main player whose name contains TempPlayer, or any player that is
        /// knocked out or in a likely revive desync. Callers treat true as "wait", except for
        /// reasons the revive window allows.
        /// </summary>
        private static bool IsReviveOrCutsceneFlowActive()
        {
            if (UIDeathScreenOverlayController.Instance != null
                && UIDeathScreenOverlayController.Instance.gameObject != null
                && UIDeathScreenOverlayController.Instance.gameObject.activeInHierarchy)
            {
                return true;
            }

            if (MMConversation.isPlaying || LetterBox.IsPlaying)
            {
                return true;
            }

            // With no main player or state machine there is nothing to anchor a spawn to, so this
            // counts as blocked rather than clear.
            if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null)
            {
                return true;
            }

            StateMachine.State mainState = PlayerFarming.Instance.state.CURRENT_STATE;
            if (mainState == StateMachine.State.Custom ||
                mainState == StateMachine.State.Helpless ||
                mainState == StateMachine.State.CustomAnimation ||
                mainState == StateMachine.State.CustomIdle)
            {
                return true;
            }

            string currentRuntimeName = PlayerFarming.Instance.name;
            if (!string.IsNullOrEmpty(currentRuntimeName)
                && currentRuntimeName.IndexOf("TempPlayer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (PlayerFarming candidate in PlayerFarming.players)
            {
                if (candidate == null)
                {
                    continue;
                }

                // A false knocked-out state is cleared here as a side effect and does not block;
                // only a real knocked-out or desync state makes the flow count as active.
                if (IsFalseKnockedOutState(candidate))
                {
                    ClearFalseKnockedOutState(candidate, "IsReviveOrCutsceneFlowActive");
                    continue;
                }

                if (candidate.IsKnockedOut || IsLikelyReviveDesyncState(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Polls after a revive until every missing extra slot is filled, or until
        /// DelayedReviveRespawnMaxDuration of unscaled time has passed since the initial wait. Each
        /// poll forces a respawn attempt, re-wakes non-lamb players on wake-all and sacrificial
        /// paths, then checks whether anything is still missing, pending, busy or blocked. The
        /// finally clears _delayedRespawnAfterReviveQueued when the routine ends or exits through
        /// yield break, so a later revive can queue a new run.
        /// </summary>
        private static System.Collections.IEnumerator DelayedRespawnAfterReviveRoutine(string reason)
        {
            try
            {
                if (CoopManager.Instance == null)
                {
                    yield break;
                }

                // Wake-all and sacrificial reasons are allowed to spawn even while
                // IsReviveOrCutsceneFlowActive reports true, because the revive itself keeps that
                // flow active.
                bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
                
                // Sacrificial/manual revive paths can settle quickly; avoid a fixed dead wait.
                float initialDelay = allowDuringReviveFlow
                    ? 0.05f
                    : DelayedReviveRespawnInitialDelay;
                // WaitForSeconds uses scaled time, while the deadline and the checks below use
                // unscaled time.
                yield return new WaitForSeconds(initialDelay);

                float deadline = Time.unscaledTime + DelayedReviveRespawnMaxDuration;
                int attempts = 0;

                while (Time.unscaledTime < deadline)
                {
                    if (CoopManager.Instance == null || !CoopManager.CoopActive)
                    {
                        yield break;
                    }

                    // This stage is explicitly a late-revive recovery pass, so bypass
                    // the normal cooldown/early-wake guards.
                    _nextAutoRespawnAttemptAt = 0f;
                    // The reason carries the poll number, such as
                    // "WakeAllKnockedOutPlayers.poll3", which still matches the StartsWith and
                    // IndexOf reason checks since the base name stays at the front.
                    TryAutoRespawnMissingExtraSlots(reason + ".poll" + attempts);

                    if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal) ||
                        IsSacrificialReviveFlowReason(reason))
                    {
                        // Sacrificial/all-wake revive can settle as multiple objects wake over time.
                        // Keep re-waking non-lamb players during the post-revive stabilize window.
                        if (AnyNonLambPlayerNeedsWakeRecovery())
                        {
                            EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine");
                            EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine");
                            QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine");
                        }
                    }

                    // Stale pending entries are pruned first so that waitingForPending reflects
                    // spawns that are still in flight.
                    PrunePendingSpawnSlots();

                    List<int> missingSlots = GetMissingSpawnableExtraSlots();
                    bool waitingForPending = _pendingSpawnSlots.Count > 0;
                    bool spawnBusy = CoopManager.Instance.IsSpawningOrRemovingPlayer;
                    bool reviveFlow = IsReviveOrCutsceneFlowActive();

                    // A revive flow blocks completion only for reasons not allowed during it;
                    // everything else must be empty and idle before the loop stops early.
                    bool doneCondition = (!reviveFlow || allowDuringReviveFlow)
                        && missingSlots.Count == 0
                        && !waitingForPending
                        && !spawnBusy;

                    if (doneCondition)
                    {
                        // Both branches break; a run that settles on the first poll ends without
                        // the settled log line.
                        if (attempts <= 0)
                        {
                            break;
                        }
                        else
                        {
                            Plugin.Log.LogInfo($"[MP] Delayed revive respawn settled after {attempts} poll(s) ({reason})");
                            break;
                        }
                    }

                    // Progress is logged on polls 0, 8, 16 and so on, so a long poll stays visible
                    // without one line per poll.
                    if (attempts % 8 == 0)
                    {
                        Plugin.Log.LogInfo($"[MP] Delayed revive respawn polling ({reason}): missing={missingSlots.Count}, pending={_pendingSpawnSlots.Count}, blocked={reviveFlow}, spawning={spawnBusy}");
                    }

                    attempts++;
                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }

                // One last forced attempt runs whether the loop settled, timed out or ran no polls
                // at all.
                _nextAutoRespawnAttemptAt = 0f;
                TryAutoRespawnMissingExtraSlots(reason + ".final");

                // Extra stabilization pass right after late-stage respawn churn.
                // This catches cases where the body toggles active a moment after spawn.
                if (reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal) ||
                    IsSacrificialReviveFlowReason(reason))
                {
                    if (AnyNonLambPlayerNeedsWakeRecovery())
                    {
                        EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine.final");
                        EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine.final");
                        QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine.final");
                    }

                    // Run a few bounded post-final stabilize passes.
                    // Sacrificial revive often wakes additional slots over several frames.
                    for (int i = 0; i < 8; i++)
                    {
                        if (CoopManager.Instance == null || !CoopManager.CoopActive)
                        {
                            break;
                        }

                        yield return new WaitForSeconds(0.25f);
                        if (AnyNonLambPlayerNeedsWakeRecovery())
                        {
                            EnsureAllPlayersAwake(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                            EnsureAllExtraPlayersUnlocked(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                            QueuePostReviveHardResetForAll(reason + ".DelayedRespawnAfterReviveRoutine.stabilize");
                        }
                    }
                }
            }
            finally
            {
                _delayedRespawnAfterReviveQueued = false;
            }
        }

        /// <summary>
        /// Calls EnsurePlayerAwakeAfterRespawn for each active non-lamb player; the lamb and
        /// inactive bodies are skipped.
        /// </summary>
        private static void EnsureAllPlayersAwake(string reason)
        {
            if (PlayerFarming.players == null) return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.isLamb || !player.gameObject.activeInHierarchy)
                {
                    continue;
                }
                EnsurePlayerAwakeAfterRespawn(player, reason);
            }
        }

        /// <summary>
        /// Starts at most one DelayedRespawnAfterReviveRoutine at a time on CoopManager; further
        /// calls return while one is queued, so later reasons are dropped rather than queued behind
        /// it.
        /// </summary>
        private static void QueueDelayedRespawnAfterRevive(string reason)
        {
            if (CoopManager.Instance == null || _delayedRespawnAfterReviveQueued)
            {
                return;
            }

            // Avoid spawning into unstable dungeon-intro camera/state transitions.
            // The normal spawn suppression window is not enough for delayed wake paths.
            if (GameManager.IsDungeon(PlayerFarming.Location)
                && Time.unscaledTime < _dungeonIntroProtectUntil)
            {
                Plugin.Log.LogInfo($"[MP] Suppressed delayed respawn during dungeon intro window ({reason})");
                return;
            }

            // The flag is set before StartCoroutine because Unity runs the coroutine body up to
            // its first yield inside that call.
            _delayedRespawnAfterReviveQueued = true;
            CoopManager.Instance.StartCoroutine(DelayedRespawnAfterReviveRoutine(reason));
        }

        /// <summary>
        /// Only reasons that begin with one of these five prefixes may trigger a respawn inside a
        /// dungeon; a null or empty reason is always refused.
        /// </summary>
        private static bool IsDungeonAutoRespawnReasonAllowed(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }

            // In dungeons, only allow respawn after explicit revive/wake style transitions.
            // Prevent arbitrary state-change paths from spawning extra players while in combat.
            return reason.StartsWith("WakeAllKnockedOutPlayers", StringComparison.Ordinal)
                || reason.StartsWith("WakeKnockedOutPlayer", StringComparison.Ordinal)
                || reason.StartsWith("ResetMainPlayerOnConversationEnd", StringComparison.Ordinal)
                || reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)
                || reason.StartsWith("LambHeartbeat", StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches anywhere in the reason, so suffixed reasons such as ".poll2" or ".final" still
        /// count as wake-all; this also matches the WithHealth variant.
        /// </summary>
        private static bool IsWakeAllRespawnReason(string reason)
        {
            return !string.IsNullOrEmpty(reason)
                && reason.IndexOf("WakeAllKnockedOutPlayers", StringComparison.Ordinal) >= 0;
        }

        private static bool IsWakeAllWithHealthRespawnReason(string reason)
        {
            return !string.IsNullOrEmpty(reason)
                && reason.IndexOf("WakeAllKnockedOutPlayersWithHealth", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True for the wake-all-with-health reason, or for any reason while the sacrificial revive
        /// window is open; a failed time read counts as closed.
        /// </summary>
        private static bool IsSacrificialReviveFlowReason(string reason)
        {
            if (IsWakeAllWithHealthRespawnReason(reason))
            {
                return true;
            }

            try
            {
                return Time.unscaledTime <= _sacrificialReviveWindowUntil;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extends the sacrificial window to SacrificialReviveWindowSeconds from now, but never
        /// shortens it: if the window already ends at t=20 and the new end would be 18, it stays at
        /// 20.
        /// </summary>
        private static void OpenSacrificialReviveWindow(string reason)
        {
            try
            {
                float until = Time.unscaledTime + SacrificialReviveWindowSeconds;
                if (until > _sacrificialReviveWindowUntil)
                {
                    _sacrificialReviveWindowUntil = until;
                }
                Plugin.Log.LogInfo($"[MP] Opened sacrificial revive window ({reason}) until t={_sacrificialReviveWindowUntil:0.00}");
            }
            catch
            {
                _sacrificialReviveWindowUntil = 7.0f;
            }
        }

        public static void CoopManager_WakeAllKnockedOutPlayers_Postfix()
        {
            QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayers");
        }

        /// <summary>
        /// A positive wake health is stored both as the last wake health and as the last
        /// sacrificial wake health; zero or negative values leave both unchanged.
        /// </summary>
        public static void CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix(float wakeUpHealth)
        {
            if (wakeUpHealth > 0f)
            {
                _lastObservedWakeHealth = wakeUpHealth;
                _lastObservedSacrificialWakeHealth = wakeUpHealth;
            }

            // The window opens before the respawn is queued, so the routine sees this reason as
            // sacrificial from its first check.
            OpenSacrificialReviveWindow("WakeAllKnockedOutPlayersWithHealth");
            QueueDelayedRespawnAfterRevive("WakeAllKnockedOutPlayersWithHealth");
        }

        /// <summary>
        /// Reacts to a single-player wake only when the woken player is active and still needs wake
        /// recovery or shows a false knocked-out state. It then guesses whether this was a
        /// sacrificial or system wake, forces the revive visuals, and for extra players marks the
        /// slot as desired and requests an immediate plus a delayed respawn.
        /// </summary>
        public static void CoopManager_WakeKnockedOutPlayer_Postfix(PlayerFarming playerFarming,
            float wakeUpHealth, PlayerFarming playerWhoIsReviving)
        {
            if (wakeUpHealth > 0f)
            {
                _lastObservedWakeHealth = wakeUpHealth;
            }

            if (playerFarming == null || playerFarming.gameObject == null || !playerFarming.gameObject.activeInHierarchy
                || (!NeedsWakeRecovery(playerFarming) && !IsFalseKnockedOutState(playerFarming)))
            {
                return;
            }

            float actualHp = 0f;
            try
            {
                if (playerFarming.health != null)
                {
                    actualHp = playerFarming.health.CurrentHP;
                }
            }
            catch
            {
            }

            // Uses the larger of the requested wake health and the player's current HP, so a wake
            // reported with 0 but already applied still shows the real health.
            float observedHp = Mathf.Max(wakeUpHealth, actualHp);
            bool noReviverProvided = playerWhoIsReviving == null;
            bool cutsceneFlow = false;
            try
            {
                cutsceneFlow = GameManager.IsDungeon(PlayerFarming.Location)
                    && IsReviveOrCutsceneFlowActive();
            }
            catch
            {
            }

            // A wake with no reviver during a dungeon revive or cutscene flow is taken as system
            // driven; a wake above BoostedWakeHealthThreshold counts as sacrificial even with a
            // reviver.
            bool systemWake = noReviverProvided && cutsceneFlow;
            bool sacrificialLikeWake = systemWake
                || observedHp > BoostedWakeHealthThreshold;
            if (sacrificialLikeWake)
            {
                float inferredHp = observedHp;
                // System wakes are treated as at least 6 HP: a raw value of 2 becomes 6, while 9
                // stays 9.
                if (systemWake && inferredHp < 6f)
                {
                    inferredHp = 6f;
                }
                _lastObservedSacrificialWakeHealth = inferredHp;
                OpenSacrificialReviveWindow(
                    $"WakeKnockedOutPlayer(hp={inferredHp:0.##},reviver={(playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none")})");
                Plugin.Log.LogInfo($"[MP] Detected sacrificial/system WakeKnockedOutPlayer health={inferredHp:0.##} (raw={observedHp:0.##}, reviver={(playerWhoIsReviving != null ? playerWhoIsReviving.playerID.ToString() : "none")}, cutsceneFlow={cutsceneFlow}); treating as sacrificial revive flow.");
            }

            ForceReviveVisualState(playerFarming, "WakeKnockedOutPlayer.Postfix");

            // Only non-lamb players with IDs 1 to 7 get a desired slot and respawn requests; the
            // lamb only gets the visual reset above.
            if (!playerFarming.isLamb && playerFarming.playerID >= 1 && playerFarming.playerID < 8)
            {
                MarkDesiredExtraSlot(playerFarming.playerID, true);
                QueuePostReviveHardReset(playerFarming, "WakeKnockedOutPlayer.Postfix");
                // The cooldown is zeroed so that the direct attempt on the next line is not held
                // back by an earlier one.
                _nextAutoRespawnAttemptAt = 0f;
                TryAutoRespawnMissingExtraSlots("WakeKnockedOutPlayer");
                QueueDelayedRespawnAfterRevive("WakeKnockedOutPlayer");
            }
        }

        public static void CoopManager_ResetMainPlayerOnConversationEnd_Postfix(bool SetPlayerToIdle, bool ShowHUD)
        {
            QueueDelayedRespawnAfterRevive("ResetMainPlayerOnConversationEnd");
        }

        /// <summary>
        /// Single entry point for an automatic respawn attempt; it starts
        /// AutoRespawnMissingSlotsRoutine only after all gates pass. The gates, in order: co-op
        /// active, no routine running, startup exclusivity, no pending spawns, CoopManager not busy
        /// or locked, cooldown elapsed, main player active, dungeon intro protection, dungeon
        /// reason filter, and the revive or cutscene guard.
        /// </summary>
        private static void TryAutoRespawnMissingExtraSlots(string reason)
        {
            if (CoopManager.Instance == null || !CoopManager.CoopActive)
            {
                return;
            }

            if (_autoRespawnRoutineRunning)
            {
                return;
            }

            // During explicit startup respawn, only the startup path itself may auto-respawn.
            if (_startupExtraRespawnDepth > 0 &&
                (string.IsNullOrEmpty(reason) ||
                 !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)))
            {
                return;
            }

            PrunePendingSpawnSlots();

            if (_pendingSpawnSlots.Count > 0)
            {
                // The blocked-by-pending log line is limited to once every 3 s to avoid flooding
                // on frequent calls.
                if (Time.unscaledTime >= _nextPendingBlockLogAt)
                {
                    _nextPendingBlockLogAt = Time.unscaledTime + 3f;
                    Plugin.Log.LogInfo($"[MP] Auto-respawn blocked by pending slots ({reason}): [{string.Join(",", _pendingSpawnSlots)}]");
                }
                return;
            }

            if (CoopManager.Instance.IsSpawningOrRemovingPlayer ||
                CoopManager.Instance.LockedAddRemoveCoopPlayer ||
                Time.unscaledTime < _nextAutoRespawnAttemptAt ||
                PlayerFarming.Instance == null ||
                PlayerFarming.Instance.gameObject == null ||
                !PlayerFarming.Instance.gameObject.activeInHierarchy)
            {
                return;
            }

            if (GameManager.IsDungeon(PlayerFarming.Location)
                && Time.unscaledTime < _dungeonIntroProtectUntil
                && (string.IsNullOrEmpty(reason) || !reason.StartsWith("CoopManager.Start", StringComparison.Ordinal)))
            {
                return;
            }

            if (GameManager.IsDungeon(PlayerFarming.Location) && !IsDungeonAutoRespawnReasonAllowed(reason))
            {
                return;
            }

            bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
            if ((IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow) || PlayerFarming.playersCount < 1)
            {
                return;
            }

            List<int> missingSlots = GetMissingSpawnableExtraSlots();
            if (missingSlots.Count == 0)
            {
                return;
            }

            // The 1 s cooldown is set before the coroutine starts; since the coroutine sets
            // _autoRespawnRoutineRunning before its first yield, a second call in the same frame
            // also returns at the running check.
            _nextAutoRespawnAttemptAt = Time.unscaledTime + 1.0f;
            CoopManager.Instance.StartCoroutine(AutoRespawnMissingSlotsRoutine(missingSlots, reason));
        }

        /// <summary>
        /// Spawns the given slots one after another, rechecking each slot right before its spawn
        /// because players may appear, or co-op may end, between yields. Each spawn goes into
        /// _pendingSpawnSlots first and comes out again only if SpawnCoopPlayer throws. At the end
        /// the running flag is cleared and a 0.5 s cooldown is set.
        /// </summary>
        private static System.Collections.IEnumerator AutoRespawnMissingSlotsRoutine(List<int> missingSlots, string reason)
        {
            _autoRespawnRoutineRunning = true;
            bool allowDuringReviveFlow = IsWakeAllRespawnReason(reason) || IsSacrificialReviveFlowReason(reason);
            // Revive-driven spawns use a 0.04 s gap instead of 0.06 s; these waits and the 0.08 s
            // start delay use realtime, so they run even when time scale is 0.
            float interSpawnDelay = allowDuringReviveFlow ? 0.04f : 0.06f;
            yield return new WaitForSecondsRealtime(0.08f);

            foreach (int slot in missingSlots)
            {
                if (CoopManager.Instance == null || !CoopManager.CoopActive)
                {
                    break;
                }

                if (_pendingSpawnSlots.Contains(slot) || FindActivePlayerBySlot(slot) != null)
                {
                    continue;
                }

                Rewired.Player rewiredPlayer = Unify.Input.RewiredInputManager.GetPlayer(slot);
                bool hasInput = rewiredPlayer != null
                                && rewiredPlayer.controllers != null
                                && rewiredPlayer.controllers.Joysticks != null
                                && rewiredPlayer.controllers.Joysticks.Count > 0;
                if (!hasInput && !_desiredExtraSlots.Contains(slot))
                {
                    continue;
                }

                if (PlayerFarming.Instance == null || PlayerFarming.Instance.state == null)
                {
                    continue;
                }

                if (IsReviveOrCutsceneFlowActive() && !allowDuringReviveFlow)
                {
                    continue;
                }

                // Keep actual respawn spawn settling behind the busy gate, but do not log
                // repeated waiting noise for this automatic path.
                for (float spawnWait = 0f; CoopManager.Instance.IsSpawningOrRemovingPlayer && spawnWait < 3f; spawnWait += 0.02f)
                {
                    yield return new WaitForSecondsRealtime(0.02f);
                }

                // Checked again after the busy wait, since another path may have spawned or queued
                // this slot meanwhile.
                if (_pendingSpawnSlots.Contains(slot) || FindActivePlayerBySlot(slot) != null)
                {
                    continue;
                }

                Plugin.Log.LogInfo($"[MP] Auto-respawn ({reason}): spawning missing slot {slot}");
                _pendingSpawnSlots.Add(slot);
                bool customAnimation = false;
                Plugin.Log.LogInfo($"[MP] Auto-respawn spawn mode slot {slot}: animated={customAnimation}");
                // The spawn mode is recorded per slot next to the pending mark, so code handling
                // the finished spawn can read how the slot was spawned.
                _pendingSpawnUseAnimation[slot] = customAnimation;
                try
                {
                    CoopManager.Instance.SpawnCoopPlayer(slot, customAnimation, -1f);
                }
                catch (Exception ex)
                {
                    // On failure both records are removed so the slot is not stuck as pending and
                    // can be retried after the cooldown.
                    _pendingSpawnSlots.Remove(slot);
                    _pendingSpawnUseAnimation.Remove(slot);
                    Plugin.Log.LogWarning($"[MP] Auto-respawn failed for slot {slot}: {ex.GetType().Name}: {ex.Message}");
                }

                yield return new WaitForSecondsRealtime(interSpawnDelay);
            }

            _autoRespawnRoutineRunning = false;
            _nextAutoRespawnAttemptAt = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Overrides the slow-motion factor to 1 whenever co-op is active with more than one entry
        /// in PlayerFarming.players; a single player keeps the game's value.
        /// </summary>
        public static void PlayerSpells_SlowMotionSpeed_Postfix(ref float __result)
        {
            // With multiple co-op players, global slow motion causes severe input/FX desync.
            // Force normal speed whenever we are in active co-op with 2+ PlayerFarming entries.
            if (CoopManager.CoopActive && PlayerFarming.players != null && PlayerFarming.players.Count > 1)
            {
                __result = 1f;
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original UndoAnimations. It runs only for an
        /// active follower whose animator has Moving data with a default animation; null objects, a
        /// missing animation or any exception skip it.
        /// </summary>
        public static bool FollowerAttention_UndoAnimations_Prefix(Follower follower)
        {
            try
            {
                if (follower == null || follower.SimpleAnimator == null || !follower.gameObject.activeInHierarchy)
                {
                    return false;
                }

                SimpleSpineAnimator.SpineChartacterAnimationData movingData = follower.SimpleAnimator.GetAnimationData(StateMachine.State.Moving);
                return movingData != null && movingData.DefaultAnimation != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Harmony finalizer: returning null swallows any exception from the cleanup. The warning
        /// is logged only for the first swallowed exception, since the static flag is never reset
        /// here.
        /// </summary>
        public static Exception FollowerAttention_Cleanup_Finalizer(Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!_loggedFollowerAttentionCleanupSuppression)
            {
                _loggedFollowerAttentionCleanupSuppression = true;
                Plugin.Log.LogWarning($"[Stability] Suppressed follower-attention cleanup failure during unload: {__exception.GetType().Name}: {__exception.Message}");
            }

            return null;
        }

        /// <summary>
        /// Harmony prefix that replaces the screen-view test with one that has a small margin and a
        /// short hold time; it returns true, which runs the original, only when there is no
        /// instance or camera or when an exception occurs. screenPos is still filled with the
        /// screen-space position as the original would output it.
        /// </summary>
        public static bool PlayerFarming_IsPlayerWithinScreenView_Prefix(PlayerFarming __instance, ref bool __result, ref Vector3 screenPos)
        {
            try
            {
                Camera camera = CameraManager.instance != null ? CameraManager.instance.CameraRef : null;
                if (__instance == null || camera == null)
                {
                    return true;
                }

                Vector3 worldPos = __instance.transform.position;
                screenPos = camera.WorldToScreenPoint(worldPos);

                // Viewport coordinates run from 0 to 1 across the camera, so the 0.045 margin
                // accepts points up to 4.5% beyond each edge: x = -0.04 counts as in view, x =
                // 1.05 does not. z below 0 means the point is behind the camera.
                Vector3 viewportPos = camera.WorldToViewportPoint(worldPos);
                const float horizontalMargin = 0.045f;
                const float verticalMargin = 0.045f;
                bool inView = viewportPos.z >= 0f &&
                              viewportPos.x >= -horizontalMargin && viewportPos.x <= 1f + horizontalMargin &&
                              viewportPos.y >= -verticalMargin && viewportPos.y <= 1f + verticalMargin;

                // Keep a player counted as on screen for a short hold after leaving the view.
                if (inView)
                {
                    _lastPlayerSeenOnScreenAt[__instance.playerID] = Time.unscaledTime;
                }

                float lastSeenAt;
                // The hold time reuses DelayedReviveRespawnInitialDelay; a player who left the
                // view within that many unscaled seconds still counts as on screen.
                bool recentlySeen = _lastPlayerSeenOnScreenAt.TryGetValue(__instance.playerID, out lastSeenAt)
                                    && Time.unscaledTime - lastSeenAt <= DelayedReviveRespawnInitialDelay;

                __result = inView || recentlySeen;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Harmony prefix that hands the bar's ammo before GetBlackSoul to the postfix through
        /// __state; -1 stands for no bar.
        /// </summary>
        public static void PlayerFarming_GetBlackSoul_Prefix(PlayerFarming __instance, out float __state)
        {
            __state = GetCanonicalFaithAmmo(__instance)?.Ammo ?? -1f;
        }

        /// <summary>
        /// Harmony postfix that adds the orb to the player's fervour bar only when the original
        /// call left the bar unchanged. It does nothing for a non-positive delta, when co-op is
        /// off, when there is no bar, when the bar was missing in the prefix, or when the bar is
        /// already full.
        /// </summary>
        public static void PlayerFarming_GetBlackSoul_Postfix(PlayerFarming __instance, int delta, float __state)
        {
            if (__instance == null || delta <= 0 || !CoopManager.CoopActive)
            {
                return;
            }

            FaithAmmo faithAmmo = GetCanonicalFaithAmmo(__instance);
            if (faithAmmo == null || __state < 0f || !Mathf.Approximately(faithAmmo.Ammo, __state) || faithAmmo.Ammo >= faithAmmo.Total)
            {
                return;
            }

            // The orb is scaled by player count with a floor of 2: 3 balanced players give (3+1)/2
            // = 2, 5 give 3, so delta 4 with 5 players adds 12, capped at Total.
            float amount = delta * Mathf.Max((GetBalancedCoopPlayerCount() + 1) / 2, 2);
            faithAmmo.Ammo = Mathf.Min(faithAmmo.Total, faithAmmo.Ammo + amount);
            ForceRefreshFaithAmmoUI(faithAmmo, "GetBlackSoul owner fallback");
            Plugin.Log.LogInfo($"[MP] Routed red orb directly to P{__instance.playerID + 1} fervour bar");
        }

        /// <summary>
        /// Prefers the fervour bar behind the HUD hearts and falls back to the one on playerSpells;
        /// both lookups go through the same path, so prefix and postfix compare the same bar.
        /// </summary>
        private static FaithAmmo GetCanonicalFaithAmmo(PlayerFarming player)
        {
            if (player == null)
            {
                return null;
            }

            if (player.hudHearts != null && player.hudHearts.faithAmmo != null)
            {
                return player.hudHearts.faithAmmo;
            }

            return player.playerSpells != null ? player.playerSpells.faithAmmo : null;
        }

        /// <summary>
        /// Runs after the cult name menu finishes showing and attaches the accept fallback to that
        /// menu instance.
        /// </summary>
        public static void CultNameMenu_ShowCompleted_Postfix(Lamb.UI.UICultNameMenuController __instance)
        {
            CultNameAcceptFallback.Attach(__instance);
        }
        /// <summary>
        /// Decides whether the temple exit should stay blocked. Direct evidence (conversation,
        /// altar or ritual menu, live ritual, or a performed sermon) blocks at once; altar busy
        /// flags block only together with a blocking presentation state or a staging player, or for
        /// 1.25 s after the last real evidence. Busy flags with no evidence past that grace trigger
        /// a stale lock recovery, at most every 2 s, and the exit is reported as free.
        /// </summary>
        internal static bool IsTempleBusyForExit()
        {
            string location = PlayerFarming.Location.ToString();
            if (location.IndexOf("Temple", StringComparison.OrdinalIgnoreCase) < 0 &&
                location.IndexOf("Church", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Outside a location named Temple or Church the last evidence time is reset to
                // -100, so the 1.25 s grace never carries over into a later temple visit.
                _templeLastRealBusyEvidenceAt = -100f;
                return false;
            }

            Interaction_TempleAltar altar = UnityEngine.Object.FindObjectOfType<Interaction_TempleAltar>();
            bool conversationActive = IsTempleConversationOrLetterboxActive();
            bool uiMenuActive = HasActiveTempleEventMenu();
            bool ritualActive = HasLiveTempleRitual(altar);
            bool sermonPerformed = GetBoolField(_templeAltarPerformedSermonField, altar);

            if (conversationActive || uiMenuActive || ritualActive || sermonPerformed)
            {
                _templeLastRealBusyEvidenceAt = Time.unscaledTime;
                return true;
            }

            if (altar == null)
            {
                // Without an altar only the direct evidence above can block, and all altar-field
                // checks below are skipped.
                return false;
            }

            bool altarBusy = GetBoolField(_templeAltarActivatedField, altar) ||
                             GetBoolField(_templeAltarActivatingField, altar);
            if (altarBusy && (HasTempleBlockingPresentationState() || HasTempleStagingPlayer()))
            {
                _templeLastRealBusyEvidenceAt = Time.unscaledTime;
                return true;
            }

            // Gives the altar 1.25 s of unscaled time after the last real evidence: evidence at
            // t=10 keeps the exit blocked until t=11.25 while the altar flags stay set.
            if (altarBusy && Time.unscaledTime - _templeLastRealBusyEvidenceAt < 1.25f)
            {
                return true;
            }

            if ((altarBusy ||
                 GetBoolField(_templeAltarInteractedField, altar) ||
                 GetBoolField(_templeAltarCoopPlayerFrozenField, altar)) &&
                Time.unscaledTime >= _nextTempleStaleRecoveryAt)
            {
                _nextTempleStaleRecoveryAt = Time.unscaledTime + 2f;
                // The recovery clears the flags, yet this call still returns false, so the exit
                // opens on the same check.
                RecoverTempleAltarExitState(altar, "stale temple exit lock");
            }

            return false;
        }

        private static bool GetBoolField(System.Reflection.FieldInfo field, object target)
        {
            // A missing field or target, a non-bool value or a failed read all count as false.
            try
            {
                return field != null && target != null && field.GetValue(target) is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the altar's stale lock and frees the players held at the exit. With no altar
        /// (F10 outside the altar's scene) only the players are freed.
        /// </summary>
        private static void RecoverTempleAltarExitState(Interaction_TempleAltar altar, string reason)
        {
            // Each field write is skipped when its FieldInfo was not found, so a missing field
            // leaves that flag as it is.
            if (altar != null)
            {
                _templeAltarActivatedField?.SetValue(altar, false);
                _templeAltarActivatingField?.SetValue(altar, false);
                _templeAltarInteractedField?.SetValue(altar, false);
                _templeAltarCoopPlayerFrozenField?.SetValue(altar, false);
                // The altar turns its collider off while in use; a stale lock would leave it off.
                if (_templeAltarColliderField?.GetValue(altar) is Collider2D altarCollider)
                {
                    altarCollider.enabled = true;
                }
                _templeAltarForceRitualField?.SetValue(altar, false);
            }

            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player == null || player.state == null)
                    {
                        continue;
                    }

                    // Every player is unlocked and has GoToAndStopping cleared, but only players
                    // in InActive are moved to Idle; other states are kept.
                    player.state.LockStateChanges = false;
                    if (player.state.CURRENT_STATE == StateMachine.State.InActive)
                    {
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                    player.GoToAndStopping = false;
                }
            }

            Plugin.Log.LogWarning("[Temple] Recovered the temple exit (" + reason + ").");
        }

        /// <summary>
        /// A conversation or letterbox counts as temple busy evidence; an exception while reading
        /// counts as not playing.
        /// </summary>
        private static bool IsTempleConversationOrLetterboxActive()
        {
            try
            {
                return MMConversation.isPlaying || LetterBox.IsPlaying;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasLiveTempleRitual(Interaction_TempleAltar altar)
        {
            if (altar == null || _templeAltarCurrentRitualField == null)
            {
                return false;
            }

            try
            {
                // The cast to UnityEngine.Object brings in Unity's overloaded null test, so a
                // destroyed ritual object counts as no live ritual.
                return _templeAltarCurrentRitualField.GetValue(altar) as UnityEngine.Object != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds any active menu whose type name contains one of these six words, ignoring case,
        /// and treats it as an altar-related event menu; an exception counts as no menu.
        /// </summary>
        private static bool HasActiveTempleEventMenu()
        {
            try
            {
                UIMenuBase[] menus = UnityEngine.Object.FindObjectsOfType<UIMenuBase>();
                foreach (UIMenuBase menu in menus)
                {
                    if (menu == null || menu.gameObject == null || !menu.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    string typeName = menu.GetType().Name;
                    if (typeName.IndexOf("Altar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Ritual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Sermon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Doctrine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("CultUpgrade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("PlayerUpgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True when time is frozen at scale 0, or when the UI manager blocks menus or pause or
        /// disables saving; any exception counts as not blocking.
        /// </summary>
        private static bool HasTempleBlockingPresentationState()
        {
            try
            {
                if (Mathf.Approximately(Time.timeScale, 0f))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                UIManager ui = MonoSingleton<UIManager>.Instance;
                if (ui != null && (ui.ForceBlockMenus || ui.ForceBlockPause || ui.ForceDisableSaving))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True if any player is walking to a scripted spot or has its state changes locked, as
        /// happens while the altar stages players.
        /// </summary>
        private static bool HasTempleStagingPlayer()
        {
            if (PlayerFarming.players == null)
            {
                return false;
            }

            for (int playerIndex = 0; playerIndex < PlayerFarming.players.Count; playerIndex++)
            {
                PlayerFarming player = PlayerFarming.players[playerIndex];
                if (player == null)
                {
                    continue;
                }

                try
                {
                    if (player.GoToAndStopping || (player.state != null && player.state.LockStateChanges))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the altar recovery on demand in a temple or church location and does nothing
        /// elsewhere. Afterwards it clears the evidence time so the grace period ends, and holds
        /// off the automatic stale recovery for 1 s.
        /// </summary>
        internal static void EmergencyRecoverTempleExit(string reason)
        {
            string location = PlayerFarming.Location.ToString();
            if (location.IndexOf("Temple", StringComparison.OrdinalIgnoreCase) < 0 &&
                location.IndexOf("Church", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            Interaction_TempleAltar altar = UnityEngine.Object.FindObjectOfType<Interaction_TempleAltar>();
            RecoverTempleAltarExitState(altar, reason);
            _templeLastRealBusyEvidenceAt = -100f;
            _nextTempleStaleRecoveryAt = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// During a plain conversation (no letterbox) outside dungeons, frees every co-op player
        /// except the one the UI navigator takes input from. Players in Talk are moved to Idle, and
        /// GoToAndStopping is cleared for every player that is not skipped.
        /// </summary>
        private static void ReleasePlayersForPersonalConversation()
        {
            if (!CoopManager.CoopActive || GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }

            if (!MMConversation.isPlaying || LetterBox.IsPlaying || PlayerFarming.players == null)
            {
                return;
            }

            PlayerFarming hostInputPlayer = MonoSingleton<UINavigatorNew>.Instance != null
                ? MonoSingleton<UINavigatorNew>.Instance.AllowInputOnlyFromPlayer
                : null;

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player == hostInputPlayer || player.state == null)
                {
                    continue;
                }
                // Hidden transition voters and owners of an active co-op menu overlay are left as
                // they are, so their own flow keeps control of them.
                if (TransitionVotePlayerState.IsHidden(player) ||
                    CoopMenuOverlaySession.IsOwnerOfActiveSession(player))
                {
                    continue;
                }

                if (player.state.CURRENT_STATE == StateMachine.State.Talk)
                {
                    player.state.LockStateChanges = false;
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
                player.GoToAndStopping = false;
            }
        }

    }
}
