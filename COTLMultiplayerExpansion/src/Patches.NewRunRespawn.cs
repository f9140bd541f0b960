using System;
using System.Collections;
using System.Collections.Generic;
using MMTools;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
	        private static IEnumerator RespawnExtraSlots(int count)
	        {
	            // Counts running startup respawns. The finally block lowers it on every exit,
	            // including the timeout and the skipped-slot paths, and never lets it go below
	            // zero.
	            _startupExtraRespawnDepth++;
	            try
	            {
	            // Read once, before waiting. In a dungeon the OutOfCombat test is skipped, so the
	            // lamb only has to exist, be active and have a state.
	            bool inDungeonStartup = GameManager.IsDungeon(PlayerFarming.Location);
	            // Wait until the lamb is fully settled
	            float timeout = 12f;
	            float waited = 0f;
	            // Real-time waits in 0.05s steps, at most 240 passes before the 12s timeout.
	            while (waited < timeout)
	            {
	                if (PlayerFarming.Instance != null
	                    && PlayerFarming.Instance.gameObject.activeSelf
	                    && PlayerFarming.playersCount >= 1
	                    && PlayerFarming.Instance.state != null
	                    && (inDungeonStartup || PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.OutOfCombat))
	                    break;
	                yield return new WaitForSecondsRealtime(0.05f);
	                waited += 0.05f;
	            }

	            // On a timeout nothing is spawned and no pending marks have been set.
	            if (waited >= timeout)
	            {
	                Plugin.Log.LogWarning("RespawnExtraSlots: timed out waiting for PlayerFarming.Instance");
	                yield break;
	            }

	            if (inDungeonStartup)
	            {
	                // Protect the dungeon entrance intro while the extra players respawn.
	                _dungeonIntroProtectUntil = Time.unscaledTime + 8.0f;
	            }

	            // Small extra delay to let the game finish any initialization work
	            yield return new WaitForSecondsRealtime(0.12f);

	            // Fills slots from 2 upward and never goes past 7. Example: count 3 gives slots 2,
	            // 3 and 4; count 9 stops at slot 7.
	            for (int s = 2; s < 2 + count && s < 8; s++)
	            {
	                if (_pendingSpawnSlots.Contains(s))
	                {
	                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} already pending, skipping duplicate startup spawn");
	                    continue;
	                }

	                { PlayerFarming preSpawnActivePlayer = FindActivePlayerBySlot(s);
	                  if (preSpawnActivePlayer != null)
	                  {
	                      Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} already active, skipping startup spawn");
	                      continue;
	                  }
	                }

	                { GameObject existingGo = (CoopManager.AllPlayerGameObjects != null && s < CoopManager.AllPlayerGameObjects.Length)
	                      ? CoopManager.AllPlayerGameObjects[s] : null;
	                  if (existingGo != null && existingGo.activeInHierarchy)
	                  {
	                      Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} already has active gameobject, skipping startup spawn");
	                      continue;
	                  }
	                }

	                // Skip slots without a joystick.
	                {
	                    Rewired.Player rp = Unify.Input.RewiredInputManager.GetPlayer(s);
	                    // A slot without a joystick is skipped before it is marked pending, so
	                    // nothing has to be undone.
	                    if (rp == null || rp.controllers == null || rp.controllers.Joysticks == null || rp.controllers.Joysticks.Count <= 0)
	                    {
	                        Plugin.Log.LogWarning($"RespawnExtraSlots: slot {s} has no joystick, skipping");
	                        continue;
	                    }
	                }

	                Plugin.Log.LogInfo($"RespawnExtraSlots: spawning slot {s}");

	                // Wait for any ongoing spawn operation to complete before starting a new one
	                // IMPORTANT: Get fresh CoopManager.Instance each iteration, not cached static reference!
	                float spawnWaitTimeout = 3.0f;
	                float spawnWaited = 0f;
	                // Up to 3s in 0.02s steps; after the timeout the spawn goes ahead even if
	                // CoopManager is still busy.
	                while (CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer && spawnWaited < spawnWaitTimeout)
	                {
	                    yield return new WaitForSecondsRealtime(0.02f);
	                    spawnWaited += 0.02f;
	                }
	                // The wait above yields, so the pending and active checks are repeated;
	                // another path may have spawned this slot in the meantime.
	                if (_pendingSpawnSlots.Contains(s))
	                {
	                    Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} became pending during wait, skipping duplicate startup spawn");
	                    continue;
	                }
	                { PlayerFarming postWaitActivePlayer = FindActivePlayerBySlot(s);
	                  if (postWaitActivePlayer != null)
	                  {
	                      Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} became active during wait, skipping duplicate startup spawn");
	                      continue;
	                  }
	                }
	                // Mark as pending before spawning.
		                _pendingSpawnSlots.Add(s);
		                bool startupFastSpawn = true;
		                // Startup spawns always take the non-animated path, so ApplyVisualDelayed
		                // hides the renderer and snaps the player to its slot offset.
		                _pendingSpawnUseAnimation[s] = !startupFastSpawn;
		                Plugin.Log.LogInfo($"RespawnExtraSlots: slot {s} spawn mode animated={!startupFastSpawn}");
		                // The slot was marked pending just before this call, so other spawn paths
		                // that check _pendingSpawnSlots skip it; ApplyVisualDelayed drops the mark
		                // when it finishes. A throw here, including one from a null
		                // CoopManager.Instance, undoes the mark at once.
		                try { CoopManager.Instance.SpawnCoopPlayer(s, !startupFastSpawn); }
		                catch (Exception ex) {
		                    _pendingSpawnSlots.Remove(s);
		                    _pendingSpawnUseAnimation.Remove(s);
		                    Plugin.Log.LogWarning($"RespawnExtraSlots: failed spawning slot {s}: {ex.GetType().Name}: {ex.Message}");
		                }
		                // Spaces out consecutive spawns.
		                yield return new WaitForSecondsRealtime(0.03f);
		            }
	            }
	            finally
	            {
	                _startupExtraRespawnDepth--;
	                if (_startupExtraRespawnDepth < 0) _startupExtraRespawnDepth = 0;
	            }
        }
		        // Prefix on GameManager.NewRun()
		        // Saves the currently-active extra player slots (≥2) so they can be restored
		        // in the dungeon. Also cleans up stale spawn state left over from the previous run.
        public static void NewRun_Prefix()
        {
        // -1 matches no real player count, so the next balance pass sees a change.
        _lastRegularBalancePlayerCount = -1;
        _lastBossBalancePlayerCount = -1;
	            // Reset podium spawning flags for new run
	            _spawnedExtraWeaponPodiums = false;
	            _spawnedExtraSpellPodiums = false;
	            _podiumClones.Clear();
	            _podiumOwnerSlotByInstanceId.Clear();

	            int extraSlots = 0;
	            foreach (PlayerFarming pf in PlayerFarming.players)
	            {
	                // Only non-lamb players in slot 2 or above are counted.
	                if (!pf.isLamb && pf.playerID >= 2)
	                    extraSlots++;
	            }
	            if (extraSlots > 0)
	            {
	                // Stores a count, not slot numbers, so active slots 2 and 4 come back as slots
	                // 2 and 3. A run with no extra players leaves any earlier saved count in
	                // place.
	                _savedExtraSlotCount = extraSlots;
	                Plugin.Log.LogInfo($"NewRun_Prefix: saved {extraSlots} extra slot(s) for dungeon respawn");
	            }
	            // Clear visual caches so they get rebuilt for the new run
	            _cachedHaloSR.Clear();
	            _cachedHaloSprites.Clear();
	            _cachedTextImages.Clear();
	            _cachedSprites.Clear();
	            _haloLogged.Clear();
	            // Destroy extra heart bars on new run
	            foreach (var kv in _extraHeartBars)
	                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
	            // Cleared after the loop because the dictionary cannot be changed while it is
	            // being enumerated. Destroy itself takes effect at the end of the frame.
	            _extraHeartBars.Clear();
	            _positioningDeferred = false;
	            _podiumExtraCount = 0;
		            // Reset auto-respawn state so a new run starts with a clean coroutine attempt window
		            _autoRespawnRoutineRunning = false;
		            _nextAutoRespawnAttemptAt = 0f;
		            _nextAutoRespawnHeartbeatAt = 0f;
		            // Clear watchdog/pending spawn state so a new run gets a fresh respawn pass
		            _pendingSpawnSlots.Clear();
		            _pendingSpawnUseAnimation.Clear();
		            _pendingSpawnFirstSeenAt.Clear();
		            _nextPendingBlockLogAt = 0f;
	            // Reset post-revive auto-respawn guard for a new run
	            _delayedRespawnAfterReviveQueued = false;
	            // Reset post-revive watchdog/timer state for a new run
            _lastObservedWakeHealth = 2f;
            _lastObservedSacrificialWakeHealth = 2f;
            _sacrificialReviveWindowUntil = 0f;
            _nextExtraFalseDownedWatchdogAt.Clear();
            _postReviveRaceGuardUntil.Clear();
            _nextPostReviveForceApplyAt.Clear();
            _nextPostReviveRaceGuardHeartbeatAt = 0f;
            _lastLoggedDungeonRoomPath = null;
            _p2EntranceGuardRunning = false;
            _dungeonRoomStabilizeRunning = false;
            _lastStabilizedDungeonRoomId = int.MinValue;
            _nextDungeonRoomStabilizeCheckAt = 0f;
            _roomEntryDistanceRepositionGraceUntil = 0f;
	            _compactRoomEntryToken++;
	            _initialWeaponAutoEquipRunning = false;
	            _initialWeaponAutoEquipRoomId = int.MinValue;
	            Plugin.Log.LogInfo("NewRun_Prefix: all visual caches cleared");
        }

        // Postfix on CoopManager.Start() - useful as a secondary respawn trigger after level-up/new-run transitions.
        // Respawns any extra player slots saved from the previous biome.
        public static void CoopManager_Start_Postfix()
        {
            CoopManager_Start_Postfix_Inner();
        }

        public static void CoopManager_Start_Postfix_Inner()
        {
            EnsureRanchFollowingCapacity();
            RefreshDesiredExtraSlotsFromActivePlayers();
	            // Reset podium spawning flags so they re-run on new biome
	            _spawnedExtraWeaponPodiums = false;
	            _spawnedExtraSpellPodiums = false;
	            // Reset auto-respawn guard for a new biome/startup
	            _delayedRespawnAfterReviveQueued = false;
	            _nextAutoRespawnHeartbeatAt = 0f;
	            // A new scene's co-op and game managers replace the ones that hosted the respawn,
	            // podium and entrance routines and the remove guard's timer. Unity runs no finally
	            // block of a coroutine stopped with its host, so their flags are cleared here.
	            _autoRespawnRoutineRunning = false;
	            _podiumCloneBuildBusy = false;
	            _p2EntranceGuardRunning = false;
	            _removingPlayer = false;
	            // Force an immediate room stabilizer check for the current room.
	            _nextDungeonRoomStabilizeCheckAt = 0f;
	            // The resets above run even when co-op is off; only the respawn work below needs
	            // co-op.
	            if (!CoopManager.CoopActive) return;
	            if (CoopManager.Instance != null
	                && GameManager.IsDungeon(PlayerFarming.Location)
	                && !_p2EntranceGuardRunning)
	            {
	                // Started only when no entrance guard routine is already running.
	                CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());
	            }
	            int extraCount = _savedExtraSlotCount;
            if (extraCount > 0)
            {
                if (GameManager.IsDungeon(PlayerFarming.Location))
                {
                    // Protect the dungeon entrance intro for a few seconds.
                    _dungeonIntroProtectUntil = Time.unscaledTime + 8.0f;
                }
                // Use _podiumExtraCount for podium spawning (saved slots aren't in PlayerFarming.players yet)
                _podiumExtraCount = extraCount;
                // Cleared before the coroutine starts, so a second Start call does not schedule
                // the same respawn again.
                _savedExtraSlotCount = 0;
                Plugin.Log.LogInfo($"CoopManager_Start_Postfix: scheduling respawn of {extraCount} extra slot(s)");
                CoopManager.Instance.StartCoroutine(RespawnExtraSlots(extraCount));
                // Holds off the automatic respawn fallback for 5s while the saved slots come back.
                _nextAutoRespawnAttemptAt = Time.unscaledTime + 5f;
                return;
            }

            // Fallback: co-op is active but no extra slots were saved; respawn any
            // missing extra slots.
            TryAutoRespawnMissingExtraSlots("CoopManager.Start");
        }

        // Coroutine: waits until the spawn has settled, then applies colour and adds
        // camera tracking.
	        private static IEnumerator ApplyVisualDelayed(int slot)
	        {
	            // Slots 0 and 1 get no extra-player handling here; only their pending marks are
	            // cleared.
	            if (slot < 2)
	            {
	                _pendingSpawnSlots.Remove(slot);
	                _pendingSpawnUseAnimation.Remove(slot);
	                yield break;
	            }

            // Wait for PlayerFarming with this playerID to appear (up to 4s)
            PlayerFarming playerToVisual = null;
            float waited = 0f;
            // Up to 4s in 0.04s steps, about 100 passes, for the spawned PlayerFarming to
            // register.
            while (playerToVisual == null && waited < 4f)
            {
                foreach (PlayerFarming pf in PlayerFarming.players)
                    if (pf != null && pf.playerID == slot) { playerToVisual = pf; break; }
                if (playerToVisual == null) { yield return new WaitForSecondsRealtime(0.04f); waited += 0.04f; }
	            }

	            if (playerToVisual == null)
	            {
	                Plugin.Log.LogWarning($"ApplyVisualDelayed: gave up waiting for playerID={slot}");
	                _pendingSpawnSlots.Remove(slot);
	                _pendingSpawnUseAnimation.Remove(slot);
	                yield break;
	            }

	            bool useAnimatedSpawn = false;
	            // A missing entry leaves false, so the spawn is treated as non-animated.
	            _pendingSpawnUseAnimation.TryGetValue(slot, out useAnimatedSpawn);
	            bool inDungeon = GameManager.IsDungeon(PlayerFarming.Location);

	            // Hide the renderer until the spawn has settled, unless the spawn is animated.
	            MeshRenderer spawnMeshR = null;
	            if (slot >= 2 && playerToVisual.Spine != null)
	            {
	                spawnMeshR = playerToVisual.Spine.GetComponent<MeshRenderer>();
	                if (!useAnimatedSpawn && spawnMeshR != null && spawnMeshR.enabled)
	                    spawnMeshR.enabled = false;
	            }

	            // Place extra players at their slot offset around the Lamb.
	            if (slot >= 2 && PlayerFarming.Instance != null && slot < InitialSpawnOffsets.Length)
	            {
	                // Animated dungeon spawns keep the position their spawn animation gives them.
	                if (!useAnimatedSpawn || !inDungeon)
	                    playerToVisual.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
	            }

		            // In dungeons, wait briefly for the spawned player to leave its locked startup state.
		            if (slot >= 2 && inDungeon)
		            {
		                float waitLimit = DelayedReviveRespawnInitialDelay;
		                // Stops waiting once state changes are unlocked and the player is neither
		                // OutOfCombat nor KnockedOut, or once the state is gone; otherwise waits
		                // up to DelayedReviveRespawnInitialDelay.
		                for (float w = 0f; w < waitLimit; w += 0.05f)
		                {
		                    if (playerToVisual.state == null)
		                        break;
		                    if (!playerToVisual.state.LockStateChanges
		                        && playerToVisual.state.CURRENT_STATE != StateMachine.State.OutOfCombat
		                        && playerToVisual.state.CURRENT_STATE != StateMachine.State.KnockedOut)
		                        break;
		                    yield return new WaitForSecondsRealtime(0.05f);
		                }

		                // One frame for physics to settle before reveal.
		                yield return null;

		                // Placed again after the wait, since the player may have moved while it
		                // was locked.
		                if ((!useAnimatedSpawn || !inDungeon) && PlayerFarming.Instance != null && slot < InitialSpawnOffsets.Length)
		                    playerToVisual.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
		            }
		            else
		            {
		                // Non-dungeon: wait for the host Lamb settle only
		                waited = 0f;
		                while (waited < 0.4f)
		                {
		                    if (PlayerFarming.Instance != null
		                        && PlayerFarming.Instance.state != null
		                        && PlayerFarming.Instance.state.CURRENT_STATE != StateMachine.State.OutOfCombat)
		                        break;
		                    yield return new WaitForSecondsRealtime(0.05f);
		                    // waited grows by 0.1 for each 0.05s pause, so the 0.4 limit ends this
		                    // wait after four passes, roughly 0.2s of real time.
		                    waited += 0.1f;
		                }

		                // One extra frame for physics to settle
		                yield return null;

		                // Outside dungeons the offset is applied regardless of the animation flag.
		                if (slot < InitialSpawnOffsets.Length && PlayerFarming.Instance != null)
		                    playerToVisual.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
		            }

	            // Reveal the renderer after the spawn has settled.
	            if (slot >= 2 && spawnMeshR != null && !spawnMeshR.enabled)
	                spawnMeshR.enabled = true;

	            // Apply the slot's goat colour unless a custom skin keeps its own colour.
	                if (slot < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(playerToVisual))
	                {
	                    if (playerToVisual.Spine != null && playerToVisual.Spine.skeleton != null)
	                    {
	                        playerToVisual.Spine.skeleton.R = Plugin.GoatColors[slot].r;
	                        playerToVisual.Spine.skeleton.G = Plugin.GoatColors[slot].g;
	                        playerToVisual.Spine.skeleton.B = Plugin.GoatColors[slot].b;
	                        playerToVisual.Spine.skeleton.A = Plugin.GoatColors[slot].a;
	                    }
	                }

	            if (GameManager.GetInstance() != null)
	                GameManager.GetInstance().AddToCamera(playerToVisual.CameraBone, 0.1f);

	            EnsurePlayerAwakeAfterRespawn(playerToVisual, $"ApplyVisualDelayed(slot={slot})");
	            if (slot >= 2)
	                EnsureExtraSpawnStateUnlocked(playerToVisual, $"ApplyVisualDelayed(slot={slot})");

		            // Initialize weapon podiums that were cloned for this player
	            if (_podiumClones.TryGetValue(slot, out List<Interaction_WeaponSelectionPodium> podiumClones))
	            {
	                foreach (var podium in podiumClones)
	                {
	                    if (podium != null)
	                    {
	                        EnsurePodiumCloneOwner(podium, slot, playerToVisual, true);
	                        Plugin.Log.LogInfo($"[MP] Refreshed podium clone state for slot {slot} on {podium.name}");
	                    }
	                }
	            }

            // Only initialize the current slot HUD here.
            HUD_Hearts slotHeartsForAmmo = playerToVisual.hudHearts;
            // A hudHearts bound to a different player is not used for this slot's faith ammo.
            if (slotHeartsForAmmo != null && slotHeartsForAmmo.playerFarming != playerToVisual)
            {
                Plugin.Log.LogWarning($"[MP] ApplyVisualDelayed: stale hudHearts owner for slot {slot}, skipping direct faithAmmo init");
                slotHeartsForAmmo = null;
            }
            // Falls back to the slot's extra heart bar only when that bar is bound to this player,
            // and relinks it as the player's hudHearts.
            if (slotHeartsForAmmo == null && _extraHeartBars.TryGetValue(slot, out GameObject extraBarForAmmo) && extraBarForAmmo != null)
            {
                HUD_Hearts extraHeartsForAmmo = extraBarForAmmo.GetComponent<HUD_Hearts>();
                if (extraHeartsForAmmo != null && extraHeartsForAmmo.playerFarming == playerToVisual)
                {
                    slotHeartsForAmmo = extraHeartsForAmmo;
                    playerToVisual.hudHearts = extraHeartsForAmmo;
                }
            }

	            if (slot >= 2 && slotHeartsForAmmo != null)
	                SyncFaithAmmoForOwner(playerToVisual, slotHeartsForAmmo, $"ApplyVisualDelayed(slot={slot})", true);

	            // Every exit of this routine removes the pending mark, so later spawn checks stop
	            // skipping the slot.
	            _pendingSpawnSlots.Remove(slot);
	            _pendingSpawnUseAnimation.Remove(slot);
	            Plugin.Log.LogInfo($"ApplyVisualDelayed done for slot {slot}");
	        }

	        private static bool IsDungeonContextLikely()
	        {
	            if (GameManager.IsDungeon(PlayerFarming.Location)) return true;
	            try
	            {
	                // Falls back to the active scene name, matched case-insensitively on
	                // "Dungeon"; any failure counts as not a dungeon.
	                string sceneName = SceneManager.GetActiveScene().name;
	                if (!string.IsNullOrEmpty(sceneName) && sceneName.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
	                    return true;
	            }
	            catch { }
	            return false;
	        }

        private static bool IsReviveDesyncState(StateMachine.State st)
        {
            // Covers the hard downed and revive states plus the transitional ones a freshly
            // spawned player can be left in.
            return st == StateMachine.State.OutOfCombat
                || st == StateMachine.State.KnockedOut
                || st == StateMachine.State.Teleporting
                || st == StateMachine.State.InActive
                || st == StateMachine.State.Resurrecting
                || st == StateMachine.State.SpawnIn
                || IsHardDownedOrReviveState(st);
        }

        private static bool IsHardDownedOrReviveState(StateMachine.State st)
        {
            // CoopReviving is matched by its name, so no enum member of that name is referenced at
            // compile time; a value that has no such name never matches.
            return st == StateMachine.State.CoopDowned
                || string.Equals(st.ToString(), "CoopReviving", StringComparison.Ordinal)
                || st == StateMachine.State.WaitingForPlayer
                || st == StateMachine.State.DoingRitual
                || st == StateMachine.State.InPortal
                || st == StateMachine.State.GoToAndStop
                || st == StateMachine.State.IdleCatHide
                || st == StateMachine.State.Custom;
        }

        private static bool IsFalseDownedVisualStateForExtra(PlayerFarming player)
        {
            // Only extra players with health left qualify, and never while team2 has members.
            if (player == null || player.isLamb || player.playerID < 2)
                return false;

            try
            {
                if (player.health == null || player.health.CurrentHP <= 0f)
                    return false;
            }
            catch { return false; }

            try
            {
                if (Health.team2 != null && Health.team2.Count > 0)
                    return false; // enemies are present
            }
            catch { }

            // A legit downed state wins over the KnockedOut flag.
            if (IsLikelyLegitDownedState(player))
                return false;

            bool knockedOut = false;
            try { knockedOut = player.IsKnockedOut; } catch { }

            if (!knockedOut)
            {
                try { knockedOut = player.state != null && player.state.CURRENT_STATE == StateMachine.State.CoopDowned; }
                catch { }
            }

            return knockedOut;
        }

        // A player counts as legitimately downed when it is in a hard downed/revive
        // state, or knocked out with an active revive interaction, a KnockedOut state
        // or no health left.
        private static bool IsLikelyLegitDownedState(PlayerFarming player)
        {
            if (player == null)
                return false;

            bool hasInteraction = false;
            try
            {
                Interaction_CoopRevive interaction = player.GetComponent<Interaction_CoopRevive>();
                hasInteraction = interaction != null && interaction.enabled;
            }
            catch { }

            bool hasState = false;
            StateMachine.State currentState = StateMachine.State.Idle;
            try
            {
                if (player.state != null)
                {
                    currentState = player.state.CURRENT_STATE;
                    hasState = true;
                }
            }
            catch { }

            // Any hard downed or revive state counts as legit without looking at IsKnockedOut.
            if (hasState && IsHardDownedOrReviveState(currentState))
                return true;

            bool knockedOut = false;
            try { knockedOut = player.IsKnockedOut; } catch { }
            if (!knockedOut)
                return false;

            // With IsKnockedOut set, any one of an enabled revive interaction, a KnockedOut state
            // or zero HP is enough.
            if (hasInteraction)
                return true;
            if (hasState && currentState == StateMachine.State.KnockedOut)
                return true;

            try
            {
                if (player.health != null && player.health.CurrentHP <= 0f)
                    return true;
            }
            catch { }

            return false;
        }

        private static bool ShouldForceIdleForSpawnUnlock(StateMachine.State st)
        {
            // Only unlock actual downed/revive hard states during respawn.
            return IsHardDownedOrReviveState(st);
        }

        // Detects the problematic post-revive state on a newly spawned extra player.
        private static bool IsLikelyReviveDesyncState(PlayerFarming player)
        {
            if (player == null || player.health == null || player.health.CurrentHP <= 0f)
                return false;

            // A set KnockedOut flag on a living player is enough by itself.
            if (player.IsKnockedOut)
                return true;

            try
            {
                if (player.state != null && IsReviveDesyncState(player.state.CURRENT_STATE))
                    return true;
            }
            catch { }

            return false;
        }

        private static bool NeedsWakeRecovery(PlayerFarming player)
        {
            if (player == null || player.health == null)
                return false;

            bool hasNoHealth = player.health.CurrentHP <= 0f;
            bool isKnockedOut = player.IsKnockedOut;
            bool hasRevive = false;
            bool hasHardDownedState = false;
            try
            {
                Interaction_CoopRevive revive = player.GetComponent<Interaction_CoopRevive>();
                hasRevive = revive != null && revive.enabled;
            }
            catch { }

            try
            {
                if (player.state != null)
                    hasHardDownedState = IsHardDownedOrReviveState(player.state.CURRENT_STATE);
            }
            catch { }

            // Any one signal is enough, so players with no health also need recovery.
            return hasNoHealth || isKnockedOut || hasRevive || hasHardDownedState;
        }

        private static bool AnyNonLambPlayerNeedsWakeRecovery()
        {
            if (PlayerFarming.players == null)
                return false;

            foreach (PlayerFarming pf in PlayerFarming.players)
            {
                if (pf == null)
                    continue;
                // The lamb and inactive players are ignored.
                if (pf.isLamb || pf.gameObject == null || !pf.gameObject.activeInHierarchy)
                    continue;
                if (NeedsWakeRecovery(pf))
                    return true;
            }

            return false;
        }

        // Health to restore when waking a player: one or two hearts for normal revives,
        // at least two (or the slot-1 player's health when higher) for sacrificial revives.
        private static float GetReviveWakeHealth(PlayerFarming player, string reason)
        {
            bool isWakeAll = IsWakeAllRespawnReason(reason);
            bool isSacrificialReviveFlow = IsSacrificialReviveFlowReason(reason);
            float baseHealth = _lastObservedWakeHealth;
            if (isSacrificialReviveFlow && _lastObservedSacrificialWakeHealth > 0f && !float.IsNaN(_lastObservedSacrificialWakeHealth))
                baseHealth = _lastObservedSacrificialWakeHealth;

            // NaN fails every comparison, so it needs its own test to fall back to one heart.
            if (baseHealth <= 0f || float.IsNaN(baseHealth))
                baseHealth = 1f;

            if (!isSacrificialReviveFlow)
            {
                // Normal revive: one heart for wake-all, otherwise one or two hearts.
                if (isWakeAll)
                    return 1f;
                // Example: base 0.5 gives 1, base 3 gives 2.
                return Mathf.Clamp(baseHealth, 1f, 2f);
            }

            // Sacrificial revive: match the slot-1 player's health when it is higher.
            if (player == null || player.isLamb || player.playerID < 2)
                return Mathf.Max(2f, baseHealth);

            // Lamb and slots 0 and 1 took the branch above and get at least two hearts.
            float targetHealth = Mathf.Max(2f, baseHealth);
            try
            {
                // Example: base 2 with slot-1 HP 4 gives 4; with slot-1 HP 1 it gives 2.
                PlayerFarming slotOnePlayer = FindActivePlayerBySlot(1);
                if (slotOnePlayer != null && slotOnePlayer.health != null)
                {
                    float slotOneHp = slotOnePlayer.health.CurrentHP;
                    if (slotOneHp > targetHealth)
                        targetHealth = slotOneHp;
                }
            }
            catch { }

            return Mathf.Max(2f, targetHealth);
        }

        /// <summary>
        /// Immediate post-spawn sanitation. If the player has no health or is shown as
        /// downed, wake it with revive health, clear the KnockedOut state and queue the
        /// post-revive hard reset.
        /// </summary>
        private static void EnsurePlayerAwakeAfterRespawn(PlayerFarming player, string reason)
        {
            if (player == null)
                return;

            bool sacrificialFlow = IsSacrificialReviveFlowReason(reason);
            bool needsWakeRecovery = NeedsWakeRecovery(player);
            // Sacrificial flows continue even for a player that looks awake, so its health is
            // still raised.
            if (!needsWakeRecovery && !sacrificialFlow)
                return;

            float wakeHealth = GetReviveWakeHealth(player, reason);

            // Route through the regular CoopManager wake path first.
            if (needsWakeRecovery)
            {
                try
                {
                    CoopManager.WakeKnockedOutPlayer(player, wakeHealth);
                }
                catch { }
            }

            // Make sure the player has at least the wake health afterwards.
            try
            {
                Health health = player.health;
                if (health != null)
                {
                    // Capacity is raised before HP is written, and the result is checked against
                    // the target below.
                    if (sacrificialFlow)
                        TryRaiseHealthCapacity(player.health, wakeHealth);
                    if (health.CurrentHP < wakeHealth)
                        health.HP = wakeHealth;
                    // The 0.01 margin keeps float rounding from triggering the warning.
                    if (sacrificialFlow && player.playerID >= 2 && health.CurrentHP + 0.01f < wakeHealth)
                        Plugin.Log.LogWarning($"[MP] Sacrificial wake health clamp suspected for playerID={player.playerID}: hp={health.CurrentHP:0.00}, target={wakeHealth:0.00} ({reason})");
                }
            }
            catch { }

            // Cleared unconditionally, after the health is in place.
            player.IsKnockedOut = false;
            EnsureExtraSpawnStateUnlocked(player, reason);

            // Queue the follow-up hard reset for this slot.
            QueuePostReviveHardReset(player, reason);

            Plugin.Log.LogInfo($"[MP] Cleared downed state for playerID={player.playerID} ({reason})");
        }

        private static void QueuePostReviveHardReset(PlayerFarming player, string reason)
        {
            // Only slots 1 to 7 that are not the lamb; anything else is ignored.
            if (player == null || player.isLamb || player.playerID < 1 || player.playerID >= 8)
                return;
            if (CoopManager.Instance == null)
                return;

            int slot = player.playerID;
            // The guard is armed on every call, even when a reset is already queued, so a repeat
            // call extends the window; the set keeps at most one routine per slot.
            ArmPostReviveRaceGuard(slot);
            if (_postReviveHardResetSlots.Contains(slot))
                return;

            _postReviveHardResetSlots.Add(slot);
            Plugin.Log.LogInfo($"[MP] Queued post-revive hard reset for playerID={slot} ({reason})");
            CoopManager.Instance.StartCoroutine(PostReviveHardResetRoutine(slot, reason));
        }

        private static void QueuePostReviveHardResetForAll(string reason)
        {
            if (PlayerFarming.players == null)
                return;

            foreach (PlayerFarming pf in PlayerFarming.players)
            {
                if (pf == null || pf.isLamb || pf.gameObject == null || !pf.gameObject.activeInHierarchy)
                    continue;
                QueuePostReviveHardReset(pf, reason);
            }
        }

        private static void ArmPostReviveRaceGuard(int slot)
        {
            if (slot < 1 || slot >= 8)
                return;

            float until = Time.unscaledTime + PostReviveRaceGuardSeconds;
            float current;
            // Never shortens an existing guard. Example: a guard ending at 10 with now at 7
            // becomes 11; one ending at 15 stays 15. A missing entry leaves current at 0, so the
            // new end is used.
            if (!_postReviveRaceGuardUntil.TryGetValue(slot, out current) || !(current > until))
            {
                _postReviveRaceGuardUntil[slot] = Mathf.Max(current, until);
            }
        }

        /// <summary>
        /// Detects a player shown as downed (KnockedOut/UI) while its HP is healthy.
        /// Only when there is no legitimate downed/revive state.
        /// </summary>
        private static bool IsLikelyStaleDownedPresentation(PlayerFarming player)
        {
            if (player == null)
                return false;

            try
            {
                if (player.health == null || player.health.CurrentHP <= 0f)
                    return false;
            }
            catch { return false; }

            if (IsLikelyLegitDownedState(player))
                return false; // explicit KO / CoopDowned / Revive interaction remains intact

            if (IsFalseKnockedOutState(player))
                return true;

            try
            {
                if (player.state != null)
                {
                    StateMachine.State st = player.state.CURRENT_STATE;
                    if (IsHardDownedOrReviveState(st))
                        return true;
                    // KnockedOut and InActive are left alone while a conversation or letterbox is
                    // playing.
                    if (st == StateMachine.State.KnockedOut || st == StateMachine.State.InActive)
                    {
                        if (!MMConversation.isPlaying && !LetterBox.IsPlaying)
                            return true;
                    }
                }
            }
            catch { }

            try
            {
                Interaction_CoopRevive revive = player.GetComponent<Interaction_CoopRevive>();
                // An enabled revive interaction without IsKnockedOut is not legit, so it counts as
                // stale here.
                if (revive != null && revive.enabled)
                    return true;
            }
            catch { }

            return false;
        }
    }

    internal static class CustomSpineCompatibility
    {
        /// <summary>
        /// A custom skin swaps its own skeleton data into the player's skeleton, so the skeleton no
        /// longer holds the data of the game's own skeleton asset. Its colours belong to the skin
        /// and the slot tint must leave them alone.
        /// </summary>
        public static bool ShouldPreserveCustomSpineColor(PlayerFarming player)
        {
            if (player == null || player.Spine == null || player.Spine.skeleton == null || player.Spine.skeletonDataAsset == null)
            {
                return false;
            }

            return player.Spine.skeleton.Data != player.Spine.skeletonDataAsset.GetSkeletonData(true);
        }
    }
}
