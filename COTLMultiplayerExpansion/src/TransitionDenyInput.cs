using Rewired;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// Reads a player's own deny control for the transition votes: the right trigger ("RT  DENY"
    /// on the vote panel) of the gamepads on that player's Rewired player. Null members throw;
    /// the vote's poll catches per player.
    /// </summary>
    internal static class TransitionDenyInput
    {
        /// <summary>
        /// The right trigger is axis 5 of the standard gamepad layout (left stick X/Y, right stick
        /// X/Y, left trigger, right trigger).
        /// </summary>
        private const int RightTriggerAxis = 5;
        private const float PressThreshold = 0.5f;

        internal static bool IsHeld(PlayerFarming player)
        {
            foreach (Joystick joystick in player.rewiredPlayer.controllers.Joysticks)
            {
                if (joystick.GetAxis(RightTriggerAxis) > PressThreshold)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only on the frame the trigger crosses the threshold.
        /// </summary>
        internal static bool IsDown(PlayerFarming player)
        {
            foreach (Joystick joystick in player.rewiredPlayer.controllers.Joysticks)
            {
                if (joystick.GetAxis(RightTriggerAxis) > PressThreshold &&
                    joystick.GetAxisPrev(RightTriggerAxis) <= PressThreshold)
                    return true;
            }
            return false;
        }
    }
}
