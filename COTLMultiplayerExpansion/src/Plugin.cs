/*
 * Installs the mod's Harmony hooks when the plugin loads and holds the static co-op helpers that
 * those hooks and per-frame code call. Plugin.Awake widens Rewired first, then attaches each
 * prefix, postfix, finalizer or transpiler from Patches by name through Hook, which skips and logs
 * any target it cannot find and counts what it attaches; kitchen callbacks are found by scanning
 * IL for reads of PlayerFarming.Instance. CoopConversationSession keeps a single static NPC
 * conversation session with an owner, a generation number and timed recovery windows: Prepare runs
 * before Activate, Tick does per-call upkeep, and EndSession closes only the generation it is
 * given. CoopEmergencyEscape runs an F10 reset that closes menus and conversations and returns
 * players and input to a usable state, partly through CoopConversationSession.
 * CoopEnemyBalanceMarker is a small data component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.PauseMenu;
using MMBiomeGeneration;
using MMTools;
using Rewired;
using src.UINavigator;
using UnityEngine;
using State = StateMachine.State;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// The GUID here is the same string Awake passes to its Harmony instance, so the plugin and its
    /// patches share one identity.
    /// </summary>
    [BepInPlugin("com.cotlmp.multiplayerexpansion", "COTLMP Multiplayer Expansion", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned from the BepInEx logger at the start of Awake; Hook's warnings and the static
        /// helpers below all write through it, so it is null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        // One entry per slot, P1..P8: the hues of the Knucklebones turn panel.
        internal static readonly Color[] IndicatorColors = {
            new Color(0.95f, 0.22f, 0.22f), new Color(0.62f, 0.35f, 0.95f), new Color(1f, 0.58f, 0.12f), new Color(0.35f, 0.68f, 1f),
            new Color(0.25f, 0.92f, 0.38f), new Color(1f, 0.84f, 0.18f), new Color(0.15f, 0.9f, 1f), new Color(1f, 0.35f, 0.74f)
        };

        // A skeleton tint multiplies the art, so the same hues are lightened halfway to white to
        // keep the goats readable; P1 stays white and keeps the game's own look.
        internal static readonly Color[] GoatColors = {
            Color.white, new Color(0.81f, 0.68f, 0.98f), new Color(1f, 0.79f, 0.56f), new Color(0.68f, 0.84f, 1f),
            new Color(0.63f, 0.96f, 0.69f), new Color(1f, 0.92f, 0.59f), new Color(0.58f, 0.95f, 1f), new Color(1f, 0.68f, 0.87f)
        };

        /// <summary>
        /// Counts hook methods attached, not targets: a target given both a prefix and a postfix
        /// adds two. Awake also compares it before and after the kitchen scan to tell whether that
        /// scan attached anything.
        /// </summary>
        private int _hooks;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. Apart from the Rewired patch going first, each
        /// Hook call is independent, so a missing game method skips only its own hooks and the rest
        /// still attach.
        /// </summary>
        private void Awake()
        {
            // Set before any Hook call because Hook logs through Log when a target is missing.
            Log = Logger;
            // One Harmony instance owns every patch made below.
            var harmony = new Harmony("com.cotlmp.multiplayerexpansion");
            // Rewired must be widened to 8 players before its player manager initialises.
            Patches.RegisterRewiredPlayerExpansionPatch(harmony);

            // Argument list that picks the OnInteract(StateMachine) overload on the several
            // interaction types hooked below, so each lookup matches that exact signature.
            Type[] stateArg = { typeof(StateMachine) };
            Hook(harmony, AccessTools.Method(typeof(UIPauseMenuController), "Start"), "UIPauseMenuController.Start", postfix: nameof(Patches.PauseMenu_Start_Difficulty_Postfix));
            Hook(harmony, AccessTools.Method(typeof(MMConversation), "Update"), "MMConversation.Update", prefix: nameof(Patches.MMConversation_Update_InputRecovery_Prefix));
            // Passed positionally: the third and fourth optional parameters of Hook are the prefix
            // and the postfix.
            Hook(harmony, AccessTools.Method(typeof(MMConversation), "Play"), "MMConversation.Play", nameof(Patches.MMConversation_Play_Prefix), nameof(Patches.MMConversation_Play_Postfix));
            // DoClose is resolved by its full (bool, Action, bool) signature;
            // TryForceCloseConversation looks up and invokes this same overload with the same
            // argument types.
            Hook(harmony, AccessTools.Method(typeof(MMConversation), "DoClose", new[] { typeof(bool), typeof(Action), typeof(bool) }), "MMConversation.DoClose", nameof(Patches.MMConversation_DoClose_Prefix), nameof(Patches.MMConversation_DoClose_Postfix));
            Hook(harmony, AccessTools.Method(typeof(MMConversation), "ClearConversation"), "MMConversation.ClearConversation", postfix: nameof(Patches.MMConversation_ClearConversation_Postfix));
            // OnConversationNew and OnConversationNext share one prefix, so a change to that
            // prefix affects both methods.
            Hook(harmony, AccessTools.Method(typeof(GameManager), "OnConversationNew"), "GameManager.OnConversationNew", prefix: nameof(Patches.GameManager_ConversationPresentation_Prefix));
            Hook(harmony, AccessTools.Method(typeof(GameManager), "OnConversationNext"), "GameManager.OnConversationNext", prefix: nameof(Patches.GameManager_ConversationPresentation_Prefix));
            Hook(harmony, AccessTools.Method(typeof(GameManager), "CameraSetTargetZoom", new[] { typeof(float) }), "GameManager.CameraSetTargetZoom", prefix: nameof(Patches.GameManager_CameraSetTargetZoom_Prefix));
            Hook(harmony, AccessTools.Method(typeof(BiomeConstants), "DepthOfFieldTween"), "BiomeConstants.DepthOfFieldTween", prefix: nameof(Patches.BiomeConstants_DepthOfFieldTween_Prefix));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "FreezeOtherPlayersForConversation"), "CoopManager.FreezeOtherPlayersForConversation", prefix: nameof(Patches.CoopManager_ConversationFreeze_Prefix));
            Hook(harmony, AccessTools.Method(typeof(Health), "InitHP"), "Health.InitHP", postfix: nameof(Patches.EnemyHealth_InitHP_Postfix));
            Hook(harmony, AccessTools.Method(typeof(EnemyGroupsChance), "InitEnemies"), "EnemyGroupsChance.InitEnemies", prefix: nameof(Patches.EnemyGroupsChance_InitEnemies_Prefix));
            Hook(harmony, AccessTools.Method(typeof(EnemyRoundsRandom), "GetEnemyRound"), "EnemyRoundsRandom.GetEnemyRound", postfix: nameof(Patches.EnemyRoundsRandom_GetEnemyRound_Postfix));
            Hook(harmony, AccessTools.Method(typeof(CameraFollowTarget), "LateUpdate"), "CameraFollowTarget.LateUpdate", nameof(Patches.CameraFollowTarget_LateUpdate_Prefix), nameof(Patches.CameraFollowTarget_LateUpdate_Postfix));
            // Follower and cooking-fire interactions share one capture prefix on
            // OnInteract(StateMachine); the kitchen is captured through ShowMenu instead.
            Hook(harmony, AccessTools.Method(typeof(Interaction_FollowerInteraction), "OnInteract", stateArg), "Interaction_FollowerInteraction.OnInteract", prefix: nameof(Patches.CoopContextInteraction_Capture_Prefix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_CookingFire), "OnInteract", stateArg), "Interaction_CookingFire.OnInteract", prefix: nameof(Patches.CoopContextInteraction_Capture_Prefix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_Kitchen), "ShowMenu"), "Interaction_Kitchen.ShowMenu", prefix: nameof(Patches.Kitchen_ShowMenu_Capture_Prefix));
            // Show is matched by its (Follower, PlayerFarming) signature; if no method has that
            // parameter list the lookup yields null and Hook skips it with a warning.
            Hook(harmony, AccessTools.Method(typeof(UIFollowerInteractionWheelOverlayController), "Show", new[] { typeof(Follower), typeof(PlayerFarming) }), "UIFollowerInteractionWheelOverlayController.Show", postfix: nameof(Patches.FollowerWheel_Show_Postfix));
            Hook(harmony, AccessTools.Method(typeof(UIManager), "ShowCookingFireMenu"), "UIManager.ShowCookingFireMenu", postfix: nameof(Patches.CookingFireMenu_Show_Postfix));
            Hook(harmony, AccessTools.Method(typeof(UIManager), "ShowKitchenMenu"), "UIManager.ShowKitchenMenu", postfix: nameof(Patches.KitchenMenu_Show_Postfix));
            Hook(harmony, AccessTools.Method(typeof(UICookingMinigameOverlayController), "Initialise", new[] { typeof(Structure), typeof(Interaction) }), "UICookingMinigameOverlayController.Initialise", postfix: nameof(Patches.CookingMinigame_Initialise_Postfix));
            // The two Initialise overloads are hooked separately, each with its own postfix; the
            // name strings carry the parameter lists so a missing-target warning says which
            // overload failed.
            Hook(harmony, AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Initialise", new[] { typeof(Structure), typeof(Interaction) }), "UIRebuildBedMinigameOverlayController.Initialise(Structure, Interaction)", postfix: nameof(Patches.RepairMinigame_Initialise_Postfix));
            Hook(harmony, AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Initialise", new[] { typeof(Structure) }), "UIRebuildBedMinigameOverlayController.Initialise(Structure)", postfix: nameof(Patches.RepairMinigameSimple_Initialise_Postfix));

            // One transpiler rewrites the Update IL of both minigame overlays, so it has to fit
            // the instruction patterns of both methods.
            Hook(harmony, AccessTools.Method(typeof(UICookingMinigameOverlayController), "Update"), "UICookingMinigameOverlayController.Update", transpiler: nameof(Patches.PersonalMinigameInput_Transpiler));
            Hook(harmony, AccessTools.Method(typeof(UIRebuildBedMinigameOverlayController), "Update"), "UIRebuildBedMinigameOverlayController.Update", transpiler: nameof(Patches.PersonalMinigameInput_Transpiler));
            // CookAll's walker reads PlayerFarming.Instance in callbacks the compiler places in
            // the kitchen's nested closure and iterator types.
            int before = _hooks;
            // FieldInfo whose metadata token ReadsStaticField looks for in each candidate method.
            FieldInfo mainPlayer = AccessTools.Field(typeof(PlayerFarming), "Instance");
            // Candidates are the direct nested types of Interaction_Kitchen, public or not, plus
            // the class itself; GetNestedTypes returns one level only, so types nested inside
            // those are not scanned.
            var kitchenTypes = new List<Type>(typeof(Interaction_Kitchen).GetNestedTypes(AccessTools.all)) { typeof(Interaction_Kitchen) };
            // Only instance methods that load PlayerFarming.Instance get the transpiler; each
            // match is logged as Type.Method and counted in _hooks.
            foreach (Type type in kitchenTypes)
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    if (!method.IsStatic && ReadsStaticField(method, mainPlayer))
                        Hook(harmony, method, type.Name + "." + method.Name, transpiler: nameof(Patches.KitchenOwner_Transpiler));
            // An unchanged count means no candidate matched, so one warning covers the whole group
            // instead of one per method.
            if (_hooks == before) Log.LogWarning("[MP] Hook target Interaction_Kitchen callbacks reading PlayerFarming.Instance were not found; skipped.");
            // CookAll gets only a guard prefix, separate from the transpiled callbacks above.
            Hook(harmony, AccessTools.Method(typeof(Interaction_Kitchen), "CookAll"), "Interaction_Kitchen.CookAll", prefix: nameof(Patches.Kitchen_CookAll_Guard_Prefix));
            // Repair takes a prefix and a postfix on the same call, passed positionally.
            Hook(harmony, AccessTools.Method(typeof(Interaction_RepairStructure), "OnInteract", stateArg), "Interaction_RepairStructure.OnInteract", nameof(Patches.Repair_OnInteract_Guard_Prefix), nameof(Patches.Repair_OnInteract_Claim_Postfix));
            // A property getter is patched like any method; PropertyGetter yields null when the
            // property is absent, which Hook then reports.
            Hook(harmony, AccessTools.PropertyGetter(typeof(UIManager), "MenusBlocked"), "UIManager.MenusBlocked", postfix: nameof(Patches.UIManager_MenusBlocked_Postfix));
            Hook(harmony, AccessTools.Method(typeof(Interaction), "OnHoldToInteractStarted"), "Interaction.OnHoldToInteractStarted", prefix: nameof(Patches.IndependentHoldAction_Prefix));
            // Owner recovery runs as a postfix on the base Interaction.OnInteract(StateMachine),
            // after the original body has returned.
            Hook(harmony, AccessTools.Method(typeof(Interaction), "OnInteract", stateArg), "Interaction.OnInteract", postfix: nameof(Patches.Interaction_OnInteract_OwnerRecovery_Postfix));
            Hook(harmony, AccessTools.PropertyGetter(typeof(Interaction), "CanMultiplePlayersInteract"), "Interaction.CanMultiplePlayersInteract", postfix: nameof(Patches.Interaction_CanMultiplePlayersInteract_Postfix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_PlayerBuild), "OnInteract", stateArg), "Interaction_PlayerBuild.OnInteract", prefix: nameof(Patches.PlayerBuild_OnInteract_Prefix));
            // A finalizer runs after the original even when it throws, and what it returns decides
            // whether the exception is kept, replaced or suppressed.
            Hook(harmony, AccessTools.Method(typeof(MMControlPrompt), "AssignPrompt"), "MMControlPrompt.AssignPrompt", finalizer: nameof(Patches.MMControlPrompt_AssignPrompt_Finalizer));
            Hook(harmony, AccessTools.Method(typeof(Structure), "ProgressCompleted"), "Structure.ProgressCompleted", postfix: nameof(Patches.Structure_ProgressCompleted_Postfix));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "Awake"), "CoopManager.Awake", postfix: nameof(Patches.CoopManager_Awake));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "AddPlayerFromMenu"), "CoopManager.AddPlayerFromMenu", prefix: nameof(Patches.AddPlayerFromMenu));
            Hook(harmony, AccessTools.Method(typeof(UIPauseMenuController), "OnCoopButtonPressed"), "UIPauseMenuController.OnCoopButtonPressed", prefix: nameof(Patches.OnCoopButtonPressed));
            Hook(harmony, AccessTools.Method(typeof(UIPauseMenuController), "RefreshCoopText"), "UIPauseMenuController.RefreshCoopText", postfix: nameof(Patches.RefreshCoopText));

            // ConfirmSpawnButtonPress and OnEnable of the co-op assign screen each get their own
            // prefix.
            Hook(harmony, AccessTools.Method(typeof(UICoopAssignController), "ConfirmSpawnButtonPress"), "UICoopAssignController.ConfirmSpawnButtonPress", prefix: nameof(Patches.ConfirmSpawnButtonPress));
            Hook(harmony, AccessTools.Method(typeof(UICoopAssignController), "OnEnable"), "UICoopAssignController.OnEnable", prefix: nameof(Patches.CoopAssign_OnEnable_Prefix));
            // ShowPauseMenu and ShowDetailsMenu are both matched on a single PlayerFarming
            // parameter.
            Hook(harmony, AccessTools.Method(typeof(UIManager), "ShowPauseMenu", new[] { typeof(PlayerFarming) }), "UIManager.ShowPauseMenu", prefix: nameof(Patches.UIManager_ShowPauseMenu_Prefix));
            Hook(harmony, AccessTools.Method(typeof(UIManager), "ShowDetailsMenu", new[] { typeof(PlayerFarming) }), "UIManager.ShowDetailsMenu", prefix: nameof(Patches.UIManager_ShowDetailsMenu_Prefix));
            Hook(harmony, AccessTools.Method(typeof(UICoopAssignController), "UpdateDisplayedConnectedGamepads"), "UICoopAssignController.UpdateDisplayedConnectedGamepads", prefix: nameof(Patches.CoopAssign_UpdateDisplayedConnectedGamepads_Prefix));
            Hook(harmony, AccessTools.Method(typeof(UICoopAssignController), "OnShowStarted"), "UICoopAssignController.OnShowStarted", postfix: nameof(Patches.CoopAssign_OnShowStarted));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "RemovePlayerFromMenu"), "CoopManager.RemovePlayerFromMenu", prefix: nameof(Patches.RemovePlayerFromMenu));
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "OnEnable"), "PlayerFarming.OnEnable", prefix: nameof(Patches.PlayerFarming_OnEnable_Prefix));
            // SpawnCoopPlayer is matched on (int, bool, float); its postfix runs after the spawn
            // call returns.
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "SpawnCoopPlayer", new[] { typeof(int), typeof(bool), typeof(float) }), "CoopManager.SpawnCoopPlayer", postfix: nameof(Patches.SpawnCoopPlayer_Postfix));

            Hook(harmony, AccessTools.Method(typeof(GameManager), "NewRun"), "GameManager.NewRun", prefix: nameof(Patches.NewRun_Prefix));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "Start"), "CoopManager.Start", postfix: nameof(Patches.CoopManager_Start_Postfix));
            // Only the SetSkin(bool) overload is recoloured; the name string carries the signature
            // to tell it apart.
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "SetSkin", new[] { typeof(bool) }), "PlayerFarming.SetSkin(bool)", postfix: nameof(Patches.SetSkin_Recolor));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayers"), "CoopManager.WakeAllKnockedOutPlayers", postfix: nameof(Patches.CoopManager_WakeAllKnockedOutPlayers_Postfix));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "WakeAllKnockedOutPlayersWithHealth", new[] { typeof(float) }), "CoopManager.WakeAllKnockedOutPlayersWithHealth", postfix: nameof(Patches.CoopManager_WakeAllKnockedOutPlayersWithHealth_Postfix));
            // WakeKnockedOutPlayer is matched on (PlayerFarming, float, PlayerFarming); the two
            // wake-all methods above get their own postfixes.
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "WakeKnockedOutPlayer", new[] { typeof(PlayerFarming), typeof(float), typeof(PlayerFarming) }), "CoopManager.WakeKnockedOutPlayer", postfix: nameof(Patches.CoopManager_WakeKnockedOutPlayer_Postfix));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "ResetMainPlayerOnConversationEnd", new[] { typeof(bool), typeof(bool) }), "CoopManager.ResetMainPlayerOnConversationEnd", postfix: nameof(Patches.CoopManager_ResetMainPlayerOnConversationEnd_Postfix));
            // Another property getter; the postfix can replace the value the getter returns.
            Hook(harmony, AccessTools.PropertyGetter(typeof(PlayerSpells), "SlowMotionSpeed"), "PlayerSpells.SlowMotionSpeed", postfix: nameof(Patches.PlayerSpells_SlowMotionSpeed_Postfix));
            Hook(harmony, AccessTools.Method(typeof(FollowerTask_Attention), "UndoStateAnimationChanges", new[] { typeof(Follower) }), "FollowerTask_Attention.UndoStateAnimationChanges", prefix: nameof(Patches.FollowerAttention_UndoAnimations_Prefix));
            // Cleanup(Follower) gets a finalizer, so it still runs when Cleanup throws.
            Hook(harmony, AccessTools.Method(typeof(FollowerTask_Attention), "Cleanup", new[] { typeof(Follower) }), "FollowerTask_Attention.Cleanup", finalizer: nameof(Patches.FollowerAttention_Cleanup_Finalizer));
            // The parameter is a ref or out Vector3, so the type list uses MakeByRefType; a plain
            // typeof(Vector3) would not match it.
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "IsPlayerWithinScreenView", new[] { typeof(Vector3).MakeByRefType() }), "PlayerFarming.IsPlayerWithinScreenView", prefix: nameof(Patches.PlayerFarming_IsPlayerWithinScreenView_Prefix));
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "GetBlackSoul"), "PlayerFarming.GetBlackSoul", nameof(Patches.PlayerFarming_GetBlackSoul_Prefix), nameof(Patches.PlayerFarming_GetBlackSoul_Postfix));
            Hook(harmony, AccessTools.Method(typeof(UICultNameMenuController), "OnShowCompleted"), "UICultNameMenuController.OnShowCompleted", postfix: nameof(Patches.CultNameMenu_ShowCompleted_Postfix));

            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "Update"), "PlayerFarming.Update", postfix: nameof(Patches.PlayerFarming_Update_Postfix));
            Hook(harmony, AccessTools.Method(typeof(CoopIndicatorIcon), "AnimateDamageOnIcons", new[] { typeof(PlayerFarming) }), "CoopIndicatorIcon.AnimateDamageOnIcons", prefix: nameof(Patches.CoopIndicatorIcon_AnimateDamageOnIcons_Prefix));
            Hook(harmony, AccessTools.Method(typeof(CoopIndicatorIcon), "SetUsername", new[] { typeof(int) }), "CoopIndicatorIcon.SetUsername", nameof(Patches.SetUsername_Prefix), nameof(Patches.SetUsername_Postfix));
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "RefreshPlayersCount"), "PlayerFarming.RefreshPlayersCount", postfix: nameof(Patches.RefreshPlayersCount_Postfix));
            // Named arguments skip the postfix and transpiler slots: this target gets only a
            // prefix and a finalizer.
            Hook(harmony, AccessTools.Method(typeof(Interaction_BaseTeleporter), "HandleAnimationStateEvent", new[] { typeof(Spine.TrackEntry), typeof(Spine.Event) }), "Interaction_BaseTeleporter.HandleAnimationStateEvent", prefix: nameof(Patches.TeleporterAnimEvent_Prefix), finalizer: nameof(Patches.TeleporterAnimEvent_Finalizer));
            Hook(harmony, AccessTools.Method(typeof(Interaction_Fishing), "Update"), "Interaction_Fishing.Update", transpiler: nameof(Patches.FishingTwoPlayerCount_Transpiler));
            // Prefix and finalizer pair on OnInteract: the finalizer still runs when OnInteract
            // throws.
            Hook(harmony, AccessTools.Method(typeof(Interaction_Fishing), "OnInteract", stateArg), "Interaction_Fishing.OnInteract", prefix: nameof(Patches.FishingTwoPlayerScope_Prefix), finalizer: nameof(Patches.FishingTwoPlayerScope_Finalizer));
            Hook(harmony, AccessTools.Method(typeof(Interaction_TempleAltar), "OnInteract", stateArg), "Interaction_TempleAltar.OnInteract", prefix: nameof(Patches.TempleAltarTwoPlayerScope_Prefix), finalizer: nameof(Patches.TempleAltarTwoPlayerScope_Finalizer));

            // PositionAllPlayers is matched on (Vector3, bool) and gets both a prefix and a
            // postfix.
            Hook(harmony, AccessTools.Method(typeof(PlayerFarming), "PositionAllPlayers", new[] { typeof(Vector3), typeof(bool) }), "PlayerFarming.PositionAllPlayers", nameof(Patches.PositionAllPlayers_Prefix), nameof(Patches.PositionAllPlayers_Postfix));
            // Door and EnterBuilding trigger entries each get a prefix on
            // OnTriggerEnter2D(Collider2D), which runs before the original body.
            Hook(harmony, AccessTools.Method(typeof(Door), "OnTriggerEnter2D", new[] { typeof(Collider2D) }), "Door.OnTriggerEnter2D", prefix: nameof(Patches.Door_OnTriggerEnter2D_Prefix));
            Hook(harmony, AccessTools.Method(typeof(EnterBuilding), "OnTriggerEnter2D", new[] { typeof(Collider2D) }), "EnterBuilding.OnTriggerEnter2D", prefix: nameof(Patches.EnterBuilding_OnTriggerEnter2D_Prefix));
            Hook(harmony, AccessTools.Method(typeof(MMTransition), "Play"), "MMTransition.Play", postfix: nameof(Patches.MMTransition_Play_Postfix));
            // An iterator method's body runs in its enumerator's MoveNext, so EnumeratorMoveNext
            // finds that method and the finalizer is attached there, covering each resumed step
            // rather than the call that created the routine.
            Hook(harmony, AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(BiomeGenerator), "ChangeRoomRoutine")), "BiomeGenerator.ChangeRoomRoutine", finalizer: nameof(Patches.BiomeChangeRoomRoutine_Finalizer));
            Hook(harmony, AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(MMTransition), "ChangeRoomRoutine")), "MMTransition.ChangeRoomRoutine", finalizer: nameof(Patches.MMTransitionChangeRoomRoutine_Finalizer));

            // SetWeapon and SetCurse on HUD_Hearts share the (EquipmentType, int, PlayerFarming)
            // signature and each get a prefix.
            Hook(harmony, AccessTools.Method(typeof(HUD_Hearts), "SetWeapon", new[] { typeof(EquipmentType), typeof(int), typeof(PlayerFarming) }), "HUD_Hearts.SetWeapon", prefix: nameof(Patches.HUDHearts_SetWeapon_Prefix));
            Hook(harmony, AccessTools.Method(typeof(HUD_Hearts), "SetCurse", new[] { typeof(EquipmentType), typeof(int), typeof(PlayerFarming) }), "HUD_Hearts.SetCurse", prefix: nameof(Patches.HUDHearts_SetCurse_Prefix));
            Hook(harmony, AccessTools.Method(typeof(HUD_Heart), "SetSprite"), "HUD_Heart.SetSprite", prefix: nameof(Patches.HUDHeart_SetSprite_Prefix));
            Hook(harmony, AccessTools.Method(typeof(HUD_Heart), "Activate"), "HUD_Heart.Activate", prefix: nameof(Patches.HUDHeart_Activate_Prefix));
            // FollowPlayer and StopFollowingPlayer share one prefix.
            Hook(harmony, AccessTools.Method(typeof(Interaction_Ranchable), "FollowPlayer"), "Interaction_Ranchable.FollowPlayer", prefix: nameof(Patches.RanchFollowingCapacity_Prefix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_Ranchable), "StopFollowingPlayer"), "Interaction_Ranchable.StopFollowingPlayer", prefix: nameof(Patches.RanchFollowingCapacity_Prefix));
            // GetLabel takes both a prefix and a transpiler; Harmony runs the prefix before the
            // rewritten body.
            Hook(harmony, AccessTools.Method(typeof(Interaction_Ranchable), "GetLabel"), "Interaction_Ranchable.GetLabel", prefix: nameof(Patches.Ranchable_GetLabelOwner_Prefix), transpiler: nameof(Patches.Ranchable_FurnaceNullSafety_Transpiler));
            Hook(harmony, AccessTools.Method(typeof(AnimationAdorationUI), "Hide"), "AnimationAdorationUI.Hide", transpiler: nameof(Patches.AnimationAdorationUI_Hide_Transpiler));
            // One prefix covers both OnInteract and Update of the shrine.
            Hook(harmony, AccessTools.Method(typeof(Interaction_DLCShrine), "OnInteract", stateArg), "Interaction_DLCShrine.OnInteract", prefix: nameof(Patches.DLCShrine_PlayerCapacity_Prefix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_DLCShrine), "Update"), "Interaction_DLCShrine.Update", prefix: nameof(Patches.DLCShrine_PlayerCapacity_Prefix));
            // Update is given a prefix and a finalizer, so the finalizer runs even when Update
            // throws.
            Hook(harmony, AccessTools.Method(typeof(WaterInteraction), "Update"), "WaterInteraction.Update", prefix: nameof(Patches.WaterInteraction_Update_Prefix), finalizer: nameof(Patches.WaterInteraction_Finalizer));
            Hook(harmony, AccessTools.Method(typeof(WaterInteraction), "OnTriggerExit2D", new[] { typeof(Collider2D) }), "WaterInteraction.OnTriggerExit2D", postfix: nameof(Patches.WaterInteraction_OnTriggerExit2D_Postfix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetWeapon"), "Interaction_WeaponSelectionPodium.SetWeapon", postfix: nameof(Patches.WeaponPodium_SetWeapon_Postfix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "SetCurse"), "Interaction_WeaponSelectionPodium.SetCurse", postfix: nameof(Patches.WeaponPodium_SetCurse_Postfix));
            Hook(harmony, AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnEnable"), "Interaction_WeaponSelectionPodium.OnEnable", postfix: nameof(Patches.WeaponPodium_OnEnable_Postfix));
            // OnInteract on the podium gets a prefix and a postfix, in addition to the postfixes
            // on SetWeapon, SetCurse and OnEnable above.
            Hook(harmony, AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "OnInteract", stateArg), "Interaction_WeaponSelectionPodium.OnInteract", nameof(Patches.WeaponPodium_OnInteract_Prefix), nameof(Patches.WeaponPodium_OnInteract_Postfix));
            Hook(harmony, AccessTools.Method(typeof(HUD_Manager), "Update"), "HUD_Manager.Update", postfix: nameof(Patches.HUD_Update));
            Hook(harmony, AccessTools.Method(typeof(CoopManager), "RefreshCoopPlayerRewired"), "CoopManager.RefreshCoopPlayerRewired", postfix: nameof(Patches.RefreshCoopPlayerRewired));
            // ClearRubbleRoutine(PlayerFarming) is also an iterator, so its finalizer goes on
            // MoveNext like the room-change routines.
            Hook(harmony, AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Interaction_PlayerClearRubble), "ClearRubbleRoutine", new[] { typeof(PlayerFarming) })), "Interaction_PlayerClearRubble.ClearRubbleRoutine", finalizer: nameof(Patches.ClearRubbleRoutine_Finalizer));

            // Auto-spawn when a controller is plugged in.
            ReInput.ControllerConnectedEvent += Patches.OnControllerConnected;
            // _hooks now holds the number of hook methods attached across all targets, the kitchen
            // callbacks found by the scan included.
            Log.LogInfo($"[MP] Multiplayer expansion loaded; {_hooks} hooks attached.");
        }

        /// <summary>
        /// Attaches whichever of the four hook kinds are named, in one Harmony.Patch call, and
        /// counts them. A null target, which the AccessTools lookups return when nothing matches,
        /// is logged and skipped without throwing.
        /// </summary>
        private void Hook(Harmony harmony, MethodBase target, string name, string prefix = null, string postfix = null, string finalizer = null, string transpiler = null)
        {
            if (target == null)
            {
                Log.LogWarning($"[MP] Hook target {name} was not found; its hooks are skipped.");
                return;
            }
            // Harmony.Patch takes prefix, postfix, transpiler, finalizer in that order, which
            // differs from this method's parameter order; a null in any slot leaves that kind
            // unpatched.
            harmony.Patch(target, Make(prefix), Make(postfix), Make(transpiler), Make(finalizer));
            // Adds one per non-null name: with a prefix and a postfix given, _hooks rises by 2.
            foreach (string hook in new[] { prefix, postfix, finalizer, transpiler })
                if (hook != null) _hooks++;
        }

        /// <summary>
        /// Turns a hook name into a HarmonyMethod on Patches, or null when no hook of that kind was
        /// asked for.
        /// </summary>
        private static HarmonyMethod Make(string hook)
        {
            return hook == null ? null : new HarmonyMethod(typeof(Patches), hook);
        }

        // Looks for `ldsfld field` (opcode 0x7E, then the field's token) in the method's IL.
        private static bool ReadsStaticField(MethodInfo method, FieldInfo field)
        {
            // GetMethodBody returns null for methods with no body, such as abstract or extern
            // ones; the null-conditional then leaves il null, the loop never runs and the result
            // is false.
            byte[] il = method.GetMethodBody()?.GetILAsByteArray();
            // A match needs the opcode byte plus four token bytes, so i stops while i + 4 is still
            // inside the array: for a 10-byte body the last i tried is 5, reading the token from
            // bytes 6 to 9. Every byte offset is tested, not only instruction starts.
            for (int i = 0; il != null && i + 4 < il.Length; i++)
                if (il[i] == 0x7E && BitConverter.ToInt32(il, i + 1) == field.MetadataToken) return true;
            // Reached when no offset held the opcode followed by the field's token.
            return false;
        }
    }

    /// <summary>
    /// Prevents different players' in-world NPC conversations from blocking one
    /// another. The originating player keeps input authority and any companions
    /// are restored as soon as their local conversation animation allows it.
    /// </summary>
    internal static class CoopConversationSession
    {
        /// <summary>
        /// Player whose conversation is running; KeepInputWithOwner replaces it with
        /// PlayerFarming.Instance when it is gone or inactive, and EndSession clears it.
        /// </summary>
        private static PlayerFarming _owner;
        /// <summary>
        /// True from a successful Prepare until EndSession or EmergencyRecoverAll; Activate and
        /// most of Tick do nothing while it is false.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Copied from Prepare's setPlayerInactive and read by Activate to decide whether the owner
        /// is put into SetInactive.
        /// </summary>
        private static bool _lockOwner;
        /// <summary>
        /// Prepare sets this one second ahead; until then Tick restores non-owners on every call,
        /// catching players set InActive just after the conversation opens.
        /// </summary>
        private static float _restoreOthersUntil;
        /// <summary>
        /// Increased by each Prepare that passes its checks; EndSession ignores every generation
        /// but the current one, so a close tied to an earlier session cannot end a later one.
        /// </summary>
        private static int _generation;

        public static bool Active
        {
            get { return _active; }
        }

        public static PlayerFarming Owner
        {
            get { return _owner; }
        }

        /// <summary>
        /// Always true while a session is active. Otherwise true only with co-op on, more than one
        /// player, outside a dungeon and with no transition playing, and then only if a
        /// conversation is playing, a menu overlay session is open, or ResolveRecentOwner(2.5f)
        /// returns a player.
        /// </summary>
        public static bool ShouldSuppressPresentation()
        {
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

        /// <summary>
        /// Pins UI navigator input to the session owner and reports whether an owner exists. With
        /// no session, no navigator, or in the church where anyone may advance, it returns false
        /// and leaves the navigator as it was.
        /// </summary>
        public static bool KeepInputWithOwner(UINavigatorNew navigator)
        {
            if (!_active || navigator == null) return false;

            if (AllowAnyPlayerAdvance)
            {
                return false;
            }

            // Unity's overloaded null check also catches a destroyed owner, so a player who left
            // mid-conversation is replaced by the main player instead of keeping the navigator.
            if (_owner == null || _owner.gameObject == null
                || !_owner.gameObject.activeInHierarchy)
            {
                _owner = PlayerFarming.Instance;
            }

            // Written only when different, so calling this on every Tick does not reassign an
            // unchanged value.
            if (_owner != null && navigator.AllowInputOnlyFromPlayer != _owner)
            {
                navigator.AllowInputOnlyFromPlayer = _owner;
            }

            return _owner != null;
        }

        /// <summary>
        /// Starts a session: ends any active one, raises the generation, picks the owner and
        /// snapshots each player's state for RestoreNonOwnerPlayers. It does nothing in dungeons or
        /// with fewer than two players; Activate is the step that then unpauses and frees the other
        /// players.
        /// </summary>
        public static void Prepare(bool setPlayerInactive)
        {
            if (PlayerFarming.players == null
                || PlayerFarming.players.Count <= 1
                || GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }

            // The running session is ended with its own generation before the increment, so its
            // recovery and snapshot reset run before the new session replaces it.
            if (_active) EndSession(_generation);

            _generation++;
            _owner = CoopMenuOverlaySession.ResolveRecentOwner(2.5f);
            if (_owner == null) _owner = PlayerFarming.Instance;
            // With no owner the method returns after the generation bump with _active false, since
            // EndSession cleared it, so Activate will refuse to run.
            if (_owner == null) return;

            // Keyed by playerID; a player with no state is skipped, and the later restore falls
            // back to Idle for that player.
            StateSnapshot.Clear();
            foreach (var player in PlayerFarming.players)
            {
                if (player != null && player.state != null)
                    StateSnapshot[player.playerID] = player.state.CURRENT_STATE;
            }

            _lockOwner = setPlayerInactive;
            _active = true;
            // Opens the one-second window in which Tick keeps repeating RestoreNonOwnerPlayers.
            _restoreOthersUntil = Time.unscaledTime + 1.0f;
        }

        /// <summary>
        /// Does nothing unless Prepare left the session active with an owner. Unpauses, returns
        /// non-owners to their snapshot states, optionally locks the owner, and resets the camera.
        /// </summary>
        public static void Activate()
        {
            if (!_active || _owner == null) return;

            // ConversationObject.Play pauses the simulation. The only player
            // who may remain board-locked is the initiator; everyone else must
            // keep their exact pre-conversation state and all their input.
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            // Start time for the 20-second church watchdog in Tick.
            _activeSince = Time.unscaledTime;
            // RestoreNonOwnerPlayers skips the owner, so the SetInactive below stays in effect.
            RestoreNonOwnerPlayers();
            // Applied only when Prepare was asked to set the player inactive and the owner has a
            // state machine.
            if (_lockOwner && _owner.state != null)
                _owner.SetInactive();
            RestoreWorldPresentation();

            Plugin.Log.LogInfo("[QoL] Opened non-blocking NPC conversation for player "
                + (_owner.playerID + 1));
        }

        /// <summary>
        /// With a session open it checks the church watchdog, keeps input with the owner, restores
        /// non-owners inside their one-second window and retries the camera reset at most every 0.2
        /// s. With no session it keeps recovering players while a post-close or town-event window
        /// is open.
        /// </summary>
        public static void Tick()
        {
            if (_active)
            {
                // Example: a church session activated at t = 100 is forced closed on the first
                // Tick at t = 120 or later, provided a conversation is still playing.
                if (IsChurchLocation() && Time.unscaledTime - _activeSince >= 20f
                    && MMConversation.isPlaying)
                {
                    Plugin.Log.LogWarning("[QoL] Church conversation exceeded 20 seconds; closing it to prevent a permanent temple lock.");
                    CoopEmergencyEscape.TryForceCloseConversation("church conversation watchdog");
                    // EmergencyRecoverAll drops the session with no generation check and opens a
                    // 2-second recovery window, so the next Ticks take the no-session branch.
                    EmergencyRecoverAll();
                    return;
                }

                // Called for its effect on the navigator; its return value is not needed here.
                KeepInputWithOwner(UINavigatorNew.Instance);
                if (Time.unscaledTime <= _restoreOthersUntil)
                    RestoreNonOwnerPlayers();
                TryRestoreWorldPresentation();
                return;
            }

            // Both deadlines start at -100, so at startup neither window is open.
            if (Time.unscaledTime <= _postCloseRecoveryUntil
                || Time.unscaledTime <= _townEventRecoveryUntil)
            {
                RecoverAllPlayersAfterConversation();
                TryRestoreWorldPresentation();
            }
        }

        /// <summary>
        /// Opens or extends the town-event window: the deadline becomes the later of the current
        /// one and now plus the duration, floored at 0.5 s. Example: with a deadline at t = 10, a
        /// call at t = 5 with duration 2 keeps 10; a call at t = 12 with duration 0.2 sets 12.5.
        /// </summary>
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

            _townEventRecoveryUntil = Mathf.Max(_townEventRecoveryUntil,
                Time.unscaledTime + Mathf.Max(0.5f, duration));
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();
            Plugin.Log.LogInfo("[QoL] Armed town event movement/camera recovery: " + reason);
        }

        /// <summary>
        /// Value to hand to EndSession later; EndSession acts only while it still equals the
        /// current generation.
        /// </summary>
        public static int CaptureGeneration() { return _generation; }

        /// <summary>
        /// Closes the session only if it is active and expectedGeneration still matches: a close
        /// captured as generation 3 after Prepare has moved to 4 is ignored. A successful close
        /// opens a 1.25-second post-close window for Tick and restores players and camera.
        /// </summary>
        public static void EndSession(int expectedGeneration)
        {
            if (!_active || expectedGeneration != _generation) return;

            // Cleared first, so any Tick after this point takes the post-close branch.
            _active = false;
            _postCloseRecoveryUntil = Time.unscaledTime + 1.25f;
            RecoverAllPlayersAfterConversation();
            RestoreWorldPresentation();

            Plugin.Log.LogInfo("[QoL] Closed non-blocking NPC conversation");
            _owner = null;
            _lockOwner = false;
            _activeSince = -100f;
            StateSnapshot.Clear();
        }

        /// <summary>
        /// Passes the current generation, so only the _active check can stop the close.
        /// </summary>
        public static void ForceEndSession()
        {
            EndSession(_generation);
        }

        /// <summary>
        /// Unconditional reset used by the church watchdog and the F10 path: no generation check, a
        /// 2-second recovery window, and player and camera recovery only outside dungeons. The
        /// generation is kept, so a later EndSession with the current number finds _active false
        /// and returns.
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

        /// <summary>
        /// Acts only on players currently InActive; other states are left alone. Each goes back to
        /// its Prepare snapshot, or to Idle when there is none or the snapshot was itself InActive.
        /// Example: P2 moving at Prepare, then frozen InActive, returns to moving. The owner and
        /// hidden transition-vote players are skipped.
        /// </summary>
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
                if (player.state.CURRENT_STATE == State.InActive)
                {
                    if (StateSnapshot.TryGetValue(player.playerID, out snapshot)
                        && snapshot != State.InActive)
                    {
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
        /// <summary>
        /// Wider than RestoreNonOwnerPlayers: every active, non-hidden player, owner included, is
        /// unlocked and moved from InActive to Idle, and navigator input returns to
        /// PlayerFarming.Instance. Does nothing in dungeons.
        /// </summary>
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

                player.state.LockStateChanges = false;
                if (player.state.CURRENT_STATE == State.InActive)
                    player.state.CURRENT_STATE = State.Idle;
            }

            var navigator = UINavigatorNew.Instance;
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
        }

        /// <summary>
        /// Best-effort camera and clock reset: unpauses, clears conversation camera modes and
        /// offsets, keeps camera distances from staying below fixed floors, reduces the camera
        /// targets to player camera bones and adds back any player missing from the frame.
        /// </summary>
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
                        // Mathf.Max only raises: a targetDistance of 8 becomes 12 and a distance
                        // of 9 becomes 11, while larger values such as 15 stay as they are.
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
                            // Walks backwards so RemoveAt does not shift entries not yet checked.
                            // An entry stays only if its GameObject is some player's CameraBone;
                            // null entries are removed.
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

                            // CameraContains keeps a player already framed from being added twice;
                            // the second argument is 1 for the Lamb and 0.1 for other players.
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
        /// <summary>
        /// Public entry to the camera and clock reset, limited to hubs with at least two players;
        /// inside a session Tick uses the throttled TryRestoreWorldPresentation instead.
        /// </summary>
        public static void RecoverHubPresentation()
        {
            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1
                || GameManager.IsDungeon(PlayerFarming.Location))
            {
                return;
            }

            RestoreWorldPresentation();
        }

        /// <summary>
        /// Throttles the reset to one run per 0.2 s of unscaled time, at most five a second,
        /// however often Tick runs.
        /// </summary>
        private static void TryRestoreWorldPresentation()
        {
            if (Time.unscaledTime < _nextPresentationRecoveryAt) return;
            _nextPresentationRecoveryAt = Time.unscaledTime + 0.20f;
            RestoreWorldPresentation();
        }

        private static bool IsChurchLocation()
        {
            // Compares the location enum's name to Church ignoring case; any exception counts as
            // not in the church.
            try { return string.Equals(PlayerFarming.Location.ToString(), "Church", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// playerID to the state each player had when Prepare ran; cleared at every session end.
        /// </summary>
        private static readonly Dictionary<int, State> StateSnapshot = new Dictionary<int, State>();
        /// <summary>
        /// A -100 timestamp means already expired, since unscaled time is never negative; the three
        /// fields below start the same way.
        /// </summary>
        private static float _postCloseRecoveryUntil = -100f;
        private static float _townEventRecoveryUntil = -100f;
        private static float _nextPresentationRecoveryAt = -100f;
        /// <summary>
        /// Unscaled time of the last Activate; reset to -100 whenever the session ends.
        /// </summary>
        private static float _activeSince = -100f;
    }

    /// <summary>
    /// Last-resort recovery for the scene hang that leaves the game visually
    /// loaded but unable to enter any world overlay/action.
    /// </summary>
    internal static class CoopEmergencyEscape
    {
        /// <summary>
        /// Earliest unscaled time at which the next F10 press is accepted; starts at 0.
        /// </summary>
        private static float _nextAllowedAt;

        /// <summary>
        /// Runs the whole reset on an F10 key-down, at most once per 0.75 s. It stops a room
        /// transition, closes overlay sessions and transition votes, hides active menus,
        /// force-closes a conversation, unpauses, clears UIManager blocks, recovers session,
        /// players, temple exit and group, then returns navigator input to the main player.
        /// </summary>
        public static void Tick()
        {
            // Example: a press accepted at t = 10 blocks further presses until t = 10.75.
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

            // closed starts from EmergencyCloseAll's return value and grows by one per hidden menu
            // and one for a forced conversation close; it only feeds the final log line.
            int closed = CoopMenuOverlaySession.EmergencyCloseAll();
            DoorTransitionVote.EmergencyCancel();
            BuildingTransitionVote.EmergencyCancel();
            TransitionVotePlayerState.RestoreAll();
            // The activeInHierarchy check keeps inactive menus out, and each Hide is tried on its
            // own so one failing menu does not stop the rest.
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

            // Counted only when a conversation was playing; TryForceCloseConversation returns true
            // then even when the close was partial.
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
            // Unlocks players and clears scripted movement after the session recovery, so both run
            // before input is handed back.
            RestorePlayers();
            Patches.EmergencyRecoverTempleExit("F10 emergency");
            Patches.EmergencyStabilizeGroup("F10 emergency", true);
            var navigator = UINavigatorNew.Instance;
            // Done after all earlier steps, so the navigator ends up restricted to the main
            // player.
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

        /// <summary>
        /// Closes a playing conversation by reflection and returns whether one was playing. If
        /// reading isPlaying throws, or nothing plays, it returns false and touches nothing. Each
        /// method is invoked statically or on the mmConversation field's value, depending on
        /// IsStatic, and any exception during the close is logged while the result stays true.
        /// </summary>
        internal static bool TryForceCloseConversation(string reason)
        {
            bool playing;
            try { playing = MMConversation.isPlaying; }
            catch { return false; }
            if (!playing) return false;

            try
            {
                object instance = AccessTools.Field(typeof(MMConversation), "mmConversation")?.GetValue(null);
                var close = AccessTools.Method(typeof(MMConversation), "DoClose",
                    new Type[] { typeof(bool), typeof(Action), typeof(bool) });
                // The same (bool, Action, bool) overload that Awake hooks; the arguments are true,
                // no callback, and the current isBark value.
                if (close != null)
                    close.Invoke(close.IsStatic ? null : instance,
                        new object[] { true, null, MMConversation.isBark });

                var fade = AccessTools.Method(typeof(MMConversation), "FinishCloseFadeTweenByForce",
                    Type.EmptyTypes);
                if (fade != null) fade.Invoke(fade.IsStatic ? null : instance, null);
                // ClearConversation is the fallback used only if DoClose and the forced fade left
                // a conversation still playing.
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
            return true;
        }

        /// <summary>
        /// Unlocks each active player, aborts any scripted walk, zeroes Rigidbody2D motion and sets
        /// InActive players to Idle. Dead players become Idle only outside dungeons; in a dungeon a
        /// dead player stays dead.
        /// </summary>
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

                if (player.state.CURRENT_STATE == State.InActive
                    || (!dungeon && player.state.CURRENT_STATE == State.Dead))
                {
                    player.state.CURRENT_STATE = State.Idle;
                }
            }
        }
    }

    /// <summary>
    /// MonoBehaviour carrying three values: an Applied flag, a PlayerCount, and a Multiplier that
    /// starts at 1f.
    /// </summary>
    internal sealed class CoopEnemyBalanceMarker : MonoBehaviour
    {
        public bool Applied;
        public int PlayerCount;
        public float Multiplier = 1f;
    }
}
