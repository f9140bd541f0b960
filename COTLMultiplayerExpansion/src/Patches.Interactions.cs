/*
 * Harmony patch methods and helpers that let interactions built for two players cope with more.
 * Per-player arrays held by ranch data, shrines and water triggers are grown on demand to
 * GetRequiredPlayerCapacity, and a water finalizer swallows only the out-of-range errors that this
 * growth targets. A finalizer cleans up per-player flags when the clear-rubble coroutine ends or
 * throws. Two transpilers route the ranch furnace's drop-off calls through null-checking static
 * helpers and drop one diagnostic log. Weapon podiums are cloned for extra slots 2 to 7, guarded
 * by the _spawnedExtra* flags and tracked through _podiumOwnerSlotByInstanceId. A polling
 * coroutine pulls slot 1 next to the first player when it is found stuck at a dungeon entrance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Returns the player's position in PlayerFarming.players, or -1 if either is null or the
        /// player is not in the list; callers must bounds-check before using it as an array index.
        /// </summary>
        private static int GetPlayerListIndex(PlayerFarming player)
        {
            if (player == null || PlayerFarming.players == null)
                return -1;

            return GetClearRubblePlayerIndex(PlayerFarming.players, player);
        }

        /// <summary>
        /// IndexOf compares by equality and returns the first match, so a duplicate entry in the
        /// list yields the earlier index.
        /// </summary>
        private static int GetClearRubblePlayerIndex(List<PlayerFarming> players, PlayerFarming player)
        {
            if (players == null || player == null)
                return -1;

            return players.IndexOf(player);
        }

        /// <summary>
        /// Yields null when the object in "&lt;&gt;4__this" is not an
        /// Interaction_PlayerClearRubble, so the finalizer skips slot cleanup for other owners.
        /// </summary>
        private static Interaction_PlayerClearRubble ResolveClearRubbleFromStateMachine(object stateMachine)
        {
            return ResolveCoroutineOwner(stateMachine) as Interaction_PlayerClearRubble;
        }

        private static PlayerFarming ResolveClearRubblePlayerFromStateMachine(object stateMachine)
        {
            return ResolveCoroutinePlayer(stateMachine);
        }

        /// <summary>
        /// Reads the instance field named "&lt;&gt;4__this" from the state machine by reflection,
        /// public or not; the result is null when the object is null or has no such field.
        /// </summary>
        private static object ResolveCoroutineOwner(object stateMachine)
        {
            return stateMachine?.GetType()
                .GetField("<>4__this", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(stateMachine);
        }

        /// <summary>
        /// Reads the state machine's "player" field by reflection; a missing field or a value of
        /// another type gives null, not an exception.
        /// </summary>
        private static PlayerFarming ResolveCoroutinePlayer(object stateMachine)
        {
            if (stateMachine == null)
                return null;

            return stateMachine.GetType()
                .GetField("player", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(stateMachine) as PlayerFarming;
        }

        /// <summary>
        /// Frees a player only from ClearingRubble, leaving any other state alone, then raises
        /// OnCrownReturn. Any exception inside is swallowed, so cleanup cannot fail the finalizer
        /// that calls it.
        /// </summary>
        private static void RecoverClearRubblePlayer(PlayerFarming player)
        {
            if (player == null)
                return;

            try
            {
                if (player.state != null && player.state.CURRENT_STATE == StateMachine.State.ClearingRubble)
                    player.state.CURRENT_STATE = StateMachine.State.Idle;

                player.OnCrownReturn?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finalizer on the MoveNext of the clear-rubble coroutine. Once the routine ends
        /// (MoveNext returns false) or throws, its player's input slot and activation are cleared
        /// and the player is freed from ClearingRubble; the exception never reaches the game.
        /// </summary>
        public static System.Exception ClearRubbleRoutine_Finalizer(System.Exception __exception, object __instance, bool __result)
        {
            // A throw leaves __result false, so this only skips a routine that is still running.
            if (__result)
                return null;

            var rubble = ResolveClearRubbleFromStateMachine(__instance);
            var player = ResolveClearRubblePlayerFromStateMachine(__instance);
            if (rubble != null && player != null)
            {
                // The index in PlayerFarming.players doubles as the slot in the rubble's
                // per-player bool array; -1 (player not listed) or an index past the array's end
                // leaves the array untouched.
                int index = GetPlayerListIndex(player);
                if (_clearRubbleButtonDownField?.GetValue(rubble) is bool[] buttonDown && index >= 0 && index < buttonDown.Length)
                    buttonDown[index] = false;

                (_clearRubbleActivatingPlayersField?.GetValue(rubble) as List<PlayerFarming>)?.Remove(player);
            }

            // Runs even when the rubble or player could not be resolved; with a null player it
            // returns at once.
            RecoverClearRubblePlayer(player);
            if (__exception != null)
                Plugin.Log.LogWarning("[MP] Suppressed clear-rubble routine exception: " + __exception.GetType().Name + ": " + __exception.Message);

            // Returning null from a Harmony finalizer swallows the exception, so the logged
            // warning is the only trace of it.
            return null;
        }

        /// <summary>
        /// Like RecoverClearRubblePlayer but also frees a player stuck in HarvestingResource; other
        /// states are left as they are and exceptions are swallowed.
        /// </summary>
        private static void RecoverPlayerWorkPlayer(PlayerFarming player)
        {
            if (player == null)
                return;

            try
            {
                if (player.state != null &&
                    (player.state.CURRENT_STATE == StateMachine.State.ClearingRubble ||
                     player.state.CURRENT_STATE == StateMachine.State.HarvestingResource))
                {
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                }

                player.OnCrownReturn?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grows the following-animal array before the patched method runs, so per-player indexing
        /// into it stays in range.
        /// </summary>
        public static void RanchFollowingCapacity_Prefix()
        {
            EnsureRanchFollowingCapacity();
        }

        /// <summary>
        /// While the animal is ADORING or EATING and the interaction's reflected playerFarming
        /// field is empty, fills it with the PlayerFarming on the object of __instance.state. An
        /// existing owner is never overwritten, and nothing happens if that object has no
        /// PlayerFarming.
        /// </summary>
        public static void Ranchable_GetLabelOwner_Prefix(Interaction_Ranchable __instance)
        {
            if (__instance == null || _interactionPlayerFarmingField == null)
                return;

            var state = __instance.CurrentState;
            if (state != Interaction_Ranchable.State.ADORING &&
                state != Interaction_Ranchable.State.EATING)
                return;

            if (_interactionPlayerFarmingField.GetValue(__instance) as PlayerFarming != null)
                return;

            if (__instance.state == null)
                return;

            var ownerPlayer = __instance.state.GetComponent<PlayerFarming>();
            if (ownerPlayer != null)
                _interactionPlayerFarmingField.SetValue(__instance, ownerPlayer);
        }

        /// <summary>
        /// Rewrites the patched method's IL so every furnace and drop-off access goes through a
        /// static helper that tolerates null. Each match is mutated in place, keeping its labels,
        /// and the stack stays balanced because the instance the original call consumed becomes the
        /// helper's first argument. Counts of each rewrite are logged, so a zero shows the pattern
        /// was not found.
        /// </summary>
        public static IEnumerable<CodeInstruction> Ranchable_FurnaceNullSafety_Transpiler(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            var instructionList = new List<CodeInstruction>(instructions);
            var canAddFuelMethod = AccessTools.Method(typeof(Interaction_DLCFurnace), "CanAddFuel", System.Type.EmptyTypes);
            var dropOffField = AccessTools.Field(typeof(Interaction_DLCFurnace), "dropOffAnimalFurnace");
            var setOnMethod = AccessTools.Method(typeof(Interaction_DropOffItem), "SetOnState", new[] { typeof(bool) });
            var setDropOffMethod = AccessTools.Method(
                typeof(Interaction_DropOffItem),
                "SetDropOffState",
                new[] { typeof(bool), typeof(bool) });
            var canAddFuelSafeMethod = AccessTools.Method(typeof(Patches), nameof(RanchFurnaceCanAddFuelSafe));
            var dropOffSafeMethod = AccessTools.Method(typeof(Patches), nameof(GetRanchFurnaceDropOffSafe));
            var setOnSafeMethod = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetOnStateSafe));
            var setDropOffSafeMethod = AccessTools.Method(typeof(Patches), nameof(RanchDropOffSetDropOffStateSafe));

            int canAddFuelReplacements = 0;
            int dropOffFieldReplacements = 0;
            int setOnReplacements = 0;
            int setDropOffReplacements = 0;

            // Order matters: the field load is rewritten before the later SetOnState or
            // SetDropOffState call is reached, so the lookback finds the new getter call. For
            // example, ldarg.0, ldfld dropOffAnimalFurnace, ldc.i4.1, callvirt SetOnState becomes
            // ldarg.0, call GetRanchFurnaceDropOffSafe, ldc.i4.1, call RanchDropOffSetOnStateSafe.
            for (int i = 0; i < instructionList.Count; i++)
            {
                var instruction = instructionList[i];

                if (canAddFuelMethod != null &&
                    canAddFuelSafeMethod != null &&
                    instruction.Calls(canAddFuelMethod))
                {
                    // Becomes a plain call because the replacement is static; the furnace that was
                    // the receiver is now the argument.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = canAddFuelSafeMethod;
                    canAddFuelReplacements++;
                    continue;
                }

                if (dropOffField != null &&
                    dropOffSafeMethod != null &&
                    instruction.LoadsField(dropOffField))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = dropOffSafeMethod;
                    dropOffFieldReplacements++;
                    continue;
                }

                // Only SetOnState calls on the value just produced by the drop-off getter are
                // redirected. The window of 2 covers the getter plus the one bool argument; calls
                // on other drop-off objects keep the original IL.
                if (setOnMethod != null &&
                    setOnSafeMethod != null &&
                    instruction.Calls(setOnMethod) &&
                    HasRecentRanchDropOffGetter(instructionList, i, dropOffSafeMethod, 2))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = setOnSafeMethod;
                    setOnReplacements++;
                    continue;
                }

                // A window of 3 covers the getter plus the two bool arguments pushed before the
                // call.
                if (setDropOffMethod != null &&
                    setDropOffSafeMethod != null &&
                    instruction.Calls(setDropOffMethod) &&
                    HasRecentRanchDropOffGetter(instructionList, i, dropOffSafeMethod, 3))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = setDropOffSafeMethod;
                    setDropOffReplacements++;
                }
            }

            Plugin.Log.LogInfo(
                $"[MP] Ranch furnace safety rewrote {__originalMethod?.Name ?? "unknown"}: " +
                $"CanAddFuel={canAddFuelReplacements}, DropOffField={dropOffFieldReplacements}, " +
                $"SetOnState={setOnReplacements}, SetDropOffState={setDropOffReplacements}");

            return instructionList;
        }

        /// <summary>
        /// Scans backwards from the instruction before callIndex down to callIndex - maxDistance,
        /// clamped at 0. With callIndex 10 and maxDistance 3 it checks 9, 8 and 7. Returns false
        /// when the list or getter is null.
        /// </summary>
        private static bool HasRecentRanchDropOffGetter(
            List<CodeInstruction> instructions,
            int callIndex,
            MethodInfo getter,
            int maxDistance)
        {
            if (instructions == null || getter == null)
                return false;

            int startIndex = Mathf.Max(0, callIndex - maxDistance);
            for (int i = callIndex - 1; i >= startIndex; i--)
            {
                if (instructions[i].Calls(getter))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A null furnace counts as unable to take fuel. Only a NullReferenceException thrown
        /// inside CanAddFuel is turned into false; any other exception still propagates.
        /// </summary>
        public static bool RanchFurnaceCanAddFuelSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
                return false;

            try
            {
                return furnace.CanAddFuel();
            }
            catch (System.NullReferenceException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stands in for the ldfld of dropOffAnimalFurnace, returning null instead of throwing when
        /// the furnace itself is null.
        /// </summary>
        public static Interaction_DropOffItem GetRanchFurnaceDropOffSafe(Interaction_DLCFurnace furnace)
        {
            if (furnace == null)
                return null;

            return furnace.dropOffAnimalFurnace;
        }

        /// <summary>
        /// Skips the call when the drop-off object is null; otherwise forwards unchanged.
        /// </summary>
        public static void RanchDropOffSetOnStateSafe(Interaction_DropOffItem dropOffItem, bool on)
        {
            if (dropOffItem != null)
                dropOffItem.SetOnState(on);
        }

        /// <summary>
        /// Forwards both flags unchanged to SetDropOffState when the drop-off object exists, and
        /// does nothing otherwise.
        /// </summary>
        public static void RanchDropOffSetDropOffStateSafe(
            Interaction_DropOffItem dropOffItem,
            bool inProximity,
            bool willAccept)
        {
            if (dropOffItem != null)
                dropOffItem.SetDropOffState(inProximity, willAccept);
        }

        /// <summary>
        /// Removes Debug.LogError calls whose argument is the literal "Hide adoration" pushed by
        /// the instruction just before. The loop starts at 1 because each match needs a previous
        /// instruction. The call is turned into a pop, so the string that was pushed is discarded
        /// and the stack stays balanced. LogError calls with any other argument are untouched.
        /// </summary>
        public static IEnumerable<CodeInstruction> AnimationAdorationUI_Hide_Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var instructionList = new List<CodeInstruction>(instructions);
            var debugLogErrorMethod = AccessTools.Method(typeof(Debug), "LogError", new[] { typeof(object) });
            int removedCalls = 0;

            for (int i = 1; i < instructionList.Count; i++)
            {
                var instruction = instructionList[i];
                var previous = instructionList[i - 1];
                if (debugLogErrorMethod == null ||
                    !instruction.Calls(debugLogErrorMethod) ||
                    previous.opcode != System.Reflection.Emit.OpCodes.Ldstr ||
                    !string.Equals(previous.operand as string, "Hide adoration", System.StringComparison.Ordinal))
                {
                    continue;
                }

                instruction.opcode = System.Reflection.Emit.OpCodes.Pop;
                instruction.operand = null;
                removedCalls++;
            }

            Plugin.Log.LogInfo($"[MP] Removed {removedCalls} vanilla animal adoration hide diagnostic call(s)");
            return instructionList;
        }

        /// <summary>
        /// Grows DataManager.FollowingPlayerAnimals to GetRequiredPlayerCapacity entries, keeping
        /// existing entries at their indices and giving new slots the element type's default. The
        /// array is never shrunk. A throwing or null DataManager.Instance leaves everything as it
        /// is.
        /// </summary>
        private static void EnsureRanchFollowingCapacity()
        {
            DataManager data;
            try
            {
                data = DataManager.Instance;
            }
            catch
            {
                return;
            }

            if (data == null)
                return;

            int required = GetRequiredPlayerCapacity();
            var followingAnimals = data.FollowingPlayerAnimals;
            if (followingAnimals == null || followingAnimals.Length < required)
            {
                var expanded = new StructuresData.Ranchable_Animal[required];
                if (followingAnimals != null)
                    System.Array.Copy(followingAnimals, expanded, Mathf.Min(followingAnimals.Length, expanded.Length));

                data.FollowingPlayerAnimals = expanded;
                Plugin.Log.LogInfo(
                    $"[MP] Expanded FollowingPlayerAnimals from {(followingAnimals != null ? followingAnimals.Length : 0)} to {expanded.Length}");
            }
        }

        /// <summary>
        /// Grows the shrine's private playerAnimsSet array the same way, through a reflected field.
        /// Kept entries stay at their indices and new slots start at 0. Nothing happens if the
        /// field was not found.
        /// </summary>
        public static void DLCShrine_PlayerCapacity_Prefix(Interaction_DLCShrine __instance)
        {
            if (__instance == null || _dlcShrinePlayerAnimsSetField == null)
                return;

            var playerAnimsSet = _dlcShrinePlayerAnimsSetField.GetValue(__instance) as int[];
            int required = GetRequiredPlayerCapacity();
            if (playerAnimsSet == null || playerAnimsSet.Length < required)
            {
                var expanded = new int[required];
                if (playerAnimsSet != null)
                    System.Array.Copy(playerAnimsSet, expanded, Mathf.Min(playerAnimsSet.Length, expanded.Length));

                _dlcShrinePlayerAnimsSetField.SetValue(__instance, expanded);
                Plugin.Log.LogInfo($"[MP] Expanded Interaction_DLCShrine.playerAnimsSet to {expanded.Length}");
            }
        }

        public static void WaterInteraction_Update_Prefix(WaterInteraction __instance)
        {
            EnsureWaterInteractionCapacity(__instance);
        }

        /// <summary>
        /// Recomputes inTrigger from the colliders still listed, so the trigger stays active while
        /// any player remains inside. It also reapplies this water's footstep sound as the override
        /// in that case.
        /// </summary>
        public static void WaterInteraction_OnTriggerExit2D_Postfix(WaterInteraction __instance)
        {
            if (__instance == null || __instance.playerColliders == null)
                return;

            __instance.inTrigger = __instance.playerColliders.Count > 0;
            if (__instance.inTrigger && AudioManager.Instance != null)
                AudioManager.Instance.playerFootstepOverride = __instance.footstepSound;
        }

        /// <summary>
        /// Only IndexOutOfRangeException is treated as a slot-capacity problem: the array is grown
        /// and the exception swallowed. Any other exception is returned, so Harmony rethrows it,
        /// and a null one leaves the method's outcome alone.
        /// </summary>
        public static System.Exception WaterInteraction_Finalizer(System.Exception __exception, WaterInteraction __instance)
        {
            if (__exception == null)
                return null;

            if (!(__exception is System.IndexOutOfRangeException))
                return __exception;

            EnsureWaterInteractionCapacity(__instance);
            Plugin.Log.LogWarning("[MP] Suppressed WaterInteraction player-slot bounds exception");
            return null;
        }

        /// <summary>
        /// Capacity is the larger of the player capacity and the number of colliders in the
        /// trigger. With 8 required and 9 colliders listed, PlayerOldPosition grows to 9; existing
        /// positions are kept and new ones start at Vector3.zero.
        /// </summary>
        private static void EnsureWaterInteractionCapacity(WaterInteraction waterInteraction)
        {
            if (waterInteraction == null)
                return;

            int required = GetRequiredPlayerCapacity();
            if (waterInteraction.playerColliders != null)
                required = Mathf.Max(required, waterInteraction.playerColliders.Count);

            var playerOldPosition = waterInteraction.PlayerOldPosition;
            if (playerOldPosition == null || playerOldPosition.Length < required)
            {
                var expanded = new Vector3[required];
                if (playerOldPosition != null)
                    System.Array.Copy(playerOldPosition, expanded, Mathf.Min(playerOldPosition.Length, expanded.Length));

                waterInteraction.PlayerOldPosition = expanded;
                Plugin.Log.LogInfo($"[MP] Expanded WaterInteraction.PlayerOldPosition to {expanded.Length}");
            }
        }

        /// <summary>
        /// Never below 8, and raised to the larger of the player list's Count and
        /// PlayerFarming.playersCount. For example, 10 listed players give 10, and 3 give 8.
        /// </summary>
        private static int GetRequiredPlayerCapacity()
        {
            int required = 8;
            if (PlayerFarming.players != null)
                required = Mathf.Max(required, PlayerFarming.players.Count);

            return Mathf.Max(required, PlayerFarming.playersCount);
        }

        public static void WeaponPodium_SetWeapon_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            // The first podium given a weapon this run is the source; the clones set their own
            // weapons and must not build a second generation.
            if (_spawnedExtraWeaponPodiums || __instance == null || TryGetPodiumOwnerSlot(__instance, out _))
                return;

            _spawnedExtraWeaponPodiums = StartExtraPodiumBuild(__instance, "Weapon");
        }

        public static void WeaponPodium_SetCurse_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            if (_spawnedExtraSpellPodiums || __instance == null || TryGetPodiumOwnerSlot(__instance, out _))
                return;

            _spawnedExtraSpellPodiums = StartExtraPodiumBuild(__instance, "Curse");
        }

        private static bool StartExtraPodiumBuild(Interaction_WeaponSelectionPodium sourcePodium, string podLabel)
        {
            var extraSlots = GetActiveExtraSlotsForPodiums();
            // Saved extra slots respawn after the entrance podiums are set, so until they are
            // back the saved count names the slots (2 up to 2 + count).
            if (extraSlots.Count < _podiumExtraCount)
            {
                extraSlots.Clear();
                for (int slot = 2; slot < 2 + _podiumExtraCount; slot++)
                    extraSlots.Add(slot);
            }

            // With no extra players yet the run keeps its chance to build on a later call.
            if (extraSlots.Count == 0)
                return false;

            // The isCoop field is looked up here on every build and handed on with the label,
            // which names the podium kind being cloned.
            SpawnExtraPodiumsOfType(
                sourcePodium,
                extraSlots,
                AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "isCoop"),
                podLabel);
            return true;
        }

        /// <summary>
        /// Collects the playerID of each non-lamb player whose ID lies in 2 to 7, without
        /// duplicates and sorted ascending. IDs 1, 3, 2 and 3 give [2, 3]; slots 0 and 1 are never
        /// included.
        /// </summary>
        private static List<int> GetActiveExtraSlotsForPodiums()
        {
            const int MinExtraSlot = 2;
            const int MaxSlotsExclusive = 8;

            var slots = new List<int>();
            foreach (var p in PlayerFarming.players)
            {
                if (p == null || p.isLamb)
                    continue;

                int slot = p.playerID;
                if (slot < MinExtraSlot || slot >= MaxSlotsExclusive)
                    continue;

                if (!slots.Contains(slot))
                    slots.Add(slot);
            }

            slots.Sort();
            return slots;
        }

        /// <summary>
        /// Returns the first non-lamb player with this playerID whose GameObject is activeSelf, or
        /// null; an inactive player in the slot is ignored.
        /// </summary>
        private static PlayerFarming FindActivePlayerBySlot(int slot)
        {
            foreach (var p in PlayerFarming.players)
            {
                if (p != null && !p.isLamb && p.playerID == slot && p.gameObject.activeSelf)
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Runs at most one copy at a time through _p2EntranceGuardRunning; a second start exits at
        /// once, and the finally releases the flag whenever the routine ends. It exits outside
        /// dungeons, waits 1.8 s, then polls slot 1 against PlayerFarming.Instance until about 3 s
        /// of poll intervals have been counted or one correction is made.
        /// </summary>
        private static IEnumerator EnsureP2DungeonEntranceNotStuckRoutine()
        {
            if (_p2EntranceGuardRunning)
                yield break;

            _p2EntranceGuardRunning = true;
            try
            {
                // Only relevant in dungeon-entrance spawn flows.
                if (!GameManager.IsDungeon(PlayerFarming.Location))
                    yield break;

                yield return new WaitForSeconds(1.8f);

                const float maxDuration = 3.0f;
                // waited advances by one poll interval per pass, including passes that skip
                // because a player is missing or inactive, so those passes still use up the
                // budget.
                for (float waited = 0f; waited < maxDuration; waited += DelayedReviveRespawnPollInterval)
                {
                    if (!GameManager.IsDungeon(PlayerFarming.Location))
                        break;

                    var p1 = PlayerFarming.Instance;
                    var p2 = FindActivePlayerBySlot(1);
                    if (p1 == null || p2 == null || p1.gameObject == null || p2.gameObject == null)
                    {
                        yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                        continue;
                    }
                    if (!p1.gameObject.activeInHierarchy || !p2.gameObject.activeInHierarchy)
                    {
                        yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                        continue;
                    }

                    var delta = p2.transform.position - p1.transform.position;
                    var distance = delta.magnitude;
                    // Slot 1 must be more than 2.8 units below the first player, within 4.5 units
                    // horizontally, and more than 3.2 units away. Offset (1, -3.5) qualifies
                    // (distance about 3.64); offset (0, -3) fails because the distance is 3.0.
                    bool suspiciousSeparation = delta.y < -2.8f && Mathf.Abs(delta.x) < 4.5f && distance > 3.2f;
                    bool suspiciousState = false;
                    // A bad separation alone is not enough to act: slot 1 must also be locked or
                    // in a stuck state, or IsFalseKnockedOutState must report it.
                    bool suspiciousFalseDown = IsFalseKnockedOutState(p2);
                    try
                    {
                        if (p2.state != null)
                        {
                            var s = p2.state.CURRENT_STATE;
                            suspiciousState = p2.state.LockStateChanges ||
                                              s == StateMachine.State.FallingToDeath ||
                                              s == StateMachine.State.ClearingRubble ||
                                              s == StateMachine.State.Debug ||
                                              s == StateMachine.State.HarvestingResource;
                        }
                    }
                    catch
                    {
                    }

                    // The correction places slot 1 just right of and slightly below the first
                    // player. It unlocks and idles the state machine, sets HP to 2 if it is at or
                    // below zero, and clears IsKnockedOut, then stops polling.
                    if (suspiciousSeparation && (suspiciousState || suspiciousFalseDown))
                    {
                        var target = p1.transform.position + new Vector3(1.25f, -0.1f, 0f);
                        p2.transform.position = target;
                        try
                        {
                            if (p2.state != null)
                            {
                                p2.state.LockStateChanges = false;
                                p2.state.CURRENT_STATE = StateMachine.State.Idle;
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (p2.health != null && p2.health.CurrentHP <= 0f)
                                p2.health.HP = 2f;
                        }
                        catch
                        {
                        }

                        p2.IsKnockedOut = false;

                        Plugin.Log.LogWarning($"[MP] P2 entrance unstuck applied (dy={delta.y:0.00}, dist={distance:0.00}, stateLocked={suspiciousState}, falseDowned={suspiciousFalseDown})");
                        break;
                    }

                    yield return new WaitForSeconds(DelayedReviveRespawnPollInterval);
                }
            }
            finally
            {
                _p2EntranceGuardRunning = false;
            }
        }

        /// <summary>
        /// Parses the digits that follow the last "_P" in the object name, ignoring case, as a
        /// 1-based player number. "Podium_P4" gives slot 3; "_P1" (slot 0), "_P9" (slot 8) and a
        /// "_P" with no digits all fail.
        /// </summary>
        private static bool TryInferPodiumOwnerSlotFromName(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null || string.IsNullOrEmpty(podium.name))
                return false;

            var name = podium.name;
            int markerIndex = name.LastIndexOf("_P", System.StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                return false;

            int i = markerIndex + 2;
            int parsed = 0;
            bool hasDigits = false;
            while (i < name.Length && char.IsDigit(name[i]))
            {
                hasDigits = true;
                parsed = (parsed * 10) + (name[i] - '0');
                i++;
            }

            if (!hasDigits)
                return false;

            int inferredSlot = parsed - 1; // PlayerN -> slot N-1
            if (inferredSlot < 2 || inferredSlot >= 8)
                return false;

            slot = inferredSlot;
            return true;
        }

        /// <summary>
        /// The instance-ID cache is checked first. A name inferred from a clone is stored there, so
        /// later lookups skip parsing, and the result is logged once.
        /// </summary>
        private static bool TryGetPodiumOwnerSlot(Interaction_WeaponSelectionPodium podium, out int slot)
        {
            slot = -1;
            if (podium == null)
                return false;

            int instanceId = podium.GetInstanceID();
            if (_podiumOwnerSlotByInstanceId.TryGetValue(instanceId, out slot))
                return true;

            if (!TryInferPodiumOwnerSlotFromName(podium, out slot))
                return false;

            _podiumOwnerSlotByInstanceId[instanceId] = slot;
            Plugin.Log.LogInfo($"[MP] Inferred podium owner slot {slot} from clone name '{podium.name}'");
            return true;
        }

        /// <summary>
        /// Does nothing with two or fewer players. The twin podium is read through a reflected
        /// field, and a failed read is treated as having no twin.
        /// </summary>
        private static void RelaxPodiumAffinityFor3PlusPlayers(Interaction_WeaponSelectionPodium podium)
        {
            if (podium == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 2)
                return;

            // With 3+ players, species-affinity can lock P3 out of twin podium weapons.
            podium.LambOnly = false;
            podium.GoatOnly = false;

            Interaction_WeaponSelectionPodium twinPodium = null;
            try
            {
                twinPodium = _twinPodiumField?.GetValue(podium) as Interaction_WeaponSelectionPodium;
            }
            catch
            {
                twinPodium = null;
            }

            if (twinPodium != null)
            {
                twinPodium.LambOnly = false;
                twinPodium.GoatOnly = false;
            }
        }

        /// <summary>
        /// Ignores slots below 2. It clears the podium's playerFarming through a reflected field,
        /// or the property if no such field is found. When forceInteractable is set and the weapon
        /// is still on the podium, it resets activated and turns interaction back on.
        /// </summary>
        private static void EnsurePodiumCloneOwner(
            Interaction_WeaponSelectionPodium podium,
            int slot,
            PlayerFarming owner,
            bool forceInteractable)
        {
            if (podium == null || slot < 2)
                return;

            var playerFarmingField = typeof(Interaction).GetField("playerFarming", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var activatedField = typeof(Interaction_WeaponSelectionPodium).GetField("activated", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (playerFarmingField != null)
                playerFarmingField.SetValue(podium, null);
            else
                podium.playerFarming = null;

            // Important: with 3+ players, species-affinity checks can block the slot owner from interacting.
            // For clones, always relax lamb/goat-only and force-enable interaction when requested.
            podium.LambOnly = false;
            podium.GoatOnly = false;
            RelaxPodiumAffinityFor3PlusPlayers(podium);

            if (forceInteractable && !podium.WeaponTaken)
            {
                if (activatedField != null)
                    activatedField.SetValue(podium, false);

                podium.Interactable = true;
                podium.SecondaryInteractable = true;
                podium.enabled = true;
                podium.HasChanged = true;
            }
        }

        /// <summary>
        /// Polls every 0.1 s for about 3 s. It stops if the podium is destroyed (Unity's overloaded
        /// null check) and waits while it is inactive. The owner setup is reapplied each tick until
        /// a matching active player is found.
        /// </summary>
        private static IEnumerator DeferredEnsurePodiumOwner(Interaction_WeaponSelectionPodium podium, int slot)
        {
            float waited = 0f;
            while (waited < 3f)
            {
                if (podium == null)
                    yield break;

                if (!podium.gameObject.activeInHierarchy)
                {
                    yield return new WaitForSeconds(0.1f);
                    waited += 0.1f;
                    continue;
                }

                var owner = FindActivePlayerBySlot(slot);
                EnsurePodiumCloneOwner(podium, slot, owner, true);
                if (owner != null)
                    yield break;

                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }
        }

        /// <summary>
        /// Every podium gets the affinity relaxation; only podiums mapped to an extra slot also get
        /// the owner reset and forced interactability.
        /// </summary>
        public static void WeaponPodium_OnEnable_Postfix(Interaction_WeaponSelectionPodium __instance)
        {
            if (__instance == null)
                return;

            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            if (!TryGetPodiumOwnerSlot(__instance, out int slot))
                return;

            var owner = FindActivePlayerBySlot(slot);
            EnsurePodiumCloneOwner(__instance, slot, owner, true);
        }

        /// <summary>
        /// Always returns true, so the original OnInteract runs every time. For an extra-slot
        /// podium, it first resets ownership when the interacting object has a PlayerFarming.
        /// </summary>
        public static bool WeaponPodium_OnInteract_Prefix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            if (__instance == null)
                return true;

            RelaxPodiumAffinityFor3PlusPlayers(__instance);
            if (!TryGetPodiumOwnerSlot(__instance, out int slot))
            {
                return true;
            }

            if (state == null)
                return true;

            var owner = state.GetComponent<PlayerFarming>();
            if (owner == null)
                return true;

            EnsurePodiumCloneOwner(__instance, slot, owner, true);
            return true;
        }

        /// <summary>
        /// Clears the affinity flags again once the original OnInteract has run.
        /// </summary>
        public static void WeaponPodium_OnInteract_Postfix(Interaction_WeaponSelectionPodium __instance, StateMachine state)
        {
            RelaxPodiumAffinityFor3PlusPlayers(__instance);
        }

        /// <summary>
        /// With a CoopManager the spawn routine runs as a coroutine on it. Otherwise the enumerator
        /// is drained at once in a loop, so every yielded wait is skipped and the whole routine
        /// runs synchronously within this call.
        /// </summary>
        private static void SpawnExtraPodiumsOfType(
            Interaction_WeaponSelectionPodium sourcePodium,
            List<int> extraSlots,
            FieldInfo isCoopField,
            string podLabel)
        {
            if (extraSlots == null || extraSlots.Count == 0)
                return;

            if (CoopManager.Instance != null)
            {
                CoopManager.Instance.StartCoroutine(
                    SpawnExtraPodiumsStaggered(sourcePodium, extraSlots, isCoopField, podLabel));
            }
            else
            {
                var enumerator = SpawnExtraPodiumsStaggered(sourcePodium, extraSlots, isCoopField, podLabel);
                while (enumerator.MoveNext())
                {
                }
            }
        }
    }
}
