// The example host's part of the game: it starts the game stand-in's co-op hub, as the game's own
// scene would, so the plugins have a camera, managers, a HUD, a navigator and players to work on.
using src.UINavigator;
using UnityEngine;

namespace Example
{
    public static class Hub
    {
        /// <summary>
        /// Builds the hub scene and spawns the players through the co-op manager (slot 0 is the Lamb).
        /// </summary>
        public static CoopManager Start(int playerCount)
        {
            PlayerFarming.Location = FollowerLocation.Base;
            new GameObject("Main Camera", typeof(Camera), typeof(CameraManager), typeof(CameraFollowTarget));
            new GameObject("GameManager", typeof(GameManager), typeof(BiomeConstants));
            new GameObject("HUD", typeof(HUD_Manager));
            new GameObject("UI", typeof(UIManager), typeof(UINavigatorNew));
            CoopManager coop = new GameObject("CoopManager", typeof(CoopManager)).GetComponent<CoopManager>();
            for (int slot = 0; slot < playerCount; slot++)
            {
                coop.SpawnCoopPlayer(slot, false);
            }
            return coop;
        }
    }
}
