/*
 * Turns a game menu into a per-player overlay when more than one player is present, so one player
 * can use a menu while the others keep playing. Attach adds or reuses this component on the menu's
 * object, records the owner, takes the kitchen or timing-minigame claim when the session name
 * needs one, and registers the session in the static ActiveSessions list. The Start coroutine then
 * clears pause and menu blocks and, a quarter second later, shrinks, moves and fades the menu.
 * LateUpdate keeps the owner frozen, repeats the fading, gives navigator input to the focused
 * session's owner and watches for the owner's cancel press. EndSession can be reached through the
 * menu's OnHide event, OnDisable, OnDestroy or a cancel; it restores the owner's state, hands
 * input back and frees the claims.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Lamb.UI;
using MMTools;
using src.UI.InfoCards;
using src.UINavigator;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// One instance lives on each menu object it was attached to. Once EndSession runs, the
    /// instance stays inactive until Attach is called again for that object; only Attach clears
    /// _sessionEnded.
    /// </summary>
    internal sealed class CoopMenuOverlaySession : MonoBehaviour
    {
        /// <summary>
        /// Maps playerID to the state that player was in when CapturePlayerStates last ran. It is
        /// read when an owner or another player is found InActive, to choose the state to return
        /// to. It is cleared on each capture and on a scene transition.
        /// </summary>
        private static readonly Dictionary<int, StateMachine.State> StateSnapshot = new Dictionary<int, StateMachine.State>();
        /// <summary>
        /// The player most recently captured or ended, with the unscaled time of that event;
        /// ResolveRecentOwner only returns it for a short time afterwards.
        /// </summary>
        private static PlayerFarming _capturedOwner;
        private static float _capturedOwnerAt = -100f;
        /// <summary>
        /// Holds the sessions that have not ended yet. EndSession removes entries, PruneSessions
        /// drops dead ones, and the claim checks scan this list.
        /// </summary>
        private static readonly List<CoopMenuOverlaySession> ActiveSessions = new List<CoopMenuOverlaySession>();
        /// <summary>
        /// This session's owner is the one given UINavigatorNew input each LateUpdate. Attach,
        /// world release, any button press by its owner and a cancel press set it; when it ends,
        /// the last remaining session takes over.
        /// </summary>
        private static CoopMenuOverlaySession _focusedSession;
        /// <summary>
        /// Only one player at a time may run a cooking or repair timing minigame. The claim stores
        /// that player and when it was taken; -100 marks the claim as unset.
        /// </summary>
        private static PlayerFarming _timingActivityOwner;
        private static float _timingActivityClaimedAt = -100f;
        /// <summary>
        /// A separate single-player claim for the cooking and kitchen menus, with the same -100
        /// unset marker.
        /// </summary>
        private static PlayerFarming _kitchenMenuOwner;
        private static float _kitchenMenuClaimedAt = -100f;

        private PlayerFarming _owner;
        private RectTransform _visualRoot;
        private float _visualScale;
        private float _backgroundAlpha;
        private bool _restoreConversationCamera;
        private string _sessionName;
        private bool _worldReleased;
        private bool _visualApplied;
        private bool _sessionEnded;
        /// <summary>
        /// The coloured "P&lt;n&gt;" badge made by CreateOwnerTag; it is destroyed when the session
        /// ends or is attached again.
        /// </summary>
        private GameObject _ownerTag;
        /// <summary>
        /// Next unscaled times at which LateUpdate may fade the kitchen and follower-wheel graphics
        /// again. These throttle the work to every 0.15 s and 0.1 s.
        /// </summary>
        private float _nextKitchenVisualCleanupAt;
        private float _nextFollowerWheelVisualCleanupAt;

        /// <summary>
        /// Prunes first, so sessions that have ended or been destroyed are not counted.
        /// </summary>
        public static bool HasActiveSessions
        {
            get
            {
                PruneSessions();
                return ActiveSessions.Count > 0;
            }
        }

        /// <summary>
        /// True while any live session is named "follower wheel". It reads the list without pruning
        /// and relies on the ended flag instead.
        /// </summary>
        public static bool BlocksFollowerWheelPresentation
        {
            get
            {
                for (int i = 0; i < ActiveSessions.Count; i++)
                {
                    CoopMenuOverlaySession session = ActiveSessions[i];
                    if (session != null && !session._sessionEnded && session._sessionName == "follower wheel")
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the same test as HasActiveSessions: while any session is open, input to the world
        /// stays allowed.
        /// </summary>
        public static bool AllowsWorldInputWhileOpen
        {
            get
            {
                PruneSessions();
                return ActiveSessions.Count > 0;
            }
        }

        /// <summary>
        /// Gives the timing claim to the resolved owner unless another player still holds it.
        /// Asking again as the same owner refreshes the claim time. If no owner can be resolved, it
        /// returns true without claiming. For example, with P1 holding the claim, a request from P2
        /// logs that P2 waited and returns false.
        /// </summary>
        public static bool TryClaimTimingActivity(PlayerFarming owner, string activity)
        {
            owner = ResolveOwner(owner);
            PruneTimingActivityClaim();
            if (owner == null)
                return true;
            if (_timingActivityOwner != null && _timingActivityOwner != owner)
            {
                // playerID is zero-based, so ID 0 is shown as P1.
                Plugin.Log.LogInfo("[QoL] P" + (owner.playerID + 1) + " waited because P" + (_timingActivityOwner.playerID + 1) + " is already using a cooking/repair timing minigame.");
                return false;
            }
            _timingActivityOwner = owner;
            _timingActivityClaimedAt = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// Works like TryClaimTimingActivity for the kitchen claim, but a refused request is not
        /// logged.
        /// </summary>
        public static bool TryClaimKitchenMenu(PlayerFarming owner)
        {
            owner = ResolveOwner(owner);
            PruneKitchenMenuClaim();
            if (owner == null)
                return true;
            if (_kitchenMenuOwner != null && _kitchenMenuOwner != owner)
                return false;
            _kitchenMenuOwner = owner;
            _kitchenMenuClaimedAt = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// Clears the kitchen claim right away if the owner is gone or inactive. Otherwise the
        /// claim stays while that owner has a live kitchen session, or for 3 s after it was taken.
        /// For example, claimed at t=10 with no session attached: it is still held at t=12.5 and
        /// cleared at t=13.1.
        /// </summary>
        private static void PruneKitchenMenuClaim()
        {
            if (_kitchenMenuOwner == null || _kitchenMenuOwner.gameObject == null || !_kitchenMenuOwner.gameObject.activeInHierarchy)
            {
                _kitchenMenuOwner = null;
                _kitchenMenuClaimedAt = -100f;
                return;
            }
            bool hasMenu = false;
            for (int i = 0; i < ActiveSessions.Count; i++)
            {
                CoopMenuOverlaySession session = ActiveSessions[i];
                if (session != null && !session._sessionEnded && session._owner == _kitchenMenuOwner && session.IsKitchenMenu())
                {
                    hasMenu = true;
                    break;
                }
            }
            if (!hasMenu && Time.unscaledTime - _kitchenMenuClaimedAt > 3f)
            {
                _kitchenMenuOwner = null;
                _kitchenMenuClaimedAt = -100f;
            }
        }

        /// <summary>
        /// Frees the claim only if this owner holds it and has no other live kitchen session.
        /// EndSession calls this after removing its own session from the list, so that session is
        /// not counted.
        /// </summary>
        private static void ReleaseKitchenMenu(PlayerFarming owner)
        {
            if (_kitchenMenuOwner != owner)
                return;
            for (int i = 0; i < ActiveSessions.Count; i++)
            {
                CoopMenuOverlaySession session = ActiveSessions[i];
                if (session != null && !session._sessionEnded && session._owner == owner && session.IsKitchenMenu())
                    return;
            }
            _kitchenMenuOwner = null;
            _kitchenMenuClaimedAt = -100f;
        }

        /// <summary>
        /// Prunes first so a stale claim does not block anyone. Returns false when nobody holds the
        /// claim or when the caller is null.
        /// </summary>
        public static bool IsTimingActivityOwnedByOther(PlayerFarming owner)
        {
            PruneTimingActivityClaim();
            return _timingActivityOwner != null && owner != null && _timingActivityOwner != owner;
        }

        /// <summary>
        /// Follows the same rule as PruneKitchenMenuClaim, but the claim stays 12 s without a live
        /// cooking or repair minigame session before it is dropped.
        /// </summary>
        private static void PruneTimingActivityClaim()
        {
            if (_timingActivityOwner == null || _timingActivityOwner.gameObject == null || !_timingActivityOwner.gameObject.activeInHierarchy)
            {
                _timingActivityOwner = null;
                _timingActivityClaimedAt = -100f;
                return;
            }
            bool hasTiming = false;
            for (int i = 0; i < ActiveSessions.Count; i++)
            {
                CoopMenuOverlaySession session = ActiveSessions[i];
                if (session != null && !session._sessionEnded && session._owner == _timingActivityOwner && session.IsTimingMinigame())
                {
                    hasTiming = true;
                    break;
                }
            }
            if (!hasTiming && Time.unscaledTime - _timingActivityClaimedAt > 12f)
            {
                _timingActivityOwner = null;
                _timingActivityClaimedAt = -100f;
            }
        }

        /// <summary>
        /// Frees the timing claim once the owner has no live timing session left.
        /// </summary>
        private static void ReleaseTimingActivity(PlayerFarming owner)
        {
            if (_timingActivityOwner != owner) return;
            for (int i = 0; i < ActiveSessions.Count; i++)
            {
                CoopMenuOverlaySession session = ActiveSessions[i];
                if (session != null && !session._sessionEnded && session._owner == owner && session.IsTimingMinigame())
                    return;
            }
            _timingActivityOwner = null;
            _timingActivityClaimedAt = -100f;
            // Ending the minigame also frees the player's own kitchen claim, so the player can
            // leave the kitchen flow in one step. Another player's claim stays.
            if (_kitchenMenuOwner == owner)
            {
                _kitchenMenuOwner = null;
                _kitchenMenuClaimedAt = -100f;
            }
        }

        /// <summary>
        /// Records the owner and the time for ResolveRecentOwner. It then takes a fresh snapshot of
        /// every player's CURRENT_STATE by playerID. The snapshot is cleared first, so players who
        /// have left do not keep old entries. Players with a null state are left out.
        /// </summary>
        public static void CapturePlayerStates(PlayerFarming owner)
        {
            _capturedOwner = owner;
            _capturedOwnerAt = Time.unscaledTime;
            StateSnapshot.Clear();
            if (PlayerFarming.players == null)
                return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player != null && player.state != null)
                    StateSnapshot[player.playerID] = player.state.CURRENT_STATE;
            }
        }

        /// <summary>
        /// The owner is chosen in this order: the explicit owner; the player captured within the
        /// last 2.5 s; the navigator's input-only player; and finally PlayerFarming.Instance.
        /// </summary>
        public static PlayerFarming ResolveOwner(PlayerFarming explicitOwner = null)
        {
            if (explicitOwner != null)
                return explicitOwner;
            PlayerFarming recent = ResolveRecentOwner(2.5f);
            if (recent != null)
                return recent;
            if (UINavigatorNew.Instance != null && UINavigatorNew.Instance.AllowInputOnlyFromPlayer != null)
                return UINavigatorNew.Instance.AllowInputOnlyFromPlayer;
            return PlayerFarming.Instance;
        }

        /// <summary>
        /// Returns the first player, in PlayerFarming.players order, whose current interaction,
        /// previous interaction or interactor's current interaction is this interaction. If none
        /// matches, it uses the general ResolveOwner chain.
        /// </summary>
        public static PlayerFarming ResolveOwnerForInteraction(Interaction interaction)
        {
            if (interaction != null && PlayerFarming.players != null)
            {
                foreach (PlayerFarming player in PlayerFarming.players)
                {
                    if (player == null)
                        continue;
                    if (player.currentInteraction == interaction || player.previousInteraction == interaction || (player.interactor != null && player.interactor.CurrentInteraction == interaction))
                        return player;
                }
            }
            return ResolveOwner();
        }

        /// <summary>
        /// Uses the owner of a live session on the menu's object, or else the ResolveOwner chain.
        /// Any exception while reading input counts as "not pressed".
        /// </summary>
        public static bool GetInteractButtonDownFor(Component menu)
        {
            PlayerFarming owner = null;
            if (menu != null)
            {
                CoopMenuOverlaySession session = menu.GetComponent<CoopMenuOverlaySession>();
                if (session != null && !session._sessionEnded)
                    owner = session._owner;
            }
            owner = ResolveOwner(owner);
            try { return InputManager.Gameplay.GetInteractButtonDown(owner); }
            catch { return false; }
        }

        /// <summary>
        /// Overload that discards its first argument and checks the menu's owner.
        /// </summary>
        public static bool GetInteractButtonDownFor(object ignoredInputSource, Component menu)
        {
            return GetInteractButtonDownFor(menu);
        }

        /// <summary>
        /// Returns the owner of a live session on this component's object if there is one, or else
        /// the fallback chain.
        /// </summary>
        public static PlayerFarming ResolveOwnerForComponent(Component component)
        {
            if (component != null)
            {
                CoopMenuOverlaySession session = component.GetComponent<CoopMenuOverlaySession>();
                if (session != null && !session._sessionEnded && session._owner != null)
                    return session._owner;
            }
            return ResolveOwner();
        }

        /// <summary>
        /// Prunes first, then checks whether this player owns any live session.
        /// RestoreNonOwnerPlayers uses this so it does not unfreeze a player who has a menu of
        /// their own.
        /// </summary>
        public static bool IsOwnerOfActiveSession(PlayerFarming player)
        {
            if (player == null)
                return false;
            PruneSessions();
            foreach (CoopMenuOverlaySession session in ActiveSessions)
            {
                if (session != null && !session._sessionEnded && session._owner == player)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for any live session on the object, whoever owns it.
        /// </summary>
        public static bool OwnsComponent(Component component)
        {
            if (component == null)
                return false;
            CoopMenuOverlaySession session = component.GetComponent<CoopMenuOverlaySession>();
            return session != null && !session._sessionEnded;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Unity's overloaded == makes a
        /// destroyed object's gameObject compare equal to null.
        /// </summary>
        private static void PruneSessions()
        {
            for (int index = ActiveSessions.Count - 1; index >= 0; index--)
            {
                CoopMenuOverlaySession session = ActiveSessions[index];
                if (session == null || session._sessionEnded || session.gameObject == null)
                    ActiveSessions.RemoveAt(index);
            }
        }

        /// <summary>
        /// A negative maxAge is treated as 0. For example, with a capture at t=10.0 and maxAge 2.5,
        /// the owner is returned at t=12.0 and null at t=12.6. A captured player that is inactive
        /// or destroyed is never returned.
        /// </summary>
        public static PlayerFarming ResolveRecentOwner(float maxAge)
        {
            if (_capturedOwner == null || _capturedOwner.gameObject == null || !_capturedOwner.gameObject.activeInHierarchy)
                return null;
            return Time.unscaledTime - _capturedOwnerAt <= Mathf.Max(0f, maxAge) ? _capturedOwner : null;
        }

        /// <summary>
        /// Works on a copy because hiding or ending a session removes it from ActiveSessions during
        /// the loop. It returns how many live sessions it tried to close. A bound and active menu
        /// is hidden, a timing minigame is cancelled with conversation recovery, and anything else
        /// is deactivated and ended. Any exception falls back to ending the session directly.
        /// </summary>
        public static int EmergencyCloseAll()
        {
            List<CoopMenuOverlaySession> copy = new List<CoopMenuOverlaySession>(ActiveSessions);
            int closed = 0;
            foreach (CoopMenuOverlaySession session in copy)
            {
                if (session == null || session._sessionEnded)
                    continue;
                closed++;
                try
                {
                    if (session._boundMenu != null && session._boundMenu.gameObject.activeInHierarchy)
                        session._boundMenu.Hide(true);
                    else if (session.IsTimingMinigame())
                        session.CancelTimingMinigame(true);
                    else
                    {
                        // SetActive(false) already raises OnDisable, which ends the session. The
                        // following EndSession is then a no-op, or it covers an object that was
                        // already inactive.
                        if (session.gameObject != null)
                            session.gameObject.SetActive(false);
                        session.EndSession();
                    }
                }
                catch { session.EndSession(); }
            }
            return closed;
        }

        /// <summary>
        /// Closes every session before a scene transition and resets the shared state. A timing
        /// minigame is cancelled without conversation recovery. Each object is deactivated, and the
        /// finally block makes sure every session counted has ended even when closing throws.
        /// </summary>
        public static int CloseAllForTransition()
        {
            List<CoopMenuOverlaySession> copy = new List<CoopMenuOverlaySession>(ActiveSessions);
            int closed = 0;
            foreach (CoopMenuOverlaySession session in copy)
            {
                if (session == null || session._sessionEnded)
                    continue;
                closed++;
                try
                {
                    // A timing activity has to go through its own cancel path first;
                    // hiding the overlay alone does not finish the cooking/repair logic.
                    if (session.IsTimingMinigame())
                        session.CancelTimingMinigame(false);
                    else if (session._boundMenu != null && session._boundMenu.gameObject.activeInHierarchy)
                        session._boundMenu.Hide(true);
                    // Deactivation comes after the close, so a menu hidden through its own path is
                    // only switched off if it is still active.
                    if (session != null && session.gameObject != null && session.gameObject.activeSelf)
                        session.gameObject.SetActive(false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[QoL] Transition menu close was partial for " + session._sessionName + ": " + ex.Message);
                }
                finally
                {
                    if (session != null && !session._sessionEnded)
                        session.EndSession();
                }
            }
            // EndSession has already removed each session. These resets drop all focus, the timing
            // claim, the recent-owner record and the snapshot in one step. The kitchen claim is
            // not reset here; each kitchen session's EndSession releases it through
            // ReleaseKitchenMenu.
            ActiveSessions.Clear();
            _focusedSession = null;
            _timingActivityOwner = null;
            _timingActivityClaimedAt = -100f;
            _capturedOwner = null;
            _capturedOwnerAt = -100f;
            StateSnapshot.Clear();
            UINavigatorNew navigator = UINavigatorNew.Instance;
            // Input goes back to the main player, and the game is unpaused at normal speed.
            if (navigator != null)
                navigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            SimulationManager.UnPause();
            Time.timeScale = 1f;
            return closed;
        }

        /// <summary>
        /// Only called for an existing menu. It does nothing when there is one player or none, so
        /// single-player menus keep their usual behaviour.
        /// </summary>
        public static void Attach(Component menu, PlayerFarming owner, float visualScale, float backgroundAlpha, bool restoreConversationCamera, string sessionName)
        {
            if (menu == null || menu.gameObject == null || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return;

            owner = ResolveOwner(owner);
            // Short-circuit evaluation means only the claim that matches the name is tried.
            // Kitchen names need TryClaimKitchenMenu, timing names need TryClaimTimingActivity,
            // and every other name is accepted.
            bool claimAccepted = (sessionName != "cooking menu" && sessionName != "kitchen menu" || TryClaimKitchenMenu(owner)) && ((sessionName != "cooking minigame" && sessionName != "repair minigame") || TryClaimTimingActivity(owner, sessionName));
            CoopMenuOverlaySession session = menu.gameObject.GetComponent<CoopMenuOverlaySession>();
            bool reattached = session != null;
            if (session == null)
                session = menu.gameObject.AddComponent<CoopMenuOverlaySession>();
            session._owner = owner;
            // The scale is kept between 0.24 and 1, so 0.1 becomes 0.24 and 1.3 becomes 1. The
            // background alpha is kept between 0 and 1.
            session._visualScale = Mathf.Clamp(visualScale, 0.24f, 1f);
            session._backgroundAlpha = Mathf.Clamp01(backgroundAlpha);
            session._restoreConversationCamera = restoreConversationCamera;
            // A null name becomes "context menu", which none of the kitchen, timing or wheel
            // checks match.
            session._sessionName = sessionName ?? "context menu";
            session._sessionEnded = false;
            // Clears the cancel guard so a reused session can be cancelled again.
            session._timingCloseRequested = false;
            if (!claimAccepted)
            {
                // The callers check the claim before they suppress pause/world input,
                // but roll back here too so no second overlay is left behind.
                if (sessionName == "cooking minigame" || sessionName == "repair minigame")
                {
                    session.CancelTimingMinigame(true);
                    return;
                }
                menu.gameObject.SetActive(false);
                session.EndSession();
                return;
            }
            // Resetting these flags and roots makes Start and LateUpdate redo the world release
            // and the compact layout for the new opening.
            session._worldReleased = false;
            session._visualApplied = false;
            session._visualRoots.Clear();
            // Freezes the owner in place before the session is registered; the state recorded here
            // is restored by RestoreOwnerMovement.
            session.CaptureAndHoldOwner();
            if (!ActiveSessions.Contains(session)) ActiveSessions.Add(session);
            // The newest session takes focus, so its owner gets navigator input first.
            _focusedSession = session;
            if (session._restoreConversationCamera) CoopConversationSession.RecoverHubPresentation();
            // CreateOwnerTag returns early while a tag exists, so the old badge is destroyed to
            // let a fresh one be built.
            if (session._ownerTag != null)
            {
                Destroy(session._ownerTag);
                session._ownerTag = null;
            }
            // Menus without a UIMenuBase are bound to null and have no OnHide hook. They end only
            // through disable, destroy, cancel or the close-all helpers.
            session.BindMenu(menu.GetComponent<UIMenuBase>());
            // Unity runs Start once per component, so a reused session runs its opening steps
            // again here.
            if (reattached && session.gameObject.activeInHierarchy)
                session.StartCoroutine(session.Start());
        }

        private Lamb.UI.UIMenuBase _boundMenu;

        /// <summary>
        /// Moves the OnHide subscription to the new menu. Returning early for the same menu keeps
        /// EndSession from being subscribed twice.
        /// </summary>
        private void BindMenu(Lamb.UI.UIMenuBase menu)
        {
            if (_boundMenu == menu)
                return;
            if (_boundMenu != null)
                _boundMenu.OnHide -= EndSession;
            _boundMenu = menu;
            if (_boundMenu != null)
                _boundMenu.OnHide += EndSession;
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine. Each wait is followed by a check,
        /// because the menu may have closed in between.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            if (_sessionEnded)
                yield break;
            ReleaseWorldForOtherPlayers();
            // A realtime wait is unaffected by a paused or slowed timeScale.
            yield return new WaitForSecondsRealtime(0.25f);
            if (_sessionEnded)
                yield break;
            ApplyCompactVisual();
        }

        /// <summary>
        /// Runs only while the session is live and more than one player is present. If the owner
        /// disappears or is deactivated, the menu is turned off and the session ends.
        /// </summary>
        private void LateUpdate()
        {
            if (_sessionEnded || PlayerFarming.players == null || PlayerFarming.players.Count <= 1)
                return;
            if (_owner == null || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy)
            {
                if (gameObject != null)
                    gameObject.SetActive(false);
                EndSession();
                return;
            }
            // Catches the case where Start did not run the release, such as a reused session whose
            // object was inactive.
            if (!_worldReleased)
                ReleaseWorldForOtherPlayers();
            // Puts the owner's position and InActive state back every frame, since other game code
            // may move the owner or change the state.
            HoldOwnerStationary();
            // Everything below runs only after ApplyCompactVisual succeeds. If the layout failed,
            // focus, cancel and the repeated fading are skipped too.
            if (_visualApplied)
            {
                // Kitchen graphics may come back to full opacity as the menu updates, so they are
                // faded again every 0.15 s.
                if (IsKitchenMenu() && Time.unscaledTime >= _nextKitchenVisualCleanupAt)
                {
                    _nextKitchenVisualCleanupAt = Time.unscaledTime + 0.15f;
                    MakeCookingBackgroundsTransparent(_visualRoots);
                    RemoveCookingLeftObstruction(_visualRoots, false);
                    FadeCookingRecipeInfoCards();
                }
                if (IsFollowerWheel() && Time.unscaledTime >= _nextFollowerWheelVisualCleanupAt)
                {
                    _nextFollowerWheelVisualCleanupAt = Time.unscaledTime + 0.1f;
                    FadeFollowerWheelInk();
                }
                // The timing minigame follows the owner on screen every frame.
                if (IsTimingMinigame()) MoveVisualsAboveOwner();
                // Any button pressed by this owner moves focus here. Only the focused session then
                // sets the navigator's input-only player, so two open menus do not fight over it
                // each frame.
                if (OwnerRequestedMenuFocus()) _focusedSession = this;
                UINavigatorNew navigator = UINavigatorNew.Instance;
                if (ReferenceEquals(_focusedSession, this) && navigator != null && navigator.AllowInputOnlyFromPlayer != _owner)
                    navigator.AllowInputOnlyFromPlayer = _owner;
                if (_restoreConversationCamera) CoopConversationSession.RecoverHubPresentation();
                // Checked every frame, so the owner can back out even while the navigator listens
                // to another player.
                TryDirectOwnerCancel();
                RestoreNonOwnerPlayers();
            }
        }

        /// <summary>
        /// Runs once per opening. It undoes the pause, time stop and menu blocks that the menu set
        /// up, so the other players keep playing, and limits navigator input to the owner.
        /// </summary>
        private void ReleaseWorldForOtherPlayers()
        {
            if (_worldReleased || _owner == null)
                return;
            // Set before the try block, so a failure is logged once and not retried on every
            // LateUpdate.
            _worldReleased = true;
            try
            {
                if (!ActiveSessions.Contains(this)) ActiveSessions.Add(this);
                _focusedSession = this;
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                UIManager manager = UIManager.Instance;
                if (manager != null)
                {
                    manager.ForceBlockPause = false;
                    manager.ForceBlockMenus = false;
                }
                UINavigatorNew navigator = UINavigatorNew.Instance;
                if (navigator != null)
                    navigator.AllowInputOnlyFromPlayer = _owner;
                HoldOwnerStationary();
                // A context menu can be opened while a conversation is still playing;
                // the conversation camera is only released when none is.
                if (_restoreConversationCamera && GameManager.GetInstance() != null && !MMConversation.isPlaying)
                {
                    // Leaves conversation framing and puts back any missing player camera bone:
                    // weight 1 for the lamb and 0.1 for the other players.
                    GameManager.GetInstance().CameraSetConversationMode(false);
                    GameManager.GetInstance().CameraSetOffset(Vector3.zero);
                    LetterBox.Hide(true);
                    foreach (PlayerFarming player in PlayerFarming.players)
                    {
                        if (player != null && player.CameraBone != null && !GameManager.GetInstance().CameraContains(player.CameraBone))
                            GameManager.GetInstance().AddToCamera(player.CameraBone, player.isLamb ? 1f : 0.1f);
                    }
                }
                // Frees any other player the menu left InActive.
                RestoreNonOwnerPlayers();
                Plugin.Log.LogInfo("[QoL] Opened non-blocking " + _sessionName + " for player " + (_owner.playerID + 1));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[QoL] Could not fully release co-op world for " + _sessionName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ending twice is harmless: the ended flag makes every call after the first a no-op.
        /// Focus, input and claims are handed back in a fixed order.
        /// </summary>
        private void EndSession()
        {
            if (_sessionEnded) return;
            _sessionEnded = true;
            // Removing this session first means the focus fallback, RestoreOwnerMovement and the
            // claim releases below no longer see it.
            ActiveSessions.Remove(this);
            bool releasesTiming = IsTimingMinigame();
            bool releasesKitchen = IsKitchenMenu();
            if (ReferenceEquals(_focusedSession, this))
                _focusedSession = ActiveSessions.Count > 0 ? ActiveSessions[ActiveSessions.Count - 1] : null;
            if (_ownerTag != null)
            {
                Destroy(_ownerTag);
                _ownerTag = null;
            }
            if (_owner != null)
            {
                // Recording the owner makes ResolveOwner return this player for 2.5 s, so a menu
                // that opens next is given to the same player.
                _capturedOwner = _owner;
                _capturedOwnerAt = Time.unscaledTime;
            }
            // Give the town a short recovery window after the follower wheel closes.
            if (_sessionName == "follower wheel")
                CoopConversationSession.BeginTownEventRecovery(1.5f, "follower wheel closed");
            // Runs before the shared unpause, so the owner regains their earlier state.
            RestoreOwnerMovement();
            try
            {
                Time.timeScale = 1f;
                SimulationManager.UnPause();
                UIManager manager = UIManager.Instance;
                if (manager != null)
                {
                    manager.ForceBlockPause = false;
                    // Menus stay blocked while any other session is still open.
                    if (ActiveSessions.Count == 0)
                        manager.ForceBlockMenus = false;
                }
            }
            catch {}
            UINavigatorNew currentNavigator = UINavigatorNew.Instance;
            // Input goes back to the main player only if this owner still holds it; another
            // session's owner keeps theirs.
            if (currentNavigator != null && currentNavigator.AllowInputOnlyFromPlayer == _owner)
                currentNavigator.AllowInputOnlyFromPlayer = PlayerFarming.Instance;
            Plugin.Log.LogInfo("[QoL] Closed non-blocking " + _sessionName + " and released its input owner");
            // The claim releases come last, after this session has left the list. This lets
            // ReleaseTimingActivity and ReleaseKitchenMenu see whether the owner still has another
            // session of that kind.
            if (releasesTiming)
                ReleaseTimingActivity(_owner);
            if (releasesKitchen)
                ReleaseKitchenMenu(_owner);
        }

        /// <summary>
        /// The owner's state before the menu opened, the position they are held at, and whether
        /// both are valid to restore.
        /// </summary>
        private StateMachine.State _ownerStateBeforeMenu;
        private bool _ownerStateCaptured;
        private Vector3 _ownerWorldPosition;

        /// <summary>
        /// If the owner is already InActive when attached, the state from the last snapshot is
        /// used. InActive is never stored as the state to return to; it becomes Idle. For example,
        /// a current InActive with an Idle snapshot stores Idle.
        /// </summary>
        private void CaptureAndHoldOwner()
        {
            _ownerStateCaptured = false;
            if (_owner == null || _owner.gameObject == null || _owner.state == null)
                return;
            StateMachine.State current = _owner.state.CURRENT_STATE;
            if (current == StateMachine.State.InActive && StateSnapshot.TryGetValue(_owner.playerID, out StateMachine.State snapshotState))
                current = snapshotState;
            _ownerStateBeforeMenu = current == StateMachine.State.InActive ? StateMachine.State.Idle : current;
            _ownerWorldPosition = _owner.transform.position;
            _ownerStateCaptured = true;
            HoldOwnerStationary();
        }

        /// <summary>
        /// Does nothing before a capture, for a missing or inactive owner, or while
        /// TransitionVotePlayerState.IsHidden reports the owner. Otherwise it unlocks the state,
        /// forces InActive, locks it again, puts the owner back at the captured position and zeroes
        /// its 2D velocity.
        /// </summary>
        private void HoldOwnerStationary()
        {
            if (!_ownerStateCaptured || _owner == null || _owner.gameObject == null || !_owner.gameObject.activeInHierarchy || _owner.state == null || TransitionVotePlayerState.IsHidden(_owner))
                return;
            _owner.state.LockStateChanges = false;
            _owner.state.CURRENT_STATE = StateMachine.State.InActive;
            _owner.state.LockStateChanges = true;
            _owner.transform.position = _ownerWorldPosition;
            Rigidbody2D body = _owner.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.velocity = Vector2.zero;
                body.angularVelocity = 0f;
            }
        }

        /// <summary>
        /// Returns the owner's state lock and the state held before the menu. The captured flag is
        /// always cleared, so a second call does nothing.
        /// </summary>
        private void RestoreOwnerMovement()
        {
            if (!_ownerStateCaptured || _owner == null || _owner.gameObject == null || _owner.state == null)
            {
                _ownerStateCaptured = false;
                return;
            }
            foreach (CoopMenuOverlaySession session in ActiveSessions)
            {
                // Another live session for the same owner keeps the owner frozen. The lock and the
                // InActive state are left to that session.
                if (session != null && !ReferenceEquals(session, this) && !session._sessionEnded && session._owner == _owner)
                {
                    _ownerStateCaptured = false;
                    return;
                }
            }
            _owner.state.LockStateChanges = false;
            // The saved state is only written back if the owner is still InActive, so a state set
            // elsewhere in the meantime is kept.
            if (_owner.state.CURRENT_STATE == StateMachine.State.InActive)
                _owner.state.CURRENT_STATE = _ownerStateBeforeMenu == StateMachine.State.InActive ? StateMachine.State.Idle : _ownerStateBeforeMenu;
            _ownerStateCaptured = false;
        }

        /// <summary>
        /// Time of the last accepted cancel press. It starts far in the past, so the first press
        /// always counts.
        /// </summary>
        private float _lastDirectCancelAt = -100f;

        /// <summary>
        /// Any button press by the owner through the Rewired player counts as asking for focus.
        /// Exceptions count as no press.
        /// </summary>
        private bool OwnerRequestedMenuFocus()
        {
            try { return _owner != null && _owner.rewiredPlayer != null && _owner.rewiredPlayer.GetAnyButtonDown(); }
            catch { return false; }
        }

        /// <summary>
        /// Presses within 0.25 s of the last accepted one are ignored. For example, after a cancel
        /// at t=5.00 the next one is accepted from t=5.25. A bound menu gets its own cancel
        /// handler; an unbound timing minigame is cancelled directly.
        /// </summary>
        private void TryDirectOwnerCancel()
        {
            if (_owner == null || Time.unscaledTime - _lastDirectCancelAt < 0.25f)
                return;
            try
            {
                if (!InputManager.UI.GetCancelButtonDown(_owner))
                    return;
                _lastDirectCancelAt = Time.unscaledTime;
                _focusedSession = this;
                if (_boundMenu != null)
                    _boundMenu.OnCancelButtonInput();
                else if (IsTimingMinigame())
                    CancelTimingMinigame(true);
            }
            catch {}
        }

        /// <summary>
        /// Guards CancelTimingMinigame so it runs its close steps once per opening; Attach clears
        /// it.
        /// </summary>
        private bool _timingCloseRequested;

        /// <summary>
        /// Closing the overlay can disable the object and end the session. The guard stops that
        /// chain, or a second cancel, from running the closing steps twice.
        /// </summary>
        private void CancelTimingMinigame(bool recoverConversation)
        {
            if (_timingCloseRequested)
                return;
            _timingCloseRequested = true;
            // The interaction is read from the controller before it is closed, while the
            // controller is still there.
            Interaction interaction = ResolveTimingInteraction();
            try
            {
                // Uses the overlay's own Close when there is one, and otherwise just deactivates
                // the object. A failing Close still ends with the object deactivated.
                UICookingMinigameOverlayController cooking = GetComponent<UICookingMinigameOverlayController>();
                UIRebuildBedMinigameOverlayController repair = GetComponent<UIRebuildBedMinigameOverlayController>();
                if (cooking != null) cooking.Close();
                else if (repair != null) repair.Close();
                else if (gameObject != null) gameObject.SetActive(false);
            }
            catch
            {
                if (gameObject != null)
                    gameObject.SetActive(false);
            }
            try
            {
                if (interaction != null)
                {
                    // Resets the interaction so it can be used again: cleared fields, marked
                    // changed, interactable, and its state unlocked and set to Idle.
                    CleanupTimingInteractionState(interaction);
                    interaction.HasChanged = true;
                    interaction.Interactable = true;
                    if (interaction.state != null)
                    {
                        interaction.state.LockStateChanges = false;
                        interaction.state.CURRENT_STATE = StateMachine.State.Idle;
                    }
                }
                // When recoverConversation is set, GameManager's conversation-end handling also
                // runs.
                if (recoverConversation && GameManager.GetInstance() != null)
                    GameManager.GetInstance().OnConversationEnd(true, true);
            }
            catch {}
            // May be a no-op if closing already ended the session through OnDisable; the warning
            // is logged either way.
            EndSession();
            Plugin.Log.LogWarning("[QoL] Cancelled personal " + _sessionName + " for P" + (_owner != null ? (_owner.playerID + 1).ToString() : "?") + ".");
        }

        /// <summary>
        /// Works by reflection on the interaction's runtime type. Every field or method is
        /// optional, and the bool fields are only written when their type really is bool. If any
        /// step throws, the steps after it are skipped and a warning is logged.
        /// </summary>
        private static void CleanupTimingInteractionState(Interaction interaction)
        {
            if (interaction == null)
                return;
            try
            {
                System.Type type = interaction.GetType();
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo controller = type.GetField("_uiCookingMinigameOverlayController", flags);
                controller?.SetValue(interaction, null);
                FieldInfo loading = type.GetField("isLoadingAssets", flags);
                if (loading != null && loading.FieldType == typeof(bool))
                    loading.SetValue(interaction, false);
                FieldInfo repairing = type.GetField("isRepairing", flags);
                if (repairing != null && repairing.FieldType == typeof(bool))
                    repairing.SetValue(interaction, false);
                FieldInfo structureField = type.GetField("structure", flags);
                // A structure found in the field has its brain's player reservation cleared.
                Structure structure = structureField != null ? structureField.GetValue(interaction) as Structure : null;
                if (structure != null && structure.Brain != null)
                    structure.Brain.ReservedByPlayer = false;
                MethodInfo cooking = type.GetMethod("ShowCooking", flags);
                // Runs ShowCooking(false) only if the interaction type has such a method.
                cooking?.Invoke(interaction, new object[] { false });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[QoL] Timing interaction cleanup was partial: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the private "kitchen" field of the cooking overlay, or of the bed-rebuild overlay
        /// when there is no cooking overlay. Returns null when neither is present, the field is
        /// missing, its value is not an Interaction, or reflection throws.
        /// </summary>
        private Interaction ResolveTimingInteraction()
        {
            try
            {
                Component controller = GetComponent<UICookingMinigameOverlayController>();
                if (controller == null) controller = GetComponent<UIRebuildBedMinigameOverlayController>();
                if (controller == null) return null;
                FieldInfo field = controller.GetType().GetField("kitchen", BindingFlags.Instance | BindingFlags.NonPublic);
                return field != null ? field.GetValue(controller) as Interaction : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Deactivating the menu ends the session. Activating it again does not restart the
        /// session; only Attach does.
        /// </summary>
        private void OnDisable()
        {
            EndSession();
        }

        /// <summary>
        /// Also unsubscribes from OnHide, so a hide raised later does not call into a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            EndSession();
            if (_boundMenu != null)
                _boundMenu.OnHide -= EndSession;
        }

        /// <summary>
        /// The RectTransforms that were scaled and moved. They are filled by FindVisualRoots and
        /// reused by the per-frame fading and the timing-minigame placement.
        /// </summary>
        private readonly List<RectTransform> _visualRoots = new List<RectTransform>();

        /// <summary>
        /// Any other player left InActive who does not own a session gets their snapshot state, or
        /// Idle if the snapshot is missing or itself InActive.
        /// </summary>
        private void RestoreNonOwnerPlayers()
        {
            if (PlayerFarming.players == null)
                return;
            foreach (PlayerFarming player in PlayerFarming.players)
            {
                if (player == null || ReferenceEquals(player, _owner) || IsOwnerOfActiveSession(player) || player.state == null || player.state.CURRENT_STATE != StateMachine.State.InActive)
                    continue;
                StateMachine.State fallback = StateMachine.State.Idle;
                if (StateSnapshot.TryGetValue(player.playerID, out StateMachine.State snapshot))
                    fallback = snapshot == StateMachine.State.InActive ? StateMachine.State.Idle : snapshot;
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = fallback;
            }
        }

        /// <summary>
        /// Runs once per opening. On an exception, or when no roots are found, _visualApplied stays
        /// false and the LateUpdate work that depends on it is skipped.
        /// </summary>
        private void ApplyCompactVisual()
        {
            if (_visualApplied || _owner == null)
                return;
            try
            {
                // At full scale (0.99 or more) the menu keeps its size and place. Only its
                // backdrop, or the wheel's ink, is faded and the badge added.
                if (_visualScale >= 0.99f)
                {
                    _visualRoots.Clear();
                    FindVisualRoots(_visualRoots);
                    if (IsFollowerWheel()) FadeFollowerWheelInk(); else foreach (RectTransform visualRoot in _visualRoots) MakeBackgroundTransparent(visualRoot);
                    CreateOwnerTag();
                    _visualApplied = true;
                    return;
                }
                _visualRoots.Clear();
                FindVisualRoots(_visualRoots);
                // If no roots are found, the method returns without marking the visual as applied.
                if (_visualRoots.Count == 0)
                    return;
                for (int i = 0; i < _visualRoots.Count; i++)
                {
                    RectTransform visualRoot = _visualRoots[i];
                    // Scales each root evenly; a scale of 0.5 halves its width and height.
                    visualRoot.localScale = Vector3.one * _visualScale;
                    // Kitchen menus use the cooking fade, which skips text and selectable
                    // elements.
                    if (IsKitchenMenu()) MakeCookingBackgroundTransparentSafe(visualRoot); else MakeBackgroundTransparent(visualRoot);
                }
                // Only the first root is stored as the single visual root.
                _visualRoot = _visualRoots[0];
                // Timing minigames are placed above the owner. Every other menu goes to its
                // reserved screen slot, or to the fixed kitchen spot.
                if (IsTimingMinigame()) MoveVisualsAboveOwner(); else MoveVisualsToReservedSlot(_visualRoots);
                if (_sessionName == "cooking menu" || _sessionName == "kitchen menu")
                {
                    ImproveCompactCookingReadability(_visualRoots);
                    MakeCookingBackgroundsTransparent(_visualRoots);
                    RemoveCookingLeftObstruction(_visualRoots, true);
                    FadeCookingRecipeInfoCards();
                }
                else if (IsFollowerWheel())
                    FadeFollowerWheelInk();
                CreateOwnerTag();
                _visualApplied = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[QoL] Compact overlay layout failed for " + _sessionName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Enlarges text that would be too small once the menu is shrunk. The screen bounding box
        /// of all visuals decides which labels count as the right column.
        /// </summary>
        private void ImproveCompactCookingReadability(List<RectTransform> visuals)
        {
            if (visuals == null || visuals.Count == 0)
                return;

            // Works in screen space with a null camera, that is, as for an overlay canvas.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in visuals)
            {
                visual.GetWorldCorners(corners);
                for (int point = 0; point < corners.Length; point++)
                {
                    Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(null, corners[point]);
                    min = Vector2.Min(min, screenPoint);
                    max = Vector2.Max(max, screenPoint);
                }
            }
            // Kept at 1 or more so a zero-width group still gives a usable threshold.
            float width = Mathf.Max(1f, max.x - min.x);
            // The recipe text sits in the right column; text whose centre lies there
            // is enlarged more than the rest.
            float rightTextThreshold = min.x + width * 0.48f;

            // Example: with the group from x=100 to x=1100, the threshold is 580. A label centred
            // at 700 uses 2.15, and one at 300 uses 1.55.
            foreach (RectTransform visual in visuals)
            {
                foreach (TMPro.TextMeshProUGUI label in visual.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                {
                    if (label == null || string.IsNullOrWhiteSpace(label.text))
                        continue;
                    Vector2 labelScreenCenter = RectTransformUtility.WorldToScreenPoint(null, label.rectTransform.position);
                    bool rightColumn = labelScreenCenter.x >= rightTextThreshold;
                    // Left-column text grows less than the recipe column.
                    float multiplier = rightColumn ? 2.15f : 1.55f;
                    // Auto sizing is turned off so it does not replace the size set below.
                    label.enableAutoSizing = false;
                    // The result is kept between 22 and 62. For example, 20 × 2.15 = 43 is kept,
                    // 12 × 1.55 = 18.6 rises to 22, and 40 × 2.15 = 86 drops to 62.
                    label.fontSize = Mathf.Clamp(label.fontSize * multiplier, 22f, 62f);
                    // The outline width is only ever raised, never lowered.
                    label.outlineWidth = Mathf.Max(label.outlineWidth, 0.08f);
                }
            }
            Plugin.Log.LogInfo("[QoL] Enlarged compact food text without hiding recipe graphics");
        }

        /// <summary>
        /// Text and anything inside a Selectable are left alone. Other graphics are matched by
        /// lower-cased object name, and "bg" must match exactly.
        /// </summary>
        private void MakeCookingBackgroundTransparentSafe(RectTransform visual)
        {
            foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || graphic is TMPro.TextMeshProUGUI || IsInsideSelectable(graphic.transform))
                    continue;
                string name = graphic.gameObject.name.ToLowerInvariant();
                bool isBackdrop = name.Contains("background") || name.Contains("backdrop") || name.Contains("vignette") || name.Contains("fade") || name.Contains("overlay") || name == "bg";
                bool isCardVisual = name.Contains("info card") || name.Contains("infocard") || name.Contains("detail");
                if (isBackdrop || isCardVisual)
                {
                    Color color = graphic.color;
                    // Fade rather than remove; card visuals keep a faint backing so
                    // the card boundary stays visible.
                    float alpha = isCardVisual ? 0.42f : 0.008f;
                    // Taking the minimum means an alpha that is already lower is never raised. The
                    // canvas renderer alpha is also set, since both values decide what is drawn.
                    color.a = Mathf.Min(color.a, alpha);
                    graphic.color = color;
                    graphic.canvasRenderer.SetAlpha(alpha);
                }
            }
        }

        /// <summary>
        /// Applies the cooking fade to each non-null root; a null list is ignored.
        /// </summary>
        private void MakeCookingBackgroundsTransparent(List<RectTransform> visuals)
        {
            if (visuals == null) return;
            foreach (RectTransform visual in visuals)
                if (visual != null) MakeCookingBackgroundTransparentSafe(visual);
        }

        /// <summary>
        /// Looks through every recipe info card under this menu, including inactive ones, and fades
        /// its paper layers but not its text or controls.
        /// </summary>
        private void FadeCookingRecipeInfoCards()
        {
            foreach (RecipeInfoCard card in GetComponentsInChildren<RecipeInfoCard>(true))
            {
                if (card == null) continue;
                RectTransform cardRect = card.GetComponent<RectTransform>();
                if (cardRect == null) continue;
                // The card's size on screen takes world scale into account and is at least 1 in
                // each direction, so the ratios below stay meaningful.
                float cardWidth = Mathf.Max(1f, Mathf.Abs(cardRect.rect.width * cardRect.lossyScale.x));
                float cardHeight = Mathf.Max(1f, Mathf.Abs(cardRect.rect.height * cardRect.lossyScale.y));

                // Fade card-sized graphics and those named as paper or ink; text,
                // outlines and selectable elements stay untouched.
                foreach (Graphic graphic in card.GetComponentsInChildren<Graphic>(true))
                {
                    if (graphic == null || graphic is TMPro.TextMeshProUGUI || graphic is InfoCardOutlineRenderer || graphic.GetComponent<Selectable>() != null || IsInsideSelectable(graphic.transform))
                        continue;
                    RectTransform rect = graphic.rectTransform;
                    float graphicWidth = Mathf.Abs(rect.rect.width * rect.lossyScale.x);
                    float graphicHeight = Mathf.Abs(rect.rect.height * rect.lossyScale.y);
                    string name = graphic.gameObject.name.ToLowerInvariant();
                    string textureName = graphic.mainTexture != null ? graphic.mainTexture.name.ToLowerInvariant() : string.Empty;
                    // Example: for a card 400 wide and 300 tall, a graphic counts as card-sized
                    // from 248 wide and 165 tall.
                    bool cardSizedVisual = graphicWidth >= cardWidth * 0.62f && graphicHeight >= cardHeight * 0.55f;
                    bool namedPaper = name.Contains("background") || name.Contains("backdrop") || name.Contains("panel") || name.Contains("card bg") || name.Contains("ink") || textureName.Contains("background") || textureName.Contains("backdrop") || textureName.Contains("panel") || textureName.Contains("ink");
                    if (cardSizedVisual || namedPaper)
                    {
                        Color color = graphic.color;
                        color.a = Mathf.Min(color.a, 0.008f);
                        graphic.color = color;
                        graphic.canvasRenderer.SetAlpha(0.008f);
                        // Raycasts are turned off so a faded layer no longer catches pointer
                        // input.
                        graphic.raycastTarget = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fades dark or ink-like graphics on the left side of the kitchen menu, measured against
        /// the screen bounding box of all roots. The count is logged only when logResult is set, as
        /// it is for the first layout.
        /// </summary>
        private void RemoveCookingLeftObstruction(List<RectTransform> visuals, bool logResult)
        {
            if (visuals == null || visuals.Count == 0) return;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in visuals)
            {
                visual.GetWorldCorners(corners);
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector2 point = RectTransformUtility.WorldToScreenPoint(null, corners[i]);
                    min = Vector2.Min(min, point); max = Vector2.Max(max, point);
                }
            }
            // Width and height are at least 1, so the fractions below always have a usable base.
            float width = Mathf.Max(1f, max.x - min.x), height = Mathf.Max(1f, max.y - min.y);
            int changedCount = 0;
            foreach (RectTransform visual in visuals)
            {
                foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
                {
                    if (graphic == null || graphic is TMPro.TextMeshProUGUI || IsInsideSelectable(graphic.transform)) continue;
                    // Measure the graphic's own on-screen rectangle.
                    graphic.rectTransform.GetWorldCorners(corners);
                    // Unity gives corner 0 as bottom-left and corner 2 as top-right, so these two
                    // points span the graphic.
                    Vector2 graphicMin = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
                    Vector2 graphicMax = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
                    float graphicWidth = Mathf.Abs(graphicMax.x - graphicMin.x);
                    float graphicHeight = Mathf.Abs(graphicMax.y - graphicMin.y);
                    float graphicCenterX = (graphicMin.x + graphicMax.x) * 0.5f;
                    string name = graphic.gameObject.name.ToLowerInvariant();
                    string textureName = graphic.mainTexture != null ? graphic.mainTexture.name.ToLowerInvariant() : string.Empty;
                    string spriteName = graphic is Image spriteImage && spriteImage.sprite != null ? spriteImage.sprite.name.ToLowerInvariant() : string.Empty;
                    bool namedInk = IsCookingInkDecorationName(name) || IsCookingInkDecorationName(textureName) || IsCookingInkDecorationName(spriteName);
                    Color color = graphic.color;
                    // Weighted brightness of the tint colour. For example, (0.1, 0.1, 0.1) gives
                    // 0.1, which is below both the 0.22 and the 0.18 limits.
                    float luminance = color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f;
                    // oversizedLeftBlock targets an oversized left-side block even when the
                    // asset has no descriptive name. leftInkBlock catches smaller dark or ink graphics.
                    bool oversizedLeftBlock = graphicCenterX < min.x + width * 0.49f && graphicHeight > height * 0.24f && graphicWidth > width * 0.065f;
                    // With the same group, the smaller test needs more than 64 in height and 35 in
                    // width, and the graphic must be named as ink or have a brightness below 0.22.
                    bool leftInkBlock = graphicCenterX < min.x + width * 0.49f && graphicHeight > height * 0.08f && graphicWidth > width * 0.035f && (namedInk || luminance < 0.22f);
                    if (oversizedLeftBlock || leftInkBlock)
                    {
                        // Only fade and stop raycasts; the graphic itself stays in place.
                        float fadeAlpha = oversizedLeftBlock ? 0.002f : 0.01f;
                        color.a = Mathf.Min(color.a, fadeAlpha);
                        graphic.color = color;
                        graphic.canvasRenderer.SetAlpha(fadeAlpha);
                        graphic.raycastTarget = false;
                        changedCount++;
                    }
                }
                // Sprite renderers are faded when named as ink or when large and dark.
                foreach (SpriteRenderer renderer in visual.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (renderer == null || renderer.sprite == null || IsInsideSelectable(renderer.transform)) continue;
                    string rendererName = renderer.gameObject.name.ToLowerInvariant();
                    string spriteName = renderer.sprite.name.ToLowerInvariant();
                    string textureName = renderer.sprite.texture != null ? renderer.sprite.texture.name.ToLowerInvariant() : string.Empty;
                    Color rawColor = renderer.color;
                    float rawLum = rawColor.r * 0.2126f + rawColor.g * 0.7152f + rawColor.b * 0.0722f;
                    bool namedInk = IsCookingInkDecorationName(rendererName) || IsCookingInkDecorationName(spriteName) || IsCookingInkDecorationName(textureName);
                    // Compares the sprite's own pixel size, not its size on screen.
                    bool largeSprite = renderer.sprite.rect.width >= 180f && renderer.sprite.rect.height >= 180f;
                    if (namedInk || (largeSprite && rawLum < 0.18f))
                    {
                        rawColor.a = Mathf.Min(rawColor.a, 0.01f);
                        renderer.color = rawColor;
                        changedCount++;
                    }
                }
            }
            if (logResult)
                Plugin.Log.LogInfo("[QoL] Faded " + changedCount + " dark left-side kitchen graphics");
        }

        /// <summary>
        /// Matches lower-cased asset or object names by substring; null or empty gives false.
        /// </summary>
        private static bool IsCookingInkDecorationName(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value.Contains("black") || value.Contains("vignette") || value.Contains("ink") || value.Contains("brush") || value.Contains("leftshade") || value.Contains("smear") || value.Contains("splat") || value.Contains("gradient");
        }

        /// <summary>
        /// True if the transform has a Button or Selectable itself, or has any Button or
        /// TextMeshProUGUI below it, including inactive ones.
        /// </summary>
        private static bool HasInteractiveDescendants(Transform transform)
        {
            if (transform == null) return false;
            return transform.GetComponent<Button>() != null || transform.GetComponent<Selectable>() != null || transform.GetComponentInChildren<Button>(true) != null || transform.GetComponentInChildren<TMPro.TextMeshProUGUI>(true) != null;
        }

        /// <summary>
        /// GetComponentInParent also checks the transform itself, so a Selectable's own graphic
        /// counts as inside.
        /// </summary>
        private static bool IsInsideSelectable(Transform transform)
        {
            return transform != null && transform.GetComponentInParent<Selectable>() != null;
        }

        /// <summary>
        /// A root without its own Canvas is used as a single visual. On a canvas, each direct child
        /// that has any Graphic, including inactive ones, becomes a root, so scaling and moving
        /// happen inside the canvas. If no child qualifies, the canvas root itself is used.
        /// </summary>
        private void FindVisualRoots(List<RectTransform> results)
        {
            RectTransform root = transform as RectTransform;
            if (root == null)
                return;
            if (GetComponent<Canvas>() == null)
            {
                results.Add(root);
                return;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform child = root.GetChild(i) as RectTransform;
                if (child != null && child.GetComponentsInChildren<Graphic>(true).Length > 0)
                    results.Add(child);
            }
            if (results.Count == 0)
                results.Add(root);
        }

        /// <summary>
        /// Shifts all roots together so the centre of their combined screen box lands on the
        /// target.
        /// </summary>
        private void MoveVisualsToReservedSlot(List<RectTransform> visuals)
        {
            if (visuals == null || visuals.Count == 0 || _owner == null)
                return;
            Canvas canvas = visuals[0].GetComponentInParent<Canvas>();
            // Overlay canvases map to the screen with a null camera; other modes use the canvas's
            // world camera.
            Camera canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 currentMinimum = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 currentMaximum = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in visuals)
            {
                visual.GetWorldCorners(corners);
                for (int point = 0; point < corners.Length; point++)
                {
                    Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(canvasCamera, corners[point]);
                    currentMinimum = Vector2.Min(currentMinimum, screenPoint);
                    currentMaximum = Vector2.Max(currentMaximum, screenPoint);
                }
            }
            Vector2 visualCenter = (currentMinimum + currentMaximum) * 0.5f;
            // Kitchen menus go to a fixed spot right of centre; other menus use
            // the owner's reserved slot.
            Vector2 target = IsKitchenMenu() ? new Vector2(Screen.width * 0.57f, Screen.height * 0.54f) : GetReservedScreenPoint(_owner.playerID);
            Vector2 shift = target - visualCenter;
            foreach (RectTransform visual in visuals)
            {
                RectTransform parent = visual.parent as RectTransform;
                if (parent == null)
                    continue;
                // Each root's pivot is moved by the shift in screen space and converted back
                // through its parent's rectangle. A point that cannot be converted leaves that
                // root where it is.
                Vector2 movedScreenPoint = RectTransformUtility.WorldToScreenPoint(canvasCamera, visual.position) + shift;
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, movedScreenPoint, canvasCamera, out Vector3 movedWorldPoint))
                    visual.position = movedWorldPoint;
            }
        }

        /// <summary>
        /// Slots form a grid of three columns. IDs are clamped to 0–7, x = 17%, 50% or 83% of the
        /// width by column, and y = 81%, 50% or 19% of the height by row. For example, player 4
        /// (column 1, row 1) gets the screen centre.
        /// </summary>
        private static Vector2 GetReservedScreenPoint(int playerID)
        {
            int clampedPlayerID = Mathf.Clamp(playerID, 0, 7);
            int column = clampedPlayerID % 3;
            int row = clampedPlayerID / 3;
            float x = Screen.width * (0.17f + 0.33f * column);
            float y = Screen.height * (0.81f - 0.31f * row);
            return new Vector2(x, y);
        }


        /// <summary>
        /// Both kitchen names share the kitchen claim, layout and fading.
        /// </summary>
        private bool IsKitchenMenu()
        {
            return _sessionName == "cooking menu" || _sessionName == "kitchen menu";
        }

        private bool IsFollowerWheel()
        {
            return _sessionName == "follower wheel";
        }

        /// <summary>
        /// Fades every radial graphic under the wheel to at most 0.035 alpha.
        /// </summary>
        private void FadeFollowerWheelInk()
        {
            foreach (MMUIRadialGraphic graphic in GetComponentsInChildren<MMUIRadialGraphic>(true))
            {
                if (graphic == null)
                    continue;
                // Fade the radial graphic and rebuild its mesh so the change shows.
                Color color = graphic.color;
                color.a = Mathf.Min(color.a, 0.035f);
                graphic.color = color;
                graphic.canvasRenderer.SetAlpha(0.035f);
                // Marking the vertices dirty makes the graphic rebuild its mesh.
                graphic.SetVerticesDirty();
            }
        }

        private bool IsTimingMinigame()
        {
            return _sessionName == "cooking minigame" || _sessionName == "repair minigame";
        }

        /// <summary>
        /// Keeps a timing minigame centred 2.15 world units above the owner, converted to screen
        /// space through the camera from CameraManager, with the badge just above it.
        /// </summary>
        private void MoveVisualsAboveOwner()
        {
            if (_visualRoots.Count == 0 || _owner == null || CameraManager.instance == null || CameraManager.instance.CameraRef == null)
                return;
            Canvas canvas = _visualRoots[0].GetComponentInParent<Canvas>();
            Camera canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 currentMinimum = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 currentMaximum = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform visual in _visualRoots)
            {
                visual.GetWorldCorners(corners);
                for (int point = 0; point < 4; point++)
                {
                    Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(canvasCamera, corners[point]);
                    currentMinimum = Vector2.Min(currentMinimum, screenPoint);
                    currentMaximum = Vector2.Max(currentMaximum, screenPoint);
                }
            }
            Vector2 visualCenter = (currentMinimum + currentMaximum) * 0.5f;
            Vector2 target = CameraManager.instance.CameraRef.WorldToScreenPoint(_owner.transform.position + new Vector3(0f, 2.15f, 0f));
            // The target stays within 12–88% of the width and 16–88% of the height. For example,
            // on a 1920-wide screen x=50 becomes 230.4.
            target.x = Mathf.Clamp(target.x, Screen.width * 0.12f, Screen.width * 0.88f);
            target.y = Mathf.Clamp(target.y, Screen.height * 0.16f, Screen.height * 0.88f);
            Vector2 shift = target - visualCenter;
            foreach (RectTransform visual in _visualRoots)
            {
                RectTransform parent = visual.parent as RectTransform;
                if (parent == null)
                    continue;
                Vector2 movedScreenPoint = RectTransformUtility.WorldToScreenPoint(canvasCamera, visual.position) + shift;
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, movedScreenPoint, canvasCamera, out Vector3 movedWorldPoint))
                    visual.position = movedWorldPoint;
            }
            if (_ownerTag != null)
            {
                RectTransform tagRect = _ownerTag.transform as RectTransform;
                if (tagRect != null)
                {
                    // The badge's anchor is placed 8% of the screen height above the target, kept
                    // within 0–1.
                    tagRect.anchorMin = tagRect.anchorMax = new Vector2(target.x / Mathf.Max(1f, Screen.width), Mathf.Clamp01(target.y / Mathf.Max(1f, Screen.height) + 0.08f));
                }
            }
        }

        /// <summary>
        /// Builds the badge once per opening on the nearest canvas. It is drawn last, uses the
        /// player's indicator colour, shows "P&lt;n&gt;" and ignores raycasts. Without a canvas, no
        /// badge is made.
        /// </summary>
        private void CreateOwnerTag()
        {
            if (_ownerTag != null || _owner == null)
                return;
            // Looks for a canvas on this object first, then on its parents, then among its
            // children.
            Canvas canvas = GetComponent<Canvas>() ?? GetComponentInParent<Canvas>() ?? GetComponentInChildren<Canvas>(true);
            if (canvas == null)
                return;
            _ownerTag = new GameObject("COTLMP Menu Owner P" + (_owner.playerID + 1), typeof(RectTransform), typeof(Image));
            _ownerTag.transform.SetParent(canvas.transform, false);
            _ownerTag.transform.SetAsLastSibling();
            RectTransform rect = _ownerTag.GetComponent<RectTransform>();
            Vector2 point = IsKitchenMenu() ? new Vector2(Screen.width * 0.57f, Screen.height * 0.72f) : GetReservedScreenPoint(_owner.playerID);
            // The anchor is 14% of the screen height above the slot. For example, player 0 gets
            // (0.17, 0.95) and kitchen menus get (0.57, 0.86).
            rect.anchorMin = new Vector2(point.x / Screen.width, Mathf.Clamp01(point.y / Screen.height + 0.14f));
            rect.anchorMax = rect.anchorMin;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(72f, 34f);
            Image image = _ownerTag.GetComponent<Image>();
            // The player ID is kept within IndicatorColors, so IDs past the end reuse the last
            // colour.
            Color badgeColor = Plugin.IndicatorColors[Mathf.Clamp(_owner.playerID, 0, Plugin.IndicatorColors.Length - 1)];
            badgeColor.a = 0.88f;
            image.color = badgeColor;
            image.raycastTarget = false;
            GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            labelObject.transform.SetParent(_ownerTag.transform, false);
            RectTransform labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            TMPro.TextMeshProUGUI label = labelObject.GetComponent<TMPro.TextMeshProUGUI>();
            // Copies the font and material from the menu's first TextMeshPro text, so the badge
            // matches the menu's lettering.
            TMPro.TextMeshProUGUI template = GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (template != null)
            {
                label.font = template.font;
                label.fontSharedMaterial = template.fontSharedMaterial;
            }
            label.text = "P" + (_owner.playerID + 1);
            label.fontSize = 22f;
            label.fontStyle = TMPro.FontStyles.Bold;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
        }

        /// <summary>
        /// Only Image and RawImage graphics are checked.
        /// </summary>
        private void MakeBackgroundTransparent(RectTransform visual)
        {
            // Named backdrops and large image layers are faded down to the configured
            // background alpha; other graphics stay as they are.
            foreach (Graphic graphic in visual.GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || !(graphic is Image || graphic is RawImage))
                    continue;
                string name = graphic.gameObject.name.ToLowerInvariant();
                bool namedBackdrop = name.Contains("background") || name.Contains("backdrop") || name.Contains("vignette") || name.Contains("fade") || name.Contains("overlay") || name.Contains("info card") || name.Contains("infocard") || name.Contains("detail") || name == "bg";
                Vector3[] graphicCorners = new Vector3[4];
                graphic.rectTransform.GetWorldCorners(graphicCorners);
                Vector2 min = RectTransformUtility.WorldToScreenPoint(null, graphicCorners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(null, graphicCorners[2]);
                float width = Mathf.Abs(max.x - min.x);
                float height = Mathf.Abs(max.y - min.y);
                Color color = graphic.color;
                // Example: on a 1920×1080 screen, a layer counts as large when it is over 105.6
                // wide and over 59.4 tall on screen.
                bool largeAlphaLayer = width > Screen.width * 0.055f && height > Screen.height * 0.055f;
                if (namedBackdrop || largeAlphaLayer)
                {
                    // The configured background alpha only ever lowers an alpha; a layer that is
                    // already fainter stays as it is.
                    color.a = Mathf.Min(color.a, _backgroundAlpha);
                    graphic.color = color;
                }
            }
        }
    }
}
