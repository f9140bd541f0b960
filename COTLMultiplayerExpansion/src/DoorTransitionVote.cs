using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MMTools;
using UnityEngine;
using UnityEngine.UI;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// The party vote for dungeon Doors, following BuildingTransitionVote's flow and reusing its
    /// counting, player list and vote panel. One instance lives on the CoopManager object, and the
    /// static entry points reach it through _instance.
    /// </summary>
    internal sealed class DoorTransitionVote : MonoBehaviour
    {
        private static readonly MethodInfo DoorTriggerMethod =
            AccessTools.Method(typeof(Door), "OnTriggerEnter2D", new Type[] { typeof(Collider2D) });

        private static DoorTransitionVote _instance;
        /// <summary>
        /// This is set only while CommitVote re-invokes the door's own trigger, so the prefix lets
        /// that call through instead of starting a new vote.
        /// </summary>
        private static Door _replayingDoor;

        private Door _selectedDoor;
        private Collider2D _initiatorCollider;
        private int _initiatorSlot = -1;
        private float _remaining;
        private bool _active;
        private readonly HashSet<int> _enteredPlayers = new HashSet<int>();
        private readonly HashSet<int> _deniedPlayers = new HashSet<int>();
        /// <summary>
        /// The building vote's panel, borrowed while a door vote runs. The two votes never run
        /// together, because each refuses the other's triggers while it is active.
        /// </summary>
        private BuildingTransitionVote _panel;

        internal static bool HasActiveVote
        {
            get { return _instance != null && _instance._active; }
        }

        /// <summary>
        /// Returns true when the game's door trigger must be skipped. With no coop, a single active
        /// player, a non-player collider, or our own replay, it returns false.
        /// </summary>
        internal static bool ShouldBlockDoorTrigger(Door door, Collider2D collision)
        {
            if (door == null || collision == null || !CoopManager.CoopActive || _replayingDoor == door)
                return false;

            PlayerFarming player = BuildingTransitionVote.ResolvePlayer(collision);
            if (player == null || BuildingTransitionVote.CountActivePlayers() <= 1)
                return false;

            if (BuildingTransitionVote.HasActiveVote)
                return BuildingTransitionVote.BlockCompetingTrigger(door, collision);

            if (_instance == null && CoopManager.Instance != null)
                _instance = CoopManager.Instance.gameObject.GetComponent<DoorTransitionVote>() ??
                    CoopManager.Instance.gameObject.AddComponent<DoorTransitionVote>();
            return _instance != null && _instance.HandleDoorTrigger(door, collision, player);
        }

        /// <summary>
        /// Cancels without the initiator cooldown. If no vote is active, this does nothing.
        /// </summary>
        internal static void EmergencyCancel()
        {
            if (HasActiveVote)
                _instance.CancelVote("emergency exit", false);
        }

        private bool HandleDoorTrigger(Door door, Collider2D collision, PlayerFarming player)
        {
            // No vote starts while a transition plays, such as the one this vote's replay began.
            if (MMTransition.IsPlaying)
                return true;

            if (!_active)
            {
                // A recently denied initiator cannot start a new vote until their cooldown ends.
                if (TransitionVotePlayerState.IsInitiatorBlocked(player, out _))
                {
                    Patches.MovePlayerToSafeDungeonTeammate(door, player, "denied door vote cooldown");
                    return true;
                }

                BeginVote(door, collision, player);
                return true;
            }

            // A second player stepping onto the same door joins the vote and may resolve it.
            if (_selectedDoor == door)
            {
                RegisterEntry(player);
                EvaluateVote(false);
                return true;
            }

            // A different door during an active vote is refused.
            Patches.MovePlayerToSafeDungeonTeammate(door, player, "other door during vote");
            return true;
        }

        private void BeginVote(Door door, Collider2D collision, PlayerFarming initiator)
        {
            _selectedDoor = door;
            _initiatorCollider = collision;
            _initiatorSlot = Mathf.Clamp(initiator.playerID, 0, 7);
            _remaining = BuildingTransitionVote.BaseCountdownSeconds;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            _active = true;
            RegisterEntry(initiator);

            _panel = BuildingTransitionVote.EnsureRunner();
            _panel.CreateVoteUI();
            // The panel's button would credit the building vote, so it is pointed at this vote.
            // A mouse click is credited to slot 0 only.
            _panel._denyButton.onClick = new Button.ButtonClickedEvent();
            _panel._denyButton.onClick.AddListener(() => ToggleDeny(BuildingTransitionVote.FindPlayerBySlot(0)));
            RefreshVoteUI();
        }

        /// <summary>
        /// Entering clears any deny by the same player, so one slot is never in both sets.
        /// </summary>
        private void RegisterEntry(PlayerFarming player)
        {
            int slot = Mathf.Clamp(player.playerID, 0, 7);
            _deniedPlayers.Remove(slot);
            if (_enteredPlayers.Add(slot))
            {
                TransitionVotePlayerState.Hide(player);
                Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " entered the selected room door.");
            }
        }

        private void Update()
        {
            if (!_active)
                return;

            if (_selectedDoor == null || !_selectedDoor.gameObject.activeInHierarchy)
            {
                CancelVote("selected room door disappeared", false);
                return;
            }

            // A transition from elsewhere ends the vote; the transition places the players itself.
            if (MMTransition.IsPlaying)
            {
                ClearVoteState(true);
                return;
            }

            // The party size may have changed, so the vote is re-evaluated before time advances.
            EvaluateVote(false);
            if (!_active)
                return;

            PollDenyInputs();
            if (!_active)
                return;

            // The countdown speeds up by 0.5 for each entered player after the first, as for
            // buildings.
            int enteredCount = BuildingTransitionVote.CountActiveVotes(_enteredPlayers);
            _remaining -= Time.unscaledDeltaTime * (1f + 0.5f * (Mathf.Max(1, enteredCount) - 1));
            RefreshVoteUI();

            if (_remaining <= 0f)
                EvaluateVote(true);
        }

        /// <summary>
        /// Players who entered cannot deny. Input errors for one player are ignored.
        /// </summary>
        private void PollDenyInputs()
        {
            foreach (PlayerFarming player in BuildingTransitionVote.GetActivePlayers())
            {
                if (_enteredPlayers.Contains(player.playerID))
                    continue;

                try
                {
                    if (!TransitionDenyInput.IsDown(player))
                        continue;
                }
                catch
                {
                    continue;
                }

                ToggleDeny(player);
                // A toggle can resolve the vote and clear the sets, so polling stops there.
                if (!_active)
                    return;
            }
        }

        private void ToggleDeny(PlayerFarming player)
        {
            if (!_active || player == null)
                return;

            int slot = Mathf.Clamp(player.playerID, 0, 7);
            if (_enteredPlayers.Contains(slot))
                return;

            if (!_deniedPlayers.Remove(slot))
                _deniedPlayers.Add(slot);
            Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) +
                (_deniedPlayers.Contains(slot) ? " voted DENY EXIT." : " withdrew DENY EXIT."));

            RefreshVoteUI();
            EvaluateVote(false);
        }

        /// <summary>
        /// The building vote's rule: more denies than entries cancels; everyone having voted, or
        /// the timer running out, commits. Ties go to entry.
        /// </summary>
        private void EvaluateVote(bool timerExpired)
        {
            if (!_active)
                return;

            int playerCount = BuildingTransitionVote.CountActivePlayers();
            int enteredCount = BuildingTransitionVote.CountActiveVotes(_enteredPlayers);
            int deniedCount = BuildingTransitionVote.CountActiveVotes(_deniedPlayers);
            if (deniedCount > enteredCount)
                CancelVote("DENY votes exceeded entered players", true);
            else if (timerExpired || enteredCount + deniedCount >= playerCount)
                CommitVote(timerExpired ? "timer expired" : "all players resolved");
        }

        /// <summary>
        /// State is cleared before the replay, so the replayed trigger sees no active vote, and
        /// _replayingDoor lets it pass the prefix.
        /// </summary>
        private void CommitVote(string reason)
        {
            Door door = _selectedDoor;
            Collider2D replayCollider = _initiatorCollider;
            BuildingTransitionVote panel = _panel;
            Plugin.Log.LogInfo("[RoomVote] DOOR EXIT APPROVED (" +
                BuildingTransitionVote.CountActiveVotes(_enteredPlayers) + " entered, " +
                BuildingTransitionVote.CountActiveVotes(_deniedPlayers) + " denied): " + reason + ".");

            TransitionVotePlayerState.PrepareForApprovedTransition();
            ClearVoteState(false);

            try
            {
                _replayingDoor = door;
                DoorTriggerMethod.Invoke(door, new object[] { replayCollider });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RoomVote] Approved door replay failed: " +
                    BuildingTransitionVote.GetInnermostMessage(ex));
                TransitionVotePlayerState.RestoreAll();
            }
            finally
            {
                _replayingDoor = null;
            }

            // Hidden players are shown again once the transition ends, or at once if none starts.
            StartCoroutine(panel.RestoreHiddenPlayersAfterTransition());
        }

        private void CancelVote(string reason, bool applyInitiatorCooldown)
        {
            Door door = _selectedDoor;
            int initiatorSlot = _initiatorSlot;
            Plugin.Log.LogInfo("[RoomVote] DOOR EXIT DENIED (" +
                BuildingTransitionVote.CountActiveVotes(_enteredPlayers) + " entered, " +
                BuildingTransitionVote.CountActiveVotes(_deniedPlayers) + " denied): " + reason + ".");

            // Hidden voters are shown again beside a teammate, away from the door trigger.
            TransitionVotePlayerState.RestoreAndSpread(delegate(PlayerFarming player)
            {
                Patches.MovePlayerToSafeDungeonTeammate(door, player, "door vote cancelled");
            });

            if (applyInitiatorCooldown)
                TransitionVotePlayerState.BlockDeniedInitiator(initiatorSlot);
            ClearVoteState(false);
        }

        private void ClearVoteState(bool restoreHiddenPlayers)
        {
            if (restoreHiddenPlayers)
                TransitionVotePlayerState.RestoreAll();

            _active = false;
            _selectedDoor = null;
            _initiatorCollider = null;
            _initiatorSlot = -1;
            _enteredPlayers.Clear();
            _deniedPlayers.Clear();
            if (_panel != null)
                _panel.DestroyVoteUI();
            _panel = null;
        }

        private void RefreshVoteUI()
        {
            if (!_active || _panel == null || _panel._titleText == null)
                return;

            _panel._titleText.text = "NEXT ROOM";
            _panel._timerText.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString();
            _panel._statusText.text = "READY  " + BuildingTransitionVote.CountActiveVotes(_enteredPlayers) + "/" +
                BuildingTransitionVote.CountActivePlayers() + "        NO  " +
                BuildingTransitionVote.CountActiveVotes(_deniedPlayers);
            _panel._progressFill.sizeDelta = new Vector2(
                104f * Mathf.Clamp01(_remaining / BuildingTransitionVote.BaseCountdownSeconds), 0f);
        }
    }
}
