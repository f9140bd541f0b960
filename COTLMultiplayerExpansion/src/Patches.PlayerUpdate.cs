/*
 * Runs coop upkeep from the Harmony postfix on PlayerFarming.Update, and patches several game
 * routines that expect at most two players. When the updating instance is the Lamb, the postfix
 * drives throttled heartbeats. These reset stale death animations, release scripted movement held
 * longer than 10 s, and run controller, revive and respawn checks, each gated by its own next-run
 * time in unscaled time. For each other slot from playerID 2 up, it keeps camera membership, the
 * heart HUD, the halo, indicators and Spine tints in line with the per-slot colour tables.
 * Indicator prefixes send damage bounces and username text to one owner's icon. Teleporter,
 * fishing and temple altar hooks widen a stencil array, cap player counts at two, or cut the
 * shared player list to two entries inside a stack of scopes that their finalizers restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using DG.Tweening;
using HarmonyLib;
using Lamb.UI;
using MMTools;
using Rewired;
using Spine;
using Spine.Unity;
using Unify.Input;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    public static partial class Patches
    {
        /// <summary>
        /// Puts an alive player back into Idle when its Spine track 0 is still playing an animation
        /// whose name contains "death", "dead" or "knock", ignoring case. For example, a track
        /// named "Knocked" matches and is reset. Players are left alone if they have no health or
        /// state, have HP at or below 0, are knocked out, or pass IsLikelyLegitDownedState. The
        /// watchdog in the Lamb's postfix calls this every 0.35 s for every player.
        /// </summary>
        private static void FixAlivePlayerVisual(PlayerFarming player)
        {
            if (player == null || player.health == null || player.health.CurrentHP <= 0f || player.IsKnockedOut || player.state == null || IsLikelyLegitDownedState(player))
            {
                return;
            }

            string currentSpineAnimationName = GetCurrentSpineAnimationName(player);
            if (!string.IsNullOrEmpty(currentSpineAnimationName) && (currentSpineAnimationName.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0 || currentSpineAnimationName.IndexOf("dead", StringComparison.OrdinalIgnoreCase) >= 0 || currentSpineAnimationName.IndexOf("knock", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Clears the lock flag before writing Idle, so the player ends up both unlocked
                // and idle.
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = StateMachine.State.Idle;
                if (player.simpleSpineAnimator != null)
                {
                    // Also maps the animator's Idle state to "idle", so the visible animation
                    // follows the new state.
                    player.simpleSpineAnimator.ChangeStateAnimation(StateMachine.State.Idle, "idle");
                }

                Plugin.Log.LogWarning($"[MP] Cleared stale death animation for P{player.playerID + 1}: {currentSpineAnimationName}");
            }
        }

        /// <summary>
        /// Reads only track 0. Returns null when the Spine, its AnimationState, the current entry
        /// or its Animation is missing, and the caller treats null as nothing to fix.
        /// </summary>
        private static string GetCurrentSpineAnimationName(PlayerFarming player)
        {
            TrackEntry current = player.Spine != null && player.Spine.AnimationState != null ? player.Spine.AnimationState.GetCurrent(0) : null;
            return current != null && current.Animation != null ? current.Animation.Name : null;
        }

        /// <summary>
        /// Re-syncs an extra player's own heart HUD with its health, at most every 0.5 s of real
        /// time per slot and only when its HP or total HP changed since the last sync.
        /// </summary>
        private static void ForceRefreshExtraHealthHud(PlayerFarming player)
        {
            HUD_Hearts hearts = player.hudHearts;
            // A HUD bound to another player is not this player's to refresh.
            if (hearts == null || hearts.playerFarming != player || player.health == null)
            {
                return;
            }

            int slot = player.playerID;
            // This is the per-slot throttle. The next allowed time is stored before the signature
            // check, so an unchanged HP still uses up the slot's 0.5 s window.
            if (_nextExtraHudHealthRefreshAt.TryGetValue(slot, out float nextRefreshAt) && Time.unscaledTime < nextRefreshAt)
            {
                return;
            }
            _nextExtraHudHealthRefreshAt[slot] = Time.unscaledTime + 0.5f;

            // HP and total HP are scaled to hundredths and packed into one int. For example, HP
            // 3.5 with total 6 gives 350 * 100003 + 600 = 35001650. Equal health values always
            // give equal signatures.
            int signature = Mathf.RoundToInt(player.health.HP * 100f) * 100003 + Mathf.RoundToInt(player.health.totalHP * 100f);
            if (_lastExtraHudHealthSignature.TryGetValue(slot, out int lastSignature) && lastSignature == signature)
            {
                return;
            }
            // The signature is stored before the refresh runs, so a refresh that throws is not
            // retried until HP or total HP changes.
            _lastExtraHudHealthSignature[slot] = signature;

            try
            {
                // Dropping the HUD's health events and its created loop makes UpdateHearts build
                // the hearts again from this player's health.
                _hudHeartsClearHealthEvents?.Invoke(hearts, null);
                // Each reflected member may be null; the null-conditional call then skips just
                // that step and the others still run.
                _hudHeartsCreatedLoopField?.SetValue(hearts, false);
                _hudHeartsUpdateHearts?.Invoke(hearts, null);
                // The HashSet Add returns true only the first time, so the recovery message is
                // logged once per slot.
                if (_loggedExtraHudHealthRecovery.Add(slot))
                {
                    Plugin.Log.LogInfo($"[MP] Re-synced the heart HUD of P{slot + 1} with its health (HP={player.health.HP:0.00}/{player.health.totalHP:0.00}).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] Heart HUD refresh failed for P{slot + 1}: {ex.Message}");
            }
        }

        /// <summary>
        /// Releases a player stuck in scripted movement. A player counts as stuck while
        /// GoToAndStopping is set and its state is GoToAndStop or CustomAnimation, or its state
        /// changes are locked. The first stuck tick only records a start time; release comes after
        /// 10 s of unscaled time across consecutive ticks.
        /// </summary>
        private static void GeneralPlayerStabilityTick()
        {
            if (PlayerFarming.players == null || MMTransition.IsPlaying || LetterBox.IsPlaying || Mathf.Approximately(Time.timeScale, 0f) || IsTempleBusyForExit())
            {
                // Dropping every timer during transitions, letterboxes, zero time scale or a busy
                // temple means time spent there never counts toward the 10 s.
                _suspiciousPlayerStateSince.Clear();
                return;
            }

            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy || player.state == null || TransitionVotePlayerState.IsHidden(player) || IsLikelyLegitDownedState(player))
                {
                    continue;
                }

                // A player that owns the active menu overlay or conversation is expected to be
                // held, so its timer is dropped.
                if (CoopMenuOverlaySession.IsOwnerOfActiveSession(player) || (CoopConversationSession.Active && CoopConversationSession.Owner == player))
                {
                    _suspiciousPlayerStateSince.Remove(player.playerID);
                    continue;
                }

                // Any tick that does not meet the stuck condition clears the player's timer, so
                // the 10 s must be continuous.
                if (!player.GoToAndStopping || (player.state.CURRENT_STATE != StateMachine.State.GoToAndStop && player.state.CURRENT_STATE != StateMachine.State.CustomAnimation && !player.state.LockStateChanges))
                {
                    _suspiciousPlayerStateSince.Remove(player.playerID);
                    continue;
                }

                if (!_suspiciousPlayerStateSince.TryGetValue(player.playerID, out float since))
                {
                    _suspiciousPlayerStateSince[player.playerID] = Time.unscaledTime;
                    continue;
                }

                // The postfix calls this tick every 0.5 s. A start recorded at 20.0 s is therefore
                // released on the first tick at 30.0 s or later.
                if (Time.unscaledTime - since < 10f)
                {
                    continue;
                }

                try
                {
                    // If any step throws, the catch skips the Remove. The timer stays in place and
                    // the next tick tries the release again.
                    player.AbortGoTo(false);
                    player.GoToAndStopping = false;
                    player.state.LockStateChanges = false;
                    player.state.CURRENT_STATE = StateMachine.State.Idle;
                    _suspiciousPlayerStateSince.Remove(player.playerID);
                    Plugin.Log.LogWarning($"[Stability] Released stale scripted movement for P{player.playerID + 1} after 10 seconds.");
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs after every PlayerFarming.Update. Global ticks run only on the Lamb's update, so
        /// each runs once per frame however many players exist. Each throttle stores its next time
        /// in unscaled time, so slow motion does not stretch the intervals.
        /// </summary>
        public static void PlayerFarming_Update_Postfix(PlayerFarming __instance)
        {
            if (__instance.isLamb)
            {
                CoopEmergencyEscape.Tick();
                CoopConversationSession.Tick();
                EnforceNormalTimeDuringCoopCurseAim();
                // Frees players for personal conversations every 0.1 s.
                if (Time.unscaledTime >= _nextConversationFreedomAt)
                {
                    _nextConversationFreedomAt = Time.unscaledTime + 0.100f;
                    ReleasePlayersForPersonalConversation();
                }

                // Every 0.35 s during coop, checks the death-animation visual and faith ammo
                // visibility for every player, the Lamb included.
                if (CoopManager.CoopActive && Time.unscaledTime >= _nextAliveAnimationWatchdogAt && PlayerFarming.players != null)
                {
                    _nextAliveAnimationWatchdogAt = Time.unscaledTime + 0.350f;
                    foreach (PlayerFarming playerToFix in PlayerFarming.players)
                    {
                        FixAlivePlayerVisual(playerToFix);
                        EnsureFaithAmmoVisible(playerToFix);
                    }
                }

                if (CoopManager.CoopActive && Time.unscaledTime >= _nextGeneralStabilityAt)
                {
                    _nextGeneralStabilityAt = Time.unscaledTime + 0.500f;
                    GeneralPlayerStabilityTick();
                }
            }

            // A hidden player skips both the Lamb heartbeats and the slot upkeep below. The global
            // ticks above have already run even if the Lamb itself is hidden.
            if (TransitionVotePlayerState.IsHidden(__instance))
            {
                return;
            }

            // Lamb-only heartbeats.
            if (__instance.isLamb)
            {
                if (CoopManager.CoopActive && GameManager.IsDungeon(PlayerFarming.Location))
                {
                    // The dungeon room checks are not throttled here and run on every Lamb frame
                    // inside a dungeon.
                    LogDungeonRoomTypeIfChanged();
                    TryQueueDungeonRoomStabilize("LambHeartbeat");
                }
                if (CoopManager.CoopActive && Time.unscaledTime >= _nextControllerHealHeartbeatAt)
                {
                    _nextControllerHealHeartbeatAt = Time.unscaledTime + 0.5f;
                    // Within the same 0.5 s tick, false knocked-out states are cleared before
                    // controller ownership is checked.
                    ClearFalseKnockedOutStatesForAll("LambHeartbeat");
                    AggressiveControllerOwnershipHeartbeat("LambHeartbeat");
                }
                if (CoopManager.CoopActive && Time.unscaledTime >= _nextPostReviveRaceGuardHeartbeatAt)
                {
                    _nextPostReviveRaceGuardHeartbeatAt = Time.unscaledTime + PostReviveRaceGuardPollInterval;
                    ProcessPostReviveRaceGuards("LambHeartbeat");
                }

                if (CoopManager.CoopActive && Time.unscaledTime >= _nextAutoRespawnHeartbeatAt)
                {
                    _nextAutoRespawnHeartbeatAt = Time.unscaledTime + 1.0f;
                    // The desired extra slots are refreshed from the active players first, so the
                    // respawn check works from the current roster.
                    RefreshDesiredExtraSlotsFromActivePlayers();
                    TryAutoRespawnMissingExtraSlots("LambHeartbeat");
                }

                // The Lamb's update ends here; everything below serves the other slots.
                return;
            }

            int playerId = __instance.playerID;

            // Slots 0 and 1 stop here. The rest serves only active players with playerID 2 or
            // above while a GameManager exists.
            if (playerId < 2 || !__instance.gameObject.activeSelf || GameManager.GetInstance() == null)
            {
                return;
            }

            if (CoopManager.CoopActive)
            {
                // A slot with no entry is due at once.
                if (!_nextExtraFalseDownedWatchdogAt.TryGetValue(playerId, out float nextWatchdogAt))
                {
                    nextWatchdogAt = 0.0f;
                }

                if (Time.unscaledTime >= nextWatchdogAt)
                {
                    // When a false downed state is found, the check runs again after 0.75 s.
                    // Otherwise it waits DelayedReviveRespawnPollInterval. The visual revive, snap
                    // to idle and queued hard reset run in that order.
                    if (IsFalseDownedVisualStateForExtra(__instance))
                    {
                        _nextExtraFalseDownedWatchdogAt[playerId] = Time.unscaledTime + 0.75f;
                        ForceReviveVisualState(__instance, $"PlayerUpdate.Watchdog(slot={playerId})");
                        SnapSpawnedPlayerToAwakeIdle(__instance, $"PlayerUpdate.Watchdog(slot={playerId})");
                        QueuePostReviveHardReset(__instance, $"PlayerUpdate.Watchdog(slot={playerId})");
                        Plugin.Log.LogWarning($"[MP] Watchdog cleared false downed state for playerID={playerId} (HP={__instance.health.CurrentHP:0.00})");
                    }
                    else
                    {
                        _nextExtraFalseDownedWatchdogAt[playerId] = Time.unscaledTime + DelayedReviveRespawnPollInterval;
                    }
                }
            }

            // Keep playerID >= 2 players alive in camera even if the game skips them
            if (!MMTransition.IsPlaying && !LetterBox.IsPlaying && !MMConversation.isPlaying)
            {
                // Re-adds the camera bone, with weight 0.1, on any frame the camera lacks it,
                // except during transitions, letterboxes or conversations.
                if (!GameManager.GetInstance().CameraContains(__instance.CameraBone))
                {
                    GameManager.GetInstance().AddToCamera(__instance.CameraBone, 0.1f);
                }
            }

            // The IndicatorColors length bounds which slots get HUD, halo and tint upkeep; slots
            // past its end get none.
            if (playerId < Plugin.IndicatorColors.Length)
            {
                Color col = Plugin.IndicatorColors[playerId];
                string idStr = (playerId + 1).ToString();

                var hudHearts = __instance.hudHearts;
                // A HUD bound to another player is treated as absent here, so no other player's
                // HUD is synced or recoloured.
                if (hudHearts != null && hudHearts.playerFarming != __instance)
                {
                    hudHearts = null;
                }

                if (hudHearts != null)
                {
                    SyncFaithAmmoForOwner(__instance, hudHearts, "PlayerUpdateSync", false);
                }

                // ForceRefreshExtraHealthHud does its own ownership check and throttling, so
                // calling it every frame is cheap.
                ForceRefreshExtraHealthHud(__instance);
                ApplyIndicator(__instance, playerId);

                // Halo sprite for this slot.
                var haloSr = FindHaloSR(__instance, playerId);
                if (haloSr != null)
                {
                    // The sprite is assigned only when it differs; the colour is forced to white
                    // every frame.
                    var sprite = GetHaloSprite(playerId);
                    if (sprite != null && haloSr.sprite != sprite)
                    {
                        haloSr.sprite = sprite;
                    }
                    haloSr.color = Color.white;
                }

                if (hudHearts != null && hudHearts.coopIndicatorIcon != null)
                {
                    var coopIcon = hudHearts.coopIndicatorIcon;
                    if (coopIcon.GoatImage != null) coopIcon.GoatImage.color = col;
                    if (coopIcon.UserName != null) coopIcon.UserName.text = idStr;
                }

                // Force Spine vertex tint per slot.
                if (playerId >= 2 && playerId < Plugin.GoatColors.Length &&
                    !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(__instance) &&
                    __instance.Spine != null && __instance.Spine.skeleton != null)
                {
                    __instance.Spine.skeleton.R = Plugin.GoatColors[playerId].r;
                    __instance.Spine.skeleton.G = Plugin.GoatColors[playerId].g;
                    __instance.Spine.skeleton.B = Plugin.GoatColors[playerId].b;
                    __instance.Spine.skeleton.A = Plugin.GoatColors[playerId].a;
                }

                // Recolor the CoopIndicatorGoat spine
                if (__instance.CoopIndicatorGoat != null)
                {
                    // Includes inactive children and sets only RGB, so each skeleton keeps its own
                    // alpha.
                    var allSkeletons = __instance.CoopIndicatorGoat.GetComponentsInChildren<Spine.Unity.SkeletonGraphic>(true);
                    foreach (var sg in allSkeletons)
                    {
                        if (sg.Skeleton != null)
                        {
                            sg.Skeleton.R = col.r;
                            sg.Skeleton.G = col.g;
                            sg.Skeleton.B = col.b;
                        }
                    }
                }

                // With no owned HUD or faith ammo, the postfix ends here and the faith ammo icon
                // tint is skipped.
                if (hudHearts == null || hudHearts.faithAmmo == null)
                {
                    return;
                }

                // Scan FaithAmmo for CoopIndicatorIcon children and tint them
                foreach (var child in hudHearts.faithAmmo.GetComponentsInChildren<Transform>(true))
                {
                    if (child.gameObject.name.StartsWith("CoopIndicatorIcon"))
                    {
                        var skeletons = child.GetComponentsInChildren<Spine.Unity.SkeletonGraphic>(true);
                        foreach (var sg in skeletons)
                        {
                            if (sg.Skeleton != null)
                            {
                                sg.Skeleton.R = col.r;
                                sg.Skeleton.G = col.g;
                                sg.Skeleton.B = col.b;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores normal Time.timeScale while any coop player is aiming
        /// during a global slow-down.
        /// </summary>
        private static void EnforceNormalTimeDuringCoopCurseAim()
        {
            if (!CoopManager.CoopActive)
            {
                return;
            }

            if (PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
            {
                return;
            }

            // Only slowdowns strictly between 0 and 0.99 count; a full pause at 0 is left alone.
            if (Time.timeScale <= 0f || Time.timeScale >= 0.99f)
            {
                return;
            }

            if (MMTransition.IsPlaying || LetterBox.IsPlaying)
            {
                return;
            }

            // The first active player found in the Aiming state sets the time scale to 1 and ends
            // the scan.
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.state != null && player.gameObject != null && player.gameObject.activeInHierarchy && player.state.CURRENT_STATE == StateMachine.State.Aiming)
                {
                    Time.timeScale = 1.0f;
                    return;
                }
            }
        }

        /// <summary>
        /// In dungeons, for a player with a curse equipped, forces the faith ammo from
        /// GetCanonicalFaithAmmo back into view. It reactivates the object, resets a collapsed
        /// scale to one and activates its Container. A scale counts as collapsed when its squared
        /// length is under 0.01; for example, 0.05 on every axis gives 0.0075. The refresh then
        /// runs every time, even when nothing was changed.
        /// </summary>
        private static void EnsureFaithAmmoVisible(PlayerFarming player)
        {
            if (player == null || !GameManager.IsDungeon(PlayerFarming.Location) || player.currentCurse == EquipmentType.None)
            {
                return;
            }

            FaithAmmo canonical = GetCanonicalFaithAmmo(player);
            if (canonical == null || canonical.gameObject == null)
            {
                return;
            }

            if (!canonical.gameObject.activeSelf)
            {
                canonical.gameObject.SetActive(true);
            }

            if (canonical.transform.localScale.sqrMagnitude < 0.01f)
            {
                canonical.transform.localScale = Vector3.one;
            }

            if (canonical.Container != null && !canonical.Container.activeSelf)
            {
                canonical.Container.SetActive(true);
            }

            ForceRefreshFaithAmmoUI(canonical, "visibility watchdog");
        }

        /// <summary>
        /// Moves the keyboard and mouse to Rewired player 0. They are removed from Rewired players
        /// 1 to 7 and added to player 0 only if it does not already hold them. The hasKeyboard and
        /// hasMouse flags are then set to match.
        /// </summary>
        private static void EnforceKeyboardOwnership()
        {
            Rewired.Keyboard keyboard = ReInput.controllers.Keyboard;
            Rewired.Mouse mouse = ReInput.controllers.Mouse;

            for (int i = 1; i < 8; i++)
            {
                Rewired.Player extraPlayer = RewiredInputManager.GetPlayer(i);
                if (extraPlayer != null)
                {
                    if (keyboard != null) extraPlayer.controllers.RemoveController(keyboard);
                    if (mouse != null) extraPlayer.controllers.RemoveController(mouse);
                    extraPlayer.controllers.hasKeyboard = false;
                    extraPlayer.controllers.hasMouse = false;
                }
            }

            Rewired.Player lambPlayer = RewiredInputManager.GetPlayer(0);
            if (lambPlayer != null)
            {
                if (keyboard != null && !lambPlayer.controllers.ContainsController(keyboard))
                    lambPlayer.controllers.AddController(keyboard, true);
                if (mouse != null && !lambPlayer.controllers.ContainsController(mouse))
                    lambPlayer.controllers.AddController(mouse, true);
                lambPlayer.controllers.hasKeyboard = true;
                lambPlayer.controllers.hasMouse = true;
            }
        }

        /// <summary>
        /// Reads an optional reflected bool from the icon. It falls back to animating when the
        /// field is unknown, the value is not a bool, or the read throws.
        /// </summary>
        private static bool ShouldAnimateIndicatorOnDamage(CoopIndicatorIcon icon)
        {
            if (icon == null)
            {
                return false;
            }

            if (_coopIndicatorAnimateOnDamagedField == null)
            {
                return true;
            }

            try
            {
                object value = _coopIndicatorAnimateOnDamagedField.GetValue(icon);
                return value is bool ? (bool)value : true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Prefers the owner's own HUD icon. Returns null when neither the owner nor its matching
        /// entry in PlayerFarming.players has a HUD icon.
        /// </summary>
        private static CoopIndicatorIcon ResolveCanonicalIndicatorIcon(PlayerFarming owner)
        {
            if (owner == null)
            {
                return null;
            }

            if (owner.hudHearts != null && owner.hudHearts.coopIndicatorIcon != null)
            {
                return owner.hudHearts.coopIndicatorIcon;
            }

            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player == null || player != owner)
                    {
                        continue;
                    }

                    if (player.hudHearts != null && player.hudHearts.coopIndicatorIcon != null)
                    {
                        return player.hudHearts.coopIndicatorIcon;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Kills running tweens on the transform and the image first, so repeated hits restart from
        /// full red and 1.5 scale instead of stacking. The image fades from red to white over 0.5
        /// s. The scale shrinks from 1.5 to 1 over 0.25 s with an OutBack overshoot, and that tween
        /// is set to ignore the time scale.
        /// </summary>
        private static void AnimateIndicatorDamageSingle(CoopIndicatorIcon icon)
        {
            if (icon == null || !ShouldAnimateIndicatorOnDamage(icon))
            {
                return;
            }

            try
            {
                icon.transform.DOKill(false);
            }
            catch { }

            if (icon.isLambIcon)
            {
                if (icon.LambImage != null)
                {
                    try
                    {
                        icon.LambImage.DOKill(false);
                    }
                    catch { }

                    icon.LambImage.color = Color.red;
                    DOTween.To(() => icon.LambImage.color, delegate(Color c) { icon.LambImage.color = c; }, Color.white, 0.5f);
                }
            }
            else if (icon.GoatImage != null)
            {
                try
                {
                    icon.GoatImage.DOKill(false);
                }
                catch { }

                icon.GoatImage.color = Color.red;
                DOTween.To(() => icon.GoatImage.color, delegate(Color c) { icon.GoatImage.color = c; }, Color.white, 0.5f);
            }

            icon.transform.localScale = Vector3.one * 1.5f;
            Tween tween = icon.transform.DOScale(Vector3.one, 0.25f);
            if (tween != null)
            {
                tween.SetEase(Ease.OutBack);
                tween.SetUpdate(true);
            }
        }

        /// <summary>
        /// This is a Harmony prefix, where returning true runs the game's method. A null player
        /// goes to the game's method. With no icon, only the Lamb falls back to the game's method;
        /// other players are suppressed, with a warning logged once per id. With an icon, only that
        /// icon animates and the game's method is skipped.
        /// </summary>
        public static bool CoopIndicatorIcon_AnimateDamageOnIcons_Prefix(PlayerFarming playerFarming)
        {
            if (playerFarming == null)
            {
                return true;
            }

            CoopIndicatorIcon icon = ResolveCanonicalIndicatorIcon(playerFarming);
            if (icon == null)
            {
                int playerId = playerFarming.playerID;
                if (_missingDamageIconLogs.Add(playerId))
                {
                    Plugin.Log.LogWarning($"[MP] Damage icon unresolved for playerID={playerId}; suppressing shared bounce fallback");
                }

                return playerFarming.isLamb;
            }

            AnimateIndicatorDamageSingle(icon);

            // We handled the only icon we own for this player. Do not let vanilla
            // touch the whole list.
            return false;
        }

        /// <summary>
        /// Finds the icon's owner by matching the HUD icon reference.
        /// </summary>
        public static void SetUsername_Postfix(CoopIndicatorIcon __instance, int playernumber)
        {
            PlayerFarming owner = null;
            if (PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player != null && player.hudHearts != null && player.hudHearts.coopIndicatorIcon == __instance)
                    {
                        owner = player;
                        break;
                    }
                }
            }

            // Unowned icon: for extra indexes (>= 4) show the digit N+1.
            if (owner == null)
            {
                // An unowned icon at index 4 or higher gets index + 1; for example, index 4 shows
                // "5".
                if (playernumber >= 4 && __instance != null && __instance.UserName != null)
                {
                    __instance.UserName.text = (playernumber + 1).ToString();
                }
                return;
            }

            int playerId = owner.playerID;

            // Owned slots from 2 up get their indicator colour and the text playerID + 1; for
            // example, playerID 2 shows "3". The indicator is then reapplied.
            if (playerId >= 2 && playerId < Plugin.IndicatorColors.Length)
            {
                Color col = Plugin.IndicatorColors[playerId];
                string idStr = (playerId + 1).ToString();

                if (__instance.GoatImage != null)
                {
                    __instance.GoatImage.color = col;
                }
                if (__instance.UserName != null)
                {
                    __instance.UserName.text = idStr;
                }

                ApplyIndicator(owner, playerId);
            }
        }

        /// <summary>
        /// Indexes 0 to 3 go to the game's method. From 4 up, the postfix logic runs in its place,
        /// any exception is logged, and the game's method is skipped.
        /// </summary>
        public static bool SetUsername_Prefix(CoopIndicatorIcon __instance, int playernumber)
        {
            if (playernumber < 4)
            {
                return true;
            }

            try
            {
                SetUsername_Postfix(__instance, playernumber);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[MP] Safe extra username fallback failed for index={playernumber}: {ex.Message}");
            }

            // Skip native SetUsername for index>=4.
            return false;
        }

        // Applies slot colours after the game's RefreshPlayersCount.
        public static void RefreshPlayersCount_Postfix()
        {
            // Starts at list index 2 and also checks playerID, so a list entry at index 2 or later
            // whose playerID is below 2 is skipped.
            for (int i = 2; i < PlayerFarming.players.Count; i++)
            {
                var player = PlayerFarming.players[i];
                if (player == null) continue;
                int pid = player.playerID;
                if (pid < 2) continue;

                if (pid < Plugin.GoatColors.Length &&
                    !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(player) &&
                    player.Spine != null && player.Spine.skeleton != null)
                {
                    player.Spine.skeleton.R = Plugin.GoatColors[pid].r;
                    player.Spine.skeleton.G = Plugin.GoatColors[pid].g;
                    player.Spine.skeleton.B = Plugin.GoatColors[pid].b;
                    player.Spine.skeleton.A = Plugin.GoatColors[pid].a;
                }

                ApplyIndicator(player, pid);
            }
        }

        /// <summary>
        /// Maps the Lamb to 0 and any other player to its playerID when that fits within
        /// _teleporterOffsets. Otherwise it uses the player's list position, and returns -1 when
        /// neither fits.
        /// </summary>
        private static int ResolveTeleporterSlot(PlayerFarming playerFarming)
        {
            if (playerFarming == null)
            {
                return -1;
            }

            int slot = playerFarming.isLamb ? 0 : playerFarming.playerID;
            if (slot >= 0 && slot < _teleporterOffsets.Length)
            {
                return slot;
            }

            int listSlot = PlayerFarming.players.IndexOf(playerFarming);
            if (listSlot >= 0 && listSlot < _teleporterOffsets.Length)
            {
                return listSlot;
            }

            return -1;
        }

        /// <summary>
        /// Always lets the game's handler run. For events with data, it first widens the stencil
        /// array so the handler's indexing stays in range.
        /// </summary>
        public static bool TeleporterAnimEvent_Prefix(Interaction_BaseTeleporter __instance, TrackEntry trackEntry, Spine.Event e)
        {
            if (e == null || e.Data == null)
            {
                return true;
            }

            EnsureTeleporterStencilCapacity(__instance);
            return true;
        }

        /// <summary>
        /// A null exception means the call succeeded. Exceptions other than
        /// IndexOutOfRangeException are passed on unchanged. An IndexOutOfRangeException is
        /// swallowed after the array is widened and player state is recovered.
        /// </summary>
        public static Exception TeleporterAnimEvent_Finalizer(Exception __exception, Interaction_BaseTeleporter __instance)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!(__exception is IndexOutOfRangeException))
            {
                return __exception;
            }

            // Widen PlayerStencilRT and release any player left locked by the failed event.
            EnsureTeleporterStencilCapacity(__instance);
            RecoverTeleporterPlayerState("[MP] Recovered teleporter player state after stencil bounds exception");
            return null;
        }

        /// <summary>
        /// Grows the reflected material array to at least 8 entries, and at least the player list
        /// count and playersCount. New entries reuse existing materials, and any index past the old
        /// end takes the last one. For example, 2 materials with 5 players give a desired length of
        /// 8, filled as materials 0, 1, 1, 1, 1, 1, 1, 1.
        /// </summary>
        private static void EnsureTeleporterStencilCapacity(Interaction_BaseTeleporter teleporter)
        {
            if (teleporter == null || _teleporterStencilField == null)
            {
                return;
            }

            Material[] materials = _teleporterStencilField.GetValue(teleporter) as Material[];
            if (materials == null || materials.Length == 0)
            {
                return;
            }

            int desired = 8;
            if (PlayerFarming.players != null)
            {
                desired = Mathf.Max(desired, PlayerFarming.players.Count);
            }

            desired = Mathf.Max(desired, PlayerFarming.playersCount);
            if (materials.Length >= desired)
            {
                return;
            }

            var expanded = new Material[desired];
            for (int i = 0; i < expanded.Length; i++)
            {
                expanded[i] = materials[Mathf.Clamp(i, 0, materials.Length - 1)];
            }

            _teleporterStencilField.SetValue(teleporter, expanded);
            Plugin.Log.LogInfo($"[MP] Expanded PlayerStencilRT to {expanded.Length} for teleporter safety");
        }

        /// <summary>
        /// For every player, clears custom material overrides, re-enables the Spine mesh renderer
        /// and unlocks state changes. Exceptions are caught per player, so one failure does not
        /// stop the rest. The reason is logged once at the end.
        /// </summary>
        private static void RecoverTeleporterPlayerState(string reason)
        {
            if (PlayerFarming.players == null)
            {
                return;
            }

            for (int i = 0; i < PlayerFarming.players.Count; i++)
            {
                PlayerFarming player = PlayerFarming.players[i];
                if (player == null)
                {
                    continue;
                }

                try
                {
                    if (player.Spine != null)
                    {
                        player.Spine.CustomMaterialOverride?.Clear();
                        var meshRenderer = player.Spine.GetComponent<MeshRenderer>();
                        if (meshRenderer != null)
                        {
                            meshRenderer.enabled = true;
                        }
                    }

                    if (player.state != null)
                    {
                        player.state.LockStateChanges = false;
                    }
                }
                catch { }
            }

            Plugin.Log.LogWarning(reason);
        }

        /// <summary>
        /// Rewrites the patched method so that every List&lt;PlayerFarming&gt;.Count call and every
        /// PlayerFarming.playersCount load yields at most 2. If a lookup fails, that rewrite is
        /// skipped and the instructions are left as they were.
        /// </summary>
        public static IEnumerable<CodeInstruction> FishingTwoPlayerCount_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> source = new List<CodeInstruction>(instructions);

            MethodInfo getCount = AccessTools.PropertyGetter(typeof(List<PlayerFarming>), "Count");
            MethodInfo replacement = AccessTools.Method(typeof(Patches), nameof(GetFishingParticipantCount));
            FieldInfo playersCountField = AccessTools.Field(typeof(PlayerFarming), "playersCount");
            MethodInfo replacementStatic = AccessTools.Method(typeof(Patches), nameof(GetFishingParticipantStaticCount));

            for (int i = 0; i < source.Count; i++)
            {
                CodeInstruction ins = source[i];

                // The instance getter consumes the list reference; the static replacement takes it
                // as its one argument and pushes an int, as the getter did. Only opcode and
                // operand change, so a branch to this instruction keeps its label and block.
                if (getCount != null && replacement != null && ins.Calls(getCount))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = replacement;
                    continue;
                }

                // Reads of PlayerFarming.playersCount get the capped count instead.
                if (playersCountField != null && replacementStatic != null &&
                    ins.opcode == OpCodes.Ldsfld && object.Equals(ins.operand, playersCountField))
                {
                    // Ldsfld pushes an int and takes nothing from the stack, and a static call
                    // with no arguments does the same, so the stack stays balanced.
                    ins.opcode = OpCodes.Call;
                    ins.operand = replacementStatic;
                }
            }

            return source;
        }

        /// <summary>
        /// Caps the list count at 2; for example, 4 players give 2. A null list gives 0.
        /// </summary>
        public static int GetFishingParticipantCount(List<PlayerFarming> players)
        {
            if (players == null)
            {
                return 0;
            }

            return Mathf.Min(players.Count, 2);
        }

        /// <summary>
        /// Takes the larger of the field and the list count, then caps it at 2; for example,
        /// playersCount 1 with a list of 3 gives 2.
        /// </summary>
        public static int GetFishingParticipantStaticCount()
        {
            int count = PlayerFarming.playersCount;
            if (PlayerFarming.players != null)
            {
                count = Mathf.Max(count, PlayerFarming.players.Count);
            }

            return Mathf.Min(count, 2);
        }

        public static void FishingTwoPlayerScope_Prefix()
        {
            // Begins a scope that the matching finalizer ends.
            BeginTwoPlayerListScope("fishing");
        }

        public static Exception FishingTwoPlayerScope_Finalizer(Exception __exception)
        {
            // The scope is ended before the exception filter runs, so the list is restored even
            // when the method throws.
            EndTwoPlayerListScope();
            return FishingBounds_Finalizer(__exception);
        }

        /// <summary>
        /// Fishing code indexes its two-player arrays past their end when more players are around;
        /// those out-of-range exceptions are swallowed, any other is passed on.
        /// </summary>
        public static Exception FishingBounds_Finalizer(Exception __exception)
        {
            if (!(__exception is IndexOutOfRangeException) && !(__exception is ArgumentOutOfRangeException))
            {
                return __exception;
            }

            // Only the first suppression in a run is logged, because the static flag is never
            // reset here.
            if (!_loggedFishingBoundsSuppressed)
            {
                _loggedFishingBoundsSuppressed = true;
                Plugin.Log.LogWarning("[MP] Suppressed fishing out-of-range exception: " + __exception.Message);
            }
            return null;
        }

        public static void TempleAltarTwoPlayerScope_Prefix()
        {
            BeginTwoPlayerListScope("temple altar");
        }

        /// <summary>
        /// Unlike the fishing finalizer, this one swallows any exception type once the list has
        /// been restored.
        /// </summary>
        public static Exception TempleAltarTwoPlayerScope_Finalizer(Exception __exception)
        {
            EndTwoPlayerListScope();

            if (__exception == null)
            {
                return null;
            }

            // Suppress the presentation exception once the player list is restored.
            Plugin.Log.LogWarning("[MP] Suppressed temple altar presentation exception: " + __exception.GetType().Name + ": " + __exception.Message);
            return null;
        }

        /// <summary>
        /// Saves playersCount, moves the players at index 2 onward into the scope, truncates the
        /// shared list to 2 and caps playersCount at 2. For example, 5 players with a count of 5
        /// become a list of 2 with 3 hidden and a count of 2. The state is pushed even if limiting
        /// throws, so each End pops its own Begin. In a nested scope the list is already at 2 and
        /// nothing more is hidden.
        /// </summary>
        private static void BeginTwoPlayerListScope(string reason)
        {
            PlayerListScopeState state = new PlayerListScopeState
            {
                SavedPlayersCount = PlayerFarming.playersCount
            };

            try
            {
                if (PlayerFarming.players != null && PlayerFarming.players.Count > 2)
                {
                    state.HiddenPlayers = new List<PlayerFarming>();
                    for (int i = 2; i < PlayerFarming.players.Count; i++)
                    {
                        state.HiddenPlayers.Add(PlayerFarming.players[i]);
                    }

                    PlayerFarming.players.RemoveRange(2, PlayerFarming.players.Count - 2);
                }

                if (PlayerFarming.playersCount > 2)
                {
                    PlayerFarming.playersCount = 2;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP] Failed to limit " + reason + " player list: " + ex.Message);
            }

            _twoPlayerListScopes.Push(state);
        }

        private static void EndTwoPlayerListScope()
        {
            // An empty stack leaves the list and count untouched.
            if (_twoPlayerListScopes.Count <= 0)
            {
                return;
            }

            PlayerListScopeState state = _twoPlayerListScopes.Pop();
            try
            {
                if (PlayerFarming.players != null && state.HiddenPlayers != null)
                {
                    for (int i = 0; i < state.HiddenPlayers.Count; i++)
                    {
                        PlayerFarming hidden = state.HiddenPlayers[i];
                        // Hidden players go back at the end of the list, in their saved order,
                        // after any players added during the scope. A player already present is
                        // not added twice.
                        if (hidden != null && !PlayerFarming.players.Contains(hidden))
                        {
                            PlayerFarming.players.Add(hidden);
                        }
                    }
                }

                // Restores the saved count from the scope even when the list has changed
                // meanwhile.
                PlayerFarming.playersCount = state.SavedPlayersCount;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[MP] Failed to restore scoped player list: " + ex.Message);
            }
        }
    }
}
