// Stand-in for UnityEngine.SceneManagement: the active scene's name and the load events, plain.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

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

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_Active;

        // Loading only renames the active scene and raises the events; no object is unloaded.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Scene previous = s_Active;
            Scene loaded = new Scene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                s_Active = loaded;
                activeSceneChanged?.Invoke(previous, loaded);
            }
            sceneLoaded?.Invoke(loaded, mode);
        }
    }
}
