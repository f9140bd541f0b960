/*
 * Adds a component to the cult-name menu so that Enter, or the accept button of any active coop
 * player, confirms the name by calling the menu's private confirm handler through reflection.
 * Attach adds it once per menu, sets a short delay before input counts, and in coop restarts game
 * time and the simulation. Update polls input every frame and confirms only when the name field
 * holds non-blank text.
 */
using System;
using HarmonyLib;
using Lamb.UI;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    internal sealed class CultNameAcceptFallback : MonoBehaviour
    {
        /// <summary>
        /// Null when the method cannot be found, and Update then does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Confirm =
            AccessTools.Method(typeof(UICultNameMenuController), "OnConfirmButtonClicked");
        private static readonly System.Reflection.FieldInfo NameInput =
            AccessTools.Field(typeof(UICultNameMenuController), "_nameInputField");
        private UICultNameMenuController _menu;
        private float _acceptAllowedAt;
        internal static void Attach(UICultNameMenuController menu)
        {
            if (menu == null || menu.GetComponent<CultNameAcceptFallback>() != null) return;
            CultNameAcceptFallback guard = menu.gameObject.AddComponent<CultNameAcceptFallback>();
            guard._menu = menu;
            // Unscaled time keeps this delay running even while timeScale is 0.
            guard._acceptAllowedAt = Time.unscaledTime + 0.35f;
            if (CoopManager.CoopActive)
            {
                Time.timeScale = 1f;
                SimulationManager.UnPause();
            }
        }
        private void Update()
        {
            if (_menu == null || Confirm == null || Time.unscaledTime < _acceptAllowedAt) return;
            bool accepted = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (!accepted && CoopManager.CoopActive && PlayerFarming.players != null)
            {
                foreach (PlayerFarming farmer in PlayerFarming.players)
                {
                    if (farmer == null || farmer.gameObject == null || !farmer.gameObject.activeInHierarchy) continue;
                    // A failing lookup for one player is swallowed so the remaining players are
                    // still checked.
                    try { if (InputManager.UI.GetAcceptButtonDown(farmer)) { accepted = true; break; } } catch { }
                }
            }
            if (!accepted) return;
            try
            {
                object input = NameInput == null ? null : NameInput.GetValue(_menu);
                System.Reflection.PropertyInfo textProperty = input == null ? null : input.GetType().GetProperty("text");
                // The text is read through a property named "text"; missing, empty or
                // whitespace-only text such as "   " skips the confirm.
                if (!string.IsNullOrWhiteSpace(textProperty == null ? null : textProperty.GetValue(input, null) as string))
                {
                    // Set before Invoke, so a second press within one second does not confirm
                    // again, even if Invoke throws.
                    _acceptAllowedAt = Time.unscaledTime + 1.0f;
                    Confirm.Invoke(_menu, null);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[QoL] Cult-name Enter fallback failed: " + ex.Message); }
        }
    }
}
