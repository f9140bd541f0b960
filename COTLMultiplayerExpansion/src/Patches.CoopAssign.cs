/*
 * Implements the co-op controller-assignment screen, goat removal and the first moments of a goat
 * spawn, for up to eight slots (0 to 7), using Rewired players and the game's CoopManager.
 * CoopAssign_OnEnable_Prefix grows the screen to eight option rows. On Steam and GOG, the
 * per-frame update prefix reads keyboard and joystick input, sets each row's selection and can
 * call the confirm method by reflection. ConfirmSpawnButtonPress first drops goats whose joystick
 * was moved to the Lamb side, then spawns a goat for each joystick moved to the goat side.
 * RemovePlayerFromMenu removes a goat on a manual request or when its slot lost its joystick. The
 * removal paths share per-slot caches keyed by playerID and a `_removingPlayer` guard that a
 * two-second timer clears.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Lamb.UI;
using Rewired;
using Unify;
using Unify.Input;
using UnityEngine;
using UnityEngine.SceneManagement;
using Spine;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Reads the screen's private fields by reflection and pairs joystick i with option row i,
        /// the same pairing the update prefix uses. It returns true, so the game's own handler
        /// runs, only when the option fields are missing or the gamepad array is null. Otherwise it
        /// returns false: it either swallows the press or reassigns controllers, spawns goats and
        /// hides the screen.
        /// </summary>
        public static bool ConfirmSpawnButtonPress(UICoopAssignController __instance)
        {
            // Fields are looked up by name on every call, and a null FieldInfo means the field is
            // absent. Only the two option fields are required. The buffer and lock checks are
            // skipped when their fields are missing.
            var gamepadOptionsField = typeof(UICoopAssignController).GetField("displayedConnectedGamepads",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var keyboardOptionField = typeof(UICoopAssignController).GetField("keyboardInputOption",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var spawnBufferTimeField = typeof(UICoopAssignController).GetField("preventSpawnBufferTime",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var confirmLockField = typeof(UICoopAssignController).GetField("confirmLock",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // Without the option rows no joystick can be matched to a selection, so the press is
            // passed back to the game's method.
            if (gamepadOptionsField == null || keyboardOptionField == null)
            {
                Plugin.Log.LogError("Reflection failed");
                return true;
            }

            if (spawnBufferTimeField != null)
            {
                // The field holds the real time of the last selection change, which
                // SetCoopAssignPreventSpawnBuffer stamps. A confirm within 0.25 s of that is
                // ignored. For example, a change at 10.00 and a confirm at 10.20 is rejected
                // because 10.20 < 10.25.
                var spawnBufferStartedAt = (float)spawnBufferTimeField.GetValue(__instance);
                if (Time.realtimeSinceStartup < spawnBufferStartedAt + 0.25f)
                    return false;
            }

            if (confirmLockField != null)
            {
                // The flag is set on the first press that gets past the buffer. Later calls on the
                // same instance return here unless something else resets the flag.
                if ((bool)confirmLockField.GetValue(__instance))
                    return false;
                confirmLockField.SetValue(__instance, true);
            }

            var options = gamepadOptionsField.GetValue(__instance) as CoopAssignInputOption[];
            if (options == null) return true;

            // This value is only logged. It is computed again before the second pass, because the
            // first pass can remove goats and change the count.
            int nextSlot = PlayerFarming.playersCount;
            if (nextSlot < 1)
                nextSlot = 1;

            Plugin.Log.LogInfo(string.Format("ConfirmSpawnButtonPress: nextSlot={0}, players={1}",
                nextSlot, PlayerFarming.playersCount));

            // Ensure keyboard is assigned to Lamb before reassigning controllers
            EnforceKeyboardOwnership();

            // The joystick list is copied once so that both passes index the same order while
            // controllers are being moved between Rewired players.
            var joysticks = new System.Collections.Generic.List<Rewired.Joystick>(ReInput.controllers.Joysticks);

            // First pass: handle joysticks moving back to Lamb side (goat->0)
            for (int i = 0; i < options.Length && i < joysticks.Count; i++)
            {
                var opt = options[i];
                // Only rows set to -1 (the Lamb side) are handled here. CoopAssign_OnShowStarted
                // maps ownership by player 0 to -1 and any other ownership to 1.
                if (opt == null || !opt.gameObject.activeSelf || opt.selection != -1)
                    continue;

                var joystick = joysticks[i];
                if (joystick == null) continue;

                // Slots 1 to 7 are searched for the Rewired player holding this joystick. At most
                // one goat is removed per joystick, because the loop breaks after a removal.
                for (int pid = 1; pid < 8; pid++)
                {
                    var player = Unify.Input.RewiredInputManager.GetPlayer(pid);
                    if (!player.controllers.ContainsController(joystick)) continue;

                    // A slot that holds the joystick but has no active non-Lamb PlayerFarming with
                    // that ID is skipped. The joystick is then treated as still on the goat side
                    // below.
                    PlayerFarming pf = null;
                    foreach (var c in PlayerFarming.players)
                    {
                        if (!c.isLamb && c.playerID == pid && c.gameObject.activeSelf)
                        { pf = c; break; }
                    }
                    if (pf == null) continue;

                    Plugin.Log.LogInfo(string.Format("Joystick [{0}] moved to Lamb side — removing goat slot {1} (dropout)",
                        i, pid));

                    int oldId = pf.playerID;
                    // Per-slot bookkeeping is cleared before the player object is removed, so
                    // spawn and visual code no longer treat this slot as pending or cached. The
                    // same cleanup appears in RemovePlayerFromMenu.
                    MarkDesiredExtraSlot(oldId, false);

                    // Drop cached state for this slot
                    _pendingSpawnSlots.Remove(oldId);
                    _pendingSpawnUseAnimation.Remove(oldId);
                    if (_cachedSprites.ContainsKey(oldId)) _cachedSprites.Remove(oldId);
                    if (_cachedTextImages.ContainsKey(oldId)) _cachedTextImages.Remove(oldId);
                    if (_cachedHaloSR.ContainsKey(oldId)) _cachedHaloSR.Remove(oldId);
                    if (_cachedHaloSprites.ContainsKey(oldId)) _cachedHaloSprites.Remove(oldId);
                    _haloLogged.Remove(oldId);

                    // While this guard is true, RemovePlayerFromMenu returns early, so a
                    // disconnect-driven removal cannot run on top of this one.
                    _removingPlayer = true;
                    CoopManager.AddtionalUser = null;

                    // Detach vanilla coop delegates before removing the player
                    UnhookVanillaCoopDelegates();

                    CoopManager.Instance.RemoveCoopPlayer(pf, true, false, true);

                    // The overlay is destroyed only if it exists, but its dictionary key is always
                    // dropped, even when the stored value was null.
                    if (_extraHeartBars.TryGetValue(oldId, out var bar) && bar != null)
                    {
                        UnityEngine.Object.Destroy(bar);
                    }
                    _extraHeartBars.Remove(oldId);

                    // Each remaining goat's health HUD is initialised again, so the HUD reflects
                    // the reduced set of players.
                    if (PlayerFarming.playersCount > 1 && HUD_Manager.Instance != null)
                    {
                        foreach (var farmer in PlayerFarming.players)
                        {
                            if (!farmer.isLamb)
                                HUD_Manager.Instance.healthManager.Init(farmer);
                        }
                    }

                    int remainingGoats = 0;
                    foreach (var c in PlayerFarming.players) { if (!c.isLamb) remainingGoats++; }
                    // When no goat is left, input goes back to solo play, user 1 is disengaged,
                    // coop is switched off and the difficulty is reloaded.
                    if (remainingGoats <= 0)
                    {
                        UICoopAssignController.SetInputForSoloPlay();
                        UserHelper.DisengagePlayer(1);
                        CoopManager.CoopActive = false;
                        CoopManager.EnableCoopBlockers(false, true);
                        DifficultyManager.LoadCurrentDifficulty();
                    }
                    else
                    {
                        // When other goats remain, the removed slot's Rewired player loses all its
                        // joysticks. The list is copied because removing controllers while
                        // enumerating the live collection would change it.
                        var goatPlayer = Unify.Input.RewiredInputManager.GetPlayer(oldId);
                        if (goatPlayer != null)
                        {
                            foreach (var goatJoystick in new System.Collections.Generic.List<Rewired.Joystick>(
                                goatPlayer.controllers.Joysticks))
                            {
                                goatPlayer.controllers.RemoveController(goatJoystick);
                            }
                        }
                        EnforceKeyboardOwnership();
                        CoopManager.RefreshCoopPlayerRewired();
                    }
                    // The guard is released after two seconds through the game's timer, not at the
                    // end of this method.
                    GameManager.GetInstance().WaitForSeconds(2f, () => {
                        _removingPlayer = false;
                        Plugin.Log.LogInfo("Dropout remove guard released");
                    });
                    break;
                }

                // Joysticks no longer owned by any goat slot are assigned to Lamb
                bool stillOnGoatSide = false;
                // This runs whether or not a goat was removed. A joystick still held by some slot
                // 1 to 7, including a slot with no live goat, stays where it is.
                for (int pid = 1; pid < 8; pid++)
                {
                    var player = Unify.Input.RewiredInputManager.GetPlayer(pid);
                    if (player.controllers.ContainsController(joystick))
                    { stillOnGoatSide = true; break; }
                }
                if (!stillOnGoatSide)
                {
                    // The joystick is stripped from every goat slot and added to player 0 only
                    // when player 0 does not already have it, so it is never added twice.
                    for (int pid = 1; pid < 8; pid++)
                        Unify.Input.RewiredInputManager.GetPlayer(pid).controllers.RemoveController(joystick);

                    if (!Unify.Input.RewiredInputManager.GetPlayer(0).controllers.ContainsController(joystick))
                        Unify.Input.RewiredInputManager.GetPlayer(0).controllers.AddController(joystick, true);

                    Plugin.Log.LogInfo(string.Format("Joystick [{0}] assigned to Lamb (slot 0)", i));
                }
            }

            // Second pass: handle joysticks moving to Goat side (0->goat)
            nextSlot = PlayerFarming.playersCount;
            // The search starts from the player count. For example, with the Lamb plus one goat in
            // slot 2 the count is 2, slot 2 is taken, and the loop below moves on to slot 3.
            if (nextSlot < 1)
                nextSlot = 1;
            for (int i = 0; i < options.Length && i < joysticks.Count; i++)
            {
                // A goat removed from a lower slot leaves the count on a slot still in use, so
                // used slots are skipped.
                while (nextSlot < 8 && FindActivePlayerBySlot(nextSlot) != null) nextSlot++;
                // Once slots up to 7 are all taken, the remaining goat-side joysticks are left
                // unassigned for this press.
                if (nextSlot >= 8) break;

                var opt = options[i];
                // Only rows set to 1 (the goat side) spawn a player. The slot search above runs
                // even for rows that are then skipped.
                if (opt == null || !opt.gameObject.activeSelf || opt.selection != 1)
                    continue;

                opt.inputLock = false;
                var joystick = joysticks[i];
                if (joystick == null) continue;

                // A joystick already driving a live goat is skipped, so confirming again with
                // unchanged rows does not spawn a duplicate.
                bool alreadyInGoat = false;
                for (int pid = 1; pid < 8; pid++)
                {
                    var player = Unify.Input.RewiredInputManager.GetPlayer(pid);
                    if (!player.controllers.ContainsController(joystick)) continue;
                    PlayerFarming pf = null;
                    foreach (var c in PlayerFarming.players)
                    {
                        if (!c.isLamb && c.playerID == pid && c.gameObject.activeSelf)
                        { pf = c; break; }
                    }
                    if (pf != null)
                    { alreadyInGoat = true; Plugin.Log.LogInfo(string.Format("Joystick [{0}] already active goat slot {1}, skipping", i, pid)); break; }
                }
                if (alreadyInGoat) continue;

                // The joystick is removed from every player 0 to 7, including the Lamb, before it
                // is given to the new slot, so it ends up with a single owner.
                for (int pid = 0; pid < 8; pid++)
                    Unify.Input.RewiredInputManager.GetPlayer(pid).controllers.RemoveController(joystick);

                var newGoatPlayer = Unify.Input.RewiredInputManager.GetPlayer(nextSlot);
                newGoatPlayer.controllers.AddController(joystick, true);
                EnsureVJoyMapForPlayer(newGoatPlayer, joystick, "ConfirmSpawnButtonPress");

                Plugin.Log.LogInfo(string.Format("Joystick [{0}] -> new goat slot {1}", i, nextSlot));

                MarkDesiredExtraSlot(nextSlot, true);
                // Only slots 2 and up are marked as pending with no animation.
                // PlayerFarming_OnEnable_Prefix reads that false flag and hides the new goat's
                // mesh. SpawnCoopPlayer_Postfix clears any entries for slots below 2.
                if (nextSlot >= 2)
                {
                    _pendingSpawnSlots.Add(nextSlot);
                    _pendingSpawnUseAnimation[nextSlot] = false;
                }

                CoopManager.Instance.SpawnCoopPlayer(nextSlot, false);
                CoopManager.CoopActive = true;
                // After the increment, the while loop at the top of the next iteration moves past
                // any slot that is already in use.
                nextSlot++;
            }

            Plugin.Log.LogInfo("Spawn complete");
            __instance.Hide();
            return false;
        }

        /// <summary>
        /// Expands the screen to eight gamepad rows. It first grows the static previous-selection
        /// array to length 8, keeping the old values. It then clones the last existing row until
        /// there are eight rows. Clones start hidden, and the update prefix shows a row only when
        /// there is a joystick for it. Any exception is logged as a warning, and whatever was
        /// already assigned stays in place.
        /// </summary>
        public static void CoopAssign_OnEnable_Prefix(UICoopAssignController __instance)
        {
            GlobalMenuPermissionPanel.Attach(__instance);
            try
            {
                // CoopAssign_OnShowStarted writes to this array by joystick index, so it needs
                // valid indices 0 to 7.
                if (UICoopAssignController.displayedConnectedGamepadsPreviousSelection == null ||
                    UICoopAssignController.displayedConnectedGamepadsPreviousSelection.Length < 8)
                {
                    var old = UICoopAssignController.displayedConnectedGamepadsPreviousSelection;
                    var expanded = new int[8];
                    if (old != null)
                        Array.Copy(old, expanded, Math.Min(old.Length, expanded.Length));
                    UICoopAssignController.displayedConnectedGamepadsPreviousSelection = expanded;
                }

                var current = __instance.displayedConnectedGamepads;
                // Because the expanded array is stored back on the instance, a later enable sees
                // eight rows and does not clone again.
                if (current == null || current.Length == 0 || current.Length >= 8)
                    return;

                var template = current[current.Length - 1];
                if (template == null)
                {
                    Plugin.Log.LogWarning("[MP8] Could not expand controller assignment UI: template is null");
                    return;
                }

                var expandedOptions = new CoopAssignInputOption[8];
                Array.Copy(current, expandedOptions, current.Length);
                for (int slotIndex = current.Length; slotIndex < 8; slotIndex++)
                {
                    var clone = UnityEngine.Object.Instantiate(template, template.transform.parent);
                    clone.name = "Gamepad " + (slotIndex + 1) + " (COTLMP 8P)";
                    clone.gameObject.SetActive(false);
                    // Clones are placed in order directly after the template. For example, with
                    // four rows and the template at sibling index 3, slot 4 goes to index 4 and
                    // slot 7 goes to index 7.
                    clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + (slotIndex - current.Length) + 1);
                    expandedOptions[slotIndex] = clone;
                }

                __instance.displayedConnectedGamepads = expandedOptions;
                if (__instance.GamepadContentContainer != null)
                    __instance.GamepadContentContainer.localScale = Vector3.one * 0.75f;
                Plugin.Log.LogInfo("[MP8] Controller assignment UI expanded from " + current.Length + " to " + expandedOptions.Length + " gamepads");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP8] Controller assignment UI expansion failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the panel's verdict on whether this player may open the pause menu. A false
        /// result skips the game's menu.
        /// </summary>
        public static bool UIManager_ShowPauseMenu_Prefix(PlayerFarming playerFarming)
        {
            return GlobalMenuPermissionPanel.CanOpenGlobalMenu(playerFarming, "pause menu");
        }

        /// <summary>
        /// Uses the same permission check for the inventory/details menu, with a different label.
        /// </summary>
        public static bool UIManager_ShowDetailsMenu_Prefix(PlayerFarming playerFarming)
        {
            return GlobalMenuPermissionPanel.CanOpenGlobalMenu(playerFarming, "player inventory");
        }

        /// <summary>
        /// On platforms other than Steam and GOG this returns true and the game's update runs
        /// unchanged. On Steam and GOG it handles the whole frame: keyboard row, joystick rows,
        /// hiding unused rows, the spawn-button check and confirm input. It always returns false
        /// there, even after an exception.
        /// </summary>
        public static bool CoopAssign_UpdateDisplayedConnectedGamepads_Prefix(UICoopAssignController __instance)
        {
            if (UnifyManager.platform != UnifyManager.Platform.Steam && UnifyManager.platform != UnifyManager.Platform.GOG)
                return true;

            try
            {
                var options = __instance.displayedConnectedGamepads;
                if (options == null || options.Length == 0)
                    return false;

                var joysticks = new List<Joystick>(ReInput.controllers.Joysticks);
                // With no joysticks connected, the screen hides itself, except in the scene named
                // TestUIScene.
                if (joysticks.Count == 0)
                {
                    if (SceneManager.GetActiveScene().name != "TestUIScene")
                        __instance.Hide();
                    return false;
                }

                var keyboard = __instance.keyboardInputOption;
                if (keyboard != null)
                {
                    keyboard.gameObject.SetActive(true);
                    keyboard.SetpadNumDisplay(-1);
                    // A click (unless mouse toggling is disabled) or Space flips the keyboard row
                    // between sides. The left and right arrows set the side directly. Any change
                    // restarts the spawn buffer.
                    bool keyboardConfirm = ((Input.GetMouseButtonDown(0) && !__instance.mouseToggleDisabled) || Input.GetKeyDown(KeyCode.Space));
                    if ((keyboard.selection == 1 && keyboardConfirm) || Input.GetKeyDown(KeyCode.LeftArrow))
                    {
                        keyboard.SetSelection(-1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else if ((keyboard.selection == -1 && keyboardConfirm) || Input.GetKeyDown(KeyCode.RightArrow))
                    {
                        keyboard.SetSelection(1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else
                    {
                        keyboard.inputLock = false;
                    }
                }

                int detectedCount = joysticks.Count;
                // The number of rows is limited by the row count, eight and the number of detected
                // joysticks. For example, ten pads with eight rows gives eight rows, and the
                // warning is logged only once per session of this static flag.
                int controllerCount = Math.Min(options.Length, Math.Min(8, detectedCount));
                if (detectedCount > controllerCount && !_assignmentJoystickClampLogged)
                {
                    _assignmentJoystickClampLogged = true;
                    Plugin.Log.LogWarning(string.Format("[MP8] Assignment menu is using the first {0} of {1} detected joysticks", controllerCount, detectedCount));
                }

                for (int ji = 0; ji < controllerCount; ji++)
                {
                    var option = options[ji];
                    var joystick = joysticks[ji];
                    if (option == null || joystick == null) continue;

                    option.gameObject.SetActive(true);
                    option.SetpadNumDisplay(ji + 1);

                    // The D-pad element IDs are looked up by name on every frame. A result of -1
                    // means the element was not found, and the -1 checks below avoid reading a
                    // button that does not exist.
                    int leftNavigateId = GetControllerElementIdByIdentifierSafe(joystick, "D-Pad Left");
                    int rightNavigateId = GetControllerElementIdByIdentifierSafe(joystick, "D-Pad Right");
                    int ownerSlot = FindJoystickOwnerSlot(joystick);
                    // An unowned joystick has owner slot -1, so null is passed in place of a
                    // player.
                    EnsureVJoyMapForPlayer(ownerSlot >= 0 ? RewiredInputManager.GetPlayer(ownerSlot) : null, joystick, "AssignmentMenu");

                    const float StickThreshold = 0.8f;
                    // On a vJoy device any button press counts as "move right", but only right.
                    bool vJoyAnyButtonDown = IsVJoyJoystick(joystick) && joystick.GetAnyButtonDown();
                    bool navigateLeft = joystick.GetAxis(0) < -StickThreshold || (leftNavigateId >= 0 && joystick.GetButtonById(leftNavigateId)) || InputManager.UI.GetPageNavigateLeftDown(joystick);
                    bool navigateRight = vJoyAnyButtonDown || joystick.GetAxis(0) > StickThreshold || (rightNavigateId >= 0 && joystick.GetButtonById(rightNavigateId)) || InputManager.UI.GetPageNavigateRightDown(joystick);

                    // Left is tested first, so if left and right are both true in one frame the
                    // row goes to the Lamb side. A frame with no input only releases the row's
                    // input lock.
                    if (navigateLeft)
                    {
                        option.SetSelection(-1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else if (navigateRight)
                    {
                        option.SetSelection(1, false);
                        SetCoopAssignPreventSpawnBuffer(__instance);
                    }
                    else
                    {
                        option.inputLock = false;
                    }
                }

                // Rows beyond the joystick count, such as cloned rows when fewer pads are
                // connected, are hidden.
                for (int optionIndex = controllerCount; optionIndex < options.Length; optionIndex++)
                {
                    if (options[optionIndex] != null)
                        options[optionIndex].gameObject.SetActive(false);
                }

                // The game's private check method is called through a cached MethodInfo. If it
                // could not be resolved, the null-conditional call does nothing.
                _coopAssignCheckInputsForSpawnButtonMethod?.Invoke(__instance, null);

                if (__instance.spawnButton != null && __instance.spawnButton.gameObject.activeSelf)
                {
                    // A confirm comes from Enter, keypad Enter or any Rewired player pressing
                    // action id 38. The loop stops at the first press it finds.
                    bool confirm = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
                    int playerCount = ReInput.players != null ? ReInput.players.playerCount : 0;
                    for (int pi = 0; !confirm && pi < playerCount; pi++)
                    {
                        var player = ReInput.players.GetPlayer(pi);
                        confirm |= player != null && player.GetButtonDown(38);
                    }
                    if (confirm)
                        _coopAssignConfirmSpawnButtonPressMethod?.Invoke(__instance, null);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Later exceptions are swallowed silently, and
                // the game's update stays suppressed.
                if (!_assignmentUpdateFailureLogged)
                {
                    _assignmentUpdateFailureLogged = true;
                    Plugin.Log.LogError("[MP8] Safe controller-assignment update failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Stamps the current real time into the private buffer field that ConfirmSpawnButtonPress
        /// compares against. It does nothing if the field was not resolved.
        /// </summary>
        private static void SetCoopAssignPreventSpawnBuffer(UICoopAssignController instance)
        {
            _coopAssignPreventSpawnBufferTimeField?.SetValue(instance, Time.realtimeSinceStartup);
        }

        /// <summary>
        /// Scans IDs from 0 to elementCount - 1 and returns the first whose identifier name matches
        /// exactly. It returns -1 for a null controller, for no match, or if any lookup throws.
        /// </summary>
        private static int GetControllerElementIdByIdentifierSafe(Controller controller, string identifier)
        {
            if (controller == null) return -1;
            try
            {
                for (int i = 0; i < controller.elementCount; i++)
                {
                    if (controller.GetElementIdentifierById(i).name == identifier)
                        return i;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// When the screen opens during active coop, the rows are set to match the current
        /// controller ownership. The keyboard row goes to the goat side if player 0 lacks the
        /// keyboard, and to the Lamb side otherwise. Each joystick row is set in the same way, and
        /// the matching previous-selection entries are written, so the screen opens in sync with
        /// actual ownership.
        /// </summary>
        public static void CoopAssign_OnShowStarted(UICoopAssignController __instance)
        {
            if (!CoopManager.CoopActive) return;

            var gamepadOptionsField = typeof(UICoopAssignController).GetField("displayedConnectedGamepads", BindingFlags.NonPublic | BindingFlags.Instance);
            var keyboardOptionField = typeof(UICoopAssignController).GetField("keyboardInputOption", BindingFlags.NonPublic | BindingFlags.Instance);
            if (gamepadOptionsField == null || keyboardOptionField == null) return;

            var options = gamepadOptionsField.GetValue(__instance) as CoopAssignInputOption[];
            var keyboardOpt = keyboardOptionField.GetValue(__instance) as CoopAssignInputOption;
            if (options == null) return;

            // This is a static field, so it is set with a null target.
            var keyboardPreviousSelectionField = typeof(UICoopAssignController).GetField("keyboardInputOptionPreviousSelection", BindingFlags.NonPublic | BindingFlags.Static);

            if (keyboardOpt != null)
            {
                int sel = !RewiredInputManager.GetPlayer(0).controllers.hasKeyboard ? 1 : -1;
                keyboardPreviousSelectionField?.SetValue(null, sel);
                keyboardOpt.SetSelection(sel, true);
            }

            var joysticks = new System.Collections.Generic.List<Rewired.Joystick>(ReInput.controllers.Joysticks);

            for (int i = 0; i < options.Length && i < joysticks.Count; i++)
            {
                var joystick = joysticks[i];
                int ownerSlot = -1;
                for (int pid = 0; pid < 8; pid++)
                {
                    var player = RewiredInputManager.GetPlayer(pid);
                    if (player != null && player.controllers.ContainsController(joystick))
                    { ownerSlot = pid; break; }
                }

                // Only ownership by player 0 maps to the Lamb side. For example, owner 0 gives -1,
                // owner 3 gives 1, and an unowned joystick (owner -1) also gives 1.
                int sel = ownerSlot == 0 ? -1 : 1;
                UICoopAssignController.displayedConnectedGamepadsPreviousSelection[i] = sel;
                options[i].SetSelection(sel, true);

                Plugin.Log.LogInfo(string.Format("CoopAssign_OnShowStarted: joystick[{0}] ownerSlot={1} → selection={2}",
                    i, ownerSlot, sel));
            }
        }

        /// <summary>
        /// Always returns false. It removes at most one goat, and only when more than one player
        /// exists and coop is active. A manual request takes the last active goat in the list. An
        /// automatic call takes the last active goat whose slot 1 to 7 has no joystick, and is
        /// blocked during the cooldown and while the removal guard is set.
        /// </summary>
        public static bool RemovePlayerFromMenu()
        {
            if (_removingPlayer)
            {
                Plugin.Log.LogInfo("Remove guard active, skipping");
                return false;
            }

            if (PlayerFarming.playersCount > 1 && CoopManager.CoopActive)
            {
                bool manualRequest = _manualRemoveRequested;
                // The manual flag is consumed on every call that reaches this point, even if no
                // goat is then removed.
                _manualRemoveRequested = false;

                if (!manualRequest && Time.unscaledTime < _autoRemoveSuppressedUntil)
                {
                    // For example, with the cooldown ending at 12.0 and the current time 10.5, the
                    // log shows 1.50 s left. Math.Max keeps the value from going negative.
                    float remaining = Math.Max(0f, _autoRemoveSuppressedUntil - Time.unscaledTime);
                    Plugin.Log.LogInfo(string.Format("Auto remove suppressed ({0:0.00}s left)", remaining));
                    return false;
                }

                PlayerFarming pf = null;
                // Iterating backwards prefers the most recently listed goat. Null, Lamb and
                // inactive entries are skipped.
                for (int i = PlayerFarming.players.Count - 1; i >= 0; i--)
                {
                    var candidate = PlayerFarming.players[i];
                    if (candidate == null || candidate.isLamb || candidate.gameObject == null || !candidate.gameObject.activeSelf)
                        continue;

                    if (manualRequest)
                    {
                        pf = candidate;
                        break;
                    }

                    int slot = candidate.playerID;
                    if (slot > 0 && slot < 8 && !SlotHasJoystick(slot))
                    {
                        pf = candidate;
                        break;
                    }
                }

                if (pf == null)
                {
                    if (!manualRequest)
                    {
                        Plugin.Log.LogInfo("Auto remove ignored: no goat slot lost joystick ownership");
                    }
                    else
                    {
                        Plugin.Log.LogWarning("No Goat found to remove");
                    }
                    return false;
                }

                // The guard is raised before any state changes, so calls that overlap during the
                // next two seconds return at the top.
                _removingPlayer = true;
                CoopManager.AddtionalUser = null;

                int oldId = pf.playerID;
                MarkDesiredExtraSlot(oldId, false);
                _pendingSpawnSlots.Remove(oldId);
                _pendingSpawnUseAnimation.Remove(oldId);
                if (_cachedSprites.ContainsKey(oldId)) _cachedSprites.Remove(oldId);
                if (_cachedTextImages.ContainsKey(oldId)) _cachedTextImages.Remove(oldId);
                if (_cachedHaloSR.ContainsKey(oldId)) _cachedHaloSR.Remove(oldId);
                if (_cachedHaloSprites.ContainsKey(oldId)) _cachedHaloSprites.Remove(oldId);
                _haloLogged.Remove(oldId);

                Plugin.Log.LogInfo(string.Format("Removing playerID {0} ({1})", oldId, manualRequest ? "manual" : "auto-disconnect"));

                // Detach vanilla coop delegates before removing the player
                UnhookVanillaCoopDelegates();

                CoopManager.Instance.RemoveCoopPlayer(pf, true, false, true);

                // Destroy our per-slot heart bar overlay
                if (_extraHeartBars.TryGetValue(oldId, out var bar) && bar != null)
                {
                    UnityEngine.Object.Destroy(bar);
                }
                _extraHeartBars.Remove(oldId);

                int remainingGoats = 0;
                foreach (var c in PlayerFarming.players) { if (!c.isLamb) remainingGoats++; }

                // With no goats left, the whole desired-slot set is cleared, not just this slot.
                // Coop flags are handled below based on the player count.
                if (remainingGoats <= 0)
                {
                    _desiredExtraSlots.Clear();
                    UICoopAssignController.SetInputForSoloPlay();
                    UserHelper.DisengagePlayer(1);
                }
                else
                {
                    // Remaining goats keep their slots. Only the removed slot's Rewired player is
                    // stripped of joysticks, after which keyboard ownership and coop input are
                    // applied again.
                    var player = RewiredInputManager.GetPlayer(oldId);
                    if (player != null)
                    {
                        foreach (var joystick in new System.Collections.Generic.List<Rewired.Joystick>(player.controllers.Joysticks))
                        {
                            player.controllers.RemoveController(joystick);
                        }
                    }
                    EnforceKeyboardOwnership();
                    CoopManager.RefreshCoopPlayerRewired();
                }

                // This checks the total player count rather than the goat count, so coop is
                // switched off whenever only one player remains.
                if (PlayerFarming.playersCount <= 1)
                {
                    CoopManager.CoopActive = false;
                    CoopManager.EnableCoopBlockers(false, true);
                    DifficultyManager.LoadCurrentDifficulty();
                }

                TryStopAllRumble($"RemovePlayerFromMenu(slot={oldId})");

                // The cooldown is armed only after an automatic removal. Further automatic calls
                // within AutoRemoveSuppressSeconds are then ignored, but manual requests are not.
                if (!manualRequest)
                {
                    _autoRemoveSuppressedUntil = Time.unscaledTime + AutoRemoveSuppressSeconds;
                    Plugin.Log.LogInfo(string.Format("Auto remove cooldown armed for {0:0.0}s", AutoRemoveSuppressSeconds));
                }

                GameManager.GetInstance().WaitForSeconds(2f, () => {
                    _removingPlayer = false;
                    Plugin.Log.LogInfo("Remove guard released");
                });
            }
            return false;
        }

        /// <summary>
        /// When a goat in slot 2 or higher is enabled inside a dungeon, its Spine mesh renderer is
        /// hidden unless that slot's spawn is flagged as animated. Because IDs of 1 or less have
        /// already returned at the first check, the AllPlayerGameObjects fallback only runs for IDs
        /// of 8 and above.
        /// </summary>
        public static void PlayerFarming_OnEnable_Prefix(PlayerFarming __instance)
        {
            if (__instance == null || __instance.isLamb || __instance.playerID <= 1) return;
            if (!GameManager.IsDungeon(PlayerFarming.Location)) return;
            if (__instance.Spine == null) return;

            int pid = __instance.playerID;
            if (pid < 2 || pid >= 8)
            {
                // Fallback: look the slot up in AllPlayerGameObjects
                for (int i = 2; i < 8; i++)
                {
                    if (CoopManager.AllPlayerGameObjects != null &&
                        i < CoopManager.AllPlayerGameObjects.Length &&
                        CoopManager.AllPlayerGameObjects[i] == __instance.gameObject)
                    {
                        pid = i;
                        break;
                    }
                }
            }
            // If no slot between 2 and 7 can be found, the mesh is left unchanged.
            if (pid < 2 || pid >= 8) return;

            bool useAnimation = false;
            // A missing entry leaves useAnimation false, so a goat with no recorded flag is also
            // hidden. ConfirmSpawnButtonPress records false, so its spawns start hidden.
            _pendingSpawnUseAnimation.TryGetValue(pid, out useAnimation);

            // Animated spawns keep the mesh visible; other spawns start with the mesh hidden.
            if (useAnimation)
            {
                Plugin.Log.LogInfo(string.Format("[MP] PlayerFarming_OnEnable_Prefix: keeping mesh visible for animated spawn slot {0}", pid));
                return;
            }

            var renderer = __instance.Spine.GetComponent<MeshRenderer>();
            if (renderer != null)
                renderer.enabled = false;
            Plugin.Log.LogInfo(string.Format("[MP] PlayerFarming_OnEnable_Prefix: hid mesh for slot {0}", pid));
        }

        /// <summary>
        /// Slots 1 to 7 get the formation coroutine. Slots below 2 only have their pending entries
        /// cleared and stop there. Slots 2 and up are marked as desired and get the delayed visual
        /// coroutine, which needs CoopManager.Instance to be non-null.
        /// </summary>
        public static void SpawnCoopPlayer_Postfix(int slot)
        {
            if (slot >= 1 && slot < 8 && CoopManager.Instance != null)
            {
                CoopManager.Instance.StartCoroutine(PlaceSpawnedPlayerInFormation(slot));
            }

            if (slot < 2)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                return;
            }

            MarkDesiredExtraSlot(slot, true);
            CoopManager.Instance.StartCoroutine(ApplyVisualDelayed(slot));
        }

        /// <summary>
        /// Polls for the active player of the slot every 0.05 s of real time for up to 3 s, which
        /// is about 60 tries. It gives up if the player never appears, if there is no
        /// PlayerFarming.Instance, or if the slot has no entry in InitialSpawnOffsets.
        /// </summary>
        private static IEnumerator PlaceSpawnedPlayerInFormation(int slot)
        {
            PlayerFarming player = null;
            for (float waited = 0f; waited < 3f; waited += 0.05f)
            {
                if (player != null) break;
                player = FindActivePlayerBySlot(slot);
                if (player == null) yield return new WaitForSecondsRealtime(0.05f);
            }

            if (player == null || PlayerFarming.Instance == null) yield break;
            if (slot >= InitialSpawnOffsets.Length) yield break;

            // Wait one frame before placing the player.
            yield return null;
            // The position is set absolutely, relative to PlayerFarming.Instance at this moment.
            // For slot 2 it is that player's position plus InitialSpawnOffsets[2], and the log
            // labels it P3.
            player.transform.position = PlayerFarming.Instance.transform.position + InitialSpawnOffsets[slot];
            Plugin.Log.LogInfo(string.Format("[MP] Fast spawn formation placed P{0} at offset {1}", slot + 1, InitialSpawnOffsets[slot]));
        }
    }
}
