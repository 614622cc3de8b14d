// Stand-in for the Unity engine: SceneManager and Scene (scenes are built by the host's registered builders). Not the engine.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;

        /// <summary>Loads at the end of the current frame.</summary>
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        internal static void ClearHandlers() => sceneUnloaded = null;
    }
}
