/*
 * Draws off-screen markers for extra co-op players, keeps joysticks spread across player slots 1
 * to 7, and gives vJoy virtual joysticks working Rewired maps. HUD_Update hides the HUD's own
 * second-player widget and reuses one cloned widget and arrow per slot, placed by
 * UpdateExtraPlayerWidget. RefreshCoopPlayerRewired and AggressiveControllerOwnershipHeartbeat
 * both bind joysticks to slots and then call EnsureVJoyMapForPlayer. That method copies a physical
 * joystick's maps by element ordinal, or builds a standalone map when no template exists. The
 * methods share static sets of desired extra slots, pending spawns and installed vJoy maps, and a
 * timer per player/joystick pair for map attempts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Lamb.UI;
using Unify;
using Unify.Input;
using MMBiomeGeneration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Spine.Unity;
using Spine;
using HarmonyLib;
using Rewired;
using MMTools;
using Object = UnityEngine.Object;

namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Loads a slot's halo PNG from the plugin assembly's folder and caches the sprite by slot. It
    /// returns null when the slot has no file name, the file is missing, loading returns null or an
    /// exception is thrown. A failure is not cached, so a later call tries the disk again.
    /// </summary>
    private static Sprite GetHaloSprite(int slot)
    {
        // Unity's overloaded comparison treats a destroyed Sprite as null, so a destroyed cached
        // sprite is loaded again.
        if (_cachedHaloSprites.TryGetValue(slot, out Sprite cached) && cached != null)
            return cached;

        if (!_haloSpriteNames.TryGetValue(slot, out string fileName))
            return null;

        string pluginDir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        string filePath = System.IO.Path.Combine(pluginDir, fileName);

        if (!System.IO.File.Exists(filePath))
        {
            Plugin.Log.LogWarning($"[MP] Halo PNG not found: {filePath}");
            return null;
        }

        try
        {
            var tex = LoadPNG(filePath);
            if (tex == null) return null;

            // With 100 pixels per unit, a 200x200 texture becomes a 2x2 world-unit sprite, pivoted
            // at its centre.
            float ppu = 100f;

            var sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                ppu);

            // Only a successful load reaches the cache.
            _cachedHaloSprites[slot] = sprite;
            Plugin.Log.LogInfo($"[MP] Loaded halo sprite: {fileName} {tex.width}x{tex.height} ppu={ppu}");
            return sprite;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"[MP] Failed to load halo PNG {filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Runs with the HUD_Manager as Harmony's __instance. It does nothing with fewer than two
    /// players or while a LetterBox is playing. The private widget and arrow fields are read by
    /// reflection on each call, and a missing field or value leaves the HUD untouched.
    /// </summary>
    public static void HUD_Update(HUD_Manager __instance)
    {
        if (PlayerFarming.playersCount < 2 || LetterBox.IsPlaying)
        {
            return;
        }

        FieldInfo playerTwoWidgetField = typeof(HUD_Manager).GetField("_playerTwoWidget",
            BindingFlags.NonPublic | BindingFlags.Instance);

        FieldInfo playerTwoArrowField = typeof(HUD_Manager).GetField("_playerTwoArrow",
            BindingFlags.NonPublic | BindingFlags.Instance);

        if (playerTwoWidgetField == null || playerTwoArrowField == null)
        {
            return;
        }

        Image vanillaWidget = playerTwoWidgetField.GetValue(__instance) as Image;

        RectTransform vanillaArrow = playerTwoArrowField.GetValue(__instance) as RectTransform;

        if (vanillaWidget == null || vanillaArrow == null)
        {
            return;
        }

        // Turn off the native element (not destroyed so if switching to 2 players it comes back)
        vanillaWidget.gameObject.SetActive(false);

        // Update/Create UI widgets for extra following players
        for (int i = 1; i < 8; i++)
        {
            // A clone is made once per slot and then reused, so _playerWidgets and _playerArrows
            // need at least 8 entries. Index 0 is never used, and slot 1 also gets a clone because
            // the native widget stays hidden.
            if (_playerWidgets[i] == null)
            {
                _playerWidgets[i] = Object.Instantiate(vanillaWidget, vanillaWidget.transform.parent);
                _playerArrows[i] = Object.Instantiate(vanillaArrow, vanillaArrow.transform.parent);

                // Plugin.IndicatorColors is indexed by slot up to 7. The clone starts hidden until
                // UpdateExtraPlayerWidget decides whether to show it.
                _playerWidgets[i].color = Plugin.IndicatorColors[i];
                _playerWidgets[i].gameObject.SetActive(false);
            }

            // Called for every slot on every update, so a slot whose player has left gets its
            // widget hidden.
            UpdateExtraPlayerWidget(_playerWidgets[i], _playerArrows[i], i);
        }
    }

    /// <summary>
    /// Finds the PlayerFarming whose playerID equals the slot and shows the widget only when that
    /// player is off screen or far from the local player. The widget is then clamped to the screen
    /// edge, the arrow is turned and the widget is scaled by distance.
    /// </summary>
    private static void UpdateExtraPlayerWidget(Image widget, RectTransform arrow, int slot)
    {
        if (widget == null || arrow == null) return;

        PlayerFarming pFarming = null;
        foreach (var p in PlayerFarming.players)
        {
            if (p != null && p.playerID == slot)
            {
                pFarming = p;
                break;
            }
        }

        if (pFarming == null)
        {
            widget.gameObject.SetActive(false);
            return;
        }

        // WorldToScreenPoint gives pixel coordinates plus a depth in z, and a negative z means the
        // point is behind the camera.
        Vector3 screenPos = CameraManager.instance.CameraRef.WorldToScreenPoint(pFarming.transform.position);
        bool isTooFar = screenPos.z < 0 || screenPos.x < 0 || screenPos.x > Screen.width || screenPos.y < 0 || screenPos.y > Screen.height;

        // A player more than 15 units from the local player counts as too far even when on screen
        if (!isTooFar && PlayerFarming.Instance != null && Vector3.Distance(PlayerFarming.Instance.transform.position, pFarming.transform.position) > 15f)
        {
            isTooFar = true;
        }

        // A player that is close and on screen gets a hidden widget, and its position and scale
        // are left as they were.
        widget.gameObject.SetActive(isTooFar);

        if (isTooFar)
        {
            if (screenPos.z < 0) // Behind camera
            {
                // A point behind the camera projects mirrored, so it is flipped across the screen
                // centre. On a 1920-wide screen, x = -100 becomes 2020, which the clamp below
                // turns into 1860.
                screenPos.x = Screen.width - screenPos.x;
                screenPos.y = Screen.height - screenPos.y;
            }

            // Keeps the widget at least 60 pixels inside each edge. On 1920x1080, x is held in
            // 60..1860 and y in 60..1020.
            int edgeBuf = 60;
            widget.rectTransform.position = new Vector3(
                Mathf.Clamp(screenPos.x, edgeBuf, Screen.width - edgeBuf),
                Mathf.Clamp(screenPos.y, edgeBuf, Screen.height - edgeBuf),
                0);

            // Aims the arrow's up axis along the vector from the player's screen point to the
            // arrow's current position. The arrow itself is never moved here.
            arrow.up = arrow.transform.position - screenPos;

            // Scale the widget down with distance from the local player (reaching 50% at 30 units)
            if (PlayerFarming.Instance != null)
            {
                float pDistance = Vector3.Distance(PlayerFarming.Instance.transform.position, pFarming.transform.position);
                // The scale falls linearly over 0 to 30 units. At 15 units Clamp01 gives 0.5 and
                // the scale is 0.75, and at 30 units or more it stays at 0.5.
                float scale = Mathf.Lerp(1.0f, 0.5f, Mathf.Clamp01(pDistance / 30f)); // Shrinks up to 50%
                widget.rectTransform.localScale = Vector3.one * scale;
            }
        }
    }

    /// <summary>
    /// Removes CoopManager's private static handlers from UserHelper's user-changed and
    /// gamepad-changed events. With throwOnBindFailure false, CreateDelegate returns null on a
    /// signature mismatch instead of throwing, and that handler is then left subscribed. Removal
    /// works because delegates to the same static method compare equal.
    /// </summary>
    private static void UnhookVanillaCoopDelegates()
    {
        var onUserChanged = typeof(CoopManager).GetMethod("OnPlayerUserChanged", BindingFlags.Static | BindingFlags.NonPublic);
        if (onUserChanged != null)
        {
            var del = Delegate.CreateDelegate(typeof(UserHelper.PlayerUserChangedDelegate), onUserChanged, false) as UserHelper.PlayerUserChangedDelegate;
            if (del != null) UserHelper.OnPlayerUserChanged -= del;
        }

        var onGamePadChanged = typeof(CoopManager).GetMethod("OnPlayerGamePadChanged", BindingFlags.Static | BindingFlags.NonPublic);
        if (onGamePadChanged != null)
        {
            var del = Delegate.CreateDelegate(typeof(UserHelper.PlayerGamePadChangedDelegate), onGamePadChanged, false) as UserHelper.PlayerGamePadChangedDelegate;
            if (del != null) UserHelper.OnPlayerGamePadChanged -= del;
        }
    }
    /// <summary>
    /// Ownership of the keyboard is settled first, because canUseKeyboard below is read from the
    /// controllers each Rewired player holds afterwards. The Lamb always uses Rewired player 0, and
    /// every other active player uses its playerID. After rebinding, the desired slots are
    /// refreshed before auto-respawn so that respawn sees the current set.
    /// </summary>
    public static void RefreshCoopPlayerRewired()
    {
        EnforceKeyboardOwnership();

        // Without Rewired controllers the method stops after keyboard enforcement, skipping the
        // desired-slot, respawn and rumble steps.
        if (ReInput.controllers == null) return;

        foreach (var pf in PlayerFarming.players)
        {
            if (pf == null) continue;
            if (!pf.gameObject.activeSelf) continue;

            Rewired.Player player = RewiredInputManager.GetPlayer(pf.isLamb ? 0 : pf.playerID);
            if (player != null)
            {
                pf.rewiredPlayer = player;
                pf.canUseKeyboard = player.controllers.hasKeyboard;

                // Make sure every vJoy joystick this player owns has a usable map.
                foreach (Joystick stick in player.controllers.Joysticks)
                    EnsureVJoyMapForPlayer(player, stick, "RefreshCoopPlayerRewired");
            }
        }

        RefreshDesiredExtraSlotsFromActivePlayers();
        TryAutoRespawnMissingExtraSlots("RefreshCoopPlayerRewired");
        StopOrphanedRumbleHeartbeat("RefreshCoopPlayerRewired");
    }
    /// <summary>
    /// Only slots 2 to 7 are tracked; slots 0 and 1 and anything out of range are ignored in both
    /// directions.
    /// </summary>
    private static void MarkDesiredExtraSlot(int slot, bool desired)
    {
        if (slot < 2 || slot >= 8) return;
        if (desired)
            _desiredExtraSlots.Add(slot);
        else
            _desiredExtraSlots.Remove(slot);
    }

    /// <summary>
    /// While co-op is active this pass only adds slots. A slot whose player has gone stays desired
    /// until it is unmarked or co-op ends.
    /// </summary>
    private static void RefreshDesiredExtraSlotsFromActivePlayers()
    {
        // Keep the desired set eventually consistent with live players. Pending and hidden players
        // intentionally contribute no desired slot until they are actually revived/spawned.
        if (!CoopManager.CoopActive)
        {
            _desiredExtraSlots.Clear();
            return;
        }

        foreach (var pf in PlayerFarming.players)
        {
            // The Lamb, inactive players and null entries are skipped, and slot 1 is filtered out
            // by MarkDesiredExtraSlot.
            if (pf == null || pf.isLamb || !pf.gameObject.activeSelf) continue;
            MarkDesiredExtraSlot(pf.playerID, true);
        }
    }

    /// <summary>
    /// Settles the pending-spawn bookkeeping. It drops out-of-range slots and orphaned timestamps,
    /// finishes slots whose player is now active, and drops slots that waited past a timeout. The
    /// timeout is 6 seconds when the slot's GameObject is active and 12 seconds when it is not.
    /// Nothing is spawned or despawned here; only the three collections change.
    /// </summary>
    private static void PrunePendingSpawnSlots()
    {
        if (_pendingSpawnSlots.Count > 0)
            _pendingSpawnSlots.RemoveWhere(slot => slot < 2 || slot >= 8);

        if (_pendingSpawnUseAnimation.Count > 0)
        {
            // Keys are collected first and removed afterwards, because a collection can't be
            // changed while its keys are being enumerated.
            List<int> remove = null;
            foreach (var key in _pendingSpawnUseAnimation.Keys)
            {
                if (key < 2 || key >= 8)
                {
                    if (remove == null) remove = new List<int>();
                    remove.Add(key);
                }
            }
            if (remove != null)
                foreach (var slot in remove)
                    _pendingSpawnUseAnimation.Remove(slot);
        }

        // A timestamp is kept only for a slot that is still pending.
        if (_pendingSpawnFirstSeenAt.Count > 0)
        {
            List<int> remove = null;
            foreach (var key in _pendingSpawnFirstSeenAt.Keys)
            {
                if (!_pendingSpawnSlots.Contains(key))
                {
                    if (remove == null) remove = new List<int>();
                    remove.Add(key);
                }
            }
            if (remove != null)
                foreach (var slot in remove)
                    _pendingSpawnFirstSeenAt.Remove(slot);
        }

        if (_pendingSpawnSlots.Count == 0)
            return;

        bool gateActive = CoopManager.Instance != null && CoopManager.Instance.IsSpawningOrRemovingPlayer;
        // unscaledTime is unaffected by Time.timeScale, so slow motion or a pause through
        // timeScale does not stretch the timeout.
        float now = UnityEngine.Time.unscaledTime;
        List<int> activeDone = null;
        List<int> stalePending = null;
        foreach (var slot in _pendingSpawnSlots)
        {
            bool hasActivePlayer = FindActivePlayerBySlot(slot) != null;
            // Only chooses the timeout length; an active GameObject without an active
            // PlayerFarming is still pending.
            bool hasGameObject = CoopManager.AllPlayerGameObjects != null && slot >= 0 && slot < CoopManager.AllPlayerGameObjects.Length
                && CoopManager.AllPlayerGameObjects[slot] != null
                && CoopManager.AllPlayerGameObjects[slot].activeInHierarchy;

            if (hasActivePlayer)
            {
                if (activeDone == null) activeDone = new List<int>();
                activeDone.Add(slot);
                continue;
            }

            // While a spawn or removal is in progress the timeout is not counted.
            if (gateActive)
            {
                // Dropping the timestamp means the timing starts over once the spawn/remove gate
                // clears.
                _pendingSpawnFirstSeenAt.Remove(slot);
                continue;
            }

            // The first sighting only records the time; the timeout is measured from the next call
            // on.
            if (!_pendingSpawnFirstSeenAt.TryGetValue(slot, out float firstSeenAt))
            {
                _pendingSpawnFirstSeenAt[slot] = now;
                continue;
            }

            // Worked case: first seen at 100.0. With an active GameObject the slot turns stale at
            // 106.0, otherwise at 112.0.
            float pendingTimeout = hasGameObject ? 6f : 12f;
            if (now - firstSeenAt >= pendingTimeout)
            {
                if (stalePending == null) stalePending = new List<int>();
                stalePending.Add(slot);
            }
        }

        // Removal waits until here because _pendingSpawnSlots was being enumerated above.
        if (activeDone != null)
            foreach (var slot in activeDone)
            {
                _pendingSpawnSlots.Remove(slot);
                _pendingSpawnUseAnimation.Remove(slot);
                _pendingSpawnFirstSeenAt.Remove(slot);
            }

        if (stalePending == null || stalePending.Count == 0)
            return;

        foreach (var slot in stalePending)
        {
            _pendingSpawnSlots.Remove(slot);
            _pendingSpawnUseAnimation.Remove(slot);
            _pendingSpawnFirstSeenAt.Remove(slot);
            Plugin.Log.LogWarning($"[MP] Cleared stale pending spawn slot {slot} after timeout");
        }
    }

    /// <summary>
    /// True when the slot's Rewired player exists and holds at least one joystick, of any kind.
    /// </summary>
    private static bool SlotHasJoystick(int slot)
    {
        var player = RewiredInputManager.GetPlayer(slot);
        return player != null && player.controllers != null && player.controllers.Joysticks != null && player.controllers.Joysticks.Count > 0;
    }

    /// <summary>
    /// Case-insensitive search for "vJoy" in the joined name, hardware name and hardware
    /// identifier, with null parts treated as empty. A device named "VJOY Device" matches.
    /// </summary>
    private static bool IsVJoyJoystick(Joystick joystick)
    {
        if (joystick == null) return false;
        string text = (joystick.name ?? string.Empty) + " " + (joystick.hardwareName ?? string.Empty) + " " + (joystick.hardwareIdentifier ?? string.Empty);
        return text.IndexOf("vJoy", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Only category-0 maps are examined, and a map's enabled flag is not checked. Null player,
    /// joystick, controllers, maps or map list all give false.
    /// </summary>
    private static bool HasUsableJoystickMap(Player player, Joystick joystick)
    {
        if (player == null || joystick == null || player.controllers == null || player.controllers.maps == null)
            return false;

        IList<ControllerMap> maps = player.controllers.maps.GetMaps(joystick);
        if (maps == null) return false;

        bool hasAction1 = false;
        bool hasAction0 = false;
        for (int i = 0; i < maps.Count; i++)
        {
            ControllerMap map = maps[i];
            if (map == null || map.categoryId != 0) continue;

            // Both action 1 and action 0 must be bound in a category-0 map.
            foreach (ActionElementMap aem in map.AllMaps)
            {
                if (aem == null) continue;
                if (aem.actionId == 1) hasAction1 = true;
                if (aem.actionId == 0) hasAction0 = true;
            }
        }

        // The flags build up across maps, so the two actions may sit in different category-0 maps.
        return hasAction1 && hasAction0;
    }

    // ---------------------------------------------------------------------------
    // vJoy devices may come without a usable Rewired map. Copy the maps of a physical
    // joystick, rebinding the element identifiers by ordinal, or build a standalone map
    // when no template exists. Only vJoy joysticks are touched.
    // ---------------------------------------------------------------------------
    private static ControllerMap GetOrCreateVJoyMap(Player player, Joystick joystick, int categoryId)
    {
        // Uses layout 0 of the given category, adding an empty map and fetching it again when none
        // exists. The result is null if the add did not produce a map, and a found map is enabled.
        ControllerMap map = player.controllers.maps.GetMap(ControllerType.Joystick, joystick.id, categoryId, 0);
        if (map == null)
        {
            player.controllers.maps.AddEmptyMap(ControllerType.Joystick, joystick.id, categoryId, 0);
            map = player.controllers.maps.GetMap(ControllerType.Joystick, joystick.id, categoryId, 0);
        }
        if (map != null) map.enabled = true;
        return map;
    }

    /// <summary>
    /// Linear scan of the map's bindings for the action id.
    /// </summary>
    private static bool MapContainsAction(ControllerMap map, int actionId)
    {
        if (map == null) return false;
        foreach (ActionElementMap aem in map.AllMaps)
            if (aem != null && aem.actionId == actionId) return true;
        return false;
    }

    /// <summary>
    /// Returns 1 when a binding is created. It returns 0 when the map is null, the element was not
    /// found (a negative id) or the action is already bound in this map, so rerunning keeps
    /// existing bindings and adds no duplicates.
    /// </summary>
    private static int CreateVJoyBinding(ControllerMap map, int actionId, Pole pole, int elementId, ControllerElementType elementType, AxisRange axisRange, bool invert = false)
    {
        if (map == null || elementId < 0 || MapContainsAction(map, actionId)) return 0;
        return map.CreateElementMap(actionId, pole, elementId, elementType, axisRange, invert) ? 1 : 0;
    }

    /// <summary>
    /// Binds every listed action to the button at this ordinal on the joystick. With buttonIndex 5
    /// and actions 26 and 17, both go to the sixth button, giving a count from 0 to 2.
    /// </summary>
    private static int CreateVJoyButtonBindings(ControllerMap map, Joystick joystick, int buttonIndex, params int[] actionIds)
    {
        int elementId = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Button, buttonIndex);
        if (elementId < 0) return 0;

        int count = 0;
        for (int i = 0; i < actionIds.Length; i++)
            count += CreateVJoyBinding(map, actionIds[i], Pole.Positive, elementId, ControllerElementType.Button, AxisRange.Full);
        return count;
    }

    /// <summary>
    /// Fills layout-0 maps in categories 0 and 1 with fixed bindings. The first two axes by ordinal
    /// and buttons 0 to 11 are bound to fixed action ids. createdMaps counts maps whose binding
    /// count grew, not maps that were added. Success is judged by HasUsableJoystickMap, so it needs
    /// action 1 on axis 0 and action 0 on axis 1 (or earlier bindings). A joystick with fewer than
    /// two axes therefore fails even if its buttons were bound.
    /// </summary>
    private static bool TryCreateStandaloneVJoyMaps(Player player, Joystick joystick, out int createdMaps, out int createdBindings)
    {
        createdMaps = 0;
        createdBindings = 0;

        // Gives the vJoy player its own category-0 and category-1 maps instead of borrowing
        // another device's map.
        ControllerMap defaultMap = GetOrCreateVJoyMap(player, joystick, 0);
        ControllerMap uiMap = GetOrCreateVJoyMap(player, joystick, 1);
        int axisX = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Axis, 0);
        int axisY = TranslateElementIdentifierByIndex(joystick, ControllerElementType.Axis, 1);

        if (defaultMap != null)
        {
            int before = defaultMap.elementMapCount;
            createdBindings += CreateVJoyBinding(defaultMap, 1, Pole.Positive, axisX, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyBinding(defaultMap, 0, Pole.Positive, axisY, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 0, 9, 64);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 1, 2);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 2, 16);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 3, 13);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 4, 23);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 5, 26, 17);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 6, 58);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 7, 71);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 8, 93);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 9, 94);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 10, 59);
            createdBindings += CreateVJoyButtonBindings(defaultMap, joystick, 11, 31);
            if (defaultMap.elementMapCount > before) createdMaps++;
        }

        if (uiMap != null)
        {
            int before = uiMap.elementMapCount;
            createdBindings += CreateVJoyBinding(uiMap, 35, Pole.Positive, axisX, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyBinding(uiMap, 34, Pole.Positive, axisY, ControllerElementType.Axis, AxisRange.Full);
            createdBindings += CreateVJoyButtonBindings(uiMap, joystick, 0, 38);
            createdBindings += CreateVJoyButtonBindings(uiMap, joystick, 2, 39);
            createdBindings += CreateVJoyButtonBindings(uiMap, joystick, 4, 43);
            createdBindings += CreateVJoyButtonBindings(uiMap, joystick, 5, 44);
            createdBindings += CreateVJoyButtonBindings(uiMap, joystick, 6, 56);
            if (uiMap.elementMapCount > before) createdMaps++;
        }

        // Enables every map this player has for the joystick, not only the two filled here.
        player.controllers.maps.SetAllMapsEnabled(true, joystick);
        return HasUsableJoystickMap(player, joystick);
    }

    /// <summary>
    /// Scans Rewired players in index order and returns the first joystick that is not vJoy and has
    /// at least one non-empty map. It returns that joystick's whole map list, empty maps included,
    /// which the caller skips. It fails when ReInput is not ready.
    /// </summary>
    private static bool TryFindJoystickMapTemplate(out Player sourcePlayer, out Joystick sourceJoystick, out IList<ControllerMap> sourceMaps)
    {
        sourcePlayer = null;
        sourceJoystick = null;
        sourceMaps = null;

        if (!ReInput.isReady || ReInput.players == null) return false;

        // Use the first non-vJoy joystick that has a non-empty map as the template.
        for (int playerIndex = 0; playerIndex < ReInput.players.playerCount; playerIndex++)
        {
            Player candidatePlayer = ReInput.players.GetPlayer(playerIndex);
            if (candidatePlayer == null || candidatePlayer.controllers == null) continue;
            foreach (Joystick candidate in candidatePlayer.controllers.Joysticks)
            {
                if (candidate == null || IsVJoyJoystick(candidate)) continue;
                IList<ControllerMap> candidateMaps = candidatePlayer.controllers.maps.GetMaps(candidate);
                if (candidateMaps == null) continue;
                for (int mapIndex = 0; mapIndex < candidateMaps.Count; mapIndex++)
                {
                    if (candidateMaps[mapIndex] == null || candidateMaps[mapIndex].elementMapCount <= 0) continue;
                    sourcePlayer = candidatePlayer;
                    sourceJoystick = candidate;
                    sourceMaps = candidateMaps;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the element identifier id of the n-th element of the requested type, in the order the
    /// joystick lists its elements. With elements [axis A, button B, axis C], axis index 1 gives
    /// C's id. It returns -1 when there are too few such elements or the matching element has no
    /// identifier.
    /// </summary>
    private static int TranslateElementIdentifierByIndex(Joystick targetJoystick, ControllerElementType elementType, int elementIndex)
    {
        if (targetJoystick == null || elementIndex < 0) return -1;

        int ordinal = 0;
        foreach (Controller.Element element in targetJoystick.Elements)
        {
            if (element == null || element.type != elementType) continue;
            if (ordinal == elementIndex && element.elementIdentifier != null) return element.elementIdentifier.id;
            ordinal++;
        }
        return -1;
    }

    /// <summary>
    /// Gives a vJoy joystick a usable map for this player and returns whether it has one; any other
    /// joystick gets false and is left untouched. The key "playerId:joystickId" records installed
    /// maps and throttles attempts. A joystick that already passes HasUsableJoystickMap is recorded
    /// with no work.
    /// </summary>
    private static bool EnsureVJoyMapForPlayer(Player player, Joystick joystick, string reason)
    {
        if (player == null || joystick == null || !IsVJoyJoystick(joystick)) return false;

        string key = player.id + ":" + joystick.id;
        if (HasUsableJoystickMap(player, joystick))
        {
            _installedVJoyMaps.Add(key);
            return true;
        }

        // Attempts are limited to one every 2 seconds per player/joystick pair.
        float now = UnityEngine.Time.unscaledTime;
        if (_nextVJoyMapAttemptAt.TryGetValue(key, out float nextAttempt) && now < nextAttempt) return false;
        // The next allowed time is stored before trying, so a failed or throwing attempt at 10.0
        // is not retried before 12.0.
        _nextVJoyMapAttemptAt[key] = now + 2f;

        try
        {
            Player sourcePlayer;
            Joystick sourceJoystick;
            IList<ControllerMap> sourceMaps;
            // Copying from a physical joystick is preferred; the fixed standalone layout is used
            // only when no template is found.
            if (!TryFindJoystickMapTemplate(out sourcePlayer, out sourceJoystick, out sourceMaps))
            {
                // No physical template available: fall back to a standalone map for this player.
                int standaloneMaps;
                int standaloneBindings;
                if (TryCreateStandaloneVJoyMaps(player, joystick, out standaloneMaps, out standaloneBindings))
                {
                    _installedVJoyMaps.Add(key);
                    Plugin.Log.LogInfo($"[MP8][vJoy] Installed standalone map with {standaloneBindings} bindings in {standaloneMaps} map(s) for joystick id={joystick.id} -> slot {player.id} ({reason})");
                    return true;
                }
                // The warning is written only when the joystick id is newly added to
                // _loggedVJoyDevices.
                if (_loggedVJoyDevices.Add(joystick.id))
                    Plugin.Log.LogWarning($"[MP8][vJoy] Standalone map creation failed for joystick id={joystick.id}; axes or controller elements are missing");
                return false;
            }

            int mapsCreated = 0;
            int bindingsCreated = 0;
            for (int sourceMapIndex = 0; sourceMapIndex < sourceMaps.Count; sourceMapIndex++)
            {
                ControllerMap sourceMap = sourceMaps[sourceMapIndex];
                if (sourceMap == null || sourceMap.elementMapCount <= 0) continue;

                // One target map is made per non-empty source map, with the same category and
                // layout, then fetched back.
                player.controllers.maps.AddEmptyMap(ControllerType.Joystick, joystick.id, sourceMap.categoryId, sourceMap.layoutId);
                ControllerMap targetMap = player.controllers.maps.GetMap(ControllerType.Joystick, joystick.id, sourceMap.categoryId, sourceMap.layoutId);
                if (targetMap == null) continue;
                targetMap.enabled = true;

                foreach (ActionElementMap sourceElement in sourceMap.AllMaps)
                {
                    if (sourceElement == null) continue;
                    // Bindings are rebound by ordinal: the source's third button maps to the
                    // target's third button. Source bindings whose ordinal the vJoy device lacks
                    // are skipped.
                    int targetElementId = TranslateElementIdentifierByIndex(joystick, sourceElement.elementType, sourceElement.elementIndex);
                    if (targetElementId < 0) continue;
                    // The source's axis contribution becomes the pole, and the axis range and
                    // invert flag are copied unchanged.
                    if (targetMap.CreateElementMap(sourceElement.actionId, sourceElement.axisContribution, targetElementId, sourceElement.elementType, sourceElement.axisRange, sourceElement.invert))
                        bindingsCreated++;
                }
                if (targetMap.elementMapCount > 0) mapsCreated++;
            }

            // Success here depends on the counts alone. The next call checks HasUsableJoystickMap
            // before anything else.
            if (mapsCreated > 0 && bindingsCreated > 0)
            {
                player.controllers.maps.SetAllMapsEnabled(true, joystick);
                _installedVJoyMaps.Add(key);
                Plugin.Log.LogInfo($"[MP8][vJoy] Installed {bindingsCreated} bindings in {mapsCreated} map(s) for joystick id={joystick.id} -> slot {player.id} from {sourceJoystick.name} slot {sourcePlayer.id} ({reason})");
                return true;
            }

            Plugin.Log.LogWarning($"[MP8][vJoy] Generic map creation produced no bindings for joystick id={joystick.id} -> slot {player.id} ({reason})");
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed; the method returns false and the throttle still
            // applies.
            Plugin.Log.LogWarning($"[MP8][vJoy] Map creation failed for joystick id={joystick.id} -> slot {player.id}: {ex.GetType().Name}: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Returns the lowest slot from 0 to 7 whose Rewired player holds the joystick, or -1 when no
    /// player holds it.
    /// </summary>
    private static int FindJoystickOwnerSlot(Joystick joystick)
    {
        if (joystick == null) return -1;
        for (int slot = 0; slot < 8; slot++)
        {
            var owner = RewiredInputManager.GetPlayer(slot);
            if (owner != null && owner.controllers != null && owner.controllers.ContainsController(joystick))
                return slot;
        }
        return -1;
    }

    /// <summary>
    /// Slot 0 and slots outside 1..7 are never expected to keep a joystick. A slot is expected when
    /// it has an active goat, is in the desired set, or is slot 1 while more than one player
    /// exists.
    /// </summary>
    private static bool IsSlotExpectedToKeepJoystick(int slot, HashSet<int> activeGoatSlots)
    {
        if (slot <= 0 || slot >= 8) return false;
        if (activeGoatSlots != null && activeGoatSlots.Contains(slot)) return true;
        if (_desiredExtraSlots.Contains(slot)) return true;
        if (slot == 1 && PlayerFarming.playersCount > 1) return true;
        return false;
    }

    /// <summary>
    /// Gives a joystick to each slot from 1 to 7 that is expected to have one but has none. It
    /// takes the first stick that is unowned or whose goat owner is not expected to keep it, and
    /// otherwise the first Lamb-owned stick. It is skipped while co-op is off, Rewired has no
    /// controllers, or a player is being spawned or removed. When anything moved, it refreshes
    /// CoopManager's bindings, tries auto-respawn and checks for orphaned rumble.
    /// </summary>
    private static void AggressiveControllerOwnershipHeartbeat(string reason)
    {
        if (!CoopManager.CoopActive || CoopManager.Instance == null || ReInput.controllers == null || CoopManager.Instance.IsSpawningOrRemovingPlayer || _removingPlayer)
            return;

        EnforceKeyboardOwnership();
        RefreshDesiredExtraSlotsFromActivePlayers();

        // A copy of the joystick list is iterated, so reassignments below cannot disturb it.
        List<Joystick> sticks = new List<Joystick>(ReInput.controllers.Joysticks);
        if (sticks.Count == 0) return;

        HashSet<int> activeGoatSlots = new HashSet<int>();
        foreach (var pf in PlayerFarming.players)
        {
            if (pf != null && !pf.isLamb && pf.gameObject.activeSelf && pf.playerID >= 1 && pf.playerID < 8)
                activeGoatSlots.Add(pf.playerID);
        }

        List<int> slotsMissingController = new List<int>();
        for (int slot = 1; slot < 8; slot++)
        {
            if (IsSlotExpectedToKeepJoystick(slot, activeGoatSlots) && !SlotHasJoystick(slot))
                slotsMissingController.Add(slot);
        }
        if (slotsMissingController.Count == 0)
            return;

        // Each joystick is moved at most once per call, so one stick cannot be handed to two
        // missing slots in turn.
        HashSet<int> reassignedThisTick = new HashSet<int>();
        bool changedAny = false;
        foreach (int targetSlot in slotsMissingController)
        {
            Player targetPlayer = RewiredInputManager.GetPlayer(targetSlot);
            if (targetPlayer == null || targetPlayer.controllers == null) continue;

            Joystick picked = null;
            int pickedFromSlot = -1;
            Joystick fallback = null;
            foreach (var stick in sticks)
            {
                if (stick == null || reassignedThisTick.Contains(stick.id)) continue;
                // Ownership is queried again for every stick, so moves made earlier in this call
                // are seen.
                int ownerSlot = FindJoystickOwnerSlot(stick);
                // A joystick can be taken if nobody owns it or its goat owner is not expected to
                // keep one. A joystick owned by slot 0, the Lamb, is only the last resort below.
                if (ownerSlot < 0 || (ownerSlot > 0 && !IsSlotExpectedToKeepJoystick(ownerSlot, activeGoatSlots)))
                {
                    picked = stick;
                    pickedFromSlot = ownerSlot;
                    break;
                }
                if (ownerSlot == 0 && fallback == null)
                {
                    fallback = stick;
                }
            }

            if (picked == null && fallback != null)
            {
                picked = fallback;
                pickedFromSlot = 0;
            }

            if (picked != null)
            {
                // The stick is stripped from all eight Rewired players before being added, on top
                // of removeFromOtherPlayers.
                for (int slot = 0; slot < 8; slot++)
                {
                    Player p = RewiredInputManager.GetPlayer(slot);
                    if (p != null && p.controllers != null)
                        p.controllers.RemoveController(picked);
                }

                targetPlayer.controllers.AddController(picked, removeFromOtherPlayers: true);
                EnsureVJoyMapForPlayer(targetPlayer, picked, "ControllerHeal");
                reassignedThisTick.Add(picked.id);
                // Slots 2 and up are marked desired so later passes keep their stick. Slot 1 stays
                // expected only while more than one player exists or while its goat is active.
                if (targetSlot >= 2) MarkDesiredExtraSlot(targetSlot, true);
                changedAny = true;
                Plugin.Log.LogInfo($"[MP] Controller-heal ({reason}): joystick id={picked.id} owner={pickedFromSlot} -> slot {targetSlot}");
            }
        }

        if (changedAny)
        {
            // A failed refresh is logged, and the respawn and rumble steps still run.
            try { CoopManager.RefreshCoopPlayerRewired(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[MP] Controller-heal refresh failed ({reason}): {ex.GetType().Name}: {ex.Message}"); }
            TryAutoRespawnMissingExtraSlots("ControllerHeal:" + reason);
            StopOrphanedRumbleHeartbeat("ControllerHeal:" + reason);
        }
    }

    /// <summary>
    /// Calls MMVibrate.StopRumble with null and logs the call; any exception is logged and not
    /// rethrown.
    /// </summary>
    private static void TryStopAllRumble(string reason)
    {
        try
        {
            MMVibrate.StopRumble(null);
            Plugin.Log.LogInfo($"[MP] Forced rumble stop ({reason})");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[MP] Failed to stop rumble ({reason}): {ex.GetType().Name}: {ex.Message}");
        }
    }
}
