/*
 * Recovers co-op players after stuck room transitions or emergencies, checks players on dungeon
 * room entry, gives starting gear in the entrance room after a timeout, and keeps each player's
 * heart HUD and faith ammo bound to the right player. Entry points such as
 * TryQueueDungeonRoomStabilize start coroutines on CoopManager.Instance. Those coroutines then
 * call the per-player helpers over several ticks. Shared static fields carry state between calls:
 * the last handled room id, the running flags, the throttle and grace timestamps, and the set of
 * already-logged hearts. Dungeon rooms are identified by the hash of BiomeGenerator's CurrentRoom,
 * with int.MinValue meaning the room could not be read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Undoes a transition that left the game frozen. It first resets global state: time scale
        /// back to 1, the simulation unpaused and player colliders re-enabled. It then repairs each
        /// active player and finally hands off to ownership and room checks. A failure in the
        /// global reset is only logged, so the per-player pass still runs.
        /// </summary>
        private static void RecoverPlayersAfterStuckTransition(string reason)
        {
            try { UnityEngine.Time.timeScale = 1f; SimulationManager.UnPause(); PlayerFarming.SetCollidersActive(true, false); } catch (Exception ex) { Plugin.Log.LogWarning("[MP] Transition recovery global reset failed: " + ex.Message); }
            // The lamb is looked up once, before the loop, so every player is regrouped around the
            // same anchor.
            PlayerFarming lamb = FindCanonicalLamb();
            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming p in PlayerFarming.players)
                {
                    // Null, destroyed or inactive players are skipped so that only players in the
                    // scene are touched.
                    if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;
                    try
                    {
                        if (p.state != null)
                        {
                            // The lock is cleared first; otherwise the state assignment below
                            // could be refused.
                            p.state.LockStateChanges = false;
                            StateMachine.State currentState = p.state.CURRENT_STATE;
                            // Only InActive, Dead and CustomAnimation are reset to Idle, and only
                            // when the player does not look legitimately downed. Any other state,
                            // such as Moving, is left alone.
                            if (!IsLikelyLegitDownedState(p) && (currentState == StateMachine.State.InActive || currentState == StateMachine.State.Dead || currentState == StateMachine.State.CustomAnimation)) p.state.CURRENT_STATE = StateMachine.State.Idle;
                        }
                        // Extra players with playerID 1 or more are placed beside the lamb. The
                        // clamp keeps the index inside SpawnOffsets. For example, playerID 5 with
                        // four offsets uses index 3, and index 0 is never used.
                        if (lamb != null && p != lamb && p.playerID >= 1)
                        {
                            int offsetIndex = UnityEngine.Mathf.Clamp(p.playerID, 1, SpawnOffsets.Length - 1);
                            p.transform.position = lamb.transform.position + SpawnOffsets[offsetIndex];
                        }
                        // Only non-lamb players go through the extra-player unlock; the reason is
                        // tagged so the log shows where the call came from.
                        if (!p.isLamb) EnsureExtraSpawnStateUnlocked(p, "TransitionRecovery:" + reason);
                        // The camera bone is re-added with weight 0.1 only if the camera does not
                        // already track it, so repeated recoveries add no duplicates.
                        if (GameManager.GetInstance() != null && !GameManager.GetInstance().CameraContains(p.CameraBone)) GameManager.GetInstance().AddToCamera(p.CameraBone, 0.1f);
                    }
                    catch (Exception ex)
                    {
                        // A per-player try/catch keeps one broken player from stopping recovery of
                        // the others.
                        Plugin.Log.LogWarning(string.Format("[MP] Transition player recovery failed for playerID={0}: {1}", p.playerID, ex.Message));
                    }
                }
            }
            // Ownership and room checks run after every player has been reset, so they see the
            // repaired state.
            AggressiveControllerOwnershipHeartbeat("TransitionRecovery:" + reason);
            TryQueueDungeonRoomStabilize("TransitionRecovery:" + reason);
            Plugin.Log.LogWarning("[MP] Transition watchdog recovered gameplay after: " + reason);
        }

        /// <summary>
        /// A harder reset than transition recovery. It bumps the watchdog token, restores vote-held
        /// player state, cancels movement and zeroes physics velocity. It also forces every active,
        /// not-downed player to Idle whatever their state, optionally regroups them at the lamb,
        /// and repairs camera, visuals and faith ammo. When regroup is false, positions are kept.
        /// </summary>
        internal static void EmergencyStabilizeGroup(string reason, bool regroup)
        {
            // Incrementing the token changes its value, so any check holding the earlier token
            // value sees that a newer stabilize has happened.
            _roomTransitionWatchdogToken++;
            TransitionVotePlayerState.RestoreAll();
            // Unlike the transition recovery, a failed global reset here is ignored silently.
            try { UnityEngine.Time.timeScale = 1f; SimulationManager.UnPause(); PlayerFarming.SetCollidersActive(true, false); } catch { }
            PlayerFarming lamb = FindCanonicalLamb();
            // With no player list, the method returns early and neither the ownership heartbeat
            // nor the summary log runs.
            if (PlayerFarming.players == null) return;
            int restored = 0;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;
                try
                {
                    // Pending go-to movement is aborted and its flag cleared, so an automated walk
                    // cannot pull the player away again after the reset.
                    p.AbortGoTo(false);
                    p.GoToAndStopping = false;
                    var rb = p.GetComponent<UnityEngine.Rigidbody2D>();
                    if (rb != null) { rb.velocity = UnityEngine.Vector2.zero; rb.angularVelocity = 0f; }
                    if (p.state != null)
                    {
                        p.state.LockStateChanges = false;
                        // Any state, not just the stuck ones, becomes Idle unless the player looks
                        // legitimately downed.
                        if (!IsLikelyLegitDownedState(p)) p.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                    // Downed players are never moved, so a revive in progress keeps its spot.
                    if (regroup && lamb != null && p != lamb && !IsLikelyLegitDownedState(p))
                    {
                        int offsetIndex = UnityEngine.Mathf.Clamp(p.playerID, 1, SpawnOffsets.Length - 1);
                        p.transform.position = lamb.transform.position + SpawnOffsets[offsetIndex];
                    }
                    // The lamb gets camera weight 1 and the others 0.1, so the camera mostly
                    // follows the lamb.
                    if (GameManager.GetInstance() != null && p.CameraBone != null && !GameManager.GetInstance().CameraContains(p.CameraBone)) GameManager.GetInstance().AddToCamera(p.CameraBone, p.isLamb ? 1f : 0.1f);
                    FixAlivePlayerVisual(p);
                    EnsureFaithAmmoVisible(p);
                    // Counts only players whose whole repair finished without throwing; the
                    // summary log reports this number.
                    restored++;
                }
                catch (Exception ex) { Plugin.Log.LogWarning(string.Format("[Emergency] Could not fully restore P{0}: {1}", p.playerID + 1, ex.Message)); }
            }
            AggressiveControllerOwnershipHeartbeat("Emergency:" + reason);
            Plugin.Log.LogWarning(string.Format("[Emergency] Stabilized {0} active player(s) ({1})", restored, reason));
        }

        /// <summary>
        /// Waits in unscaled real time for up to about 6 seconds, polling every 0.05 s, until at
        /// least expectedTotal players exist. It then positions whatever players are present. If
        /// the count never arrives, positioning still happens with fewer players.
        /// </summary>
        private static IEnumerator DeferredPositionAllPlayers(Vector3 pos, bool increment, int expectedTotal)
        {
            float waited = 0f;
            while (PlayerFarming.playersCount < expectedTotal && waited < 6f)
            { yield return new WaitForSecondsRealtime(0.05f); waited += 0.05f; }
            Plugin.Log.LogInfo(string.Format("DeferredPositionAllPlayers: proceeding with {0} players after {1:F1}s", PlayerFarming.playersCount, waited));
            // The deferred flag is cleared before PositionAllPlayers runs.
            _positioningDeferred = false;
            PlayerFarming.PositionAllPlayers(pos, increment);
        }

        /// <summary>
        /// Logs the current dungeon room's prefab path and a coarse tag, but only when the path
        /// differs from the last one logged. Each room is therefore logged once however often this
        /// is called.
        /// </summary>
        private static void LogDungeonRoomTypeIfChanged()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
                if (MMBiomeGeneration.BiomeGenerator.Instance == null) return;
                if (MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom == null) return;
                // A null path is stored as the text "null", so a run of unreadable rooms is logged
                // only once.
                string path = MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom.GameObjectPath ?? "null";
                // Ordinal comparison means paths differing only in letter case count as different
                // rooms.
                if (!string.Equals(path, _lastLoggedDungeonRoomPath, StringComparison.Ordinal))
                {
                    _lastLoggedDungeonRoomPath = path;
                    string tag = "other";
                    // Tags are checked in order and the first match wins. Any path matching none
                    // of them keeps "other".
                    if (path.IndexOf("Reward Room Tarot.prefab", StringComparison.OrdinalIgnoreCase) >= 0) tag = "clauneck_tarot_room";
                    else if (path.IndexOf("Special Free Tarot Cards.prefab", StringComparison.OrdinalIgnoreCase) >= 0) tag = "cards_only_tarot_room";
                    else if (path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0) tag = "dungeon_entrance_room";
                    Plugin.Log.LogInfo("[MP] Dungeon room loaded: tag=" + tag + " path='" + path + "'");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP] Failed room-type log: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the current dungeon room's prefab path, or null when not in a dungeon, when the
        /// generator or room is missing, or when reading throws.
        /// </summary>
        private static string GetCurrentDungeonRoomPathSafe()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return null;
                if (MMBiomeGeneration.BiomeGenerator.Instance == null) return null;
                if (MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom == null) return null;
                return MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom.GameObjectPath;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only for a non-empty path that contains the entrance room name, ignoring case.
        /// Outside a dungeon it is always false.
        /// </summary>
        private static bool IsCurrentDungeonEntranceRoom()
        {
            string path = GetCurrentDungeonRoomPathSafe();
            return !string.IsNullOrEmpty(path) && path.IndexOf("Entrance Room Dungeon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the current room object's hash code as a room identity, so re-entering the same
        /// room object gives the same id. int.MinValue marks "no room", and callers treat it as
        /// unknown.
        /// </summary>
        private static int GetCurrentDungeonRoomInstanceIdSafe()
        {
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return int.MinValue;
                if (MMBiomeGeneration.BiomeGenerator.Instance == null) return int.MinValue;
                if (MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom == null) return int.MinValue;
                return MMBiomeGeneration.BiomeGenerator.Instance.CurrentRoom.GetHashCode();
            }
            catch { return int.MinValue; }
        }

        /// <summary>
        /// Arms the entrance-room fallback at most once per room id. It does nothing when the id is
        /// unknown, when there is no CoopManager, or when a routine is already running.
        /// </summary>
        private static void QueueInitialWeaponAutoEquip(int roomId)
        {
            if (roomId == int.MinValue || CoopManager.Instance == null || _initialWeaponAutoEquipRunning || _initialWeaponAutoEquipRoomId == roomId) return;
            // The room id is recorded before the coroutine starts, so a second call for the same
            // room returns early even after the routine ends.
            _initialWeaponAutoEquipRoomId = roomId;
            _initialWeaponAutoEquipRunning = true;
            CoopManager.Instance.StartCoroutine(InitialWeaponAutoEquipRoutine(roomId));
            Plugin.Log.LogInfo("[MP] Armed initial-room weapon/curse fallback for  8 seconds");
        }

        /// <summary>
        /// After an 8-second real-time grace period, it tries up to 21 times, 0.5 s apart (about 10
        /// more seconds), to give missing starting weapons and curses. It stops early when every
        /// desired extra slot has an active player and everyone is equipped. It aborts if co-op
        /// ends or the room changes.
        /// </summary>
        private static IEnumerator InitialWeaponAutoEquipRoutine(int roomId)
        {
            int autoEquipped = 0;
            try
            {
                // Unscaled real-time waits keep the timer running even while the game is paused or
                // slowed.
                yield return new WaitForSecondsRealtime(8f);
                for (int i = 0; i < 21; i++)
                {
                    // Leaving the entrance room, or reaching a different room instance, ends the
                    // routine without opening doors.
                    if (!CoopManager.CoopActive || !IsCurrentDungeonEntranceRoom() || GetCurrentDungeonRoomInstanceIdSafe() != roomId) yield break;
                    autoEquipped += AutoEquipMissingInitialEquipment();
                    bool requiredReady = true;
                    foreach (int slot in _desiredExtraSlots) if (FindActivePlayerBySlot(slot) == null) { requiredReady = false; break; }
                    // Both conditions are needed: a slot whose player has not spawned yet could
                    // still need gear.
                    if (requiredReady && !HasActivePlayerWithoutInitialEquipment()) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Doors are refreshed only if something was actually auto-equipped. If players
                // picked their own gear, the routine ends without touching doors.
                if (autoEquipped > 0)
                {
                    TryOpenInitialWeaponRoomDoors();
                    Plugin.Log.LogWarning(string.Format("[MP] Initial-room fallback auto-equipped {0} missing weapon/curse item(s)", autoEquipped));
                }
            }
            finally { _initialWeaponAutoEquipRunning = false; }
        }

        /// <summary>
        /// True when any active player lacks either a weapon or a curse.
        /// </summary>
        private static bool HasActivePlayerWithoutInitialEquipment()
        {
            if (PlayerFarming.players == null) return false;
            foreach (PlayerFarming p in PlayerFarming.players)
                if (p != null && p.gameObject != null && p.gameObject.activeInHierarchy && (p.currentWeapon == EquipmentType.None || p.currentCurse == EquipmentType.None)) return true;
            return false;
        }

        /// <summary>
        /// For every active player missing a weapon or curse, it takes the matching podium's item
        /// and level, equips it, and retires that podium. It returns how many items were given;
        /// weapon and curse count separately, so one player can add 2.
        /// </summary>
        private static int AutoEquipMissingInitialEquipment()
        {
            if (PlayerFarming.players == null) return 0;
            int equipped = 0;
            foreach (PlayerFarming p in PlayerFarming.players)
            {
                if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy) continue;
                // Only players with a weapon component are handled; others are skipped rather than
                // failing.
                if (p.currentWeapon == EquipmentType.None && p.playerWeapon != null)
                {
                    try
                    {
                        Interaction_WeaponSelectionPodium podium = FindInitialPodiumForPlayer(p, true);
                        // When no podium, or no podium weapon type, is found, the default
                        // EquipmentType value is passed to SetWeapon.
                        EquipmentType wanted = default(EquipmentType);
                        int level = GetInitialPodiumEquipmentLevel(podium);
                        if (podium != null && podium.TypeOfWeapon != EquipmentType.None) wanted = podium.TypeOfWeapon;
                        p.AbortGoTo(false);
                        p.playerWeapon.SetWeapon(wanted, level);
                        ReleaseInitialPodium(p, podium);
                        equipped++;
                        LogInitialAutoEquip(p, wanted, level, "weapon");
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning(string.Format("[MP] Initial weapon auto-equip failed for playerID={0}: {1}", p.playerID, ex.Message)); }
                }
                // A curse is given only when a podium with a real item exists; without one the
                // player stays curse-less.
                if (p.currentCurse == EquipmentType.None && p.playerSpells != null)
                {
                    try
                    {
                        Interaction_WeaponSelectionPodium podium = FindInitialPodiumForPlayer(p, false);
                        if (podium != null && podium.TypeOfWeapon != EquipmentType.None)
                        {
                            int level = GetInitialPodiumEquipmentLevel(podium);
                            p.AbortGoTo(false);
                            p.playerSpells.SetSpell(podium.TypeOfWeapon, level);
                            ReleaseInitialPodium(p, podium);
                            equipped++;
                            LogInitialAutoEquip(p, podium.TypeOfWeapon, level, "curse");
                        }
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning(string.Format("[MP] Initial curse auto-equip failed for playerID={0}: {1}", p.playerID, ex.Message)); }
                }
                // Every active, not-downed player is put back to Idle and unlocked, even one who
                // needed no gear, so a podium interaction cannot leave them frozen.
                if (p.state != null && !IsLikelyLegitDownedState(p))
                {
                    p.state.LockStateChanges = false;
                    p.state.CURRENT_STATE = StateMachine.State.Idle;
                }
            }
            return equipped;
        }

        /// <summary>
        /// Extra players with playerID 2 or more first use their own cloned podiums, keyed by
        /// playerID, and take the first one of the wanted kind. Otherwise it scans the shared
        /// podium list and returns the first untaken podium of the wanted kind. If all are taken it
        /// returns the first of that kind, and if there is none it returns null.
        /// </summary>
        private static Interaction_WeaponSelectionPodium FindInitialPodiumForPlayer(PlayerFarming player, bool wantWeapon)
        {
            List<Interaction_WeaponSelectionPodium> clones;
            if (player != null && !player.isLamb && player.playerID >= 2 && _podiumClones.TryGetValue(player.playerID, out clones))
            {
                foreach (Interaction_WeaponSelectionPodium podium in clones)
                {
                    if (podium == null) continue;
                    bool isWeapon = podium.Type == Interaction_WeaponSelectionPodium.Types.Weapon;
                    if (isWeapon == wantWeapon) return podium;
                }
            }
            Interaction_WeaponSelectionPodium fallback = null;
            foreach (Interaction_WeaponSelectionPodium podium in Interaction_WeaponSelectionPodium.Podiums)
            {
                if (podium == null) continue;
                bool isWeapon = podium.Type == Interaction_WeaponSelectionPodium.Types.Weapon;
                if (isWeapon != wantWeapon) continue;
                if (fallback == null) fallback = podium;
                if (!podium.WeaponTaken) return podium;
            }
            return fallback;
        }

        private static int GetInitialPodiumEquipmentLevel(Interaction_WeaponSelectionPodium podium)
        {
            // The base level is the global starting level plus one, never below 1. For example, a
            // starting level of 0 gives 1, and -3 gives max(1, -2) = 1.
            int level = UnityEngine.Mathf.Max(1, DataManager.StartingEquipmentLevel + 1);
            try
            {
                object value = (podium == null) ? null : _podiumWeaponLevelField?.GetValue(podium);
                // A positive level read by reflection from the podium replaces the base. A podium
                // field of 3 gives level 3; a 0 or a non-int keeps the base.
                if (value is int podiumLevel && podiumLevel > 0) level = podiumLevel;
            }
            catch { }
            return level;
        }

        /// <summary>
        /// Retires a podium after auto-equip: it removes the highlight, deactivates the podium, and
        /// clears the player's current interaction if it still points at that podium.
        /// </summary>
        private static void ReleaseInitialPodium(PlayerFarming player, Interaction_WeaponSelectionPodium podium)
        {
            if (podium == null) return;
            podium.EndIndicateHighlighted(player);
            podium.SetWeaponInactive();
            if (player.interactor != null && player.interactor.CurrentInteraction == podium) player.interactor.CurrentInteraction = null;
        }

        private static void LogInitialAutoEquip(PlayerFarming player, EquipmentType equipment, int level, string kind)
        {
            // The lamb is always reported as P1 and others as playerID + 1, matching the emergency
            // log numbering.
            int playerNumber = player.isLamb ? 1 : (player.playerID + 1);
            Plugin.Log.LogWarning(string.Format("[MP] Auto-equipped {0} {1} level {2} for P{3} after initial-room timeout", kind, equipment, level, playerNumber));
        }

        /// <summary>
        /// Invokes the reflected door-opening method on the first non-null podium only. A single
        /// call is enough for the room. If the method was not found, the ?. operator turns it into
        /// a no-op.
        /// </summary>
        private static void TryOpenInitialWeaponRoomDoors()
        {
            foreach (Interaction_WeaponSelectionPodium podium in Interaction_WeaponSelectionPodium.Podiums)
            {
                if (podium == null) continue;
                try { _podiumTryToOpenDoorsMethod?.Invoke(podium, null); }
                catch (Exception ex) { Plugin.Log.LogWarning("[MP] Initial weapon door refresh failed: " + ex.Message); }
                break;
            }
        }

        /// <summary>
        /// Per-player room-entry check relative to the host (PlayerFarming.Instance). In the
        /// entrance room it only wakes false-downed extras and never moves them. In other rooms it
        /// moves a non-lamb player who is stuck, false-downed, or far from the host. The lamb and
        /// inactive players are never touched.
        /// </summary>
        private static void StabilizeGoatRoomEntryState(string reason)
        {
            if (PlayerFarming.players == null)
            {
                return;
            }
            PlayerFarming host = PlayerFarming.Instance;
            if (host == null || host.gameObject == null || !host.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.isLamb || player.gameObject == null || !player.gameObject.activeInHierarchy)
                {
                    continue;
                }
                UnityEngine.Vector3 delta = player.transform.position - host.transform.position;
                float distance = delta.magnitude;
                bool inEntranceRoom = IsCurrentDungeonEntranceRoom();
                bool cutsceneFlow = IsReviveOrCutsceneFlowActive();
                if (inEntranceRoom)
                {
                    if (IsFalseKnockedOutState(player))
                    {
                        EnsurePlayerAwakeAfterRespawn(player, "RoomEntry:" + reason + ".EntranceFalseDowned");
                        EnsureExtraSpawnStateUnlocked(player, "RoomEntry:" + reason + ".EntranceFalseDowned");
                    }
                }
                else
                {
                    // This is true once the grace window has ended;
                    // distance-based repositioning is held off until then, while stuck or
                    // false-downed players can still be moved during it.
                    bool graceWindowOver = UnityEngine.Time.unscaledTime >= _roomEntryDistanceRepositionGraceUntil;
                    // Inside the else branch inEntranceRoom is false, so only
                    // the tighter thresholds (7.5 distance, 8.75 horizontal, or more than 4.75
                    // below while over 5.5 away) apply.
                    bool tooFarFromHost = graceWindowOver && (!inEntranceRoom
                        ? (distance > 7.5f || UnityEngine.Mathf.Abs(delta.x) > 8.75f || (delta.y < -4.75f && distance > 5.5f))
                        : (distance > 10.5f || UnityEngine.Mathf.Abs(delta.x) > 12f || delta.y < -4.5f));
                    // The stuck test is skipped during revive or cutscene flows, where locked or
                    // animation states are expected.
                    bool stuck = false;
                    if (!cutsceneFlow)
                    {
                        try
                        {
                            if (player.state != null)
                            {
                                StateMachine.State curState = player.state.CURRENT_STATE;
                                // Counts as stuck: a state lock, or any of InActive, Dead,
                                // CustomAnimation or Teleporting.
                                stuck = player.state.LockStateChanges
                                    || curState == StateMachine.State.InActive
                                    || curState == StateMachine.State.Dead
                                    || curState == StateMachine.State.CustomAnimation
                                    || curState == StateMachine.State.Teleporting;
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    bool falseDowned = IsFalseKnockedOutState(player);
                    // A looser distance test that does not depend on the grace window. Examples:
                    // 11 away, more than 12 to the side, or more than 6 below while over 6.5 away.
                    bool veryFarFromHost = distance > 10.5f || UnityEngine.Mathf.Abs(delta.x) > 12f || (delta.y < -6f && distance > 6.5f);
                    // Together with shouldReposition, this reduces to: stuck, or false-downed, or
                    // both too far and very far. For example, a player 9 units away with x offset
                    // 3 is too far but not very far, so they are left alone; at 11 units they are
                    // moved.
                    bool outsideCameraRepositionAllowed = !tooFarFromHost || stuck || falseDowned || veryFarFromHost;
                    bool shouldReposition = outsideCameraRepositionAllowed
                        && (tooFarFromHost || stuck || falseDowned);
                    if (shouldReposition)
                    {
                        // The clamp keeps the offset index in 1..Length-1 for odd playerIDs, such
                        // as 0 or an id past the table.
                        int offsetIndex = player.playerID;
                        if (offsetIndex < 1 || offsetIndex >= SpawnOffsets.Length)
                        {
                            offsetIndex = UnityEngine.Mathf.Clamp(offsetIndex, 1, SpawnOffsets.Length - 1);
                        }
                        // Moving next to a safe teammate is tried first. The host-plus-offset
                        // spot, kept inside the room, is used only when that fails.
                        if (!MovePlayerToSafeDungeonTeammate(null, player, "room entry recovery"))
                        {
                            player.transform.position = KeepRoomEntryPositionInside(host.transform.position, host.transform.position + SpawnOffsets[offsetIndex]);
                        }
                        // The player is woken and unlocked after every move, so they arrive in a
                        // usable state.
                        EnsurePlayerAwakeAfterRespawn(player, "RoomEntry:" + reason);
                        EnsureExtraSpawnStateUnlocked(player, "RoomEntry:" + reason);
                        Plugin.Log.LogWarning(string.Format("[MP] Room stabilize repositioned playerID={0} (dist={1:0.00}, stuck={2}, falseDowned={3})", player.playerID, distance, stuck, falseDowned));
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for room-entry checks. It is throttled to one check per 0.25 s of real time
        /// and runs once per new dungeon room id. The entrance room arms the gear fallback and the
        /// P2 entrance guard; any other room starts the multi-tick stabilize routine.
        /// </summary>
        private static void TryQueueDungeonRoomStabilize(string reason)
        {
            if (!CoopManager.CoopActive || CoopManager.Instance == null || !GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }
            if (UnityEngine.Time.unscaledTime < _nextDungeonRoomStabilizeCheckAt)
            {
                return;
            }
            // The next-check time is pushed forward before the room test, so even calls that
            // return early below stay throttled.
            _nextDungeonRoomStabilizeCheckAt = UnityEngine.Time.unscaledTime + 0.25f;
            int roomId = GetCurrentDungeonRoomInstanceIdSafe();
            // Unknown ids, an already handled room, or a running routine all skip. A busy routine
            // therefore lets a room go by while its id is still recorded as unhandled.
            if (roomId == int.MinValue || roomId == _lastStabilizedDungeonRoomId || _dungeonRoomStabilizeRunning)
            {
                return;
            }
            if (IsCurrentDungeonEntranceRoom())
            {
                QueueInitialWeaponAutoEquip(roomId);
                if (!_p2EntranceGuardRunning)
                {
                    CoopManager.Instance.StartCoroutine(EnsureP2DungeonEntranceNotStuckRoutine());
                }
                // The entrance room is marked handled without running the stabilize routine. Its
                // 2.5 s grace delays distance-based moves there.
                _lastStabilizedDungeonRoomId = roomId;
                _roomEntryDistanceRepositionGraceUntil = UnityEngine.Time.unscaledTime + 2.5f;
                return;
            }
            // Other rooms get a shorter 0.65 s grace before distance-based repositioning can
            // start.
            _roomEntryDistanceRepositionGraceUntil = UnityEngine.Time.unscaledTime + 0.65f;
            _lastStabilizedDungeonRoomId = roomId;
            CoopManager.Instance.StartCoroutine(DungeonRoomTransitionStabilizeRoutine(roomId, reason));
        }

        /// <summary>
        /// Runs up to 18 ticks, each one poll interval apart in scaled time, so it pauses while
        /// timeScale is 0. Every tick it clears false-downed states and unlocks extras. Ticks 0–4
        /// also run the entry position check. Ticks 0, 2, 6 and 12 also run the ownership heartbeat
        /// and respawn missing slots.
        /// </summary>
        private static IEnumerator DungeonRoomTransitionStabilizeRoutine(int roomId, string reason)
        {
            // Guards against overlapping runs if two coroutines start close together.
            if (_dungeonRoomStabilizeRunning)
            {
                yield break;
            }
            _dungeonRoomStabilizeRunning = true;
            try
            {
                yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                for (int i = 0; i < 18; i++)
                {
                    if (CoopManager.Instance == null || !CoopManager.CoopActive || !GameManager.IsDungeon(PlayerFarming.Location))
                    {
                        yield break;
                    }
                    int currentRoomId = GetCurrentDungeonRoomInstanceIdSafe();
                    // A room id that reads as unknown does not stop the routine; only a known,
                    // different room does.
                    if (currentRoomId != int.MinValue && currentRoomId != roomId)
                    {
                        yield break;
                    }
                    ClearFalseKnockedOutStatesForAll("RoomStabilize:" + reason);
                    EnsureAllExtraPlayersUnlocked("RoomStabilize:" + reason);
                    if (i <= 4)
                    {
                        StabilizeGoatRoomEntryState(string.Format("{0}.tick{1}", reason, i));
                    }
                    if (i == 0 || i == 2 || i == 6 || i == 12)
                    {
                        AggressiveControllerOwnershipHeartbeat("RoomStabilize:" + reason);
                        // Resetting the respawn timer lets the respawn attempt on the next line
                        // run right away instead of waiting out its cooldown.
                        _nextAutoRespawnAttemptAt = 0f;
                        TryAutoRespawnMissingExtraSlots(string.Format("RoomStabilize:{0}.tick{1}", reason, i));
                    }
                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }
            }
            finally
            {
                // finally clears the flag however the routine ends, so later rooms can start their
                // own.
                _dungeonRoomStabilizeRunning = false;
            }
        }

        /// <summary>
        /// Refreshes the faith ammo bar through the reflected update method when it was found.
        /// Otherwise, or if that call throws, it assigns Ammo to itself so the setter's side
        /// effects run. Only a failure of that fallback is logged.
        /// </summary>
        private static void ForceRefreshFaithAmmoUI(FaithAmmo faithAmmo, string reason)
        {
            if (faithAmmo == null)
            {
                return;
            }
            try
            {
                if (_faithAmmoUpdateBar != null)
                {
                    _faithAmmoUpdateBar.Invoke(faithAmmo, null);
                }
                else
                {
                    faithAmmo.Ammo = faithAmmo.Ammo;
                }
            }
            catch
            {
                try
                {
                    faithAmmo.Ammo = faithAmmo.Ammo;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[MP] faithAmmo UI refresh failed (" + reason + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Makes the HUD hearts, the player, the faith ammo and the player's spells all point at
        /// each other. It re-initialises the ammo only when a link changed or forceReinit is set,
        /// so repeated calls with correct links do nothing.
        /// </summary>
        private static void SyncFaithAmmoForOwner(PlayerFarming owner, HUD_Hearts hearts, string reason, bool forceReinit)
        {
            if (owner == null || hearts == null || hearts.faithAmmo == null)
            {
                return;
            }
            FaithAmmo faithAmmo = hearts.faithAmmo;
            bool changed = false;
            if (hearts.playerFarming != owner)
            {
                hearts.playerFarming = owner;
                changed = true;
            }
            if (owner.hudHearts != hearts)
            {
                owner.hudHearts = hearts;
                changed = true;
            }
            if (faithAmmo.playerFarming != owner)
            {
                faithAmmo.playerFarming = owner;
                changed = true;
            }
            if (owner.playerSpells != null && owner.playerSpells.faithAmmo != faithAmmo)
            {
                owner.playerSpells.faithAmmo = faithAmmo;
                changed = true;
                Plugin.Log.LogInfo(string.Format("[MP] Synced playerSpells.faithAmmo -> HUD faithAmmo for playerID={0} ({1})", owner.playerID, reason));
            }
            // Without a change or a forced re-init, the costly Init and refresh are skipped.
            if (!forceReinit && !changed)
            {
                return;
            }
            try
            {
                faithAmmo.Init(owner);
                // Assigning Ammo to itself after Init pushes the value through the setter before
                // the explicit bar refresh.
                faithAmmo.Ammo = faithAmmo.Ammo;
                ForceRefreshFaithAmmoUI(faithAmmo, reason);
                Plugin.Log.LogInfo(string.Format("[MP] Rebound faithAmmo for playerID={0} ({1})", owner.playerID, reason));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(string.Format("[MP] faithAmmo sync failed playerID={0} ({1}): {2}", owner.playerID, reason, ex.Message));
            }
        }

        /// <summary>
        /// Waits one frame before fixing the hearts-player links, so other setup in the same frame
        /// cannot overwrite them. It waits one more frame before a forced faith ammo sync.
        /// </summary>
        private static IEnumerator ReassignHudHeartsNextFrame(PlayerFarming p, HUD_Hearts hearts)
        {
            yield return null;
            if (p != null && hearts != null)
            {
                if (hearts.playerFarming != p)
                {
                    hearts.playerFarming = p;
                }
                if (p.hudHearts != hearts)
                {
                    p.hudHearts = hearts;
                    Plugin.Log.LogInfo(string.Format("[MP] Re-assigned hudHearts for playerID={0} after frame delay", p.playerID));
                }
            }
            yield return null;
            SyncFaithAmmoForOwner(p, hearts, "ReassignHudHeartsNextFrame", true);
        }

        /// <summary>
        /// Harmony-style prefix: returning false skips the original SetWeapon. It skips when the
        /// player or instance is null, or when the reflected currentWeapon value is null. Hearts
        /// owned by a different player are let through unchanged.
        /// </summary>
        public static bool HUDHearts_SetWeapon_Prefix(HUD_Hearts __instance, EquipmentType weapon, int level, PlayerFarming playerfarming)
        {
            if (playerfarming == null)
            {
                return false;
            }
            if (__instance == null)
            {
                return false;
            }
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming)
            {
                return true;
            }
            // If the public field is not found, the original runs.
            FieldInfo field = typeof(HUD_Hearts).GetField("currentWeapon", BindingFlags.Instance | BindingFlags.Public);
            if (field == null)
            {
                return true;
            }
            object value = field.GetValue(__instance);
            if (value == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors the weapon prefix for curses, using the currentCurse field.
        /// </summary>
        public static bool HUDHearts_SetCurse_Prefix(HUD_Hearts __instance, EquipmentType curse, int level, PlayerFarming playerfarming)
        {
            if (playerfarming == null)
            {
                return false;
            }
            if (__instance == null)
            {
                return false;
            }
            if (__instance.playerFarming != null && __instance.playerFarming != playerfarming)
            {
                return true;
            }
            FieldInfo field = typeof(HUD_Hearts).GetField("currentCurse", BindingFlags.Instance | BindingFlags.Public);
            if (field == null)
            {
                return true;
            }
            object value = field.GetValue(__instance);
            if (value == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hearts count as canonical when their owner is alive and either has no hudHearts set or
        /// has these same hearts. Ownerless or destroyed-owner hearts are not canonical.
        /// </summary>
        private static bool IsCanonicalHudHearts(HUD_Hearts hearts)
        {
            if (hearts == null)
            {
                return false;
            }
            PlayerFarming owner = hearts.playerFarming;
            if (owner == null || owner.gameObject == null)
            {
                return false;
            }
            if (owner.hudHearts == null)
            {
                return true;
            }
            return owner.hudHearts == hearts;
        }

        /// <summary>
        /// Returns true only for a heart whose parent HUD_Hearts exists but is not canonical. A
        /// heart with no parent hearts found is left alone.
        /// </summary>
        private static bool ShouldSuppressHudHeartEffects(HUD_Heart heart)
        {
            if (heart == null)
            {
                return false;
            }
            HUD_Hearts owner = null;
            try
            {
                // Passing true lets the search find HUD_Hearts on inactive parents too.
                owner = heart.GetComponentInParent<HUD_Hearts>(true);
            }
            catch
            {
                owner = null;
            }
            if (owner == null)
            {
                return false;
            }
            if (IsCanonicalHudHearts(owner))
            {
                return false;
            }
            int heartId = heart.GetInstanceID();
            // HashSet.Add returns false for an id already present, so each heart instance is
            // logged once however often it is suppressed.
            if (_suppressedHeartEffectLogs.Add(heartId))
            {
                // -1 stands for hearts with no owner.
                int ownerPlayerId = owner.playerFarming != null ? owner.playerFarming.playerID : -1;
                Plugin.Log.LogWarning(string.Format("[MP] Suppressing stale heart effect for ownerID={0}, heartInstance={1}", ownerPlayerId, heartId));
            }
            return true;
        }

        /// <summary>
        /// Void prefix: the original SetSprite still runs, but with DoEffects forced off for stale
        /// hearts.
        /// </summary>
        public static void HUDHeart_SetSprite_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (DoEffects && ShouldSuppressHudHeartEffects(__instance))
            {
                DoEffects = false;
            }
        }

        /// <summary>
        /// Same suppression for Activate, so stale hearts change without playing effects.
        /// </summary>
        public static void HUDHeart_Activate_Prefix(HUD_Heart __instance, ref bool DoEffects)
        {
            if (DoEffects && ShouldSuppressHudHeartEffects(__instance))
            {
                DoEffects = false;
            }
        }
    }
}
