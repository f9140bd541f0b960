// Stand-in for the game (Assembly-CSharp): platform users (Unify), the Rewired input sources, control
// prompts and rumble.
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

namespace Unify
{
    public class User
    {
        public int id;

        public User(int id)
        {
            this.id = id;
        }
    }

    public static class UserHelper
    {
        public delegate void PlayerUserChangedDelegate(int playerNo, User user);
        public delegate void PlayerGamePadChangedDelegate(int playerNo, Joystick joystick);

        public static event PlayerUserChangedDelegate OnPlayerUserChanged;
        public static event PlayerGamePadChangedDelegate OnPlayerGamePadChanged;

        private static readonly Dictionary<int, User> Users = new Dictionary<int, User>();

        public static User GetPlayer(int playerNo)
        {
            User user;
            if (!Users.TryGetValue(playerNo, out user))
            {
                user = new User(playerNo);
                Users[playerNo] = user;
                if (OnPlayerUserChanged != null) OnPlayerUserChanged(playerNo, user);
            }
            return user;
        }

        public static void DisengagePlayer(int playerNo)
        {
            if (Users.Remove(playerNo) && OnPlayerUserChanged != null) OnPlayerUserChanged(playerNo, null);
        }
    }

    public static class UnifyManager
    {
        public enum Platform
        {
            None,
            Standalone,
            Steam,
            GOG,
            Switch,
            PS5,
            XboxSeries
        }

        /// <summary>
        /// The platform is fixed at Steam in this stub, while the game's value follows the platform
        /// the build actually runs on.
        /// </summary>
        public static Platform platform = Platform.Steam;
    }
}

namespace Unify.Input
{
    public static class RewiredInputManager
    {
        public static Player GetPlayer(int playerId)
        {
            return ReInput.players != null ? ReInput.players.GetPlayer(playerId) : null;
        }
    }

    // Reads a player's Rewired actions; a null player means the Lamb.
    public abstract class RewiredInputSource
    {
        public const int InteractAction = 9;
        public const int AdvanceDialogueAction = 64;
        public const int HorizontalAction = 35;
        public const int AcceptAction = 38;
        public const int CancelAction = 39;

        protected static Player ResolvePlayer(PlayerFarming playerFarming)
        {
            if (playerFarming == null) playerFarming = PlayerFarming.Instance;
            if (playerFarming != null && playerFarming.rewiredPlayer != null) return playerFarming.rewiredPlayer;
            return RewiredInputManager.GetPlayer(playerFarming != null && !playerFarming.isLamb ? playerFarming.playerID : 0);
        }

        protected static bool GetButtonDown(PlayerFarming playerFarming, int action)
        {
            Player player = ResolvePlayer(playerFarming);
            return player != null && player.GetButtonDown(action);
        }
    }

    public class RewiredGameplayInputSource : RewiredInputSource
    {
        public bool GetInteractButtonDown(PlayerFarming playerFarming = null)
        {
            return GetButtonDown(playerFarming, InteractAction);
        }

        public bool GetAdvanceDialogueButtonDown(PlayerFarming playerFarming = null)
        {
            return GetButtonDown(playerFarming, AdvanceDialogueAction);
        }
    }

    public class RewiredUIInputSource : RewiredInputSource
    {
        public bool GetAcceptButtonDown(PlayerFarming playerFarming = null)
        {
            return GetButtonDown(playerFarming, AcceptAction);
        }

        public bool GetCancelButtonDown(PlayerFarming playerFarming = null)
        {
            return GetButtonDown(playerFarming, CancelAction);
        }

        public float GetHorizontalAxis(PlayerFarming playerFarming = null)
        {
            Player player = ResolvePlayer(playerFarming);
            return player != null ? player.GetAxis(HorizontalAction) : 0f;
        }

        // Page navigation on one pad: its shoulder buttons.
        public bool GetPageNavigateLeftDown(Joystick joystick)
        {
            return joystick != null && joystick.GetButtonById(4);
        }

        public bool GetPageNavigateRightDown(Joystick joystick)
        {
            return joystick != null && joystick.GetButtonById(5);
        }
    }
}

namespace MMTools
{
    // Shows the button art for an action; the art comes from a per-controller table.
    public class MMControlPrompt : MonoBehaviour
    {
        public int ActionID;
        public Image PromptImage;
        public Sprite[] PromptArt;

        public void AssignPrompt()
        {
            PromptImage.sprite = PromptArt[ActionID];
        }
    }

    public static class MMVibrate
    {
        public static bool IsRumbling;

        /// <summary>
        /// Rumble and StopRumble here only flip IsRumbling and ignore the player, while the game's
        /// versions drive that player's controller motors.
        /// </summary>
        public static void Rumble(PlayerFarming playerFarming)
        {
            IsRumbling = true;
        }

        public static void StopRumble(PlayerFarming playerFarming)
        {
            IsRumbling = false;
        }
    }
}
