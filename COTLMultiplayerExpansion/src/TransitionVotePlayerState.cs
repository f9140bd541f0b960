using System;
using System.Collections.Generic;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Holds the players who already walked into the door of a pending transition vote. They are
    /// taken out of the world (invisible, out of the camera, held still) but their GameObjects stay
    /// active, so they still count as active voters.
    /// </summary>
    internal static class TransitionVotePlayerState
    {
        private const float DeniedInitiatorCooldownSeconds = 5f;

        /// <summary>
        /// Each hidden player maps to the renderers that Hide switched off, so a restore turns on
        /// only those and leaves renderers the game had off alone.
        /// </summary>
        private static readonly Dictionary<PlayerFarming, List<Renderer>> HiddenPlayers =
            new Dictionary<PlayerFarming, List<Renderer>>();
        /// <summary>
        /// Unscaled time until which each slot 0..7 may not start another vote.
        /// </summary>
        private static readonly float[] InitiatorBlockedUntil = new float[8];

        internal static void Hide(PlayerFarming player)
        {
            if (player == null || HiddenPlayers.ContainsKey(player))
                return;

            List<Renderer> switchedOff = new List<Renderer>();
            foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>())
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    switchedOff.Add(renderer);
                }
            }
            HiddenPlayers[player] = switchedOff;

            // The player is held still in InActive until the vote ends. The camera drops it through
            // KeepHiddenOutOfCamera.
            player.AbortGoTo(false);
            player.GoToAndStopping = false;
            Rigidbody2D body = player.GetComponent<Rigidbody2D>();
            if (body != null)
                body.velocity = Vector2.zero;
            if (player.state != null)
            {
                player.state.LockStateChanges = false;
                player.state.CURRENT_STATE = StateMachine.State.InActive;
                player.state.LockStateChanges = true;
            }
        }

        internal static bool IsHidden(PlayerFarming player)
        {
            return player != null && HiddenPlayers.ContainsKey(player);
        }

        internal static void RestoreAll()
        {
            RestoreAndSpread(null);
        }

        /// <summary>
        /// The list is copied first, because each restore removes its player from the map.
        /// </summary>
        internal static void RestoreAndSpread(Action<PlayerFarming> place)
        {
            foreach (PlayerFarming player in new List<PlayerFarming>(HiddenPlayers.Keys))
            {
                Restore(player);
                // A destroyed player has nothing left to place.
                if (place != null && player != null)
                    place(player);
            }
        }

        /// <summary>
        /// The hidden players stay invisible through the transition, but are released from
        /// InActive, so the game's door trigger takes them as ordinary players.
        /// </summary>
        internal static void PrepareForApprovedTransition()
        {
            foreach (PlayerFarming player in HiddenPlayers.Keys)
                Release(player);
        }

        internal static bool IsInitiatorBlocked(PlayerFarming player, out float remaining)
        {
            remaining = InitiatorBlockedUntil[Mathf.Clamp(player.playerID, 0, 7)] - Time.unscaledTime;
            return remaining > 0f;
        }

        internal static void BlockDeniedInitiator(int slot)
        {
            InitiatorBlockedUntil[slot] = Time.unscaledTime + DeniedInitiatorCooldownSeconds;
            Plugin.Log.LogInfo("[RoomVote] P" + (slot + 1) + " cannot start another vote for " +
                DeniedInitiatorCooldownSeconds.ToString("0") + " s.");
        }

        /// <summary>
        /// Runs at the start of every camera LateUpdate, so a hidden player's CameraBone that the
        /// game added back is dropped before the camera frames it.
        /// </summary>
        internal static void KeepHiddenOutOfCamera(CameraFollowTarget camera)
        {
            if (HiddenPlayers.Count == 0 || camera == null || camera.targets == null)
                return;

            foreach (PlayerFarming player in HiddenPlayers.Keys)
            {
                if (player == null || player.CameraBone == null)
                    continue;

                // The loop walks backwards so RemoveAt does not skip the next entry.
                for (int i = camera.targets.Count - 1; i >= 0; i--)
                {
                    if (camera.targets[i] != null && camera.targets[i].gameObject == player.CameraBone)
                        camera.targets.RemoveAt(i);
                }
            }
        }

        private static void Restore(PlayerFarming player)
        {
            List<Renderer> switchedOff = HiddenPlayers[player];
            HiddenPlayers.Remove(player);
            if (player == null)
                return;

            foreach (Renderer renderer in switchedOff)
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
            Release(player);
        }

        private static void Release(PlayerFarming player)
        {
            if (player == null || player.state == null)
                return;

            player.state.LockStateChanges = false;
            if (player.state.CURRENT_STATE == StateMachine.State.InActive)
                player.state.CURRENT_STATE = StateMachine.State.Idle;
        }
    }
}
