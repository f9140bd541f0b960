// Stand-in for UnityEngine.SceneManagement: the active scene's name, plain.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene s_Active = new Scene("Main");

        /// <summary>
        /// Gives the fixed scene named Main, unlike Unity, which returns whichever scene is
        /// currently active.
        /// </summary>
        public static Scene GetActiveScene() => s_Active;
    }
}
