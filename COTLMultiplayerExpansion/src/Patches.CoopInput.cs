/*
 * Adapts the game's input and interaction flow to as many as eight co-op players. Two transpilers
 * rewrite callback IL so that interact input and acting-player reads go to the player who owns a
 * personal minigame or kitchen, not to PlayerFarming.Instance. Prefix and postfix guards use
 * CoopMenuOverlaySession's timing-activity claim to stop cooking and repair minigames from
 * overlapping, and other postfixes relax MenusBlocked and hold-to-interact freezing.
 * RegisterRewiredPlayerExpansionPatch must hook Rewired's player-manager initializer before it
 * runs, because the prefix grows UserData to nine profiles; the hot-plug and pause-menu handlers
 * then fill player slots up to eight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MMBiomeGeneration;
using MMTools;
using Unify;
using UnityEngine;
using Map;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using Unify.Input;
using Rewired;
using I2.Loc;
using TMPro;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        public static IEnumerable<CodeInstruction> PersonalMinigameInput_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Route raw interact input of personal minigames to the owning player's buttons,
            // and let the owner's input through while a co-op overlay allows world input.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // Each lookup below can come back null. When a pair is missing, that rewrite is
            // skipped and the original IL is kept unchanged.
            MethodInfo nativeInteract = AccessTools.Method(typeof(RewiredGameplayInputSource), "GetInteractButtonDown", new[] { typeof(PlayerFarming) });
            MethodInfo sessionInteract = AccessTools.Method(typeof(CoopMenuOverlaySession), "GetInteractButtonDownFor", new[] { typeof(object), typeof(Component) });
            MethodInfo menusBlocked = AccessTools.PropertyGetter(typeof(UIManager), "MenusBlocked");
            MethodInfo personalMenusBlocked = AccessTools.Method(typeof(Patches), "ShouldBlockPersonalMinigame", new[] { typeof(UIManager) });
            FieldInfo mainPlayerField = AccessTools.Field(typeof(PlayerFarming), "Instance");
            MethodInfo ownerResolver = AccessTools.Method(typeof(CoopMenuOverlaySession), "ResolveOwnerForComponent", new[] { typeof(Component) });

            // The bound i + 1 < Count lets each pass look at an instruction and its successor
            // together, which the ldnull-then-call pattern needs.
            for (int i = 0; i + 1 < code.Count; i++) {
                if (nativeInteract != null && sessionInteract != null &&
                    code[i].opcode == OpCodes.Ldnull && code[i + 1].Calls(nativeInteract)) {
                    // After this swap, the value already beneath the null on the stack becomes the
                    // helper's object argument. Argument 0 of the patched method becomes its
                    // Component argument, so stack depth is unchanged.
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    // The opcode is set to Call explicitly, because the original may have been a
                    // callvirt on the input source.
                    code[i + 1].opcode = OpCodes.Call;
                    code[i + 1].operand = sessionInteract;
                }

                // The getter took the UIManager on the stack and returned a bool.
                // ShouldBlockPersonalMinigame(UIManager) has the same shape, so only the call
                // target has to change.
                if (menusBlocked != null && personalMenusBlocked != null && code[i].Calls(menusBlocked)) {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = personalMenusBlocked;
                }
            }

            // This runs as a second pass because it inserts instructions, which would shift the
            // indices the pair-matching loop above relies on.
            if (mainPlayerField != null && ownerResolver != null) {
                for (int i = 0; i < code.Count; i++) {
                    // Replace reads of PlayerFarming.Instance with the owner resolved from the callback host.
                    if (mainPlayerField != null && ownerResolver != null && code[i].LoadsField(mainPlayerField)) {
                        // Reusing the existing instruction object keeps any labels and exception
                        // blocks on it, so branches that targeted the old field load now land on
                        // the ldarg_0. The ldsfld pushed one value and ldarg_0 plus the resolver
                        // call also leave one value.
                        code[i].opcode = OpCodes.Ldarg_0;
                        code[i].operand = null;
                        code.Insert(i + 1, new CodeInstruction(OpCodes.Call, ownerResolver));
                        // This skips the inserted call so it is not examined again on the next
                        // iteration.
                        i++;
                    }
                }
            }

            return code;
        }

        /// <summary>
        /// Same substitution as the transpiler above, but streamed: every load of
        /// PlayerFarming.Instance becomes ldarg_0 followed by
        /// ResolveKitchenOwnerFromCallback(object). Because a new instruction replaces the old one,
        /// its labels and exception blocks are copied onto the first emitted instruction. Without
        /// that copy, jumps into the old load would lose their target.
        /// </summary>
        public static IEnumerable<CodeInstruction> KitchenOwner_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo mainPlayer = AccessTools.Field(typeof(PlayerFarming), "Instance");
            MethodInfo resolver = AccessTools.Method(typeof(Patches), "ResolveKitchenOwnerFromCallback", new[] { typeof(object) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (mainPlayer != null && resolver != null && instruction.LoadsField(mainPlayer))
                {
                    var argument = new CodeInstruction(OpCodes.Ldarg_0);
                    argument.labels.AddRange(instruction.labels);
                    argument.blocks.AddRange(instruction.blocks);
                    yield return argument;
                    yield return new CodeInstruction(OpCodes.Call, resolver);
                    continue;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Runs before the kitchen's cook-all step. Returning false skips the original, so a second
        /// kitchen cannot start its timing minigame while another player's claim is held. Returning
        /// true lets the original run with this player's claim in place.
        /// </summary>
        public static bool Kitchen_CookAll_Guard_Prefix(Interaction_Kitchen __instance)
        {
            PlayerFarming owner = CoopMenuOverlaySession.ResolveOwnerForInteraction(__instance);
            if (!CoopMenuOverlaySession.TryClaimTimingActivity(owner, "cooking minigame"))
            {
                Plugin.Log.LogWarning("[QoL] Prevented overlapping cooking timing minigames; the second kitchen remains available after the current cook finishes.");
                return false;
            }
            return true;
        }

        // Block a repair that is already in progress, and block overlapping timing minigames
        // owned by another player.
        public static bool Repair_OnInteract_Guard_Prefix(Interaction_RepairStructure __instance, StateMachine state)
        {
            // This may be null when the state machine cannot be matched to any player; the value
            // is passed on to the overlap check as it is.
            PlayerFarming player = ResolvePlayerFromStateMachine(state);
            try
            {
                // The repairing flag is read by reflection and converted with Convert.ToBoolean.
                // True means a repair is already running, so the original OnInteract is skipped
                // instead of restarted.
                if (__instance != null && RepairIsRepairingField != null && Convert.ToBoolean(RepairIsRepairingField.GetValue(__instance)))
                {
                    return false;
                }
            }
            catch { }

            // Reflection errors above are swallowed, so the check falls through to this overlap
            // test. Only a timing activity held by a different player blocks the interaction.
            if (!CoopMenuOverlaySession.IsTimingActivityOwnedByOther(player))
            {
                return true;
            }
            Plugin.Log.LogWarning("[QoL] Prevented overlapping repair/cooking timing minigames.");
            return false;
        }

        /// <summary>
        /// Claims the timing activity only after the original OnInteract has actually set the
        /// repairing flag. An interaction that was refused or did not start a repair therefore
        /// leaves no claim behind.
        /// </summary>
        public static void Repair_OnInteract_Claim_Postfix(Interaction_RepairStructure __instance, StateMachine state)
        {
            try
            {
                if (__instance != null && RepairIsRepairingField != null && Convert.ToBoolean(RepairIsRepairingField.GetValue(__instance)))
                {
                    CoopMenuOverlaySession.TryClaimTimingActivity(ResolvePlayerFromStateMachine(state), "repair minigame");
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from transpiled kitchen callbacks in place of PlayerFarming.Instance. The host is
        /// either the kitchen itself or an object whose &lt;&gt;4__this field holds the enclosing
        /// kitchen, as lambda and coroutine objects do. The owner is tried in order: session owner
        /// for the interaction, then the interaction's playerFarming field, then
        /// PlayerFarming.Instance. Any exception also falls back to PlayerFarming.Instance, so
        /// callers get the main player rather than an exception.
        /// </summary>
        public static PlayerFarming ResolveKitchenOwnerFromCallback(object callbackHost)
        {
            try
            {
                Interaction_Kitchen kitchen = callbackHost as Interaction_Kitchen;
                if (kitchen == null && callbackHost != null)
                {
                    FieldInfo enclosing = callbackHost.GetType().GetField("<>4__this",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    kitchen = enclosing != null ? enclosing.GetValue(callbackHost) as Interaction_Kitchen : null;
                }
                PlayerFarming owner = kitchen != null
                    ? CoopMenuOverlaySession.ResolveOwnerForInteraction(kitchen)
                    : null;
                if (owner == null && kitchen != null && _interactionPlayerFarmingField != null)
                {
                    owner = _interactionPlayerFarmingField.GetValue(kitchen) as PlayerFarming;
                }
                return owner != null ? owner : PlayerFarming.Instance;
            }
            catch
            {
                return PlayerFarming.Instance;
            }
        }

        /// <summary>
        /// Used by the personal-minigame transpiler in place of UIManager.MenusBlocked. While co-op
        /// is active and an overlay allows world input, the minigame is never blocked. Otherwise
        /// the manager's own value decides, and a null manager counts as not blocked.
        /// </summary>
        public static bool ShouldBlockPersonalMinigame(UIManager manager)
        {
            if (CoopManager.CoopActive && CoopMenuOverlaySession.AllowsWorldInputWhileOpen)
            {
                return false;
            }
            return manager != null && manager.MenusBlocked;
        }

        public static void UIManager_MenusBlocked_Postfix(ref bool __result)
        {
            // A true result is kept while a scene transition or letterbox is playing, so those
            // sequences still block input even in co-op.
            if (!__result || !CoopManager.CoopActive || MMTools.MMTransition.IsPlaying || LetterBox.IsPlaying)
            {
                return;
            }

            // Open co-op overlays and active co-op conversations do not block gameplay input.
            if (CoopMenuOverlaySession.AllowsWorldInputWhileOpen || CoopConversationSession.Active)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Applies only when more than one player exists. Interactions are matched by
        /// case-insensitive substrings of their runtime type name; for example, any type whose name
        /// contains "FarmCrop" qualifies. For matches, the hold no longer freezes the other co-op
        /// players, and only PlayerBuild types also accept several interactors at once.
        /// </summary>
        public static void IndependentHoldAction_Prefix(Interaction __instance)
        {
            if (__instance == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return;

            string typeName = __instance.GetType().Name;
            if (typeName.IndexOf("Collect", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Devotion", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Compost", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Berries", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Woodcutting", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("ClearToxicWaste", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("PlayerClearRubble", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("FarmCrop", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Weed", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("Hatchery", StringComparison.OrdinalIgnoreCase) >= 0
                || typeName.IndexOf("PlayerBuild", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                __instance.FreezeCoopPlayersOnHoldToInteract = false;
                if (typeName.IndexOf("PlayerBuild", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    __instance.allowMultipleInteractors = true;
                }

                // RequireUseOthersFirst is looked up by reflection on each call. It is cleared
                // only when the field exists and is a bool, so types without it are left alone.
                FieldInfo requireOthersFirst = __instance.GetType().GetField(
                    "RequireUseOthersFirst",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (requireOthersFirst != null && requireOthersFirst.FieldType == typeof(bool))
                {
                    requireOthersFirst.SetValue(__instance, false);
                }
            }
        }

        // Bind the interaction's playerFarming to the player who actually interacted.
        public static void Interaction_OnInteract_OwnerRecovery_Postfix(Interaction __instance, StateMachine state)
        {
            // The field is overwritten only when a player is found. If the state machine cannot be
            // traced to a player, the value the original OnInteract left stays in place.
            if (__instance == null || _interactionPlayerFarmingField == null) return;
            PlayerFarming owner = ResolvePlayerFromStateMachine(state);
            if (owner != null) _interactionPlayerFarmingField.SetValue(__instance, owner);
        }

        // Build prompts may be used by several players at once.
        public static void Interaction_CanMultiplePlayersInteract_Postfix(Interaction __instance, ref bool __result)
        {
            // Other interaction types keep whatever result the original method returned.
            if (__instance is Interaction_PlayerBuild || __instance is Interaction_PlayerBuildProject)
            {
                __result = true;
            }
        }

        /// <summary>
        /// As a prefix, it sets these flags before the original OnInteract reads them.
        /// </summary>
        public static void PlayerBuild_OnInteract_Prefix(Interaction_PlayerBuild __instance)
        {
            if (__instance == null) return;
            __instance.allowMultipleInteractors = true;
            __instance.FreezeCoopPlayersOnHoldToInteract = false;
        }

        // Swallow null reference errors from missing prompt art; other exceptions pass through.
        public static Exception MMControlPrompt_AssignPrompt_Finalizer(Exception __exception)
        {
            // Harmony rethrows whatever a finalizer returns, so returning null suppresses the
            // exception. A NullReferenceException is swallowed and logged only once per session
            // through _loggedPromptFallback; every other type is returned and rethrown.
            if (__exception == null) return null;
            if (!(__exception is NullReferenceException)) return __exception;

            if (!_loggedPromptFallback)
            {
                _loggedPromptFallback = true;
                Plugin.Log.LogWarning("[Input] Missing vJoy prompt art was ignored; menu input remains usable and F10 is the emergency exit");
            }
            return null;
        }

        public static void Structure_ProgressCompleted_Postfix(Structure __instance)
        {
            // Does nothing in dungeons. The structure type is matched by its enum name, so any
            // type name containing "TEMPLE" in any case qualifies.
            if (__instance == null || GameManager.IsDungeon(PlayerFarming.Location)) return;
            string type = __instance.Type.ToString();
            // Only temple structures start the town event recovery.
            if (type.IndexOf("TEMPLE", StringComparison.OrdinalIgnoreCase) < 0) return;

            // Passes 10f and a reason string to the conversation session's town-event recovery.
            CoopConversationSession.BeginTownEventRecovery(10f, "temple construction completed");
        }

        /// <summary>
        /// Searches for the player component on the state machine's own object first, then its
        /// parents, then its children including inactive ones. If none is found, it scans
        /// PlayerFarming.players for the one whose state field is this exact StateMachine. It
        /// returns null when every search fails, including for a null state.
        /// </summary>
        static PlayerFarming ResolvePlayerFromStateMachine(StateMachine state)
        {
            if (state == null) return null;
            PlayerFarming player = state.GetComponent<PlayerFarming>() ??
                                    state.GetComponentInParent<PlayerFarming>() ??
                                    state.GetComponentInChildren<PlayerFarming>(true);
            if (player != null) return player;

            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming candidate in PlayerFarming.players)
                {
                    if (candidate != null && candidate.state == state)
                        return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the initializer by fixed type and method names first, then falls back to a
        /// structural search over ReInput. Failures are logged rather than thrown, so plugin
        /// startup continues; only the player expansion is lost. The prefix has to run before the
        /// initializer so that the added UserData profiles become runtime players.
        /// </summary>
        public static void RegisterRewiredPlayerExpansionPatch(Harmony harmony)
        {
            try
            {
                MethodInfo initialize = AccessTools.TypeByName("lNiLuHSggoLjokYLQforkkbXwySd")?
                    .GetMethod("nCqQXpERRSjcZexCfinOHERlXKhM", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (initialize == null) initialize = FindRewiredPlayerManagerInitializeMethod(FindRewiredPlayerManagerType());
                if (initialize == null)
                {
                    Plugin.Log.LogError("[MP8] Rewired player-manager initializer was not found; players 5-8 cannot be created");
                    return;
                }
                harmony.Patch(initialize,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(RewiredPlayerManager_Initialize_Prefix)),
                    postfix: new HarmonyMethod(typeof(Patches), nameof(RewiredPlayerManager_Initialize_Postfix)));
                Plugin.Log.LogInfo("[MP8] Registered pre-initialization Rewired player expansion");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[MP8] Could not register Rewired player expansion: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Find the static ReInput field whose type has a Player lookup by int id and a
        // parameterless initializer.
        static Type FindRewiredPlayerManagerType()
        {
            // Static fields are tried in reflection order, and the first field whose type passes
            // both tests wins.
            FieldInfo[] fields = typeof(Rewired.ReInput).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                Type type = fields[i].FieldType;
                // Only methods declared on the field type itself are considered, not inherited
                // ones.
                MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                bool hasPlayerLookup = false;
                for (int j = 0; j < methods.Length; j++)
                {
                    ParameterInfo[] parameters = methods[j].GetParameters();
                    if (methods[j].ReturnType == typeof(Rewired.Player) &&
                        parameters.Length == 1 && parameters[0].ParameterType == typeof(int))
                    {
                        hasPlayerLookup = true;
                        break;
                    }
                }
                if (!hasPlayerLookup) continue;
                if (FindRewiredPlayerManagerInitializeMethod(type) != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Returns the first declared public instance method that returns void and takes no
        /// parameters. Any such method qualifies, so the choice depends on reflection order.
        /// </summary>
        static MethodInfo FindRewiredPlayerManagerInitializeMethod(Type playerManagerType)
        {
            if (playerManagerType == null) return null;
            MethodInfo[] methods = playerManagerType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].ReturnType == typeof(void) && methods[i].GetParameters().Length == 0)
                    return methods[i];
            }
            return null;
        }

        // Grow Rewired's UserData to nine player profiles before the player manager initializes.
        public static void RewiredPlayerManager_Initialize_Prefix()
        {
            // Once the target has been reached, later initializer runs return at once. A run that
            // fell short leaves the flag false, so the next initialization tries again.
            if (_rewiredPlayersExpanded) return;
            try
            {
                object userData = null;
                PropertyInfo[] properties = typeof(Rewired.ReInput).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < properties.Length; i++)
                {
                    // UserData is found by matching the property type's full name as a string,
                    // among ReInput's static properties.
                    if (properties[i].PropertyType.FullName == "Rewired.Data.UserData")
                    {
                        userData = properties[i].GetValue(null, null);
                        break;
                    }
                }
                if (userData == null) throw new InvalidOperationException("Rewired UserData is unavailable");

                Type userDataType = userData.GetType();
                PropertyInfo playerCount = userDataType.GetProperty("playerCount", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo duplicate = userDataType.GetMethod("DuplicatePlayer", BindingFlags.Instance | BindingFlags.Public);
                MethodInfo getPlayer = userDataType.GetMethod("GetPlayer", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                if (playerCount == null || duplicate == null)
                    throw new MissingMethodException("Rewired UserData player editor API is unavailable");

                // The count is re-read after each DuplicatePlayer call instead of being
                // incremented, so the loop follows what Rewired actually created.
                int before = Convert.ToInt32(playerCount.GetValue(userData, null));
                int target = 9;
                int current = before;
                while (current < target)
                {
                    // Clone the last existing profile each pass.
                    int source = Math.Max(1, current - 1);
                    duplicate.Invoke(userData, new object[] { source });
                    current = Convert.ToInt32(playerCount.GetValue(userData, null));
                }

                // Let the new profiles start playing without claiming keyboard or mouse.
                if (getPlayer != null)
                {
                    // Only profiles added by this run (ids before through current - 1) are
                    // adjusted; existing ones keep their settings.
                    for (int id = before; id < current; id++)
                    {
                        object rewiredPlayer = getPlayer.Invoke(userData, new object[] { id });
                        SetPrivateFieldIfPresent(rewiredPlayer, "_startPlaying", true);
                        SetPrivateFieldIfPresent(rewiredPlayer, "_assignMouseOnStart", false);
                        SetPrivateFieldIfPresent(rewiredPlayer, "_assignKeyboardOnStart", false);
                        SetPrivateFieldIfPresent(rewiredPlayer, "_excludeFromControllerAutoAssignment", false);
                    }
                }
                // The log counts profiles minus one as runtime players. For example, growing from
                // 5 to 9 profiles logs "from 4 to 8".
                _rewiredPlayersExpanded = current >= target;
                Plugin.Log.LogInfo($"[MP8] Rewired UserData expanded from {Math.Max(0, before - 1)} to {Math.Max(0, current - 1)} runtime players");
            }
            catch (Exception ex)
            {
                // The error is logged only once, even if later initializations fail again.
                if (!_rewiredPlayerExpansionFailureLogged)
                {
                    _rewiredPlayerExpansionFailureLogged = true;
                    Plugin.Log.LogError("[MP8] Rewired player expansion failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        public static void RewiredPlayerManager_Initialize_Postfix()
        {
            try
            {
                Plugin.Log.LogInfo($"[MP8] Rewired runtime player profiles ready: {Rewired.ReInput.players.playerCount}/8");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP8] Could not verify Rewired runtime player count: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads fields of any visibility. A missing field is skipped silently, while a value of
        /// the wrong type makes SetValue throw to the caller.
        /// </summary>
        static void SetPrivateFieldIfPresent(object instance, string fieldName, object value)
        {
            if (instance == null) return;
            FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) field.SetValue(instance, value);
        }

        public static void CoopManager_Awake()
        {
            // The static array is widened to eight entries, copying existing ones in order. The
            // new entries stay null until filled, and an array that already has eight or more
            // entries is left as is.
            var playerObjects = CoopManager.AllPlayerGameObjects;
            if (playerObjects.Length < 8)
            {
                var expanded = new GameObject[8];
                for (int i = 0; i < playerObjects.Length; i++) expanded[i] = playerObjects[i];
                typeof(CoopManager).GetField("AllPlayerGameObjects",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).SetValue(null, expanded);
                Plugin.Log.LogInfo("AllPlayerGameObjects expanded to " + 8);
            }
        }

        // --- Auto-spawn when controller plugged in ---
        public static void OnControllerConnected(ControllerStatusChangedEventArgs args)
        {
            // Auto-spawn happens only in an active co-op session with fewer than eight players,
            // and never while CoopManager is already spawning or removing a player.
            if (!CoopManager.CoopActive) return;
            if (PlayerFarming.playersCount >= 8) return;
            if (CoopManager.Instance == null) return;
            if (CoopManager.Instance.IsSpawningOrRemovingPlayer) return;

            // Find the controller
            Joystick controller = null;
            // The controller is matched by Rewired joystick id. An id with no matching joystick
            // stops the handler.
            foreach (Joystick j in ReInput.controllers.Joysticks)
            {
                if (j.id == args.controllerId) { controller = j; break; }
            }
            if (controller == null) return;

            // Check if this controller is already assigned to a player slot
            for (int i = 0; i < 8; i++)
            {
                Player p = RewiredInputManager.GetPlayer(i);
                if (p != null && p.controllers.ContainsController(controller))
                {
                    Plugin.Log.LogInfo($"OnControllerConnected: already assigned to slot {i}, skipping");
                    return; // already assigned
                }
            }

            // The new slot index starts at the current player count, so slots fill in order; for
            // example, with three players the next one uses slot 3. A goat removed from a lower
            // slot leaves that count on a slot still in use, so used slots are skipped.
            int slotIndex = PlayerFarming.playersCount;
            while (slotIndex < 8 && FindActivePlayerBySlot(slotIndex) != null) slotIndex++;
            Plugin.Log.LogInfo($"OnControllerConnected: auto-assigning to slot {slotIndex}");

            // Assign controller to the new slot
            for (int k = 0; k < 8; k++)
            {
                Player p = RewiredInputManager.GetPlayer(k);
                if (p != null) p.controllers.RemoveController(controller);
            }
            Player newP = RewiredInputManager.GetPlayer(slotIndex);
            // A slot without a Rewired player cannot take the controller, so nothing spawns.
            if (newP == null) return;
            newP.controllers.AddController(controller, true);
            EnsureVJoyMapForPlayer(newP, controller, "OnControllerConnected");
            // The slot is recorded as desired. Only slots 2 and above are queued in
            // _pendingSpawnSlots; slots 0 and 1 are not.
            MarkDesiredExtraSlot(slotIndex, true);
            if (slotIndex >= 2) _pendingSpawnSlots.Add(slotIndex);

            // Spawn the goat (controllerAssigned=false, the controller is already assigned above)
            CoopManager.Instance.SpawnCoopPlayer(slotIndex, false, 0f);

            // Co-op is set active and the Rewired mapping is refreshed after the spawn call, then
            // rumble is stopped.
            CoopManager.CoopActive = true;
            CoopManager.RefreshCoopPlayerRewired();
            TryStopAllRumble("OnControllerConnected");
            Plugin.Log.LogInfo($"Auto-spawned goat at slot {slotIndex}");
        }

        // --- Pause menu button handlers ---
        public static bool AddPlayerFromMenu()
        {
            if (PlayerFarming.playersCount < 8)
            {
                Plugin.Log.LogInfo($"AddPlayerFromMenu: players={PlayerFarming.playersCount}, opening assign menu");
                var menuController = MonoSingleton<UIManager>.Instance.ShowCoopAssignMenu();
                menuController.OnHidden += () => {
                    if (CoopManager.CoopActive) CoopManager.AddtionalUser = Unify.UserHelper.GetPlayer(1);
                };
            }
            return false;
        }

        // OnCoopButtonPressed: prefix - adds players up to 8, removes one when full
        public static bool OnCoopButtonPressed(UIPauseMenuController __instance)
        {
            Plugin.Log.LogInfo($"OnCoopButtonPressed: players={PlayerFarming.playersCount}, coopActive={CoopManager.CoopActive}");
            // Below eight players the menu hides and the add path runs.
            if (PlayerFarming.playersCount < 8)
            {
                __instance.Hide(true);
                CoopManager.AddPlayerFromMenu();
                return false; // skip original
            }
            // Max co-op mode
            if (CoopManager.CoopActive)
            {
                __instance.Hide(false);
                // The flag is raised before RemovePlayerFromMenu is called, so it is already set
                // while removal runs.
                _manualRemoveRequested = true;
                CoopManager.RemovePlayerFromMenu();
                return false;
            }
            return true; // run original
        }

        // RefreshCoopText: postfix - update button text to show the player count out of 8
        public static void RefreshCoopText(UIPauseMenuController __instance)
        {
            // The private fields are looked up by reflection on every refresh. If the text or
            // button field is missing, the original label is kept.
            FieldInfo coopButtonTextField = typeof(UIPauseMenuController).GetField("_coopButtonText",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo coopButtonField = typeof(UIPauseMenuController).GetField("_coopButton",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo denyCoopField = typeof(UIPauseMenuController).GetField("DenyCoop",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (coopButtonTextField == null || coopButtonField == null) return;
            TextMeshProUGUI coopText = coopButtonTextField.GetValue(__instance) as TextMeshProUGUI;
            MMButton coopButton = coopButtonField.GetValue(__instance) as MMButton;
            // A missing DenyCoop field counts as not denied. When co-op is denied, the original
            // text and button state are left untouched.
            bool denyCoop = denyCoopField != null && (bool)denyCoopField.GetValue(__instance);
            if (coopText == null || coopButton == null || denyCoop) return;
            // For example, with three players the label reads "Add Player (3/8)", and at eight it
            // reads "Remove Player (8/8)".
            if (PlayerFarming.playersCount < 8)
                coopText.text = string.Format("Add Player ({0}/{1})", PlayerFarming.playersCount, 8);
            else
                coopText.text = string.Format("Remove Player ({0}/{1})", PlayerFarming.playersCount, 8);
            // The button is forced interactable, so add and remove stay reachable at every count.
            coopButton.Interactable = true;
        }
    }
}
