// Stand-in for the Unity engine's scene management: the active scene, LoadScene (the host's way to start a level) and sceneLoaded.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name => SceneManager.names.TryGetValue(handle, out var n) ? n : null;
        public bool IsValid() => handle != 0;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { DontDestroyHandle, "DontDestroyOnLoad" }, { 1, "" } };
        static int active = 1, last = 1;
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(active);

        // Loads at once rather than at the end of the frame: everything not kept by DontDestroyOnLoad goes.
        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.registry.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parentT == null && g.sceneHandle != DontDestroyHandle).ToArray())
                Object.DestroyImmediate(go);
            names.Remove(active);
            active = ++last;
            names[active] = sceneName;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
