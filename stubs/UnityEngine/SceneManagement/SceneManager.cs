// Stand-in for the Unity engine: scenes (loaded at the end of the frame by Engine from registered setups).
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded scene, known by name; its build index is its place in the registration order.</summary>
    public struct Scene
    {
        readonly string sceneName;

        internal Scene(string name) { sceneName = name; }

        public string name { get { return sceneName ?? ""; } }

        public int buildIndex { get { return sceneName == null ? -1 : Engine.SceneIndex(sceneName); } }
    }

    public static class SceneManager
    {
        static Scene active = new Scene("");

        /// <summary>Raised after a scene's setup has run.</summary>
        public static event System.Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return active; }

        /// <summary>Loads the scene at the end of the frame: a single load first destroys what is not kept.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Engine.RequestLoad(sceneName, mode);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            string name = Engine.SceneName(sceneBuildIndex);
            if (name == null) Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded: no scene is registered there.");
            else LoadScene(name, mode);
        }

        internal static Scene Opened(string name, LoadSceneMode mode)
        {
            var scene = new Scene(name);
            if (mode == LoadSceneMode.Single) active = scene;
            return scene;
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode)
        {
            if (sceneLoaded == null) return;
            foreach (var handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    ((System.Action<Scene, LoadSceneMode>)handler)(scene, mode);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Reset() { active = new Scene(""); }
    }
}
