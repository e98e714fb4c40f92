// Stand-in for UnityEngine.SceneManagement (engine not available here): scenes are names; loading one
// clears the scene objects, makes it active and raises the load events at once.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            StandInLoop.DestroySceneObjects();
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
