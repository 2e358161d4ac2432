// Stand-in for UnityEngine.SceneManagement: scenes are host-registered builders (Airmen build without Unity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) { h = handle; }
        public int handle => h;
        public string name => EngineHost.SceneInfo(h).name;
        public int buildIndex => EngineHost.SceneInfo(h).index;
        public string path => name == null ? null : "Assets/Scenes/" + name + ".unity";
        public bool isLoaded => EngineHost.loadedScenes.Contains(h) || h == EngineHost.DdolHandle;
        public bool IsValid() => h != 0 && EngineHost.SceneInfo(h).name != null;
        public bool Equals(Scene other) => h == other.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        internal static void Raise(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseLoaded(Scene s, LoadSceneMode m) { if (sceneLoaded != null) Raise(() => sceneLoaded(s, m)); }
        internal static void RaiseUnloaded(Scene s) { if (sceneUnloaded != null) Raise(() => sceneUnloaded(s)); }
        internal static void RaiseActiveChanged(Scene a, Scene b) { if (activeSceneChanged != null) Raise(() => activeSceneChanged(a, b)); }
        internal static void ClearEvents() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }

        public static Scene GetActiveScene() => new Scene(EngineHost.activeScene);
        public static Scene GetSceneAt(int index) => new Scene(EngineHost.loadedScenes[index]);
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.LoadScene(EngineHost.SceneIndexOf(sceneName, true), mode, null);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.LoadScene(sceneBuildIndex, mode, null);
    }
}
