using System;
using System.IO;
using UnityEngine;

namespace COTLMultiplayerExpansion
{
    /// <summary>
    /// The transition vote panel's background, loaded from a PNG shipped next to the plugin
    /// assembly.
    /// </summary>
    internal static class TransitionVoteSkin
    {
        private const string PanelFileName = "TransitionVotePanel.png";

        private static Sprite _panelSprite;
        /// <summary>
        /// The file is read once. A missing or broken file is not retried, and the caller keeps
        /// its plain colour.
        /// </summary>
        private static bool _panelLoadAttempted;

        internal static Sprite GetPanelSprite()
        {
            if (_panelLoadAttempted)
                return _panelSprite;
            _panelLoadAttempted = true;

            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), PanelFileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[RoomVote] Vote panel art not found: " + path);
                return null;
            }

            try
            {
                Texture2D texture = Patches.LoadPNG(path);
                if (texture != null)
                {
                    _panelSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RoomVote] Failed to load vote panel art " + path + ": " + ex.Message);
            }
            return _panelSprite;
        }
    }
}
