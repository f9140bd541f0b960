/*
 * Keeps the revived extra co-op players' look and state in line with their real health once they
 * are revived. A time-limited race guard for each slot polls for stale downed visuals. It
 * re-applies a full wake-up covering health, the damage-immunity flags, the state machine and the
 * Spine animation, and it can queue a coroutine that repeats the wake-up over several ticks.
 * Reflection helpers find health-component members by name along the type chain and cache them in
 * static fields for the last health type seen. SetSkin_Recolor tints non-Lamb players and their
 * HUD indicators by slot, with a number sprite cached per slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Lamb.UI;
using Lamb.UI.FollowerSelect;
using Spine.Unity;
using Random = UnityEngine.Random;
namespace COTLMultiplayerExpansion;

public static partial class Patches
{
    /// <summary>
    /// Polls the slot-keyed deadline dictionaries. A slot is corrected only when its guard is still
    /// running, the player is in a dungeon, no conversation or letterbox is playing, both throttle
    /// times have passed and IsLikelyStaleDownedPresentation reports stale visuals.
    /// </summary>
    private static void ProcessPostReviveRaceGuards(string reason)
    {
        // Nothing to do when co-op is off or no guard deadline is pending.
        if (CoopManager.Instance == null || !CoopManager.CoopActive || _postReviveRaceGuardUntil.Count == 0) return;

        float now = Time.unscaledTime;
        // Only slots 1 through 7 are visited, so slot 0 is never guarded here.
        for (int slot = 1; slot < 8; slot++)
        {
            if (!_postReviveRaceGuardUntil.TryGetValue(slot, out float guardUntil)) continue;
            // An expired guard drops its deadline and its force-apply throttle. The watchdog time
            // is kept and is overwritten the next time the slot is guarded.
            if (now > guardUntil)
            {
                _postReviveRaceGuardUntil.Remove(slot);
                _nextPostReviveForceApplyAt.Remove(slot);
                continue;
            }
            // Leaving the dungeon ends the guard at once rather than waiting for the deadline.
            if (!GameManager.IsDungeon(PlayerFarming.Location))
            {
                _postReviveRaceGuardUntil.Remove(slot);
                _nextPostReviveForceApplyAt.Remove(slot);
                continue;
            }
            // During a conversation or letterbox the check is pushed back by
            // DelayedReviveRespawnInitialDelay. The guard deadline is not extended, so a long
            // scene can outlast the guard.
            if (MMTools.MMConversation.isPlaying || LetterBox.IsPlaying)
            {
                _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnInitialDelay;
                continue;
            }
            // Two throttles gate a correction: the watchdog time and the force-apply time. Both
            // must have passed.
            if (_nextExtraFalseDownedWatchdogAt.TryGetValue(slot, out float nextWatchdogAt) && now < nextWatchdogAt)
                continue;
            if (_nextPostReviveForceApplyAt.TryGetValue(slot, out float nextForceApplyAt) && now < nextForceApplyAt)
                continue;

            PlayerFarming player = FindActivePlayerBySlot(slot);
            if (player == null || player.gameObject == null || !player.gameObject.activeInHierarchy) continue;

            // When the visuals already match, the slot is polled again after
            // DelayedReviveRespawnPollInterval and the force-apply throttle is cleared, so the
            // next stale reading is acted on without that wait.
            if (!IsLikelyStaleDownedPresentation(player))
            {
                _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnPollInterval;
                _nextPostReviveForceApplyAt.Remove(slot);
                continue;
            }

            // For example, reason "Tick" on slot 3 gives "RaceGuard:Tick(slot=3)". This tag flows
            // into ForceReviveVisualState, whose behaviour depends on substrings of it.
            string guardReason = "RaceGuard:" + reason + "(slot=" + slot + ")";
            bool hardDowned = false;
            bool coolDown = false;
            bool knockedOut = false;
            bool hasReviveInteraction = false;
            bool falseKnockedOut = false;
            // Each probe is wrapped on its own, so a getter that throws counts as false and the
            // other signals still decide.
            try { falseKnockedOut = IsFalseKnockedOutState(player); } catch { }
            try { knockedOut = player.IsKnockedOut; } catch { }
            try
            {
                if (player.state != null)
                {
                    StateMachine.State state = player.state.CURRENT_STATE;
                    hardDowned = IsHardDownedOrReviveState(state);
                    coolDown = state == StateMachine.State.CoolDown || state == StateMachine.State.CustomAction0;
                }
            }
            catch { }
            try
            {
                Interaction_CoopRevive reviveInteraction = player.GetComponent<Interaction_CoopRevive>();
                hasReviveInteraction = reviveInteraction != null && reviveInteraction.enabled;
            }
            catch { }

            // Any one of the five signals selects the hard path. The ".hard" or ".soft" suffix
            // matters downstream: a ".soft" reason skips the skin refresh unless the caller's
            // reason also contains "PostRevive:", "Watchdog" or "WakeKnockedOutPlayer".
            bool needsHardReset = falseKnockedOut || knockedOut || hardDowned || coolDown || hasReviveInteraction;
            ForceReviveVisualState(player, guardReason + (needsHardReset ? ".hard" : ".soft"));
            if (needsHardReset)
            {
                SnapSpawnedPlayerToAwakeIdle(player, guardReason);
                QueuePostReviveHardReset(player, guardReason);
                // Keeps the guard alive for at least 1.25 s from now. For example, a deadline of
                // now+0.4 becomes now+1.25, while a later deadline stays as it is.
                _postReviveRaceGuardUntil[slot] = Mathf.Max(guardUntil, now + 1.25f);
                // After a hard reset the next watchdog check waits 0.9 s and the next forced apply
                // waits 1.1 s. This leaves room for the queued reset coroutine to run first.
                _nextExtraFalseDownedWatchdogAt[slot] = now + 0.90f;
                _nextPostReviveForceApplyAt[slot] = now + 1.1f;
            }
            else
            {
                // The soft path waits the longer initial delay before rechecking and allows
                // another forced apply after 0.5 s.
                _nextExtraFalseDownedWatchdogAt[slot] = now + DelayedReviveRespawnInitialDelay;
                _nextPostReviveForceApplyAt[slot] = now + 0.5f;
            }

            // HP is read only for the warning line and stays 0 if the health component is missing
            // or throws.
            float hp = 0f;
            try { if (player.health != null) hp = player.health.CurrentHP; } catch { }
            Plugin.Log.LogWarning("[MP] Post-revive race guard corrected stale downed presentation for playerID=" + slot + " (" + reason + ", hp=" + hp.ToString("0.00") + ", hardReset=" + needsHardReset + ")");
        }
    }

    /// <summary>
    /// Walks from t up through BaseType. DeclaredOnly makes each level report only its own members,
    /// so the most derived declaration wins. Within a level, names are tried in the order given. A
    /// match of the wrong type is skipped and the search goes on. Returns null when nothing
    /// matches.
    /// </summary>
    private static FieldInfo FindBoolFieldOnTypeChain(Type t, params string[] names)
    {
        while (t != null)
        {
            foreach (string n in names)
            {
                FieldInfo fi = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (fi != null && fi.FieldType == typeof(bool)) return fi;
            }
            t = t.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Same walk as the field search, but for properties. Unlike the numeric variant, CanWrite is
    /// not required here, and TrySetBoolProperty checks it before writing.
    /// </summary>
    private static PropertyInfo FindBoolPropertyOnTypeChain(Type t, params string[] names)
    {
        while (t != null)
        {
            foreach (string n in names)
            {
                PropertyInfo pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.PropertyType == typeof(bool)) return pi;
            }
            t = t.BaseType;
        }
        return null;
    }
    /// <summary>
    /// Only float, int and double count. Members of other numeric types such as long are not
    /// matched by the numeric searches.
    /// </summary>
    private static bool IsNumericType(Type t)
    {
        return t == typeof(float) || t == typeof(int) || t == typeof(double);
    }

    private static FieldInfo FindNumericFieldOnTypeChain(Type t, params string[] names)
    {
        while (t != null)
        {
            foreach (string n in names)
            {
                FieldInfo fi = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (fi != null && IsNumericType(fi.FieldType)) return fi;
            }
            t = t.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Requires a setter, because the only use of the result is TryRaiseNumericProperty, which
    /// writes.
    /// </summary>
    private static PropertyInfo FindNumericPropertyOnTypeChain(Type t, params string[] names)
    {
        while (t != null)
        {
            foreach (string n in names)
            {
                PropertyInfo pi = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.CanWrite && IsNumericType(pi.PropertyType)) return pi;
            }
            t = t.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Caches the lookups by runtime type. Work is redone only when a health object of a different
    /// type arrives than the last one, so alternating between two types repeats the reflection
    /// every time. A null argument leaves the cache untouched.
    /// </summary>
    private static void EnsureHealthReflection(object health)
    {
        if (health == null) return;
        Type t = health.GetType();
        if (t == _cachedHealthReflectionType) return;

        _cachedHealthReflectionType = t;
        _healthInvincibleField = FindBoolFieldOnTypeChain(t, "invincible");
        _healthUntouchableField = FindBoolFieldOnTypeChain(t, "untouchable");
        _healthIgnoreProjectilesField = FindBoolFieldOnTypeChain(t, "IgnoreProjectiles", "ignoreProjectiles");
        // Several spellings are tried in order for each member. Any that stays null is skipped by
        // the Try* writers.
        _healthMaxHpField = FindNumericFieldOnTypeChain(t, "MaxHP", "maxHP", "MaxHealth", "maxHealth");
        _healthTotalHpField = FindNumericFieldOnTypeChain(t, "TotalHP", "totalHP", "TotalHealth", "totalHealth");
        _healthIgnoreProjectilesProperty = FindBoolPropertyOnTypeChain(t, "IgnoreProjectiles", "ignoreProjectiles");
        _healthMaxHpProperty = FindNumericPropertyOnTypeChain(t, "MaxHP", "maxHP", "MaxHealth", "maxHealth");
        _healthTotalHpProperty = FindNumericPropertyOnTypeChain(t, "TotalHP", "totalHP", "TotalHealth", "totalHealth");
        // AccessTools.Method yields null when the type has no such method, and
        // ForceReviveVisualState checks for that before invoking.
        _healthClearAllStasisEffectsMethod = AccessTools.Method(t, "ClearAllStasisEffects");
    }

    /// <summary>
    /// Raises the field only, never lowers it. A null value counts as 0. For example, an int field
    /// holding 3 with a target of 4.5 becomes 5 through CeilToInt, while a field already at 5 is
    /// left alone. Any reflection or conversion exception is swallowed.
    /// </summary>
    private static void TryRaiseNumericField(FieldInfo fi, object instance, float target)
    {
        try
        {
            if (fi == null || instance == null) return;
            object current = fi.GetValue(instance);
            float cur = current == null ? 0f : Convert.ToSingle(current);
            if (cur >= target) return;

            if (fi.FieldType == typeof(float)) fi.SetValue(instance, target);
            else if (fi.FieldType == typeof(int)) fi.SetValue(instance, Mathf.CeilToInt(target));
            else if (fi.FieldType == typeof(double)) fi.SetValue(instance, (double)target);
        }
        catch { }
    }

    /// <summary>
    /// A getter that throws is treated as 0, so the setter is still tried.
    /// </summary>
    private static void TryRaiseNumericProperty(PropertyInfo pi, object instance, float target)
    {
        try
        {
            if (pi == null || instance == null || !pi.CanWrite) return;
            object current = null;
            try { current = pi.GetValue(instance, null); } catch { }
            float cur = current == null ? 0f : Convert.ToSingle(current);
            if (cur >= target) return;

            if (pi.PropertyType == typeof(float)) pi.SetValue(instance, target, null);
            else if (pi.PropertyType == typeof(int)) pi.SetValue(instance, Mathf.CeilToInt(target), null);
            else if (pi.PropertyType == typeof(double)) pi.SetValue(instance, (double)target, null);
        }
        catch { }
    }

    /// <summary>
    /// A zero or negative target is a no-op. Both the field and property forms of max and total HP
    /// are raised, and each is skipped when it was not found.
    /// </summary>
    private static void TryRaiseHealthCapacity(object health, float targetHp)
    {
        if (health == null || targetHp <= 0f) return;
        EnsureHealthReflection(health);
        TryRaiseNumericField(_healthMaxHpField, health, targetHp);
        TryRaiseNumericField(_healthTotalHpField, health, targetHp);
        TryRaiseNumericProperty(_healthMaxHpProperty, health, targetHp);
        TryRaiseNumericProperty(_healthTotalHpProperty, health, targetHp);
    }

    /// <summary>
    /// These setters write only when the member exists, the instance is non-null and the declared
    /// type matches exactly. Any exception is ignored.
    /// </summary>
    private static void TrySetFloatField(FieldInfo fi, object instance, float value)
    {
        try { if (fi != null && instance != null && fi.FieldType == typeof(float)) fi.SetValue(instance, value); } catch { }
    }

    private static void TrySetIntField(FieldInfo fi, object instance, int value)
    {
        try { if (fi != null && instance != null && fi.FieldType == typeof(int)) fi.SetValue(instance, value); } catch { }
    }

    private static void TrySetBoolField(FieldInfo fi, object instance, bool value)
    {
        try { if (fi != null && instance != null && fi.FieldType == typeof(bool)) fi.SetValue(instance, value); } catch { }
    }

    private static void TrySetBoolProperty(PropertyInfo pi, object instance, bool value)
    {
        try { if (pi != null && instance != null && pi.CanWrite && pi.PropertyType == typeof(bool)) pi.SetValue(instance, value, null); } catch { }
    }
    /// <summary>
    /// Applies a full wake-up to one player. The reason string steers it: "PostRevive:" marks the
    /// revive-routine flow, and ".soft" together with the other markers decides the skin refresh.
    /// Every step is guarded separately so that a failure in one does not stop the rest.
    /// </summary>
    private static void ForceReviveVisualState(PlayerFarming player, string reason)
    {
        if (player == null) return;

        // For example, "PostRevive:X.tick3" sets this flag, while "RaceGuard:X(slot=2).soft" does
        // not.
        bool coopReviveFlowReason = !string.IsNullOrEmpty(reason) && reason.IndexOf("PostRevive:", StringComparison.Ordinal) >= 0;
        bool forceIdleState = false;
        bool wasKnockedOut = false;
        bool hadReviveInteractionComponent = false;
        // These three readings are taken before anything changes, because later steps clear
        // IsKnockedOut, disable the revive interaction and may switch the state to Idle.
        try { if (player.state != null) forceIdleState = ShouldForceIdleForSpawnUnlock(player.state.CURRENT_STATE); } catch { }
        try { wasKnockedOut = player.IsKnockedOut; } catch { }
        try
        {
            if (player.health != null)
            {
                EnsureHealthReflection(player.health);
                float wakeHp = GetReviveWakeHealth(player, reason);
                // Only sacrificial revive reasons raise the max and total HP to the wake value,
                // and this happens before HP is written.
                if (IsSacrificialReviveFlowReason(reason))
                    TryRaiseHealthCapacity(player.health, wakeHp);
                // HP is only ever raised to the wake value, never lowered.
                if (player.health.CurrentHP < wakeHp)
                    player.health.HP = wakeHp;

                player.health.enabled = true;
                // Clears whichever of the invincible, untouchable and ignore-projectiles members
                // exist on this health type.
                TrySetBoolField(_healthInvincibleField, player.health, false);
                TrySetBoolField(_healthUntouchableField, player.health, false);
                TrySetBoolField(_healthIgnoreProjectilesField, player.health, false);
                TrySetBoolProperty(_healthIgnoreProjectilesProperty, player.health, false);
                if (_healthClearAllStasisEffectsMethod != null)
                {
                    try { _healthClearAllStasisEffectsMethod.Invoke(player.health, null); } catch { }
                }
            }
        }
        catch { }
        try { player.IsKnockedOut = false; } catch { }

        try
        {
            Interaction_CoopRevive reviveInteract = player.GetComponent<Interaction_CoopRevive>();
            hadReviveInteractionComponent = reviveInteract != null && reviveInteract.enabled;
            // The revive interaction's enabled state is recorded before it is turned off, and that
            // record later helps decide the movement-animation reset.
            if (hadReviveInteractionComponent) reviveInteract.enabled = false;
        }
        catch { }

        try
        {
            if (player.playerController != null)
            {
                // The controller's immunity timers and the flash counter are zeroed through
                // reflected fields. A field that is missing is simply skipped.
                TrySetFloatField(_playerControllerInvincibleTimerField, player.playerController, 0f);
                TrySetFloatField(_playerControllerUntouchableTimerField, player.playerController, 0f);
                TrySetFloatField(_playerControllerImmuneToProjectilesTimerField, player.playerController, 0f);
                TrySetIntField(_playerControllerUntouchableTimerFlashField, player.playerController, 0);
                // Movement animations are reset only when the player was idle-forced, knocked out,
                // had an active revive interaction, or this is the revive-routine flow.
                if (forceIdleState || wasKnockedOut || hadReviveInteractionComponent || coopReviveFlowReason)
                    player.playerController.ResetSpecificMovementAnimations();
            }
        }
        catch { }

        try
        {
            if (player.state != null)
            {
                // State changes are unlocked before CURRENT_STATE is written, so the Idle
                // assignment is not blocked.
                player.state.LockStateChanges = false;
                StateMachine.State st = player.state.CURRENT_STATE;
                // CustomAction0 and CoolDown are forced to Idle only in the revive-routine flow.
                bool coolDown = st == StateMachine.State.CustomAction0 || st == StateMachine.State.CoolDown;
                if (forceIdleState || (coopReviveFlowReason && coolDown)) player.state.CURRENT_STATE = StateMachine.State.Idle;
            }
        }
        catch { }

        // For example, "RaceGuard:Tick(slot=2).soft" skips SetSkin, while
        // "RaceGuard:Watchdog(slot=2).soft" and any ".hard" reason refresh it.
        bool refreshSkin = true;
        if (!string.IsNullOrEmpty(reason) &&
            reason.IndexOf(".soft", StringComparison.Ordinal) >= 0 &&
            reason.IndexOf("PostRevive:", StringComparison.Ordinal) < 0 &&
            reason.IndexOf("Watchdog", StringComparison.Ordinal) < 0 &&
            reason.IndexOf("WakeKnockedOutPlayer", StringComparison.Ordinal) < 0)
            refreshSkin = false;
        if (refreshSkin)
        {
            // If SetSkin(false) throws, the parameterless overload is tried. Any failure there is
            // ignored too.
            try { player.SetSkin(false); }
            catch { try { player.SetSkin(); } catch { } }
        }

        try
        {
            if (player.Spine != null)
            {
                // Restores normal animation speed and re-enables the renderer, then applies the
                // current animation state to the skeleton immediately instead of waiting for the
                // next update.
                player.Spine.timeScale = 1f;
                player.Spine.UseDeltaTime = true;
                MeshRenderer meshRenderer = player.Spine.GetComponent<MeshRenderer>();
                if (meshRenderer != null && !meshRenderer.enabled) meshRenderer.enabled = true;
                if (player.Spine.skeleton != null && player.Spine.AnimationState != null)
                    player.Spine.AnimationState.Apply(player.Spine.skeleton, true);
            }
        }
        catch { }

        // Finishes with the extra-player unlock, which may switch the state to Idle again using
        // the state as it stands now.
        EnsureExtraSpawnStateUnlocked(player, reason);
    }
    /// <summary>
    /// A narrower wake-up than ForceReviveVisualState: it always sets Idle, whatever the current
    /// state, and it leaves health and skin alone. The log line is written even if the steps before
    /// it threw.
    /// </summary>
    private static void SnapSpawnedPlayerToAwakeIdle(PlayerFarming player, string reason)
    {
        if (player == null || player.state == null) return;
        try { player.IsKnockedOut = false; } catch { }
        try
        {
            player.state.LockStateChanges = false;
            player.state.CURRENT_STATE = StateMachine.State.Idle;
        }
        catch { }
        try { if (player.playerController != null) player.playerController.ResetSpecificMovementAnimations(); } catch { }
        try
        {
            if (player.Spine != null)
            {
                player.Spine.timeScale = 1f;
                player.Spine.UseDeltaTime = true;
                if (player.Spine.AnimationState != null && player.Spine.skeleton != null)
                    player.Spine.AnimationState.Apply(player.Spine.skeleton, true);
            }
        }
        catch { }
        Plugin.Log.LogInfo("[MP] Spawn visual snap to Idle for playerID=" + player.playerID + " (" + reason + ")");
    }

    /// <summary>
    /// Runs at most 18 passes. The first 6 are spaced 0.12 s apart and the rest
    /// PostReviveRaceGuardPollInterval apart. The "PostRevive:" prefix puts ForceReviveVisualState
    /// into its revive-flow behaviour.
    /// </summary>
    private static System.Collections.IEnumerator PostReviveHardResetRoutine(int slot, string reason)
    {
        try
        {
            int settledTicks = 0;
            for (int i = 0; i < 18; i++)
            {
                // Stops at once if co-op ends, and the finally block still releases the slot.
                if (CoopManager.Instance == null || !CoopManager.CoopActive) yield break;
                PlayerFarming player = FindActivePlayerBySlot(slot);
                // A pass with no player for the slot still uses up one of the 18 passes, with a
                // 0.1 s wait.
                if (player == null)
                {
                    yield return new WaitForSeconds(0.1f);
                    continue;
                }
                bool needsRecovery = NeedsWakeRecovery(player) || IsFalseKnockedOutState(player);
                bool maintainSettle = !needsRecovery && i < 6;
                // This condition reduces to needsRecovery or i < 6, so the wake-up runs on every
                // early pass and on any later pass that still needs it.
                if (needsRecovery || i < 2 || maintainSettle) ForceReviveVisualState(player, "PostRevive:" + reason + ".tick" + i);

                if (!needsRecovery)
                {
                    settledTicks++;
                    // It takes six clean passes in a row, and never ends before pass 8. For
                    // example, a player who is fine from the start counts 6 settled passes at i=5
                    // but the loop only breaks at i=8. A relapse resets the count to zero.
                    if (settledTicks >= 6 && i >= 8) break;
                }
                else settledTicks = 0;
                yield return new WaitForSeconds(i < 6 ? 0.12f : PostReviveRaceGuardPollInterval);
            }
        }
        finally
        {
            // Runs on a normal end, on the break and on a yield break, removing the slot from the
            // set of active resets.
            _postReviveHardResetSlots.Remove(slot);
        }
    }
    /// <summary>
    /// Acts only on extra players: the Lamb and playerID below 1 are skipped. The state lock is
    /// always released, but the state is set to Idle only when ShouldForceIdleForSpawnUnlock
    /// accepts the current state.
    /// </summary>
    private static void EnsureExtraSpawnStateUnlocked(PlayerFarming player, string reason)
    {
        if (player == null || player.isLamb || player.playerID < 1 || player.state == null) return;
        try { player.state.LockStateChanges = false; } catch { }
        try
        {
            if (ShouldForceIdleForSpawnUnlock(player.state.CURRENT_STATE))
            {
                player.state.CURRENT_STATE = StateMachine.State.Idle;
                Plugin.Log.LogInfo("[MP] Restored spawn state to Idle for playerID=" + player.playerID + " (" + reason + ")");
            }
        }
        catch { }
    }

    /// <summary>
    /// Visits every active player; the Lamb is filtered out inside EnsureExtraSpawnStateUnlocked.
    /// </summary>
    private static void EnsureAllExtraPlayersUnlocked(string reason)
    {
        if (PlayerFarming.players == null) return;
        foreach (PlayerFarming farm in PlayerFarming.players)
        {
            if (farm == null || farm.gameObject == null || !farm.gameObject.activeInHierarchy) continue;
            EnsureExtraSpawnStateUnlocked(farm, reason);
        }
    }

    /// <summary>
    /// A knockout counts as false only when HP is above 0, IsLikelyLegitDownedState rejects it, and
    /// either the flag or the KnockedOut state is set. An exception anywhere yields false.
    /// </summary>
    private static bool IsFalseKnockedOutState(PlayerFarming player)
    {
        if (player == null) return false;

        try
        {
            if (player.health == null || player.health.CurrentHP <= 0f) return false;
            if (IsLikelyLegitDownedState(player)) return false;

            if (player.IsKnockedOut) return true;
            if (player.state != null && player.state.CURRENT_STATE == StateMachine.State.KnockedOut) return true;
            return false;
        }
        catch { return false; }
    }
    /// <summary>
    /// Besides clearing the flag and unlocking the state, this queues the multi-tick reset
    /// coroutine, so the wake-up is repeated after the call returns.
    /// </summary>
    private static void ClearFalseKnockedOutState(PlayerFarming player, string reason)
    {
        if (IsFalseKnockedOutState(player))
        {
            player.IsKnockedOut = false;
            EnsureExtraSpawnStateUnlocked(player, reason);
            QueuePostReviveHardReset(player, reason);
            Plugin.Log.LogInfo("[MP] Cleared false downed flag for playerID=" + player.playerID + " (" + reason + ")");
        }
    }

    private static void ClearFalseKnockedOutStatesForAll(string reason)
    {
        if (PlayerFarming.players == null) return;
        foreach (PlayerFarming farm in PlayerFarming.players)
        {
            if (farm == null || farm.gameObject == null || !farm.gameObject.activeInHierarchy) continue;
            ClearFalseKnockedOutState(farm, reason);
        }
    }
    /// <summary>
    /// Receives the player through Harmony's __instance parameter name. The Lamb and slot 0 are
    /// skipped. The skeleton tint needs a colour entry for the slot and no custom-spine
    /// preservation, while the indicator is applied even when the tint is skipped.
    /// </summary>
    public static void SetSkin_Recolor(PlayerFarming __instance)
    {
        if (__instance.isLamb) return;
        int slot = __instance.playerID;
        if (slot > 0)
        {
            if (slot < Plugin.GoatColors.Length && !CustomSpineCompatibility.ShouldPreserveCustomSpineColor(__instance) && __instance.Spine != null && __instance.Spine.skeleton != null)
            {
                __instance.Spine.skeleton.R = Plugin.GoatColors[slot].r;
                __instance.Spine.skeleton.G = Plugin.GoatColors[slot].g;
                __instance.Spine.skeleton.B = Plugin.GoatColors[slot].b;
                __instance.Spine.skeleton.A = Plugin.GoatColors[slot].a;
            }
            ApplyIndicator(__instance, slot);
        }
    }

    /// <summary>
    /// The label text is slot+1, so slot 2 shows "3". The faith bar and the goat indicator are
    /// recoloured only for slots 2 and up.
    /// </summary>
    private static void ApplyIndicator(PlayerFarming player, int slot)
    {
        if (slot >= Plugin.IndicatorColors.Length)
        {
            return;
        }
        Color col = Plugin.IndicatorColors[slot];
        string text = (slot + 1).ToString();
        HUD_Hearts hearts = player.hudHearts;
        // HUD hearts that belong to another player are ignored, so one player's indicator is never
        // written onto someone else's HUD.
        if (hearts != null && hearts.playerFarming != player)
        {
            hearts = null;
        }
        if (hearts != null && hearts.coopIndicatorIcon != null)
        {
            CoopIndicatorIcon coopIndicatorIcon = hearts.coopIndicatorIcon;
            if (coopIndicatorIcon.GoatImage != null)
            {
                coopIndicatorIcon.GoatImage.color = col;
            }
            if (coopIndicatorIcon.UserName != null)
            {
                coopIndicatorIcon.UserName.text = text;
            }
        }
        if (slot >= 2 && hearts != null && hearts.faithAmmo != null)
        {
            // The faith colour is the slot colour moved 5% toward white.
            Color color = UnityEngine.Color.Lerp(col, UnityEngine.Color.white, 0.05f);
            // The child names and colours are logged only while _faithAmmoDumped is false, and the
            // flag is then set, so later calls skip the dump.
            if (!_faithAmmoDumped)
            {
                _faithAmmoDumped = true;
                Transform[] faithChildren = hearts.faithAmmo.GetComponentsInChildren<Transform>(true);
                foreach (Transform child in faithChildren)
                {
                    UnityEngine.UI.Image image = child.GetComponent<UnityEngine.UI.Image>();
                    Plugin.Log.LogInfo("[FaithAmmo] child: '" + child.gameObject.name + "' hasImage=" + (image != null) + " color=" + (image != null ? image.color.ToString() : "n/a"));
                }
            }
            // Takes the first object named FaithBarContainer in GetComponentsInChildren order,
            // including inactive ones.
            Transform barContainer = null;
            Transform[] searchChildren = hearts.faithAmmo.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in searchChildren)
            {
                if (candidate.gameObject.name == "FaithBarContainer")
                {
                    barContainer = candidate;
                    break;
                }
            }
            if (barContainer != null)
            {
                UnityEngine.UI.Image[] barImages = barContainer.GetComponentsInChildren<UnityEngine.UI.Image>(true);
                foreach (UnityEngine.UI.Image barImage in barImages)
                {
                    string imageName = barImage.gameObject.name;
                    // Images with these names keep their own colours, and every other image in the
                    // bar container is tinted.
                    if (imageName ==
                        "Glow" || imageName == "Goop" || imageName == "LoseFaithFeedback" ||
                        imageName == "GainFaithFeedback" || imageName == "RedGlow" ||
                        imageName == "FaithProgressBar" || imageName == "FaithProgressBar (1)" ||
                        imageName == "White flash")
                    {
                        continue;
                    }
                    barImage.color = color;
                }
            }
            // Every object named "Goat" under the faith UI is tinted, not just the first.
            Transform[] goatChildren = hearts.faithAmmo.GetComponentsInChildren<Transform>(true);
            foreach (Transform goatChild in goatChildren)
            {
                if (goatChild.gameObject.name == "Goat")
                {
                    UnityEngine.UI.Image goatImage = goatChild.GetComponent<UnityEngine.UI.Image>();
                    if (goatImage != null)
                    {
                        goatImage.color = color;
                    }
                }
            }
        }
        if (slot < 2 || player.CoopIndicatorGoat == null)
        {
            return;
        }
        UnityEngine.UI.Image[] indicatorImages = player.CoopIndicatorGoat.GetComponentsInChildren<UnityEngine.UI.Image>(true);
        foreach (UnityEngine.UI.Image indicatorImage in indicatorImages)
        {
            // Images named "Text (1)" keep their colour. The number image found below is whitened
            // separately when its sprite is set.
            if (indicatorImage.gameObject.name != "Text (1)")
            {
                indicatorImage.color = col;
            }
        }
        SpriteRenderer[] spriteRenderers = player.CoopIndicatorGoat.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (SpriteRenderer spriteRenderer in spriteRenderers)
        {
            spriteRenderer.color = col;
        }
        SkeletonGraphic[] skeletonGraphics = player.CoopIndicatorGoat.GetComponentsInChildren<SkeletonGraphic>(true);
        foreach (SkeletonGraphic skeletonGraphic in skeletonGraphics)
        {
            skeletonGraphic.color = col;
        }
        // The number Image is cached per slot. Unity's overloaded == treats a destroyed Image as
        // null, so a destroyed cache entry is searched for again.
        if (!_cachedTextImages.TryGetValue(slot, out var cachedTextImage) || cachedTextImage == null)
        {
            _cachedTextImages.Remove(slot);
            Transform[] indicatorChildren = player.CoopIndicatorGoat.GetComponentsInChildren<Transform>(true);
            foreach (Transform indicatorChild in indicatorChildren)
            {
                // Uses the first child whose name contains "Text" and that has an Image.
                if (indicatorChild.gameObject.name.Contains("Text"))
                {
                    UnityEngine.UI.Image textImage = indicatorChild.GetComponent<UnityEngine.UI.Image>();
                    if (textImage != null)
                    {
                        _cachedTextImages[slot] = textImage;
                        break;
                    }
                }
            }
        }
        if (!_cachedTextImages.TryGetValue(slot, out var numberImage) || numberImage == null)
        {
            return;
        }
        if (!_cachedSprites.TryGetValue(slot, out var numberSprite) || numberSprite == null)
        {
            Sprite sprite = numberImage.sprite;
            // The new sprite's pixels-per-unit is 0.12 of the existing sprite's. For example, 100
            // becomes 12, and 12 is also used when no sprite is present.
            float pixelsPerUnit = ((sprite != null) ? sprite.pixelsPerUnit : 100f) * 0.12f;
            // Looks for a file such as "3.png" next to the plugin assembly.
            string pngPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), text + ".png");
            Texture2D texture = null;
            if (File.Exists(pngPath))
            {
                try
                {
                    texture = LoadPNG(pngPath);
                    if (texture != null)
                    {
                        Plugin.Log.LogInfo("[MP] Loaded PNG sprite: " + pngPath + " " + texture.width + "x" + texture.height);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[MP] Failed to load PNG " + pngPath + ": " + ex.Message);
                    texture = null;
                }
            }
            if (texture == null)
            {
                // Without a PNG, the texture is drawn at the existing sprite's rect size, or 32x32
                // when there is none.
                int width = ((sprite != null) ? ((int)sprite.rect.width) : 32);
                int height = ((sprite != null) ? ((int)sprite.rect.height) : 32);
                texture = BuildNumberTexture(text, width, height);
                Plugin.Log.LogInfo("[MP] Using generated texture " + width + "x" + height + " (no PNG found at " + pngPath + ")");
            }
            numberSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            _cachedSprites[slot] = numberSprite;
        }
        // The sprite is assigned only when it differs. It is then set to white and enabled so the
        // digit texture shows its own colours.
        if (numberImage.sprite != numberSprite)
        {
            numberImage.sprite = numberSprite;
            numberImage.color = UnityEngine.Color.white;
            numberImage.enabled = true;
        }
    }

    /// <summary>
    /// Reads the whole file. An unreadable image gives null, while a file read error throws to the
    /// caller, which ApplyIndicator catches and logs.
    /// </summary>
    internal static Texture2D LoadPNG(string path)
    {
        // LoadImage resizes the texture to the image's own size.
        Texture2D texture = new Texture2D(2, 2);
        return ImageConversion.LoadImage(texture, File.ReadAllBytes(path)) ? texture : null;
    }

    /// <summary>
    /// Draws the digits of <paramref name="text"/> in white from the 5x7 glyphs of _digitBitmaps,
    /// scaled by the largest whole factor that fits and centred; every other pixel stays
    /// transparent.
    /// </summary>
    private static Texture2D BuildNumberTexture(string text, int width, int height)
    {
        const int GlyphWidth = 5;
        const int GlyphHeight = 7;
        Texture2D texture = new Texture2D(width, height);
        // A new Color array is all zero, which is transparent.
        Color[] pixels = new Color[width * height];
        // Glyphs are one column apart.
        int columns = Mathf.Max(1, text.Length * (GlyphWidth + 1) - 1);
        // For text "3" at 32x32: columns is 5, scale is min(32/5, 32/7) = 4, left is 6, and top is
        // 2+28-1 = 29. For "12": columns is 11, scale is min(2, 4) = 2, and left is 5.
        int scale = Mathf.Max(1, Mathf.Min(width / columns, height / GlyphHeight));
        int left = (width - columns * scale) / 2;
        // Texture rows count up from the bottom, while glyph rows are listed from the top.
        int top = (height - GlyphHeight * scale) / 2 + GlyphHeight * scale - 1;
        for (int i = 0; i < text.Length; i++)
        {
            // A character with no glyph is left blank but still takes its place, so the following
            // digits do not shift.
            if (!_digitBitmaps.TryGetValue(text[i], out int[] rows))
            {
                continue;
            }
            for (int row = 0; row < GlyphHeight; row++)
            {
                for (int col = 0; col < GlyphWidth; col++)
                {
                    // Bit 4 of each row is the leftmost column, so col 0 tests 1<<4.
                    if ((rows[row] & (1 << (GlyphWidth - 1 - col))) == 0)
                    {
                        continue;
                    }
                    for (int dy = 0; dy < scale; dy++)
                    {
                        for (int dx = 0; dx < scale; dx++)
                        {
                            int x = left + (i * (GlyphWidth + 1) + col) * scale + dx;
                            // y falls as the glyph row rises, so the top glyph row lands on
                            // texture row top.
                            int y = top - row * scale - dy;
                            // A texture smaller than one glyph clips it.
                            if (x >= 0 && x < width && y >= 0 && y < height)
                            {
                                pixels[y * width + x] = Color.white;
                            }
                        }
                    }
                }
            }
        }
        // Apply uploads the filled pixel array to the texture.
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Looks only at the root of CoopIndicatorGoat, not its children. Only a found renderer is
    /// cached per slot, so a miss is tried again on the next call.
    /// </summary>
    private static SpriteRenderer FindHaloSR(PlayerFarming player, int slot)
    {
        if (_cachedHaloSR.TryGetValue(slot, out var cached) && cached != null)
        {
            return cached;
        }
        if (player.CoopIndicatorGoat == null)
            return null;
        SpriteRenderer sr = player.CoopIndicatorGoat.GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            _cachedHaloSR[slot] = sr;
            Plugin.Log.LogInfo("[MP] Found halo SR on CoopIndicatorGoat root, slot=" + slot);
        }
        return sr;
    }
}
