// Stand-in for UnityEngine.SceneManagement: one scene at a time, loaded by the stand-in game.
namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; public bool isLoaded; public int buildIndex; }
    public static class SceneManager
    {
        public static Scene Current = new Scene { name = "Main", isLoaded = true };
        public static Scene GetActiveScene() => Current;
        public static event System.Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>The stand-in game calls this when it has built a new level.</summary>
        public static void Loaded(string name) { Current = new Scene { name = name, isLoaded = true, buildIndex = Current.buildIndex + 1 }; sceneLoaded?.Invoke(Current, LoadSceneMode.Single); }
    }
    public enum LoadSceneMode { Single, Additive }
}
