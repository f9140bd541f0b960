/*
 * Rotates the human side of a Knucklebones match among every active co-op player, one player per
 * turn, and shows whose turn it is in a small panel. Harmony prefixes hook the game screen's turn,
 * column-pick and hide steps, and they share per-screen TurnState kept in a static dictionary
 * keyed by screen instance ID. TurnPrefix must run first because it sets CurrentPlayer, which
 * SelectTubPrefix reads to decide whether to replace the vanilla column pick with a timed
 * coroutine. A further prefix stands in for a prototype routine in the multiplayer expansion
 * plugin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using KnuckleBones;
using src.UI.Menus;
using src.UINavigator;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace COTLMPKnucklebonesCoop
{
    /// <summary>
    /// The hard dependency makes BepInEx load the multiplayer expansion first, so
    /// PatchBrokenCorePrototype can find its types by name.
    /// </summary>
    [BepInPlugin("com.cotlmp.knucklebonescoop", "COTLMP 8P Knucklebones Co-op", "1.3.0")]
    [BepInDependency("com.cotlmp.multiplayerexpansion", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class KnucklebonesCoopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static patch class, which never gets a plugin instance, can log through
        /// it.
        /// </summary>
        internal static ManualLogSource Log;
        private RatauExitStabilityFeature _ratauExitStability;

        /// <summary>
        /// If PerformTurn or SelectTub cannot be resolved, Awake returns before any patch is
        /// applied, the core bypass is installed or the exit feature is built. DoHideAnimation is
        /// optional, but without it States entries and their panels are never removed.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            var harmony = new Harmony("com.cotlmp.knucklebonescoop");
            // The parameter type array picks this exact overload of PerformTurn, so that Harmony
            // can bind the prefix's player argument.
            var turn = AccessTools.Method(typeof(KBGameScreen), "PerformTurn", new[] { typeof(KBPlayerBase), typeof(Action) });
            var select = AccessTools.Method(typeof(KBPlayer), "SelectTub", new[] { typeof(Dice) });
            var cleanup = AccessTools.Method(typeof(KBGameScreen), "DoHideAnimation");
            if (turn == null || select == null)
            {
                Log.LogError("[Knucklebones8P] Required Knucklebones methods were not found; rotating turns are disabled.");
                return;
            }
            harmony.Patch(turn, prefix: new HarmonyMethod(typeof(RotatingKnucklebonesPatch), nameof(RotatingKnucklebonesPatch.TurnPrefix)));
            harmony.Patch(select, prefix: new HarmonyMethod(typeof(RotatingKnucklebonesPatch), nameof(RotatingKnucklebonesPatch.SelectTubPrefix)));
            if (cleanup != null) harmony.Patch(cleanup, prefix: new HarmonyMethod(typeof(RotatingKnucklebonesPatch), nameof(RotatingKnucklebonesPatch.CleanupPrefix)));
            PatchBrokenCorePrototype(harmony);
            _ratauExitStability = new RatauExitStabilityFeature(Log);
            Log.LogInfo("[Knucklebones8P] Rotating team turns enabled. One vanilla die is controlled by one active player per round.");
        }

        private void Update()
        {
            // The null check covers the case where Awake returned early and the feature was never
            // built.
            if (_ratauExitStability != null) _ratauExitStability.Tick();
        }

        /// <summary>
        /// Looks up a prefix method inside the multiplayer expansion and puts CorePrototypePrefix
        /// in front of it; since that prefix returns false, the core method's body never runs. If
        /// the type or method is absent, only a warning is logged.
        /// </summary>
        private static void PatchBrokenCorePrototype(Harmony harmony)
        {
            var patches = AccessTools.TypeByName("COTLMultiplayerExpansion.Patches");
            var prefix = patches == null ? null : AccessTools.Method(patches, "EnemyGroupsChance_InitEnemies_Prefix");
            if (prefix == null)
            {
                Log.LogWarning("[Knucklebones8P] The old core Knucklebones prototype was not found; no compatibility bypass was needed.");
                return;
            }
            harmony.Patch(prefix,
                prefix: new HarmonyMethod(typeof(RotatingKnucklebonesPatch), nameof(RotatingKnucklebonesPatch.CorePrototypePrefix)));
        }
    }

    /// <summary>
    /// Reflection handles to private game members are resolved once when the type initialises; any
    /// of them can be null, and each user checks the ones it needs before use.
    /// </summary>
    internal static class RotatingKnucklebonesPatch
    {
        private static readonly FieldInfo HumanBoardField = AccessTools.Field(typeof(KBGameScreen), "_player");
        private static readonly FieldInfo IsVanillaCoopField = AccessTools.Field(typeof(KBGameScreen), "_isCoop");
        private static readonly FieldInfo TubSelectablesField = AccessTools.Field(typeof(KBPlayer), "_tubSelectables");
        private static readonly FieldInfo AnnouncementTextField = AccessTools.Field(typeof(KBGameScreen), "_announcementText");
        private static readonly FieldInfo CurrentSelectableField = AccessTools.Field(typeof(UINavigatorNew), "_currentSelectable");
        private static readonly MethodInfo FinishTubSelectionMethod = AccessTools.Method(typeof(KBPlayerBase), "FinishTubSelection");
        /// <summary>
        /// One TurnState per KBGameScreen instance ID. GetState adds entries lazily and
        /// CleanupPrefix removes them.
        /// </summary>
        private static readonly Dictionary<int, TurnState> States = new Dictionary<int, TurnState>();
        private static MethodInfo _emergencyTick;
        private static FieldInfo _podiumOwnersField;
        private static FieldInfo _faithAmmoDumpedField;
        private static bool _loggedCoreBypass;

        /// <summary>
        /// Runs before every PerformTurn. On the opponent's turn it clears CurrentPlayer and hides
        /// the panel, so SelectTubPrefix falls back to vanilla. On the human board's turn it takes
        /// the next player in slot order: with active slots 0, 2, 5 and NextPlayerIndex 1, slot 2
        /// is assigned and the index moves to 2, then slot 5 with the index wrapping to 0.
        /// </summary>
        internal static void TurnPrefix(KBGameScreen __instance, KBPlayerBase player)
        {
            try
            {
                if (!CanUseTeamTurns(__instance)) return;
                var state = GetState(__instance);
                var human = HumanBoardField.GetValue(__instance) as KBPlayer;
                if (player != human)
                {
                    state.CurrentPlayer = null;
                    state.Panel.SetVisible(false);
                    return;
                }

                var activePlayers = GetActivePlayers();
                // With nobody active, the previous CurrentPlayer and panel are left as they were.
                if (activePlayers.Count == 0) return;
                // Resets the rotation when players have left and the stored index no longer fits
                // the shorter list.
                if (state.NextPlayerIndex >= activePlayers.Count) state.NextPlayerIndex = 0;
                var assigned = activePlayers[state.NextPlayerIndex];
                state.NextPlayerIndex = (state.NextPlayerIndex + 1) % activePlayers.Count;
                state.CurrentPlayer = assigned;
                int slot = GetPlayerSlot(assigned);
                state.Panel.ShowPlayer(slot);
                KnucklebonesCoopPlugin.Log.LogInfo($"[Knucklebones8P] Team turn assigned to P{slot + 1}.");
            }
            catch (Exception ex)
            {
                // The prefix returns void, so vanilla PerformTurn still runs after this failure.
                KnucklebonesCoopPlugin.Log.LogWarning($"[Knucklebones8P] Could not assign the rotating player; vanilla ownership retained: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false skips vanilla SelectTub and hands the game SafeSelectTub as the
        /// coroutine it waits on. Every missing piece, such as no assigned player, unreadable
        /// buttons or an unresolved FinishTubSelection, returns true so the vanilla pick runs
        /// instead.
        /// </summary>
        internal static bool SelectTubPrefix(KBPlayer __instance, Dice dice, ref IEnumerator __result)
        {
            try
            {
                var screen = __instance == null ? null : __instance.GetComponentInParent<KBGameScreen>();
                if (!CanUseTeamTurns(screen)) return true;
                var human = HumanBoardField.GetValue(screen) as KBPlayer;
                MMButton[] buttons;
                TurnState state;
                // TryGetValue rather than GetState, so that state and panels are only ever created
                // by TurnPrefix.
                if (__instance != human ||
                    !States.TryGetValue(screen.GetInstanceID(), out state) ||
                    state.CurrentPlayer == null ||
                    (buttons = TubSelectablesField.GetValue(__instance) as MMButton[]) == null ||
                    buttons.Length == 0 ||
                    FinishTubSelectionMethod == null)
                {
                    return true;
                }
                __result = SafeSelectTub(__instance, dice, buttons, state);
                return false;
            }
            catch (Exception ex)
            {
                KnucklebonesCoopPlugin.Log.LogWarning($"[Knucklebones8P] Safe die placement could not start; vanilla placement restored: {ex.GetType().Name}: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Limits navigator input to the assigned player and adds click handlers to the column
        /// buttons. It then waits up to 10 seconds of unscaled time, so timeScale changes neither
        /// stretch nor shrink the limit. On timeout it places the die in the focused column, or
        /// else in the default one. After that it removes its handlers and lets the game's
        /// FinishTubSelection animate the placement.
        /// </summary>
        private static IEnumerator SafeSelectTub(KBPlayer board, Dice dice, MMButton[] buttons, TurnState state)
        {
            var selection = new SelectionResult();
            var handlers = new UnityAction[buttons.Length];
            bool cleaned = false;
            // Captured once so the timeout message names the player who held this turn, even if
            // TurnPrefix changes state.CurrentPlayer in the meantime.
            var assignedPlayer = state.CurrentPlayer;
            try
            {
                var navigator = MonoSingleton<UINavigatorNew>.Instance;
                if (navigator != null) navigator.AllowInputOnlyFromPlayer = assignedPlayer;

                for (int i = 0; i < buttons.Length; i++)
                {
                    // A for-loop variable is shared across iterations, so without this copy every
                    // handler would see the final value of i.
                    int capturedIndex = i;
                    var button = buttons[i];
                    if (button == null) continue;
                    // A column with three dice is disabled up front; TryChoose checks the same
                    // limit again when a click arrives.
                    button.interactable = BoardColumnAvailable(board, i);
                    handlers[i] = delegate { TryChoose(board, capturedIndex, selection); };
                    button.onClick.AddListener(handlers[i]);
                }

                int defaultColumn = FindDefaultColumn(board);
                if (navigator != null && defaultColumn >= 0 && defaultColumn < buttons.Length && buttons[defaultColumn] != null)
                    navigator.NavigateToNew(buttons[defaultColumn]);

                float deadline = Time.unscaledTime + 10f;
                while (!selection.Chosen && Time.unscaledTime < deadline) yield return null;
                if (!selection.Chosen)
                {
                    int currentColumn = ResolveCurrentColumn(buttons, navigator);
                    // If both attempts fail, for example because every column is full and
                    // FindDefaultColumn gives -1, selection.Tub stays null and no die is placed.
                    if (!TryChoose(board, currentColumn, selection)) TryChoose(board, FindDefaultColumn(board), selection);
                    int timeoutSlot = GetPlayerSlot(assignedPlayer);
                    KnucklebonesCoopPlugin.Log.LogWarning($"[Knucklebones8P] P{timeoutSlot + 1} timed out; the die was placed automatically.");
                }

                // Handlers are removed before the placement animation, and the flag stops the
                // finally block from removing them twice.
                CleanupButtons(buttons, handlers);
                cleaned = true;
                if (navigator != null) navigator.Clear();
                if (selection.Tub != null)
                {
                    // FinishTubSelection is private on KBPlayerBase, so it is invoked by
                    // reflection. If it does not yield an IEnumerator, the die is added to the tub
                    // directly.
                    var finish = FinishTubSelectionMethod.Invoke(board, new object[] { dice, selection.Tub }) as IEnumerator;
                    if (finish != null) yield return finish;
                    else yield return selection.Tub.AddDice(dice);
                }
            }
            finally
            {
                // Reached when the iterator is disposed early or an exception escapes, so that
                // listeners are not left on the buttons.
                if (!cleaned) CleanupButtons(buttons, handlers);
            }
        }

        /// <summary>
        /// The first successful call wins; every later call returns false because Chosen is already
        /// set. Indices of -1 from the column lookups fail the range check. A tub holding two dice
        /// passes only if its own TrySelectTub also agrees.
        /// </summary>
        private static bool TryChoose(KBPlayer board, int index, SelectionResult selection)
        {
            if (selection.Chosen || index < 0 || index >= board.DiceTubs.Count) return false;
            var tub = board.DiceTubs[index];
            if (tub == null || tub.Dice.Count >= 3 || !tub.TrySelectTub()) return false;
            selection.Tub = tub;
            selection.Chosen = true;
            return true;
        }

        private static bool BoardColumnAvailable(KBPlayer board, int index)
        {
            // A column holds at most three dice; the bounds and null checks let callers pass any
            // index.
            return index >= 0 && index < board.DiceTubs.Count && board.DiceTubs[index] != null && board.DiceTubs[index].Dice.Count < 3;
        }

        /// <summary>
        /// Prefers the middle column (index 1), then the leftmost open one, and returns -1 when
        /// every column is full.
        /// </summary>
        private static int FindDefaultColumn(KBPlayer board)
        {
            if (BoardColumnAvailable(board, 1)) return 1;
            for (int i = 0; i < board.DiceTubs.Count; i++) if (BoardColumnAvailable(board, i)) return i;
            return -1;
        }

        /// <summary>
        /// Reads the navigator's private focused selectable and maps it to a column by reference
        /// identity. It returns -1 when the navigator or the field is missing, or when focus is not
        /// on a column button.
        /// </summary>
        private static int ResolveCurrentColumn(MMButton[] buttons, UINavigatorNew navigator)
        {
            if (navigator == null || CurrentSelectableField == null) return -1;
            var current = CurrentSelectableField.GetValue(navigator);
            for (int i = 0; i < buttons.Length; i++) if (ReferenceEquals(buttons[i], current)) return i;
            return -1;
        }

        /// <summary>
        /// Disables every button but removes only the listeners this code added, so the game's own
        /// onClick listeners stay attached.
        /// </summary>
        private static void CleanupButtons(MMButton[] buttons, UnityAction[] handlers)
        {
            if (buttons == null) return;
            for (int i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                if (button == null) continue;
                button.interactable = false;
                if (handlers != null && i < handlers.Length && handlers[i] != null) button.onClick.RemoveListener(handlers[i]);
            }
        }

        /// <summary>
        /// Runs before the screen's hide animation and drops the panel and state. A later match on
        /// the same screen then starts the rotation at index 0 with a new panel.
        /// </summary>
        internal static void CleanupPrefix(KBGameScreen __instance)
        {
            if (__instance == null) return;
            TurnState state;
            int id = __instance.GetInstanceID();
            if (States.TryGetValue(id, out state)) { state.Panel.Destroy(); States.Remove(id); }
        }

        /// <summary>
        /// Returns false in every case, exceptions included, so the core's prefix never runs.
        /// Instead it invokes the core's emergency Tick, clears its podium-owner dictionary and
        /// resets a flag. Each lookup is cached once found and retried on later calls while it is
        /// still null.
        /// </summary>
        internal static bool CorePrototypePrefix()
        {
            try
            {
                if (_emergencyTick == null)
                {
                    var emergency = AccessTools.TypeByName("COTLMultiplayerExpansion.CoopEmergencyEscape");
                    _emergencyTick = emergency == null ? null : AccessTools.Method(emergency, "Tick");
                }
                if (_podiumOwnersField == null || _faithAmmoDumpedField == null)
                {
                    var patches = AccessTools.TypeByName("COTLMultiplayerExpansion.Patches");
                    if (patches != null)
                    {
                        _podiumOwnersField = AccessTools.Field(patches, "_podiumOwnerSlotByInstanceId");
                        _faithAmmoDumpedField = AccessTools.Field(patches, "_faithAmmoDumped");
                    }
                }
                if (_emergencyTick != null) _emergencyTick.Invoke(null, null);
                var podiumOwners = _podiumOwnersField == null ? null : _podiumOwnersField.GetValue(null) as System.Collections.IDictionary;
                if (podiumOwners != null) podiumOwners.Clear();
                // Re-arms the core's one-time faith-ammo dump; the field is a bool.
                if (_faithAmmoDumpedField != null) _faithAmmoDumpedField.SetValue(null, false);
            }
            catch { }
            // Logged only once per session, because this prefix fires on every call of the patched
            // core method.
            if (!_loggedCoreBypass)
            {
                _loggedCoreBypass = true;
                KnucklebonesCoopPlugin.Log.LogInfo("[Knucklebones8P] Replaced the obsolete multi-die core prototype with safe housekeeping.");
            }
            return false;
        }

        /// <summary>
        /// Requires co-op to be active, a player list to exist and both required fields to be
        /// resolved. A screen already in the game's own co-op mode is left to vanilla; if the
        /// _isCoop field cannot be found, the screen is treated as not being in that mode.
        /// </summary>
        private static bool CanUseTeamTurns(KBGameScreen screen)
        {
            if (screen == null || !CoopManager.CoopActive || PlayerFarming.players == null || HumanBoardField == null || TubSelectablesField == null) return false;
            return IsVanillaCoopField == null || !(bool)IsVanillaCoopField.GetValue(screen);
        }

        private static TurnState GetState(KBGameScreen screen)
        {
            int id = screen.GetInstanceID();
            TurnState state;
            if (!States.TryGetValue(id, out state))
            {
                state = new TurnState { Panel = TurnIndicatorPanel.Create(screen, AnnouncementTextField) };
                States[id] = state;
            }
            return state;
        }

        /// <summary>
        /// Skips null and inactive players and keeps only the first player found for each slot, so
        /// the Lamb and a player with ID 0 count once. It then sorts by slot: a list of slot 3,
        /// Lamb, slot 1 becomes Lamb (0), slot 1, slot 3.
        /// </summary>
        private static List<PlayerFarming> GetActivePlayers()
        {
            var result = new List<PlayerFarming>();
            var used = new HashSet<int>();
            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                var player = PlayerFarming.players[i];
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;
                int slot = GetPlayerSlot(player);
                if (slot >= 0 && slot <= 7 && used.Add(slot)) result.Add(player);
            }
            result.Sort(delegate(PlayerFarming left, PlayerFarming right) { return GetPlayerSlot(left).CompareTo(GetPlayerSlot(right)); });
            return result;
        }

        /// <summary>
        /// The Lamb is always slot 0; others use playerID clamped to 0–7, so ID 9 maps to 7. A null
        /// player also maps to 0.
        /// </summary>
        private static int GetPlayerSlot(PlayerFarming player)
        {
            if (player == null) return 0;
            return player.isLamb ? 0 : Mathf.Clamp(player.playerID, 0, 7);
        }
    }

    /// <summary>
    /// Rotation state for one screen. CurrentPlayer is null during the opponent's turn and is the
    /// assigned player during a human-board turn.
    /// </summary>
    internal sealed class TurnState
    {
        internal int NextPlayerIndex;
        internal PlayerFarming CurrentPlayer;
        internal TurnIndicatorPanel Panel;
    }

    /// <summary>
    /// A reference type, so the click delegates, TryChoose and the waiting coroutine all read and
    /// write the same result. Chosen becomes true only together with a non-null Tub.
    /// </summary>
    internal sealed class SelectionResult
    {
        internal bool Chosen;
        internal KBDiceTub Tub;
    }

    internal sealed class TurnIndicatorPanel
    {
        /// <summary>
        /// Indexed by slot 0–7; ShowPlayer clamps the slot into this range.
        /// </summary>
        private static readonly Color[] PlayerColors = {
            new Color(0.95f, 0.22f, 0.22f), new Color(0.62f, 0.35f, 0.95f), new Color(1f, 0.58f, 0.12f), new Color(0.35f, 0.68f, 1f),
            new Color(0.25f, 0.92f, 0.38f), new Color(1f, 0.84f, 0.18f), new Color(0.15f, 0.9f, 1f), new Color(1f, 0.35f, 0.74f)
        };
        private GameObject _root;
        private TextMeshProUGUI _turnText;

        internal static TurnIndicatorPanel Create(KBGameScreen screen, FieldInfo announcementTextField)
        {
            var panel = new TurnIndicatorPanel();
            panel.Build(screen, announcementTextField);
            return panel;
        }

        /// <summary>
        /// Parents the panel to the nearest Canvas, or to the screen itself. It anchors the panel
        /// at the right-middle edge, 28 units in and 35 below centre, at a size of 250 by 94.
        /// Raycasts are off and the CanvasGroup is not interactable, so the panel never takes
        /// clicks meant for the columns. It uses the announcement text's font when one is found and
        /// starts hidden.
        /// </summary>
        private void Build(KBGameScreen screen, FieldInfo announcementTextField)
        {
            var canvas = screen.GetComponentInParent<Canvas>();
            var parent = canvas != null ? canvas.transform : screen.transform;
            _root = new GameObject("COTLMP8 Knucklebones Active Player", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(CanvasGroup));
            _root.layer = screen.gameObject.layer;
            _root.transform.SetParent(parent, false);
            _root.transform.SetAsLastSibling();
            var rect = _root.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f); rect.anchorMax = new Vector2(1f, 0.5f); rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-28f, -35f); rect.sizeDelta = new Vector2(250f, 94f);
            var background = _root.GetComponent<Image>(); background.color = new Color(0.025f, 0.020f, 0.025f, 0.88f); background.raycastTarget = false;
            var outline = _root.AddComponent<Outline>(); outline.effectColor = new Color(0.72f, 0.63f, 0.43f, 0.75f); outline.effectDistance = new Vector2(2f, -2f);
            outline.useGraphicAlpha = true;
            var group = _root.GetComponent<CanvasGroup>(); group.interactable = false; group.blocksRaycasts = false;
            var font = TMP_Settings.defaultFontAsset;
            if (announcementTextField != null)
            {
                var announcement = announcementTextField.GetValue(screen) as TextMeshProUGUI;
                if (announcement != null && announcement.font != null) font = announcement.font;
            }
            _turnText = CreateText(_root.transform, "Turn", font, 32f, FontStyles.Bold, TextAlignmentOptions.Center);
            SetRect(_turnText.rectTransform, new Vector2(0f, -8f), new Vector2(235f, 40f));
            var help = CreateText(_root.transform, "Help", font, 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            SetRect(help.rectTransform, new Vector2(0f, -51f), new Vector2(235f, 26f));
            help.text = "PLACE THE DIE";
            help.color = new Color(0.9f, 0.86f, 0.72f);
            SetVisible(false);
        }

        /// <summary>
        /// Slot 2, for example, shows "P3  TURN" in the third colour. Moving the panel to the last
        /// sibling keeps it above UI added after it was built.
        /// </summary>
        internal void ShowPlayer(int slot)
        {
            if (_root == null || _turnText == null) return;
            slot = Mathf.Clamp(slot, 0, PlayerColors.Length - 1);
            _turnText.text = "P" + (slot + 1) + "  TURN";
            _turnText.color = PlayerColors[slot];
            SetVisible(true);
            _root.transform.SetAsLastSibling();
        }

        internal void SetVisible(bool visible) { if (_root != null) _root.SetActive(visible); }

        /// <summary>
        /// Clearing _root makes later ShowPlayer and SetVisible calls do nothing.
        /// </summary>
        internal void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        /// <summary>
        /// Word wrapping is off and overflow is allowed, so long text runs past its box rather than
        /// breaking onto a new line or being cut off.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform parent, string name, TMP_FontAsset font, float fontSize, FontStyles style, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)); go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>(); text.raycastTarget = false; text.font = font; text.fontSize = fontSize; text.fontStyle = style;
            text.alignment = alignment; text.enableWordWrapping = false; text.overflowMode = TextOverflowModes.Overflow; return text;
        }

        /// <summary>
        /// Anchors and pivots at the top centre of the parent, so a negative y moves the text down
        /// from the panel's top edge.
        /// </summary>
        private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 1f); rect.anchorMax = new Vector2(0.5f, 1f); rect.pivot = new Vector2(0.5f, 1f); rect.anchoredPosition = position; rect.sizeDelta = size;
        }
    }
}
