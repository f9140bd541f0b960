/*
 * Adds a difficulty selector row to the pause menu by cloning the coop button, and stores the
 * chosen level, 0 to 3, in PlayerPrefs. EightPlayerDifficultyMenu.Attach places the copy next to
 * the original, strips its handlers and hands it to EightPlayerDifficultyButton. That component
 * changes the level on a click, or on a left or right push while the row is selected. Every read
 * and write goes through GetMode and SetMode, so the stored value is the only shared state, and
 * the label is redrawn from it each frame.
 */
using System.Reflection;
using System;
using HarmonyLib;
using Lamb.UI;
using Lamb.UI.PauseMenu;
using src.UINavigator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion;

internal sealed class EightPlayerDifficultyButton : MonoBehaviour
{
    private MMButton _button;
    private TextMeshProUGUI _label;
    private bool _selected;
    /// <summary>
    /// Becomes false after a push changes the mode, and true again once the axis drops below 0.2 or
    /// the button loses selection.
    /// </summary>
    private bool _axisReady = true;

    public void Initialise(MMButton button, TextMeshProUGUI label)
    {
        _button = button; _label = label;
        // A click always steps forward, wrapping from EXTREME back to EASY.
        _button.onClick.AddListener(() => ChangeMode(1));
        // += appends to whatever handlers are already on the button instead of replacing
        // them.
        _button.OnSelected += delegate { _selected = true; };
        _button.OnDeselected += delegate { _selected = false; _axisReady = true; };
        RefreshLabel();
    }

    private void Update()
    {
        // The label is redrawn every frame, even when the row is not selected, so the text follows
        // the stored value.
        RefreshLabel();
        if (!_selected) return;
        // Reads the axis of the player the navigator currently limits input to, or passes null
        // when no navigator exists.
        PlayerFarming player = MonoSingleton<UINavigatorNew>.Instance != null ? MonoSingleton<UINavigatorNew>.Instance.AllowInputOnlyFromPlayer : null;
        float axis = InputManager.UI.GetHorizontalAxis(player);
        // The gap between 0.2 and 0.55 is hysteresis: a push of 0.6 changes the mode once, and
        // another change needs the axis to fall below 0.2 first, while values in between do
        // nothing.
        if (Mathf.Abs(axis) < 0.2f) { _axisReady = true; return; }
        if (_axisReady && Mathf.Abs(axis) > 0.55f) { _axisReady = false; ChangeMode(axis > 0 ? 1 : -1); }
    }

    private void ChangeMode(int direction)
    {
        // Adding 4 keeps the sum non-negative before the modulo: EASY (0) going left gives (0 - 1
        // + 4) % 4 = 3, EXTREME, and EXTREME going right gives 8 % 4 = 0.
        int next = (EightPlayerDifficultyMenu.GetMode() + direction + 4) % 4;
        EightPlayerDifficultyMenu.SetMode(next);
        RefreshLabel();
        UIManager.PlayAudio("event:/ui/change_selection");
        Plugin.Log.LogInfo("[8PDifficulty] Changed to " + EightPlayerDifficultyMenu.GetModeName(next));
    }

    private void RefreshLabel()
    {
        if (_label != null)
        {
            _label.text = "8P DIFFICULTY: " + EightPlayerDifficultyMenu.GetModeName(EightPlayerDifficultyMenu.GetMode());
            _label.enableAutoSizing = true;
            _label.fontSizeMin = 15f;
        }
    }
}

/// <summary>
/// Adds a native-looking pause-menu difficulty control.
/// Left and right cycle EASY -> NORMAL -> HARD -> EXTREME.
/// </summary>
internal static class EightPlayerDifficultyMenu
{
    /// <summary>
    /// These private pause-menu fields are read by reflection, and if the coop button field is not
    /// found, Attach does nothing.
    /// </summary>
    private static readonly FieldInfo CoopButtonField = AccessTools.Field(typeof(UIPauseMenuController), "_coopButton");
    private static readonly FieldInfo CoopButtonTextField = AccessTools.Field(typeof(UIPauseMenuController), "_coopButtonText");
    internal const string PlayerPrefsKey = "COTLMP.8PDifficulty";

    public static void Attach(UIPauseMenuController pauseMenu)
    {
        if (pauseMenu == null || CoopButtonField == null)
            return;

        MMButton sourceButton = CoopButtonField.GetValue(pauseMenu) as MMButton;
        if (sourceButton == null || sourceButton.transform.parent == null)
        {
            Plugin.Log.LogWarning("[8PDifficulty] Pause menu button template was unavailable");
            return;
        }
        // The name check stops a second copy when Attach runs again on a pause menu that already
        // has the row. The row sits beside the coop button, which may be nested in a layout
        // container, so the check looks under the button's parent.
        if (sourceButton.transform.parent.Find("COTLMP 8P Difficulty Button") != null)
            return;

        try
        {
            // The clone inherits the coop button's visuals and layout components, and the sibling
            // index places it directly after the original in the same container.
            GameObject clone = UnityEngine.Object.Instantiate(sourceButton.gameObject, sourceButton.transform.parent);
            clone.name = "COTLMP 8P Difficulty Button";
            clone.transform.SetSiblingIndex(sourceButton.transform.GetSiblingIndex() + 1);

            MMButton button = clone.GetComponent<MMButton>();
            if (button == null)
            {
                // Without an MMButton the clone cannot act as a selector, so it is removed.
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // Replaces the click event and clears each delegate field, so the clone responds only
            // to the handlers Initialise adds and not to anything carried over from the coop
            // button.
            button.onClick = new Button.ButtonClickedEvent();
            button.OnSelected = null;
            button.OnDeselected = null;
            button.OnConfirmDenied = null;
            button.OnPointerEntered = null;
            button.OnPointerExited = null;
            button.OnTryNavigateLeft = null;
            button.OnTryNavigateRight = null;

            TextMeshProUGUI label = FindClonedLabel(pauseMenu, clone);
            clone.AddComponent<EightPlayerDifficultyButton>().Initialise(button, label);

            RectTransform container = clone.transform.parent as RectTransform;
            // Forces the parent layout to place the new row now rather than on a later layout
            // pass.
            if (container != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(container);

            Plugin.Log.LogInfo("[8PDifficulty] Added pause-menu selector: " + GetModeName(GetMode()));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[8PDifficulty] Could not add pause-menu selector: " + ex.Message);
        }
    }

    private static TextMeshProUGUI FindClonedLabel(UIPauseMenuController pauseMenu, GameObject clone)
    {
        // Child names carry over to the clone, so the match is the clone child whose name equals
        // the coop label's. If none matches or the field is unreadable, the first text component
        // in the clone is used, inactive ones included, and null if there is none.
        TextMeshProUGUI originalLabel = CoopButtonTextField != null ? CoopButtonTextField.GetValue(pauseMenu) as TextMeshProUGUI : null;
        TextMeshProUGUI[] clonedLabels = clone.GetComponentsInChildren<TextMeshProUGUI>(true);
        if (originalLabel != null)
        {
            foreach (TextMeshProUGUI label in clonedLabels)
                if (label != null && label.gameObject.name == originalLabel.gameObject.name)
                    return label;
        }
        return clonedLabels.Length > 0 ? clonedLabels[0] : null;
    }

    internal static int GetMode()
    {
        // Defaults to 1 (NORMAL) when nothing is stored, and stored values outside 0 to 3 are
        // clamped, so 7 reads as 3.
        return Mathf.Clamp(PlayerPrefs.GetInt(PlayerPrefsKey, 1), 0, 3);
    }

    internal static void SetMode(int mode)
    {
        PlayerPrefs.SetInt(PlayerPrefsKey, Mathf.Clamp(mode, 0, 3));
        // Writes to disk at once, so the choice is kept even if the game does not quit normally.
        PlayerPrefs.Save();
    }

    internal static string GetModeName(int mode)
    {
        // After clamping, the default branch is reached only by 1.
        switch (Mathf.Clamp(mode, 0, 3))
        {
            case 0: return "EASY";
            case 2: return "HARD";
            case 3: return "EXTREME";
            default: return "NORMAL";
        }
    }
}
