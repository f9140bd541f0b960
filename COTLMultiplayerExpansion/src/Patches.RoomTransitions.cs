/*
 * Clones weapon-selection podiums for extra player slots, groups players at room entries, filters
 * door and building triggers, and recovers players and the screen transition when a room change
 * stalls or throws. Long-running work runs as coroutines on CoopManager.Instance. The static
 * counters _compactRoomEntryToken and _roomTransitionWatchdogToken act as cancellation tokens:
 * each new start increments the counter, and an older coroutine exits once its captured value no
 * longer matches. MMTransition_Play_Postfix starts a regroup routine and a watchdog for each
 * transition. The two finalizers bump the same token and queue the watchdog with a 0.1 second
 * timeout, so any earlier pair of routines stands down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lamb.UI;
using MMTools;
using UnityEngine;
using Unify;
using BepInEx.Logging;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Builds one clone of sourcePodium per entry in extraSlots, yielding 0.06 seconds of real
        /// time between clones. It shares _podiumCloneBuildBusy, _podiumClones and
        /// _podiumOwnerSlotByInstanceId with other code. podLabel names each clone
        /// "&lt;label&gt;Podium_P&lt;slot+1&gt;", and only existing clones whose names start with
        /// "&lt;label&gt;Podium_" are replaced, so builds with different labels leave each other's
        /// clones alone. isCoopField is used without a null check, so callers must pass a resolved
        /// field.
        /// </summary>
        private static IEnumerator SpawnExtraPodiumsStaggered(
            Interaction_WeaponSelectionPodium sourcePodium,
            List<int> extraSlots,
            FieldInfo isCoopField,
            string podLabel)
        {
            // Never let two builds overlap and clone a second generation.
            while (_podiumCloneBuildBusy) yield return null;
            // The flag is cleared in the finally block below, so a build that throws does not
            // leave later builds waiting forever.
            _podiumCloneBuildBusy = true;

            // Declared outside the try block so the finally block can destroy the holder even if
            // the build fails before the loop.
            GameObject cloneStaging = null;
            // The run's weapon and curse counters are captured before any clone exists. They are
            // written back before and after each clone activates and again in finally, so building
            // clones leaves both counters as they were.
            int runWeaponLevelBeforeCloning = DataManager.Instance.CurrentRunWeaponLevel;
            int runCurseLevelBeforeCloning = DataManager.Instance.CurrentRunCurseLevel;
            try
            {
                // Private and backing fields are looked up by name. GetField returns null for a
                // name it cannot find, and each of these fields is null-checked or used through ?.
                // below, so a missing field only skips that one reset.
                var playerFarmingField = typeof(Interaction).GetField("playerFarming", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var usedField    = typeof(Interaction_WeaponSelectionPodium).GetField("Used", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var activatedField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // This is the backing field of the WeaponTaken property. Resetting it directly
                // lets the WeaponTaken check further down see false on a fresh clone.
                var takenField   = typeof(Interaction_WeaponSelectionPodium).GetField("<WeaponTaken>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                var coopPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("CoopPodium", BindingFlags.NonPublic | BindingFlags.Instance);
                var twinPodiumField = typeof(Interaction_WeaponSelectionPodium).GetField("TwinPodium", BindingFlags.NonPublic | BindingFlags.Instance);
                var initialDungeonField = typeof(Interaction_WeaponSelectionPodium).GetField("initialDungeonEnter", BindingFlags.NonPublic | BindingFlags.Instance);
                var coopInitialDungeonField = typeof(Interaction_WeaponSelectionPodium).GetField("coopInitialDungeonEnterSet", BindingFlags.NonPublic | BindingFlags.Instance);
                var otherWeaponOptionsField = typeof(Interaction_WeaponSelectionPodium).GetField("otherWeaponOptions", BindingFlags.NonPublic | BindingFlags.Instance);

                // Every clone position is an offset from the source podium's world position.
                Vector3 origin = sourcePodium.transform.position;
                // Use the source podium's level when it holds a positive one,
                // otherwise one above the starting equipment level.
                int sourceEquipmentLevel = Mathf.Max(1, DataManager.StartingEquipmentLevel + 1);
                // A failing read, a null field or a non-positive value leaves the fallback in
                // place. For example, StartingEquipmentLevel 0 gives a fallback of 1, while a
                // podium holding level 3 gives 3.
                try
                {
                    object value = _podiumWeaponLevelField?.GetValue(sourcePodium);
                    if (value is int readLevel && readLevel > 0)
                        sourceEquipmentLevel = readLevel;
                }
                catch { }
                // Logs the level every clone will be given, next to the run counters, so the
                // counters captured before cloning can be compared.
                Plugin.Log.LogInfo(
                    $"[MP] {podLabel} podiums use vanilla source level {sourceEquipmentLevel} " +
                    $"(starting bonus={DataManager.StartingEquipmentLevel}, " +
                    $"run weapon={runWeaponLevelBeforeCloning}, run curse={runCurseLevelBeforeCloning}).");

                // Clones are instantiated under an inactive holder so they stay asleep
                // until their state has been reset.
                cloneStaging = new GameObject("COTLMP Inactive Podium Staging");
                // The holder shares the source's parent, and passing false keeps its local
                // transform. Because the holder is inactive, anything instantiated under it starts
                // inactive in the hierarchy.
                cloneStaging.transform.SetParent(sourcePodium.transform.parent, false);
                cloneStaging.SetActive(false);

                // Slots are laid out in rows of three above the source podium.
                foreach (int slotIndex in extraSlots)
                {
                    // Slot indexes 2 and up map to a grid cell. Example: slotIndex 2 gives cell 0,
                    // col -1, row 1, so the offset is (-1.45, 1.35). slotIndex 6 gives cell 4, col
                    // 0, row 2, so the offset is (0, 2.7). Indexes 0 and 1 clamp to cell 0 and
                    // share slot 2's spot.
                    int slot = Mathf.Max(0, slotIndex - 2);
                    int col = (slot % 3) - 1;
                    int row = (slot / 3) + 1;
                    Vector3 pos = origin + new Vector3(col * 1.45f, row * 1.35f, 0f);

                    // Remove earlier clones of this kind for the slot so repeated
                    // builds don't stack duplicates.
                    if (!_podiumClones.TryGetValue(slotIndex, out var slotClones))
                    {
                        // The per-slot list is created on first use and stored, so later builds
                        // and the removal loop below find it.
                        slotClones = new List<Interaction_WeaponSelectionPodium>();
                        _podiumClones[slotIndex] = slotClones;
                    }
                    // Walking backwards keeps the indexes that have not been visited yet valid
                    // after RemoveAt.
                    for (int j = slotClones.Count - 1; j >= 0; j--)
                    {
                        var stale = slotClones[j];
                        // Unity's null comparison is also true for destroyed objects, so entries
                        // destroyed elsewhere are dropped here without another Destroy call.
                        if (stale == null)
                        {
                            slotClones.RemoveAt(j);
                        }
                        else if (stale.name.StartsWith(podLabel + "Podium_", StringComparison.Ordinal))
                        {
                            // The instance-ID mapping is removed before the object goes away,
                            // while GetInstanceID can still be read.
                            _podiumOwnerSlotByInstanceId.Remove(stale.GetInstanceID());
                            UnityEngine.Object.Destroy(stale.gameObject);
                            slotClones.RemoveAt(j);
                        }
                    }

                    // The copy is made under the inactive holder, so its components do not start
                    // running while it is copied.
                    GameObject cloneObj = UnityEngine.Object.Instantiate(sourcePodium.gameObject, cloneStaging.transform);
                    // The clone is also deactivated on its own object so it stays inactive once it
                    // leaves the holder. Moving it out means destroying the holder in finally does
                    // not destroy the clone.
                    cloneObj.SetActive(false);
                    // Passing true keeps the world position during the move, and the position is
                    // then overwritten with the grid spot.
                    cloneObj.transform.SetParent(sourcePodium.transform.parent, true);
                    cloneObj.transform.position = pos;
                    cloneObj.transform.rotation = sourcePodium.transform.rotation;
                    // Later builds rely on this name prefix to find and replace this clone.
                    cloneObj.name = $"{podLabel}Podium_P{slotIndex + 1}";

                    // Passing true includes renderers on inactive children, so every part of the
                    // copy is drawn.
                    foreach (var rend in cloneObj.GetComponentsInChildren<Renderer>(true)) rend.enabled = true;

                    // The clone is a copy of a podium object, so it carries the same podium
                    // component.
                    var clone = cloneObj.GetComponent<Interaction_WeaponSelectionPodium>();

                    // Restore every session counter that Awake/Start may read before
                    // the clone is activated.
                    DataManager.Instance.CurrentRunWeaponLevel = runWeaponLevelBeforeCloning;
                    DataManager.Instance.CurrentRunCurseLevel = runCurseLevelBeforeCloning;
                    // The level and the increase flag are written before activation and again
                    // after it, so whatever the clone's startup code does, the clone ends with the
                    // source level and without the increase.
                    _podiumWeaponLevelField?.SetValue(clone, sourceEquipmentLevel);
                    _podiumIncreaseWeaponLevelField?.SetValue(clone, false);
                    // These writes detach the clone from any coop pairing. Coop, twin and player
                    // links are cleared, and the other-options list becomes an empty array rather
                    // than null.
                    isCoopField.SetValue(clone, false);
                    clone.DestroyOtherWeaponInCoop = false;
                    playerFarmingField?.SetValue(clone, null);
                    if (usedField != null) usedField.SetValue(clone, false);
                    if (activatedField != null) activatedField.SetValue(clone, false);
                    if (takenField != null) takenField.SetValue(clone, false);
                    if (coopPodiumField != null) coopPodiumField.SetValue(clone, null);
                    if (twinPodiumField != null) twinPodiumField.SetValue(clone, null);
                    if (initialDungeonField != null) initialDungeonField.SetValue(clone, false);
                    if (coopInitialDungeonField != null) coopInitialDungeonField.SetValue(clone, false);
                    if (otherWeaponOptionsField != null) otherWeaponOptionsField.SetValue(clone, new Interaction_WeaponSelectionPodium[0]);
                    // Clearing both restrictions lets any player use the clone.
                    clone.LambOnly = false;
                    clone.GoatOnly = false;

                    // WeaponTaken is read after its backing field was reset. If that field could
                    // not be found, the copied value stays, and a clone that reads as taken is
                    // left without re-enabled interaction.
                    if (!clone.WeaponTaken)
                    {
                        clone.Interactable = true;
                        clone.SecondaryInteractable = true;
                        clone.enabled = true;
                    }
                    clone.HasChanged = true;
                    // Activation is where the clone's own startup code runs, against the state
                    // prepared above.
                    cloneObj.SetActive(true);

                    // Puts the counters and the podium fields back in case activation changed
                    // them.
                    DataManager.Instance.CurrentRunWeaponLevel = runWeaponLevelBeforeCloning;
                    DataManager.Instance.CurrentRunCurseLevel = runCurseLevelBeforeCloning;
                    _podiumWeaponLevelField?.SetValue(clone, sourceEquipmentLevel);
                    _podiumIncreaseWeaponLevelField?.SetValue(clone, false);
                    // The clone is recorded per slot and by instance ID before ownership is set up
                    // for that slot.
                    slotClones.Add(clone);
                    _podiumOwnerSlotByInstanceId[clone.GetInstanceID()] = slotIndex;
                    EnsurePodiumCloneOwner(clone, slotIndex, null, true);
                    Plugin.Log.LogInfo($"Extra {podLabel} podium P{slotIndex + 1} at {pos} (free interact)");
                    // Real-time waits keep clones spaced even when time scale is zero.
                    yield return new WaitForSecondsRealtime(0.06f);
                }
            }
            finally
            {
                // The finally block runs when the loop ends or throws, so the counters, staging
                // holder and busy flag are released. A coroutine stopped with its host runs no
                // finally block; CoopManager_Start_Postfix_Inner clears the busy flag then.
                DataManager.Instance.CurrentRunWeaponLevel = runWeaponLevelBeforeCloning;
                // Runs on normal completion and on exceptions thrown inside the try block, so the
                // run counters always end at their captured values.
                DataManager.Instance.CurrentRunCurseLevel = runCurseLevelBeforeCloning;
                // Clones were already moved out of the holder, so destroying it removes only the
                // empty holder.
                if (cloneStaging != null) UnityEngine.Object.Destroy(cloneStaging);
                _podiumCloneBuildBusy = false;
            }
        }

        /// <summary>
        /// Clears both spawn flags and the owner map. The per-slot clone lists in _podiumClones are
        /// left as they are.
        /// </summary>
        public static void ResetPodiumFlag()
        {
            _spawnedExtraWeaponPodiums = false;
            _spawnedExtraSpellPodiums  = false;
            _podiumOwnerSlotByInstanceId.Clear();
        }

        /// <summary>
        /// Runs only with more than two players. It snaps every active player into formation
        /// immediately, then starts a guard routine under a fresh token so any earlier guard stops
        /// on its next check.
        /// </summary>
        public static void PositionAllPlayers_Postfix(Vector3 pos)
        {
            if (!CoopManager.CoopActive || PlayerFarming.players == null || PlayerFarming.players.Count <= 2)
                return;

            int token = ++_compactRoomEntryToken;
            ApplyCompactRoomEntryFormation(pos, snapOnlyOutliers: false, reason: "PositionAllPlayers");
            if (CoopManager.Instance != null)
                CoopManager.Instance.StartCoroutine(CompactRoomEntryGuardRoutine(pos, token));
        }

        /// <summary>
        /// Makes at most six passes, one per DelayedReviveRespawnPollInterval of real time. The
        /// first pass always runs; later passes run only while a transition is still playing and no
        /// newer room entry has replaced this token. Each pass moves only players who drifted more
        /// than 2.1 units from the entry.
        /// </summary>
        private static IEnumerator CompactRoomEntryGuardRoutine(Vector3 entryPosition, int token)
        {
            for (int i = 0; i < 6; i++)
            {
                // Stop if a later room entry generated a new token or the transition ended.
                if (token != _compactRoomEntryToken || (i > 0 && !MMTransition.IsPlaying)) break;
                ApplyCompactRoomEntryFormation(entryPosition, snapOnlyOutliers: true, reason: "RoomEntryGuard");
                yield return new WaitForSecondsRealtime(DelayedReviveRespawnPollInterval);
            }
        }

        /// <summary>
        /// With snapOnlyOutliers false every active player is moved to their slot. With it true
        /// only players farther than 2.1 units from the entry point are moved, and each move is
        /// logged as a recovery.
        /// </summary>
        private static void ApplyCompactRoomEntryFormation(
            Vector3 entryPosition,
            bool snapOnlyOutliers,
            string reason)
        {
            if (PlayerFarming.players == null) return;
            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;

                // Place each player at its formation offset from the room entry,
                // kept on the inner side of any nearby door blocker.
                int offsetIndex = player.isLamb ? 0 : Mathf.Clamp(player.playerID, 1, SpawnOffsets.Length - 1);
                // The Lamb takes offset 0, and every other player's ID is clamped into
                // 1..Length-1. Example with six offsets: playerID 0 on a non-Lamb uses 1, and
                // playerID 9 uses 5, so players past the table share its last slot.
                Vector3 authoritativePosition = KeepRoomEntryPositionInside(
                    entryPosition,
                    entryPosition + SpawnOffsets[offsetIndex]
                );
                // Distance is measured to the entry point, not to the formation slot. A player 1.8
                // units from the entry is left where they are during guard passes even if their
                // slot is elsewhere.
                float currentDistance = Vector3.Distance(player.transform.position, entryPosition);
                if (snapOnlyOutliers && currentDistance <= 2.1f) continue;

                player.transform.position = authoritativePosition;
                if (snapOnlyOutliers)
                {
                    Plugin.Log.LogWarning(
                        $"[MP] Recovered out-of-bounds room entry for playerID={player.playerID}, distance={currentDistance:0.00} ({reason})");
                }
            }
        }

        /// <summary>
        /// Keep a formation position on the room side of any nearby door blocker. If the
        /// proposed position lies past a blocker, fall back to the entry itself when that
        /// is inside, otherwise to a point just inward of the blocker.
        /// </summary>
        private static Vector3 KeepRoomEntryPositionInside(Vector3 entryPosition, Vector3 proposedPosition)
        {
            // Any exception while checking locks returns the proposed position unchanged.
            try
            {
                // Locks without a blocking collider, or more than 4.5 units from the proposed
                // position, are ignored.
                foreach (var roomLock in RoomLockController.RoomLockControllers)
                {
                    if (roomLock == null || roomLock.BlockingCollider == null ||
                        Vector3.Distance(proposedPosition, roomLock.transform.position) > 4.5f)
                        continue;

                    var blocker = roomLock.BlockingCollider.transform;
                    // The blocker's negative up axis is treated as pointing into the room.
                    Vector3 inward = -blocker.up;
                    // A point at least 0.15 units inward of the blocker counts as inside; the first
                    // nearby blocker the point fails against decides the result.
                    bool proposedInside = Vector3.Dot(inward, proposedPosition - blocker.position) >= 0.15f;
                    if (proposedInside) continue;
                    // Example: a proposed point 0.1 units inward fails the 0.15 test. If the entry
                    // is 0.5 inward, the entry is returned; if the entry also fails, the point
                    // 1.35 units inward of the blocker is returned.
                    if (Vector3.Dot(inward, entryPosition - blocker.position) >= 0.15f)
                        return entryPosition;
                    return blocker.position - blocker.up * 1.35f;
                }
            }
            catch { }
            // Reached when no nearby blocker rejects the point or when the lock check threw.
            return proposedPosition;
        }

        /// <summary>
        /// When a save had extra players, PlayerFarming.Awake fires before the extra
        /// players are spawned. Defer PositionAllPlayers until the correct number of
        /// players exist so no player is left at (0,0).
        /// </summary>
        public static bool PositionAllPlayers_Prefix(Vector3 pos, bool increment)
        {
            // The room-type logging runs on every call, whether or not positioning is deferred.
            LogDungeonRoomTypeIfChanged();
            // Positioning runs normally without saved extra slots, while a deferral is already
            // pending, and outside dungeons.
            if (_savedExtraSlotCount <= 0) return true;
            if (_positioningDeferred) return true;

            if (!GameManager.IsDungeon(PlayerFarming.Location)) return true;

            // Example: two saved extra slots need 1 + 2 + 1 = 4 players before positioning runs
            // now.
            int needed = 1 + _savedExtraSlotCount + 1; // Lamb + extras + statue
            if (PlayerFarming.playersCount >= needed) return true;

            // While this flag is set, later calls go straight through to the original.
            _positioningDeferred = true;
            Plugin.Log.LogInfo($"PositionAllPlayers deferred — waiting for {needed} players (have {PlayerFarming.playersCount})");

            // Returning false skips the original for this call; the coroutine gets the same
            // position, increment flag and required count.
            if (CoopManager.Instance != null)
                CoopManager.Instance.StartCoroutine(DeferredPositionAllPlayers(pos, increment, needed));

            return false;
        }

        /// <summary>
        /// Find the active Lamb among the players, falling back to PlayerFarming.Instance
        /// only when that instance is the Lamb.
        /// </summary>
        private static PlayerFarming FindCanonicalLamb()
        {
            // An active Lamb in the player list is preferred. A failure there falls through to the
            // Instance check instead of propagating.
            try
            {
                if (PlayerFarming.players != null)
                {
                    foreach (var player in PlayerFarming.players)
                    {
                        if (player != null && player.isLamb && player.gameObject != null && player.gameObject.activeInHierarchy)
                            return player;
                    }
                }
            }
            catch { }
            try
            {
                var instance = PlayerFarming.Instance;
                if (instance != null && instance.isLamb) return instance;
            }
            catch { }
            // Null means neither source produced an active Lamb. Callers treat that as nothing to
            // route or regroup around.
            return null;
        }

        /// <summary>
        /// Hold players back from a door while the temple is busy, reject locked dungeon
        /// doors, and route door triggers from extra players through the Lamb.
        /// </summary>
        public static bool Door_OnTriggerEnter2D_Prefix(Door __instance, ref UnityEngine.Collider2D collision)
        {
            // Checks run in a fixed order: busy-temple hold, closed dungeon door, door vote, then
            // routing extra players through the Lamb. Returning false from any of the first three
            // keeps the original door handler from running.
            if (CoopManager.CoopActive && IsTempleBusyForExit())
            {
                // The parent lookup catches colliders on child objects of a player.
                PlayerFarming collidedPlayer = collision != null
                    ? collision.gameObject.GetComponent<PlayerFarming>() ?? collision.gameObject.GetComponentInParent<PlayerFarming>()
                    : null;
                if (collidedPlayer != null)
                {
                    MovePlayerAwayFromBusyTempleExit(__instance, collidedPlayer);
                    // Holds the log to once per 1.5 seconds of real time while a player keeps
                    // touching the door.
                    if (Time.unscaledTime >= _nextTempleDoorBlockLogAt)
                    {
                        _nextTempleDoorBlockLogAt = Time.unscaledTime + 1.5f;
                        Plugin.Log.LogInfo("[Temple] Exit held until the active temple menu, sermon or ritual finishes.");
                    }
                    return false;
                }
            }

            if (TryRejectClosedDungeonDoor(__instance, collision))
            {
                return false;
            }

            if (DoorTransitionVote.ShouldBlockDoorTrigger(__instance, collision))
            {
                return false;
            }

            // Routing applies only in coop and only to non-Lamb players with playerID 2 or higher.
            // Players 0 and 1 reach the original handler with their own collider.
            if (!CoopManager.CoopActive || collision == null) return true;
            try
            {
                PlayerFarming triggerPlayer = collision.gameObject.GetComponent<PlayerFarming>();
                if (triggerPlayer == null || triggerPlayer.isLamb || triggerPlayer.playerID < 2)
                    return true;

                PlayerFarming lamb = FindCanonicalLamb();
                if (lamb == null)
                {
                    Plugin.Log.LogWarning($"[MP] Could not route door trigger from playerID={triggerPlayer.playerID}: Lamb not found");
                    return true;
                }

                // A collider on the Lamb's own object is preferred, then any child collider,
                // including inactive ones.
                Collider2D lambCollider = lamb.GetComponent<Collider2D>();
                if (lambCollider == null)
                    lambCollider = lamb.GetComponentInChildren<Collider2D>(true);

                if (lambCollider != null)
                {
                    // collision is passed by ref, so the original handler receives the Lamb's
                    // collider in place of the extra player's.
                    collision = lambCollider;
                    Plugin.Log.LogInfo(
                        $"[MP] Routed room door trigger from playerID={triggerPlayer.playerID} through Lamb");
                }
            }
            catch (Exception e)
            {
                // On failure the trigger still goes through with whatever collider collision
                // holds.
                Plugin.Log.LogWarning($"[MP] Door trigger routing failed: {e.Message}");
            }
            return true;
        }

        /// <summary>
        /// In a dungeon, a door whose room lock is closed, forced locked or still has an
        /// active blocking collider sends the touching player back inside instead of
        /// letting the trigger through.
        /// </summary>
        private static bool TryRejectClosedDungeonDoor(Door door, Collider2D collision)
        {
            // Applies only in coop, only in dungeons and only to doors with a room lock. Otherwise
            // the trigger is not rejected here.
            if (!CoopManager.CoopActive || door == null || collision == null) return false;
            try
            {
                if (!GameManager.IsDungeon(PlayerFarming.Location)) return false;
                RoomLockController roomLock = door.RoomLockController;
                if (roomLock == null) return false;

                // A door counts as closed when its lock is not open or is forced locked. Even an
                // open lock is rejected while its blocking collider object is active in the
                // hierarchy.
                bool clearlyClosed = !roomLock.Open || roomLock.ForcedLocked;
                bool noPhysicalExit = roomLock.BlockingCollider != null &&
                    roomLock.BlockingCollider.activeInHierarchy;
                if (!clearlyClosed && !noPhysicalExit) return false;

                // Colliders that do not belong to a player are not rejected, so other objects keep
                // their normal trigger behaviour.
                PlayerFarming player = collision.gameObject.GetComponent<PlayerFarming>() ??
                    collision.gameObject.GetComponentInParent<PlayerFarming>();
                if (player == null) return false;

                // True is returned even if the move below fails, so a player touching a closed
                // door never gets the trigger through.
                MovePlayerToSafeDungeonTeammate(door, player, "closed combat door");
                // Holds the warning to once per second of real time.
                if (Time.unscaledTime >= _nextClosedDungeonDoorBlockLogAt)
                {
                    _nextClosedDungeonDoorBlockLogAt = Time.unscaledTime + 1.0f;
                    Plugin.Log.LogWarning(
                        $"[CombatDoorSafety] Returned P{player.playerID + 1} inside: the room door is still locked.");
                }
                return true;
            }
            catch (Exception e)
            {
                // If the guard itself throws, the trigger is allowed to continue.
                Plugin.Log.LogWarning($"[CombatDoorSafety] Closed-door guard failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends the player to the best-scoring visible teammate. If there is none, it places them
        /// 1.35 units inward of the door's blocking collider. Returns false only when neither
        /// destination exists or an exception occurs.
        /// </summary>
        internal static bool MovePlayerToSafeDungeonTeammate(Door door, PlayerFarming player, string reason)
        {
            if (player == null || player.gameObject == null) return false;
            try
            {
                PlayerFarming safestTeammate = FindSafestVisibleDungeonTeammate(player, door);
                Vector3 destination;
                if (safestTeammate != null)
                {
                    destination = safestTeammate.transform.position;
                }
                else
                {
                    // No suitable teammate; place the player just inward of the
                    // blocking collider.
                    RoomLockController roomLock = door != null ? door.RoomLockController : null;
                    if (roomLock == null || roomLock.BlockingCollider == null) return false;
                    var blocker = roomLock.BlockingCollider.transform;
                    destination = blocker.position - blocker.up * 1.35f;
                }
                player.transform.position = destination;
                // Zeroing velocity stops leftover motion from carrying the player straight back to
                // the door.
                var rigidbody = player.GetComponent<Rigidbody2D>();
                if (rigidbody != null) rigidbody.velocity = Vector2.zero;
                // Wake the player and release any spawn lock after the move.
                EnsurePlayerAwakeAfterRespawn(player, "CombatDoorSafety:" + reason);
                // Both helpers get the reason with a "CombatDoorSafety:" prefix so their logs show
                // which path moved the player.
                EnsureExtraSpawnStateUnlocked(player, "CombatDoorSafety:" + reason);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[CombatDoorSafety] Safe teammate recovery failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Score is the distance from the door, plus three times how far the candidate stands
        /// inward of the blocker, plus 0.1 for the Lamb. Example: a teammate 4 units from the door
        /// and 2 inward scores 10, and the Lamb 3 away and 1 inward scores 6.1, so the teammate
        /// wins. Ties keep the earlier candidate.
        /// </summary>
        private static PlayerFarming FindSafestVisibleDungeonTeammate(PlayerFarming excluded, Door door)
        {
            if (PlayerFarming.players == null) return null;
            PlayerFarming best = null;
            // Starting at negative infinity makes the first qualifying candidate the initial best.
            float bestScore = float.NegativeInfinity;
            Transform blockerTransform = null;
            if (door != null && door.RoomLockController != null && door.RoomLockController.BlockingCollider != null)
                blockerTransform = door.RoomLockController.BlockingCollider.transform;
            foreach (var candidate in PlayerFarming.players)
            {
                if (candidate == null || candidate == excluded || candidate.gameObject == null ||
                    !candidate.gameObject.activeInHierarchy || TransitionVotePlayerState.IsHidden(candidate))
                    continue;
                Vector3 candidatePosition = candidate.transform.position;
                // Without a door every candidate starts at 0, leaving the Lamb bonus as the only
                // difference.
                float score = door != null ? Vector3.Distance(candidatePosition, door.transform.position) : 0f;
                if (blockerTransform != null)
                {
                    // Only teammates on the room side of the blocker qualify; those
                    // deeper inside score higher.
                    Vector3 toCandidate = candidatePosition - blockerTransform.position;
                    float inward = Vector3.Dot(-blockerTransform.up, toCandidate);
                    // Candidates 0.05 units or less inward, including any outside the blocker, are
                    // skipped even if they are close.
                    if (inward <= 0.05f) continue;
                    score += inward * 3f;
                }
                // The small Lamb bonus only breaks near-ties.
                if (candidate.isLamb) score += 0.1f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Pushes the player 2.1 units from the door toward the average position of the other
        /// visible, active players. Each player gets a sideways offset by ID, so several blocked
        /// players do not stack.
        /// </summary>
        private static void MovePlayerAwayFromBusyTempleExit(Door door, PlayerFarming player)
        {
            if (door == null || player == null)
                return;

            try
            {
                Vector3 sum = Vector3.zero;
                int count = 0;
                if (PlayerFarming.players != null)
                {
                    foreach (var candidate in PlayerFarming.players)
                    {
                        if (candidate == null || candidate == player || candidate.gameObject == null || !candidate.gameObject.activeInHierarchy)
                            continue;
                        if (TransitionVotePlayerState.IsHidden(candidate))
                            continue;
                        sum += candidate.transform.position;
                        count++;
                    }
                }

                // With no other visible players, the player's own position stands in for the room
                // centre.
                Vector3 roomCenter = count > 0 ? sum / count : player.transform.position;
                Vector3 exitOutward = roomCenter - door.transform.position;
                exitOutward.z = 0f;
                // A centre within 0.2 units of the door (squared length 0.04) gives no usable
                // direction, so straight down is used.
                if (exitOutward.sqrMagnitude < 0.04f)
                    exitOutward = Vector3.down;

                Vector3 outward = exitOutward.normalized;
                Vector3 side = new Vector3(-outward.y, outward.x, 0f);
                // IDs are clamped to 0..7 and spread symmetrically. Example: ID 0 gives -0.63, ID
                // 3 gives -0.09 and ID 7 gives 0.63.
                float lateral = (Mathf.Clamp(player.playerID, 0, 7) - 3.5f) * 0.18f;
                player.transform.position = door.transform.position + outward * 2.1f + side * lateral;

                var body = player.GetComponent<Rigidbody2D>();
                if (body != null)
                    body.velocity = Vector2.zero;
            }
            catch { }
        }

        /// <summary>
        /// True lets the original building trigger run; a blocking vote turns it into false.
        /// </summary>
        public static bool EnterBuilding_OnTriggerEnter2D_Prefix(EnterBuilding __instance, Collider2D __0)
            => !BuildingTransitionVote.ShouldBlockBuildingTrigger(__instance, __0);

        /// <summary>
        /// The coop cleanup below runs on every transition start, even when no transition is
        /// playing by the time the cleanup finishes.
        /// </summary>
        public static void MMTransition_Play_Postfix(MMTools.MMTransition.TransitionType transitionType)
        {
            if (CoopManager.CoopActive)
            {
                BuildingTransitionVote.NotifyTransitionStarted();
                // The count of closed panels is returned and used only for the summary log.
                int closedPersonalPanels = CoopMenuOverlaySession.CloseAllForTransition();
                bool closedConversation = false;
                if (CoopConversationSession.Active)
                {
                    // A stuck conversation is force-closed first, then every conversation session
                    // is recovered.
                    closedConversation = CoopEmergencyEscape.TryForceCloseConversation("room transition");
                    CoopConversationSession.EmergencyRecoverAll();
                }
                if (closedPersonalPanels > 0 || closedConversation)
                {
                    Plugin.Log.LogInfo(
                        $"[QoL] Transition cleanup closed {closedPersonalPanels} personal menu(s) and conversation={closedConversation}");
                }
            }

            // The regroup and watchdog routines start only when a transition is actually playing
            // and a coroutine host exists.
            if (!CoopManager.CoopActive || CoopManager.Instance == null || !MMTransition.IsPlaying) return;

            // Incrementing the token stops the regroup and watchdog routines of any earlier
            // transition.
            int token = ++_roomTransitionWatchdogToken;
            // Biome transitions get a shorter watchdog timeout than other transitions.
            float timeoutSeconds = transitionType == MMTransition.TransitionType.EnterBiome ? 12f : 60f;
            // Regroup players once the transition ends, and watch for a transition
            // that never finishes.
            CoopManager.Instance.StartCoroutine(
                PostTransitionGroupValidationRoutine(token, transitionType.ToString(), transitionType == MMTransition.TransitionType.EnterBiome));
            // The watchdog waits 12 seconds for biome transitions and 60 for others before
            // intervening.
            CoopManager.Instance.StartCoroutine(
                RoomTransitionWatchdogRoutine(token, timeoutSeconds, transitionType.ToString()));
        }

        /// <summary>
        /// Waits up to one second for the transition to start, then up to 60 seconds for it to end.
        /// It exits if a newer token appears or if the transition is still playing at the deadline.
        /// After a short delay it restores vote-hidden players and regroups non-Lamb players around
        /// the Lamb.
        /// </summary>
        private static IEnumerator PostTransitionGroupValidationRoutine(
            int token,
            string reason,
            bool regroupAll)
        {
            // If the transition is already playing, this wait ends at once.
            float startDeadline = Time.unscaledTime + 1.0f;
            while (token == _roomTransitionWatchdogToken && !MMTransition.IsPlaying &&
                   Time.unscaledTime < startDeadline)
            {
                yield return null;
            }

            float endDeadline = Time.unscaledTime + 60f;
            while (token == _roomTransitionWatchdogToken && MMTransition.IsPlaying &&
                   Time.unscaledTime < endDeadline)
            {
                yield return null;
            }
            // A routine still waiting when the transition has not finished leaves that case alone.
            if (token != _roomTransitionWatchdogToken || MMTransition.IsPlaying)
                yield break;

            yield return new WaitForSecondsRealtime(DelayedReviveRespawnInitialDelay);
            // Restoring happens before the regroup check, so restored players are judged by their
            // current state.
            TransitionVotePlayerState.RestoreAll();

            PlayerFarming lamb = FindCanonicalLamb();
            if (lamb == null || PlayerFarming.players == null)
                yield break;

            int repaired = 0;
            foreach (var player in PlayerFarming.players)
            {
                if (player == null || player == lamb || player.gameObject == null ||
                    !player.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 position = player.transform.position;
                // NaN or infinite coordinates always force a regroup, even for a downed player.
                bool invalidPosition = float.IsNaN(position.x) || float.IsNaN(position.y) ||
                                       float.IsInfinity(position.x) || float.IsInfinity(position.y);
                bool legitimateDowned = IsLikelyLegitDownedState(player);
                // A player is regrouped when regroupAll is set and they are not downed, when their
                // position is invalid, or when they are more than 28 units from the Lamb. Example:
                // a downed player 30 units away is still moved, but keeps their state.
                bool shouldRegroup = (regroupAll && !legitimateDowned) || invalidPosition ||
                                     Vector2.Distance(position, lamb.transform.position) > 28f;
                if (!shouldRegroup)
                    continue;

                // The clamp starts at 1, so regrouped players never take the Lamb's offset slot 0.
                int offsetIndex = Mathf.Clamp(player.playerID, 1, SpawnOffsets.Length - 1);
                player.transform.position = lamb.transform.position + SpawnOffsets[offsetIndex];
                if (player.state != null)
                {
                    // State changes are unlocked for every regrouped player, but only players who
                    // are not downed are forced to Idle.
                    player.state.LockStateChanges = false;
                    if (!legitimateDowned)
                        player.state.CURRENT_STATE = StateMachine.State.Idle;
                }
                repaired++;
            }

            if (repaired > 0)
            {
                Plugin.Log.LogWarning(
                    $"[MP] Post-transition validation regrouped/recovered {repaired} player(s) in the loaded area ({reason})");
            }
        }

        /// <summary>
        /// Swallow an exception from the biome room change and schedule the transition
        /// recovery instead.
        /// </summary>
        public static Exception BiomeChangeRoomRoutine_Finalizer(Exception __exception)
        {
            // With no exception, null keeps the original result. Returning null after an exception
            // suppresses that exception.
            if (__exception == null) return null;

            // Recovery is queued rather than run here, so it happens after the
            // failed routine has unwound.
            Plugin.Log.LogError($"[MP] Biome room change failed; scheduling transition recovery: {__exception}");
            // Recovery is queued instead of the exception propagating out of the room change.
            QueueImmediateTransitionRecovery("Biome ChangeRoom exception");
            return null;
        }

        /// <summary>
        /// Swallow an exception from the transition's room fade and recover immediately
        /// instead of waiting for the watchdog timeout.
        /// </summary>
        public static Exception MMTransitionChangeRoomRoutine_Finalizer(Exception __exception)
        {
            // Same handling as the biome finalizer, for exceptions from the transition's own room
            // change.
            if (__exception == null) return null;

            Plugin.Log.LogError($"[MP] MMTransition room fade failed; recovering immediately: {__exception}");
            QueueImmediateTransitionRecovery("MMTransition ChangeRoom exception");
            return null;
        }

        /// <summary>
        /// Queue the same recovery path as the transition watchdog with a short delay.
        /// Without a coroutine host, stop the transition and unpause directly.
        /// </summary>
        private static void QueueImmediateTransitionRecovery(string reason)
        {
            // The token bump also stops any regroup or watchdog routine started by
            // MMTransition_Play_Postfix for this transition.
            int token = ++_roomTransitionWatchdogToken;
            if (CoopManager.Instance != null)
            {
                // The watchdog intervenes after 0.1 seconds, and only if the transition is still
                // playing by then.
                CoopManager.Instance.StartCoroutine(RoomTransitionWatchdogRoutine(token, 0.1f, reason));
                return;
            }

            // Without a host, the transition is stopped at once, and time scale and simulation are
            // restored directly.
            try { MMTransition.ForceStopMMTransition(); } catch { }
            Time.timeScale = 1f;
            SimulationManager.UnPause();
        }

        /// <summary>
        /// After the timeout it first tries ResumePlay, then waits up to 1.5 seconds for the
        /// transition to finish. If it is still playing it force-stops it, and then recovers
        /// players. A newer token at any check ends the routine.
        /// </summary>
        private static IEnumerator RoomTransitionWatchdogRoutine(int token, float timeoutSeconds, string reason)
        {
            yield return new WaitForSecondsRealtime(timeoutSeconds);
            // Nothing is done if a newer transition replaced this token or the transition already
            // finished.
            if (token != _roomTransitionWatchdogToken || !MMTransition.IsPlaying) yield break;

            Plugin.Log.LogWarning($"[MP] Transition watchdog timed out after {timeoutSeconds:0.0}s ({reason}); attempting ResumePlay");
            try { MMTransition.ResumePlay(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[MP] ResumePlay recovery failed: {e.Message}"); }

            // Let the native transition run its own fade-back/finisher before giving up.
            float waitUntil = Time.realtimeSinceStartup + 1.5f;
            // realtimeSinceStartup, like the realtime wait above, is unaffected by time scale.
            while (token == _roomTransitionWatchdogToken && MMTransition.IsPlaying && Time.realtimeSinceStartup < waitUntil)
                yield return null;
            // A transition started during the wait takes over, and this routine stops.
            if (token != _roomTransitionWatchdogToken) yield break;

            if (MMTransition.IsPlaying)
            {
                try { MMTransition.ForceStopMMTransition(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[MP] ForceStopMMTransition recovery failed: {e.Message}"); }
            }

            // Players are recovered whether ResumePlay ended the transition or the force stop did.
            RecoverPlayersAfterStuckTransition(reason);
        }
    }
}
