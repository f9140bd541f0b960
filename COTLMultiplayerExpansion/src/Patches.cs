/*
 * Holds the Harmony patch bodies for the co-op expansion as static members of one class.
 * Conversation and menu hooks mostly forward to CoopConversationSession and
 * CoopMenuOverlaySession, and their bool prefixes return false to skip the game's method while a
 * session suppresses it. Dungeon balancing scales enemy HP, picks the densest enemy group and
 * lengthens random enemy rounds, all keyed on GetBalancedCoopPlayerCount. While co-op is active,
 * that count is at least two plus _savedExtraSlotCount. The camera LateUpdate prefix rewrites the
 * targets and zoom limits and stores the camera's own limits in a GroupCameraZoomState, which
 * Harmony passes to the postfix so it can restore them after the frame. The static constructor
 * fills the offset tables, digit glyphs and halo file names, and looks up private game members by
 * name once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using I2.Loc;
using Lamb.UI;
using Lamb.UI.FollowerInteractionWheel;
using Lamb.UI.KitchenMenu;
using Lamb.UI.PauseMenu;
using Rewired;
using MMTools;
using src.UINavigator;
using Spine;
using Spine.Unity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

// ===========================================================================
//  Harmony patches
// ===========================================================================

public static partial class Patches
{
    /// <summary>
    /// Looked up once by name as a private instance field. If it is not found the value is null,
    /// and the random-round postfix then returns without changing anything.
    /// </summary>
    private static readonly FieldInfo EnemyRoundSpawnPointSetsField =
        typeof(EnemyRoundsRandom).GetField("SpawnPointSets", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Both trackers start at -1, so the first scaled enemy of each kind always logs. After that a
    /// log line is written only when the balanced player count changes, so a room full of enemies
    /// produces one line rather than one per enemy.
    /// </summary>
    private static int _lastRegularBalancePlayerCount = -1;
    private static int _lastBossBalancePlayerCount = -1;
    private static bool _loggedPromptFallback;
    private static float _lastLoggedGroupCameraZoom;
    private static float _nextGroupCameraLogAt;
    private static readonly Dictionary<int, float> _lastPlayerSeenOnScreenAt = new Dictionary<int, float>();
    private static readonly FieldInfo RepairIsRepairingField;
    private static float _nextTempleDoorBlockLogAt;
    private static float _nextClosedDungeonDoorBlockLogAt;
    private static bool _removingPlayer;
    private static bool _manualRemoveRequested;
    private static float _autoRemoveSuppressedUntil;
    private const float AutoRemoveSuppressSeconds = 8f;
    /// <summary>
    /// GetBalancedCoopPlayerCount reads this while co-op is active and raises the active count to
    /// at least 2 plus this value. A value of 0 leaves the live count as it is.
    /// </summary>
    private static int _savedExtraSlotCount;
    private static bool _autoRespawnRoutineRunning;
    private static float _nextAutoRespawnAttemptAt;
    private static float _nextAutoRespawnHeartbeatAt;
    private static float _nextControllerHealHeartbeatAt;
    private static float _nextRumbleCleanupAt;
    private static readonly HashSet<int> _pendingSpawnSlots = new HashSet<int>();
    private static readonly Dictionary<int, bool> _pendingSpawnUseAnimation = new Dictionary<int, bool>();
    private static readonly Dictionary<int, float> _pendingSpawnFirstSeenAt = new Dictionary<int, float>();
    private static readonly HashSet<int> _desiredExtraSlots = new HashSet<int>();
    private static int _startupExtraRespawnDepth;
    private static float _dungeonIntroProtectUntil;
    private static float _nextPendingBlockLogAt;
    private static string _lastLoggedDungeonRoomPath;
    private static bool _p2EntranceGuardRunning;
    private static bool _dungeonRoomStabilizeRunning;
    private static int _lastStabilizedDungeonRoomId;
    private static float _nextDungeonRoomStabilizeCheckAt;
    private static float _roomEntryDistanceRepositionGraceUntil;
    private static int _roomTransitionWatchdogToken;
    private static int _compactRoomEntryToken;
    private static bool _initialWeaponAutoEquipRunning;
    private static int _initialWeaponAutoEquipRoomId;
    private static readonly HashSet<int> _warnedOrphanSlotObjects = new HashSet<int>();
    private static readonly HashSet<int> _postReviveHardResetSlots = new HashSet<int>();
    private static float _lastObservedWakeHealth;
    private static float _lastObservedSacrificialWakeHealth;
    private static float _sacrificialReviveWindowUntil;
    private const float SacrificialReviveWindowSeconds = 7f;
    private const float BoostedWakeHealthThreshold = 2.01f;
    private static readonly Dictionary<int, float> _nextExtraFalseDownedWatchdogAt = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> _postReviveRaceGuardUntil = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> _nextPostReviveForceApplyAt = new Dictionary<int, float>();
    private static float _nextPostReviveRaceGuardHeartbeatAt;
    private const float PostReviveRaceGuardSeconds = 4f;
    private const float PostReviveRaceGuardPollInterval = 0.18f;
    private static readonly Image[] _playerWidgets;
    private static readonly RectTransform[] _playerArrows;
    private static readonly Dictionary<int, Sprite> _cachedSprites = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, Image> _cachedTextImages = new Dictionary<int, Image>();
    private static readonly Dictionary<int, SpriteRenderer> _cachedHaloSR = new Dictionary<int, SpriteRenderer>();
    private static readonly HashSet<int> _haloLogged = new HashSet<int>();
    private static readonly Dictionary<int, Sprite> _cachedHaloSprites = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, string> _haloSpriteNames = new Dictionary<int, string>();
    private static int _podiumExtraCount;
    private static readonly Vector3[] SpawnOffsets;
    private static readonly Vector3[] InitialSpawnOffsets;
    private static readonly FieldInfo _playerControllerUntouchableTimerField;
    private static readonly FieldInfo _playerControllerInvincibleTimerField;
    private static readonly FieldInfo _playerControllerImmuneToProjectilesTimerField;
    private static readonly FieldInfo _playerControllerUntouchableTimerFlashField;
    private static Type _cachedHealthReflectionType;
    private static FieldInfo _healthInvincibleField;
    private static FieldInfo _healthUntouchableField;
    private static FieldInfo _healthIgnoreProjectilesField;
    private static FieldInfo _healthMaxHpField;
    private static FieldInfo _healthTotalHpField;
    private static PropertyInfo _healthIgnoreProjectilesProperty;
    private static PropertyInfo _healthMaxHpProperty;
    private static PropertyInfo _healthTotalHpProperty;
    private static MethodInfo _healthClearAllStasisEffectsMethod;
    private static bool _faithAmmoDumped;
    private static bool _delayedRespawnAfterReviveQueued;
    private const float DelayedReviveRespawnInitialDelay = 0.35f;
    private const float DelayedReviveRespawnPollInterval = 0.2f;
    private const float DelayedReviveRespawnMaxDuration = 15f;
    private static readonly Vector3[] _teleporterOffsets;
    private static readonly FieldInfo _teleporterStencilField;
    private static readonly FieldInfo _clearRubbleButtonDownField;
    private static readonly FieldInfo _clearRubbleActivatingPlayersField;
    private static readonly FieldInfo _interactionPlayerFarmingField;
    private static readonly FieldInfo _dlcShrinePlayerAnimsSetField;
    private static readonly FieldInfo _templeAltarActivatedField;
    private static readonly FieldInfo _templeAltarActivatingField;
    private static readonly FieldInfo _templeAltarCoopPlayerFrozenField;
    private static readonly FieldInfo _templeAltarInteractedField;
    private static readonly FieldInfo _templeAltarColliderField;
    private static readonly FieldInfo _templeAltarForceRitualField;
    private static readonly FieldInfo _templeAltarCurrentRitualField;
    private static readonly FieldInfo _templeAltarPerformedSermonField;
    private static bool _templeExtraReleaseQueued;
    private static float _templeLastRealBusyEvidenceAt;
    private static float _nextTempleStaleRecoveryAt;
    private static bool _loggedFishingBoundsSuppressed;
    /// <summary>
    /// A Stack, so the most recently begun scope's saved state is always the one on top.
    /// </summary>
    private static readonly Stack<PlayerListScopeState> _twoPlayerListScopes = new Stack<PlayerListScopeState>();
    private static bool _spawnedExtraWeaponPodiums;
    private static bool _spawnedExtraSpellPodiums;
    private static bool _podiumCloneBuildBusy;
    private static readonly FieldInfo _twinPodiumField;
    private static readonly FieldInfo _podiumWeaponLevelField;
    private static readonly FieldInfo _podiumIncreaseWeaponLevelField;
    private static readonly MethodInfo _podiumTryToOpenDoorsMethod;
    private static readonly Dictionary<int, List<Interaction_WeaponSelectionPodium>> _podiumClones = new Dictionary<int, List<Interaction_WeaponSelectionPodium>>();
    private static readonly Dictionary<int, int> _podiumOwnerSlotByInstanceId = new Dictionary<int, int>();
    private static bool _positioningDeferred;
    private static readonly Dictionary<int, GameObject> _extraHeartBars = new Dictionary<int, GameObject>();
    private static readonly HashSet<int> _suppressedHeartEffectLogs = new HashSet<int>();
    private static readonly HashSet<int> _suppressedFaithAmmoLogs = new HashSet<int>();
    private static readonly HashSet<int> _suppressedTrinketHudLogs = new HashSet<int>();
    private static readonly HashSet<int> _missingDamageIconLogs = new HashSet<int>();
    private static readonly MethodInfo _hudHeartsClearHealthEvents;
    private static readonly MethodInfo _hudHeartsUpdateHearts;
    private static readonly Dictionary<int, float> _nextExtraHudHealthRefreshAt = new Dictionary<int, float>();
    private static readonly Dictionary<int, int> _lastExtraHudHealthSignature = new Dictionary<int, int>();
    private static readonly HashSet<int> _loggedExtraHudHealthRecovery = new HashSet<int>();
    private static readonly FieldInfo _hudHeartsCreatedLoopField;
    private static readonly MethodInfo _faithAmmoUpdateBar;
    private static readonly FieldInfo _coopIndicatorAnimateOnDamagedField;
    private static bool _reroutingFaithAmmoUse;
    private static float _nextConversationFreedomAt;
    private static float _nextAliveAnimationWatchdogAt;
    private static float _nextGeneralStabilityAt;
    private static readonly Dictionary<int, float> _suspiciousPlayerStateSince = new Dictionary<int, float>();
    private static bool _loggedFollowerAttentionCleanupSuppression;
    private static bool _rewiredPlayersExpanded;
    private static bool _rewiredPlayerExpansionFailureLogged;
    private static bool _assignmentJoystickClampLogged;
    private static bool _assignmentUpdateFailureLogged;
    private static readonly HashSet<string> _installedVJoyMaps = new HashSet<string>();
    private static readonly Dictionary<string, float> _nextVJoyMapAttemptAt = new Dictionary<string, float>();
    private static readonly HashSet<int> _loggedVJoyDevices = new HashSet<int>();
    private static readonly FieldInfo _coopAssignPreventSpawnBufferTimeField;
    private static readonly MethodInfo _coopAssignCheckInputsForSpawnButtonMethod;
    private static readonly MethodInfo _coopAssignConfirmSpawnButtonPressMethod;
    private static int _safeBiomeClearPatchCountLog;
    /// <summary>
    /// Keyed by digit character. Each value holds seven row masks, and a character with no entry
    /// has no glyph.
    /// </summary>
    private static readonly Dictionary<char, int[]> _digitBitmaps = new Dictionary<char, int[]>();

    /// <summary>
    /// Runs once, before the first use of any Patches member, and is the only place the readonly
    /// tables and reflection handles below are assigned.
    /// </summary>
    static Patches()
    {
        // One entry per slot, cloned lazily by HUD_Update.
        _playerWidgets = new Image[8];
        // Both HUD arrays are indexed by slot 0 to 7, which matches the upper bound of 8 that
        // GetBalancedCoopPlayerCount clamps to.
        _playerArrows = new RectTransform[8];

        // Index 0 is the Lamb at the entry itself; the others form a ring of radius 1.5 around
        // it. Every offset stays inside the 2.1 units within which a player counts as placed, so
        // the room-entry guard does not move a placed player again.
        SpawnOffsets = new[]
        {
            Vector3.zero,
            new Vector3(-1.5f, 0f, 0f),
            new Vector3(1.5f, 0f, 0f),
            new Vector3(0f, -1.5f, 0f),
            new Vector3(-1.05f, -1.05f, 0f),
            new Vector3(1.05f, -1.05f, 0f),
            new Vector3(-1.05f, 1.05f, 0f),
            new Vector3(1.05f, 1.05f, 0f)
        };
        // Newly spawned players stand a little wider around the Lamb; index 0 is never used.
        InitialSpawnOffsets = new[]
        {
            Vector3.zero,
            new Vector3(-2f, 0f, 0f),
            new Vector3(2f, 0f, 0f),
            new Vector3(0f, -2f, 0f),
            new Vector3(-1.4f, -1.4f, 0f),
            new Vector3(1.4f, -1.4f, 0f),
            new Vector3(-1.4f, 1.4f, 0f),
            new Vector3(1.4f, 1.4f, 0f)
        };
        // Only the length is read: it bounds the player slots the teleporter handles.
        _teleporterOffsets = new Vector3[8];

        // Every lookup here is by member name through AccessTools and yields null when the name is
        // not found, so each user of these handles has to check for null before calling GetValue
        // or Invoke.
        _playerControllerInvincibleTimerField = AccessTools.Field(typeof(PlayerController), "invincibleTimer");
        _playerControllerUntouchableTimerField = AccessTools.Field(typeof(PlayerController), "untouchableTimer");
        _playerControllerImmuneToProjectilesTimerField = AccessTools.Field(typeof(PlayerController), "immuneToProjectilesTimer");
        _playerControllerUntouchableTimerFlashField = AccessTools.Field(typeof(PlayerController), "untouchableTimerFlash");
        _teleporterStencilField = AccessTools.Field(typeof(Interaction_BaseTeleporter), "PlayerStencilRT");
        _clearRubbleButtonDownField = AccessTools.Field(typeof(Interaction_PlayerClearRubble), "buttonDown");
        _clearRubbleActivatingPlayersField = AccessTools.Field(typeof(Interaction_PlayerClearRubble), "activatingPlayers");
        _interactionPlayerFarmingField = AccessTools.Field(typeof(Interaction), "playerFarming");
        _dlcShrinePlayerAnimsSetField = AccessTools.Field(typeof(Interaction_DLCShrine), "playerAnimsSet");
        _templeAltarActivatedField = AccessTools.Field(typeof(Interaction_TempleAltar), "Activated");
        _templeAltarActivatingField = AccessTools.Field(typeof(Interaction_TempleAltar), "Activating");
        _templeAltarCoopPlayerFrozenField = AccessTools.Field(typeof(Interaction_TempleAltar), "CoopPlayerFrozen");
        _templeAltarInteractedField = AccessTools.Field(typeof(Interaction_TempleAltar), "Interacted");
        _templeAltarPerformedSermonField = AccessTools.Field(typeof(Interaction_TempleAltar), "performedSermon");
        _templeAltarColliderField = AccessTools.Field(typeof(Interaction_TempleAltar), "Collider");
        _templeAltarForceRitualField = AccessTools.Field(typeof(Interaction_TempleAltar), "forceRitual");
        _templeAltarCurrentRitualField = AccessTools.Field(typeof(Interaction_TempleAltar), "CurrentRitual");
        RepairIsRepairingField = AccessTools.Field(typeof(Interaction_RepairStructure), "isRepairing");
        _twinPodiumField = AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "TwinPodium");
        _podiumWeaponLevelField = AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "WeaponLevel");
        _podiumIncreaseWeaponLevelField = AccessTools.Field(typeof(Interaction_WeaponSelectionPodium), "increaseWeaponLevel");
        _podiumTryToOpenDoorsMethod = AccessTools.Method(typeof(Interaction_WeaponSelectionPodium), "TryToOpenDoors");
        _hudHeartsClearHealthEvents = AccessTools.Method(typeof(HUD_Hearts), "ClearHealthEvents");
        _hudHeartsUpdateHearts = AccessTools.Method(typeof(HUD_Hearts), "UpdateHearts");
        _hudHeartsCreatedLoopField = AccessTools.Field(typeof(HUD_Hearts), "createdLoop");
        _faithAmmoUpdateBar = AccessTools.Method(typeof(FaithAmmo), "UpdateBar");
        _coopIndicatorAnimateOnDamagedField = AccessTools.Field(typeof(CoopIndicatorIcon), "animateOnDamaged");
        _coopAssignPreventSpawnBufferTimeField = AccessTools.Field(typeof(UICoopAssignController), "preventSpawnBufferTime");
        _coopAssignCheckInputsForSpawnButtonMethod = AccessTools.Method(typeof(UICoopAssignController), "CheckInputsForSpawnButton");
        _coopAssignConfirmSpawnButtonPressMethod = AccessTools.Method(typeof(UICoopAssignController), "ConfirmSpawnButtonPress");

        // Halo art for the extra slots, loaded from beside the plugin assembly.
        for (int slot = 2; slot < 8; slot++)
        {
            // Gives slot 2 the name "halo_p3.png" and slot 7 the name "halo_p8.png". Slots 0 and 1
            // get no entry, so a lookup for them finds nothing.
            _haloSpriteNames[slot] = $"halo_p{slot + 1}.png";
        }

        // 5x7 glyphs, top row first; bit 4 is the leftmost column.
        _digitBitmaps['0'] = new[] { 0b01110, 0b10001, 0b10011, 0b10101, 0b11001, 0b10001, 0b01110 };
        _digitBitmaps['1'] = new[] { 0b00100, 0b01100, 0b00100, 0b00100, 0b00100, 0b00100, 0b01110 };
        _digitBitmaps['2'] = new[] { 0b01110, 0b10001, 0b00001, 0b00010, 0b00100, 0b01000, 0b11111 };
        _digitBitmaps['3'] = new[] { 0b11110, 0b00001, 0b00001, 0b01110, 0b00001, 0b00001, 0b11110 };
        _digitBitmaps['4'] = new[] { 0b00010, 0b00110, 0b01010, 0b10010, 0b11111, 0b00010, 0b00010 };
        _digitBitmaps['5'] = new[] { 0b11111, 0b10000, 0b11110, 0b00001, 0b00001, 0b10001, 0b01110 };
        _digitBitmaps['6'] = new[] { 0b00110, 0b01000, 0b10000, 0b11110, 0b10001, 0b10001, 0b01110 };
        _digitBitmaps['7'] = new[] { 0b11111, 0b00001, 0b00010, 0b00100, 0b01000, 0b01000, 0b01000 };
        _digitBitmaps['8'] = new[] { 0b01110, 0b10001, 0b10001, 0b01110, 0b10001, 0b10001, 0b01110 };
        _digitBitmaps['9'] = new[] { 0b01110, 0b10001, 0b10001, 0b01111, 0b00001, 0b00010, 0b01100 };
    }

    /// <summary>
    /// Runs after the pause menu's Start so the difficulty controls are attached to a menu that has
    /// already initialised.
    /// </summary>
    public static void PauseMenu_Start_Difficulty_Postfix(UIPauseMenuController __instance)
    {
        EightPlayerDifficultyMenu.Attach(__instance);
    }

    /// <summary>
    /// Prefix on the conversation Update. It ticks the co-op session every frame before the early
    /// returns, then gives dialogue input to whichever active player presses the advance button, so
    /// a conversation is not stuck waiting on one controller.
    /// </summary>
    public static void MMConversation_Update_InputRecovery_Prefix()
    {
        CoopConversationSession.Tick();
        // With no conversation playing, or no player list, there is nothing to reroute. The Tick
        // above has still run for this frame.
        if (!MMConversation.isPlaying || MMConversation.CURRENT_CONVERSATION == null || PlayerFarming.players == null)
        {
            return;
        }

        UINavigatorNew navigator = MonoSingleton<UINavigatorNew>.Instance;
        // When the session wants input to stay with its owner, the prefix stops here and does no
        // rerouting.
        if (navigator == null || CoopConversationSession.KeepInputWithOwner(navigator))
        {
            return;
        }

        // Read before the loop so the log below fires only when ownership actually moves to a
        // different player.
        PlayerFarming previousOwner = navigator.AllowInputOnlyFromPlayer;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy)
            {
                continue;
            }
            try
            {
                // Each player's input query sits in its own try, so an exception for one player
                // skips only that player and the loop goes on to the next.
                if (InputManager.Gameplay.GetAdvanceDialogueButtonDown(player))
                {
                    // The first pressing player in list order wins, and the return stops later
                    // players from taking ownership in the same frame.
                    navigator.AllowInputOnlyFromPlayer = player;
                    if (previousOwner != player)
                    {
                        // The Lamb is always shown as P1, and every other player as playerID + 1;
                        // for example, playerID 3 is logged as P4.
                        Plugin.Log.LogInfo($"[QoL] Conversation advance ownership recovered with P{(player.isLamb ? 1 : player.playerID + 1)}");
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        // Reached only when nobody pressed advance this frame. Ownership falls back to
        // PlayerFarming.Instance only if the current owner is null, destroyed or inactive, so a
        // live owner keeps input.
        if (previousOwner == null || previousOwner.gameObject == null || !previousOwner.gameObject.activeInHierarchy)
        {
            navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
        }
    }

    /// <summary>
    /// Runs before the game's Play, with the same inactive-on-start flag the caller passed, so the
    /// session is set up before the conversation starts.
    /// </summary>
    public static void MMConversation_Play_Prefix(bool SetPlayerInactiveOnStart)
    {
        CoopConversationSession.Prepare(SetPlayerInactiveOnStart);
    }

    /// <summary>
    /// Activation waits until Play has finished, so the session goes live only after the game has
    /// started the conversation.
    /// </summary>
    public static void MMConversation_Play_Postfix()
    {
        CoopConversationSession.Activate();
    }

    /// <summary>
    /// Harmony passes this out value to the postfix of the same DoClose call. The generation is
    /// therefore read before the close runs, not after it.
    /// </summary>
    public static void MMConversation_DoClose_Prefix(out int __state)
    {
        __state = CoopConversationSession.CaptureGeneration();
    }

    /// <summary>
    /// Receives the generation captured by the prefix rather than the value current after DoClose
    /// ran.
    /// </summary>
    public static void MMConversation_DoClose_Postfix(int __state)
    {
        CoopConversationSession.EndSession(__state);
    }

    /// <summary>
    /// Ends the session with no generation value, unlike the DoClose path.
    /// </summary>
    public static void MMConversation_ClearConversation_Postfix()
    {
        CoopConversationSession.ForceEndSession();
    }

    /// <summary>
    /// Returning false skips the game's method. While the session suppresses presentation, the hub
    /// presentation is recovered instead. Otherwise the original runs unless the follower wheel
    /// overlay blocks it.
    /// </summary>
    public static bool GameManager_ConversationPresentation_Prefix()
    {
        if (!CoopConversationSession.ShouldSuppressPresentation())
        {
            return !CoopMenuOverlaySession.BlocksFollowerWheelPresentation;
        }
        CoopConversationSession.RecoverHubPresentation();
        return false;
    }

    /// <summary>
    /// Same skip-and-recover pattern as the conversation presentation prefix, applied to the
    /// camera's target zoom.
    /// </summary>
    public static bool GameManager_CameraSetTargetZoom_Prefix()
    {
        if (!CoopConversationSession.ShouldSuppressPresentation())
        {
            return true;
        }
        CoopConversationSession.RecoverHubPresentation();
        return false;
    }

    /// <summary>
    /// Unlike the other presentation hooks, this prefix does not skip the tween. It rewrites the
    /// tween's arguments by ref, and the 0.01 duration makes the tween reach its fixed end values
    /// almost at once.
    /// </summary>
    public static void BiomeConstants_DepthOfFieldTween_Prefix(ref float Duration, ref float FocusDistance, ref float aperture, ref float FocusLengthStart, ref float FocusLengthEnd)
    {
        if (!CoopConversationSession.ShouldSuppressPresentation())
        {
            return;
        }
        Duration = 0.01f;
        FocusDistance = 8.7f;
        aperture = 26f;
        FocusLengthStart = 200f;
        FocusLengthEnd = 200f;
    }

    /// <summary>
    /// Returning false skips the game's freeze for as long as a co-op conversation session is
    /// active.
    /// </summary>
    public static bool CoopManager_ConversationFreeze_Prefix()
    {
        return !CoopConversationSession.Active;
    }

    /// <summary>
    /// Counts player objects that are active in the hierarchy. With co-op active and saved extra
    /// slots, the result is at least 2 + that count, and it is always clamped to 1 to 8. For
    /// example, 3 active players with 4 saved slots gives max(3, 6) = 6, and no players outside
    /// co-op gives 1.
    /// </summary>
    private static int GetBalancedCoopPlayerCount()
    {
        int activePlayers = 0;
        if (PlayerFarming.players != null)
        {
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.gameObject != null && player.gameObject.activeInHierarchy)
                {
                    activePlayers++;
                }
            }
        }
        if (CoopManager.CoopActive && _savedExtraSlotCount > 0)
        {
            activePlayers = Mathf.Max(activePlayers, 2 + _savedExtraSlotCount);
        }
        return Mathf.Clamp(activePlayers, 1, 8);
    }

    /// <summary>
    /// Scales HP only for hostile Team2 units that are not players, allies or inanimate, only
    /// inside a dungeon, and only with more than two balanced players. A marker component stops a
    /// second InitHP call from multiplying the same enemy again.
    /// </summary>
    public static void EnemyHealth_InitHP_Postfix(Health __instance)
    {
        if (__instance == null || __instance.isPlayer || __instance.isPlayerAlly || __instance.InanimateObject
            || __instance.team != Health.Team.Team2)
        {
            return;
        }

        bool inDungeon;
        try
        {
            // Any exception from the location check is treated as not being in a dungeon, so the
            // enemy keeps its HP.
            inDungeon = GameManager.IsDungeon(PlayerFarming.Location);
        }
        catch
        {
            return;
        }
        if (!inDungeon)
        {
            return;
        }

        int playerCount = GetBalancedCoopPlayerCount();
        // One or two players leave HP untouched, so the multiplier below is always applied with at
        // least one extra player.
        if (playerCount <= 2)
        {
            return;
        }

        // A marker that is already applied means this enemy was scaled before; skipping it keeps
        // the multiplier from compounding on re-initialisation.
        CoopEnemyBalanceMarker marker = __instance.GetComponent<CoopEnemyBalanceMarker>();
        if (marker != null && marker.Applied)
        {
            return;
        }

        UnitObject unit = __instance.GetComponent<UnitObject>();
        if (unit == null)
        {
            return;
        }
        // A unit counts as boss or leader if the game flags it as a boss, if it sits under a
        // MiniBossController, or if its type name or object name contains "boss" or "leader" in
        // any case. For example, an object named "Leader_Spider" matches.
        string searchableName = unit.GetType().Name + " " + unit.gameObject.name;
        bool isBossOrLeader = unit.IsBoss
            || unit.GetComponentInParent<MiniBossController>() != null
            || searchableName.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0
            || searchableName.IndexOf("leader", StringComparison.OrdinalIgnoreCase) >= 0;

        // Each player beyond two adds 0.65 for bosses and 0.25 for others. With 8 players this
        // gives 1 + 6 × 0.65 = 4.9 for bosses and 1 + 6 × 0.25 = 2.5 for others; with 4 players it
        // gives 2.3 and 1.5.
        float extraPlayers = playerCount - 2f;
        float multiplier = isBossOrLeader
            ? 1f + extraPlayers * 0.65f
            : 1f + extraPlayers * 0.25f;
        if (marker == null)
        {
            marker = __instance.gameObject.AddComponent<CoopEnemyBalanceMarker>();
        }
        marker.Applied = true;
        marker.PlayerCount = playerCount;
        marker.Multiplier = multiplier;
        // Total HP is scaled with a floor of 1, and HP is then set to that total, so the enemy
        // starts at full scaled health whatever HP it had before.
        __instance.totalHP = Mathf.Max(1f, __instance.totalHP * multiplier);
        __instance.HP = __instance.totalHP;

        // Bosses and regular enemies keep separate last-logged counts, so each kind logs once per
        // change in player count.
        if (isBossOrLeader)
        {
            if (_lastBossBalancePlayerCount != playerCount)
            {
                _lastBossBalancePlayerCount = playerCount;
                Plugin.Log.LogInfo($"[Balance] Boss HP x{multiplier:0.00} for {playerCount} players");
            }
        }
        else if (_lastRegularBalancePlayerCount != playerCount)
        {
            _lastRegularBalancePlayerCount = playerCount;
            Plugin.Log.LogInfo($"[Balance] Enemy HP x{multiplier:0.00} for {playerCount} players");
        }
    }

    /// <summary>
    /// With five or more players in a dungeon, this forces the group with the most units before the
    /// game picks one. It acts only when EnemyChoice is still -1, so a group already chosen is
    /// never overridden.
    /// </summary>
    public static void EnemyGroupsChance_InitEnemies_Prefix(EnemyGroupsChance __instance)
    {
        if (__instance == null || __instance.Groups == null || __instance.Groups.Count < 2
            || GetBalancedCoopPlayerCount() < 5 || !GameManager.IsDungeon(PlayerFarming.Location)
            || RoomManager.r == null || RoomManager.r.EnemyChoice != -1)
        {
            return;
        }

        // Starting at -1 lets the first group, even with zero units, become the initial maximum.
        // Unit counts include inactive children.
        int maxEnemies = -1;
        List<int> densestGroups = new List<int>();
        for (int i = 0; i < __instance.Groups.Count; i++)
        {
            GroupProbability group = __instance.Groups[i];
            if (group == null || group.GroupObject == null)
            {
                continue;
            }
            int count = group.GroupObject.GetComponentsInChildren<UnitObject>(true).Length;
            // A strictly larger count resets the candidate list, and an equal count joins it.
            // Counts of 3, 5 and 5 leave indices 1 and 2 as candidates.
            if (count > maxEnemies)
            {
                maxEnemies = count;
                densestGroups.Clear();
                densestGroups.Add(i);
            }
            else if (count == maxEnemies)
            {
                densestGroups.Add(i);
            }
        }
        // If every group has zero units or is null, nothing is set and the game's own random
        // choice proceeds.
        if (maxEnemies > 0 && densestGroups.Count > 0)
        {
            // Random.Range with int arguments excludes the upper bound, so any tied index can be
            // picked. The log shows the choice one-based, for example "2/3".
            RoomManager.r.EnemyChoice = densestGroups[UnityEngine.Random.Range(0, densestGroups.Count)];
            Plugin.Log.LogInfo($"[Balance] Selected dense room group {RoomManager.r.EnemyChoice + 1}/{__instance.Groups.Count} ({maxEnemies} enemies)");
        }
    }

    /// <summary>
    /// Many ordinary rooms use EnemyRoundsRandom, not EnemyGroupsChance. For four or
    /// more players, grow the round up to the largest spawn point set that fits the
    /// capacity target, repeating the round's own enemies.
    /// </summary>
    public static void EnemyRoundsRandom_GetEnemyRound_Postfix(EnemyRoundsRandom __instance, List<UnityEngine.AddressableAssets.AssetReferenceGameObject> __result)
    {
        // Needs four or more players, a dungeon, a non-empty round and a readable, non-empty spawn
        // point set array. Otherwise the game's round is returned unchanged.
        int playerCount = GetBalancedCoopPlayerCount();
        if (__instance == null || __result == null || __result.Count == 0 || playerCount < 4
            || !GameManager.IsDungeon(PlayerFarming.Location)
            || EnemyRoundSpawnPointSetsField == null
            || !(EnemyRoundSpawnPointSetsField.GetValue(__instance) is Array spawnPointSets)
            || spawnPointSets.Length == 0)
        {
            return;
        }

        // The target is capped twice. For example, 4 base enemies with 8 players gives min(4 +
        // ceil(6 × 0.65) = 8, ceil(4 × 1.55) = 7) = 7.
        int baseCount = __result.Count;
        int capacityTarget = Mathf.Min(
            baseCount + Mathf.CeilToInt((playerCount - 2) * 0.65f),
            Mathf.CeilToInt(baseCount * 1.55f));
        int targetCount = baseCount;
        foreach (object spawnPointSet in spawnPointSets)
        {
            if (spawnPointSet == null)
            {
                continue;
            }
            // Positions is read from each set by reflection, public or not. Sets with no such
            // field, or whose value is not an Array, are ignored.
            FieldInfo positionsField = spawnPointSet.GetType().GetField("Positions", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Array positions = positionsField != null ? positionsField.GetValue(spawnPointSet) as Array : null;
            // Keeps the largest set size above the current target but not above the cap. With a
            // cap of 7 and sets of 5, 6 and 9 positions, the target becomes 6, so the round never
            // outgrows a real spawn point set.
            if (positions != null && positions.Length > targetCount && positions.Length <= capacityTarget)
            {
                targetCount = positions.Length;
            }
        }
        // When no set size fits between the base count and the cap, the round stays as the game
        // built it.
        if (targetCount <= baseCount)
        {
            return;
        }

        // Cycles through the original entries in order. Base 4 and target 6 appends entries 0 and
        // 1. Because the index is taken modulo baseCount, only the round's own enemies are
        // repeated, and the returned list is extended in place.
        for (int i = baseCount; i < targetCount; i++)
        {
            __result.Add(__result[i % baseCount]);
        }
        Plugin.Log.LogInfo($"[Balance] Expanded random enemy round {baseCount} -> {targetCount} for {playerCount} players");
    }

    // --------------------------------------------------------------------
    //  Multi-player camera: keep every visible player's camera bone in the
    //  target group and widen the zoom to the players' spread.
    // --------------------------------------------------------------------

    public static void CameraFollowTarget_LateUpdate_Prefix(CameraFollowTarget __instance, out GroupCameraZoomState __state)
    {
        // Default state leaves Applied false, so on every early return below the postfix restores
        // nothing.
        __state = default;
        // Runs first and unconditionally, so hidden players are kept out of the camera even on
        // frames where the rest of the prefix returns early.
        TransitionVotePlayerState.KeepHiddenOutOfCamera(__instance);
        int playerCount = GetBalancedCoopPlayerCount();
        // Group-camera case inside a dungeon with more than one player, outside transitions and
        // letterboxing.
        bool dungeonCamera = __instance != null
            && playerCount > 1
            && CoopManager.CoopActive
            && GameManager.IsDungeon(PlayerFarming.Location)
            && !MMTransition.IsPlaying
            && !LetterBox.IsPlaying;

        // Group-camera case during a game conversation, with the same player and transition
        // conditions.
        bool conversationCamera = __instance != null
            && playerCount > 1
            && CoopManager.CoopActive
            && MMConversation.isPlaying
            && !MMTransition.IsPlaying
            && !LetterBox.IsPlaying;
        // Group-camera case when any active player is in the simple conversation state.
        bool followerInfoCamera = __instance != null
            && playerCount > 1
            && CoopManager.CoopActive
            && AnyPlayerInState(StateMachine.State.SimpleConversation)
            && !MMTransition.IsPlaying
            && !LetterBox.IsPlaying;
        // Any of these cases, or an active co-op conversation or follower wheel overlay, keeps all
        // players framed instead of a single target.
        bool preserveGroupCamera = CoopConversationSession.Active
            || CoopMenuOverlaySession.BlocksFollowerWheelPresentation
            || conversationCamera
            || dungeonCamera
            || followerInfoCamera;
        // A single-target camera left over while the group must be kept is cleared at once, and a
        // warning is logged on each frame this happens.
        if (preserveGroupCamera && __instance.TargetCamera != null)
        {
            __instance.ResetTargetCamera(0f);
            Plugin.Log.LogWarning("[Camera8P] Cleared a stale single-target camera while preserving the co-op group");
        }
        // Without a group to keep, a single target, a conversation or a letterbox leaves the
        // camera to the game. A transition always does, as does a missing player list.
        if (__instance == null || playerCount <= 1 || !CoopManager.CoopActive
            || (!preserveGroupCamera && __instance.TargetCamera != null)
            || (!preserveGroupCamera && MMConversation.isPlaying) || MMTransition.IsPlaying || (!preserveGroupCamera && LetterBox.IsPlaying) || PlayerFarming.players == null)
        {
            return;
        }

        // Clears the conversation look, snapping and offset on every frame the group is kept, so
        // the group framing is not shifted by conversation framing.
        if (preserveGroupCamera)
        {
            __instance.DisablePlayerLook = false;
            __instance.IN_CONVERSATION = false;
            __instance.SnappyMovement = false;
            __instance.SetOffset(Vector3.zero);
            __instance.CurrentOffset = Vector3.zero;
            if (__instance.TargetCamera != null)
            {
                __instance.ResetTargetCamera(0f);
            }
        }

        // Remove camera targets that do not belong to a live, visible player.
        HashSet<GameObject> livePlayerObjects = new HashSet<GameObject>();
        // Only camera bones of active, non-hidden players are valid targets. Everything else is
        // removed from the target list below.
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player.gameObject != null
                && player.gameObject.activeInHierarchy && player.CameraBone != null
                && !TransitionVotePlayerState.IsHidden(player))
            {
                livePlayerObjects.Add(player.CameraBone);
            }
        }
        if (__instance.targets != null)
        {
            // Iterates backwards so that RemoveAt does not shift the indices of targets not yet
            // visited.
            for (int i = __instance.targets.Count - 1; i >= 0; i--)
            {
                CameraFollowTarget.Target target = __instance.targets[i];
                if (target == null || target.gameObject == null || !livePlayerObjects.Contains(target.gameObject))
                {
                    __instance.targets.RemoveAt(i);
                    continue;
                }
                // Weight all players equally.
                target.Weight = 1f;
            }
        }

        // Gathers the bounding box of the live camera bones. Bones missing from the target list
        // are added here, so they are framed on the same frame.
        int live = 0;
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy
                || player.CameraBone == null || TransitionVotePlayerState.IsHidden(player))
            {
                continue;
            }
            if (!__instance.Contains(player.CameraBone))
            {
                __instance.AddTarget(player.CameraBone, 1f);
            }
            Vector3 position = player.CameraBone.transform.position;
            minX = Mathf.Min(minX, position.x);
            maxX = Mathf.Max(maxX, position.x);
            minY = Mathf.Min(minY, position.y);
            maxY = Mathf.Max(maxY, position.y);
            live++;
        }

        // Zoom is only widened with at least two live players. The camera's current limits are
        // saved first so the postfix can restore them after LateUpdate.
        if (live > 1)
        {
            __state.Applied = true;
            __state.MinZoom = __instance.MinZoom;
            __state.MaxZoom = __instance.MaxZoom;
            __state.ZoomLimiter = __instance.ZoomLimiter;

            // Derive a bounded zoom from the actual spread of the players.
            float width = Mathf.Max(0f, maxX - minX);
            // The aspect ratio is floored at 1, and the height divisor at 1, which avoids a
            // division by zero. Example: a spread of 16 by 4 on a 1920 by 1080 screen needs max(16
            // / 1.78 × 0.9 ≈ 8.1, 4 × 1.08 ≈ 4.3) ≈ 8.1.
            float height = Mathf.Max(0f, maxY - minY);
            float aspect = Mathf.Max(1f, Screen.width / Mathf.Max(1f, (float)Screen.height));
            float requiredSize = Mathf.Max(width / aspect * 0.9f, height * 1.08f);
            // In conversation cases the zoom is max(targetDistance, 4 + required). Otherwise it is
            // max(11, targetDistance) + required, so with targetDistance 12 and required 8.1 the
            // result is 20.1.
            float desiredZoom = (conversationCamera || CoopConversationSession.Active) || followerInfoCamera
                ? Mathf.Max(__instance.targetDistance, 4f + requiredSize)
                : Mathf.Max(11f, __instance.targetDistance) + requiredSize;
            // The lower bound is taken from MinZoom in conversations and MaxZoom otherwise. In
            // both cases the result is then clamped to at most 24. For example, 20.1 with MaxZoom
            // 16 stays 20.1.
            float minimumZoom = (conversationCamera || CoopConversationSession.Active) || followerInfoCamera
                ? Mathf.Max(11f, __instance.MinZoom)
                : Mathf.Max(13f, __instance.MaxZoom);
            desiredZoom = Mathf.Clamp(desiredZoom, minimumZoom, 24f);

            // The limiter is the larger spread axis, but never below 2.5, even when the players
            // stand together.
            float spread = Mathf.Max(width, height);
            __instance.MaxZoom = desiredZoom;
            __instance.ZoomLimiter = Mathf.Max(2.5f, spread);
            // In conversation cases the group zoom is also recorded in the state, so the postfix
            // can reapply it after LateUpdate has run.
            if ((conversationCamera || CoopConversationSession.Active) || followerInfoCamera)
            {
                __state.EnforceConversationGroupZoom = true;
                __state.ConversationGroupZoom = desiredZoom;
                // Hold the measured co-op distance for the whole conversation.
                __instance.targetDistance = desiredZoom;
            }

            // At the base, the group is framed with a fixed downward offset of 3 units.
            if (PlayerFarming.Location == FollowerLocation.Base)
            {
                __instance.SetOffset(Vector3.down * 3f);
            }
        }
    }

    /// <summary>
    /// Returns true if at least one active player's state machine is in the given state, and false
    /// when there is no player list.
    /// </summary>
    private static bool AnyPlayerInState(StateMachine.State state)
    {
        if (PlayerFarming.players == null) return false;
        foreach (PlayerFarming player in PlayerFarming.players)
        {
            if (player != null && player.state != null && player.gameObject.activeInHierarchy
                && player.state.CURRENT_STATE == state) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs after the game's LateUpdate, so the overridden limits last for that one update only.
    /// The restore happens only when the prefix set Applied.
    /// </summary>
    public static void CameraFollowTarget_LateUpdate_Postfix(CameraFollowTarget __instance, GroupCameraZoomState __state)
    {
        if (__instance == null || !__state.Applied)
        {
            return;
        }
        __instance.MinZoom = __state.MinZoom;
        __instance.MaxZoom = __state.MaxZoom;
        __instance.ZoomLimiter = __state.ZoomLimiter;
        if (__state.EnforceConversationGroupZoom)
        {
            // targetDistance is not restored. It is set again to the group zoom, so whatever
            // LateUpdate did to it is overwritten during conversations.
            __instance.targetDistance = __state.ConversationGroupZoom;
        }
    }

    /// <summary>
    /// Saves player states for the menu session, using the player resolved from the interacting
    /// state machine, before the game's method runs.
    /// </summary>
    public static void CoopContextInteraction_Capture_Prefix(StateMachine state)
    {
        CoopMenuOverlaySession.CapturePlayerStates(ResolvePlayerFromStateMachine(state));
    }

    /// <summary>
    /// Resolve the player opening the kitchen and claim the kitchen menu for them;
    /// a second opener is rejected without pausing the other players.
    /// </summary>
    public static bool Kitchen_ShowMenu_Capture_Prefix(Interaction_Kitchen __instance)
    {
        // The owner is the first player in list order whose current or previous interaction is
        // this kitchen. Failing that, it is the value read from the interaction's playerFarming
        // field by reflection.
        PlayerFarming owner = null;
        if (PlayerFarming.players != null)
        {
            foreach (PlayerFarming candidate in PlayerFarming.players)
            {
                if (candidate != null && (candidate.currentInteraction == __instance
                    || candidate.previousInteraction == __instance))
                {
                    owner = candidate;
                    break;
                }
            }
        }
        if (owner == null && _interactionPlayerFarmingField != null)
        {
            owner = _interactionPlayerFarmingField.GetValue(__instance) as PlayerFarming;
        }
        if (owner != null)
        {
            // Returning false skips ShowMenu entirely, so a second user is turned away without the
            // menu opening or the other players being paused.
            if (!CoopMenuOverlaySession.TryClaimKitchenMenu(owner))
            {
                Plugin.Log.LogInfo($"[QoL] Kitchen is already in use; rejected P{owner.playerID + 1} without pausing the other players.");
                return false;
            }
            // Player states are captured only for a resolved owner. The unresolved path below
            // claims the menu but captures nothing.
            CoopMenuOverlaySession.CapturePlayerStates(owner);
            Plugin.Log.LogInfo($"[QoL] Captured kitchen menu owner P{owner.playerID + 1}");
        }
        else if (!CoopMenuOverlaySession.TryClaimKitchenMenu(CoopMenuOverlaySession.ResolveOwner(null)))
        {
            Plugin.Log.LogInfo("[QoL] Kitchen is already in use; rejected an unresolved second user.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each Show postfix passes the created controller to the overlay session together with a
    /// resolved owner, fixed per-menu parameters and a label used for that menu.
    /// </summary>
    public static void FollowerWheel_Show_Postfix(UIFollowerInteractionWheelOverlayController __instance, PlayerFarming playerFarming)
    {
        PlayerFarming owner = CoopMenuOverlaySession.ResolveOwner(playerFarming);
        CoopMenuOverlaySession.Attach(__instance, owner, 1f, 0.025f, true, "follower wheel");
    }

    /// <summary>
    /// __result is the controller that the game's Show returned. The owner is resolved with no
    /// player given.
    /// </summary>
    public static void CookingFireMenu_Show_Postfix(UICookingFireMenuController __result)
    {
        CoopMenuOverlaySession.Attach(__result, CoopMenuOverlaySession.ResolveOwner(null), 0.56f, 0.015f, false, "cooking menu");
    }

    public static void KitchenMenu_Show_Postfix(UIKitchenMenuController __result)
    {
        CoopMenuOverlaySession.Attach(__result, CoopMenuOverlaySession.ResolveOwner(null), 0.56f, 0.015f, false, "kitchen menu");
    }

    /// <summary>
    /// The owner is resolved from the interaction passed to Initialise rather than from a player.
    /// </summary>
    public static void CookingMinigame_Initialise_Postfix(UICookingMinigameOverlayController __instance, Interaction kitchen)
    {
        CoopMenuOverlaySession.Attach(__instance, CoopMenuOverlaySession.ResolveOwnerForInteraction(kitchen), 0.44f, 0.02f, true, "cooking minigame");
    }

    public static void RepairMinigame_Initialise_Postfix(UIRebuildBedMinigameOverlayController __instance, Interaction kitchen)
    {
        CoopMenuOverlaySession.Attach(__instance, CoopMenuOverlaySession.ResolveOwnerForInteraction(kitchen), 0.34f, 0.025f, true, "repair minigame");
    }

    /// <summary>
    /// This variant receives no interaction, so the owner is resolved with no player, as the
    /// cooking and kitchen menus are.
    /// </summary>
    public static void RepairMinigameSimple_Initialise_Postfix(UIRebuildBedMinigameOverlayController __instance)
    {
        CoopMenuOverlaySession.Attach(__instance, CoopMenuOverlaySession.ResolveOwner(null), 0.34f, 0.025f, true, "repair minigame");
    }

    /// <summary>
    /// The camera's own zoom limits, carried from the LateUpdate prefix to its postfix so they
    /// can be put back after the frame.
    /// </summary>
    public struct GroupCameraZoomState
    {
        /// <summary>
        /// Set only once two or more live players were framed. The postfix returns at once while it
        /// is false.
        /// </summary>
        public bool Applied;
        public float MinZoom;
        public float MaxZoom;
        public float ZoomLimiter;
        /// <summary>
        /// True in conversation cases, telling the postfix to reapply ConversationGroupZoom to
        /// targetDistance instead of leaving the game's value.
        /// </summary>
        public bool EnforceConversationGroupZoom;
        public float ConversationGroupZoom;
    }

    /// <summary>
    /// What BeginTwoPlayerListScope removed, so EndTwoPlayerListScope can put it back.
    /// </summary>
    private struct PlayerListScopeState
    {
        /// <summary>
        /// The saved player count, stored for EndTwoPlayerListScope to put back.
        /// </summary>
        public int SavedPlayersCount;
        /// <summary>
        /// The players taken out of the list by the scope, kept so the matching end call can return
        /// them.
        /// </summary>
        public List<PlayerFarming> HiddenPlayers;
    }
}
