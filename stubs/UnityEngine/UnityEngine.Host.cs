// Stand-in for Unity's player loop, lifecycle, scene loading and asset cloning; EngineHost is the host's handle (Airmen build without Unity).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static float frameTime = 1f / 60f;
        public static event Action<float> FixedStep;
        public static event Action BeforeUpdate, EndOfFrame;
        public static event Action<LogType, string> Logged;
        public static bool QuitRequested { get; private set; }
        public static bool InFrame { get; private set; }

        internal sealed class Invocation { internal MonoBehaviour owner; internal string method; internal double at; }
        internal const int DdolHandle = -1;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<int> loadedScenes = new List<int>();
        internal static int activeScene;
        internal static GameObject pendingGo;
        internal static bool makingAsset;
        static readonly List<(Object obj, double at)> destroys = new List<(Object, double)>();
        static readonly List<AsyncOperation> pendingOps = new List<AsyncOperation>();
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static readonly Dictionary<int, (string name, int index)> sceneInfo = new Dictionary<int, (string, int)>();
        static readonly List<(int index, LoadSceneMode mode, AsyncOperation op)> pendingLoads = new List<(int, LoadSceneMode, AsyncOperation)>();
        static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> placeholders = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static int nextScene = 1, loadingScene, suspend, fixedCount;
        static bool inEof;
        static string dataPath, dataEnv;

        static EngineHost() { NewDefaultScene(); }
        static void NewDefaultScene() { activeScene = nextScene++; sceneInfo[activeScene] = ("", -1); loadedScenes.Add(activeScene); sceneInfo[DdolHandle] = ("DontDestroyOnLoad", -1); }

        // ---- public host API ----
        public static string DataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("AIRMEN_DATA");
                if (dataPath == null || env != dataEnv)
                {
                    dataEnv = env;
                    dataPath = Path.GetFullPath(string.IsNullOrEmpty(env) ? "airmen-data" : env);
                    Directory.CreateDirectory(dataPath);
                }
                return dataPath;
            }
        }
        public static IEnumerable<GameObject> AllGameObjects => SceneObjects().ToArray();
        public static void RegisterScene(string name, Action build)
        {
            int i = scenes.FindIndex(s => s.name == name);
            if (i >= 0) scenes[i] = (name, build); else scenes.Add((name, build));
        }
        public static void RegisterResource(string path, Object asset)
        {
            if (asset is GameObject g) { foreach (var t in g.tr.Subtree()) t.go.asset = true; Refresh(g); }
            resources[path] = asset;
        }
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var was = makingAsset; makingAsset = true;
            try { return new GameObject(name, components); } finally { makingAsset = was; }
        }
        public static void RunFrames(int n) { for (int i = 0; i < n && !QuitRequested; i++) RunFrame(); }
        public static void RunFrame()
        {
            if (InFrame) throw new InvalidOperationException("EngineHost.RunFrame re-entered");
            InFrame = true;
            try
            {
                Time.frames++;
                Time.udt = frameTime; Time.dt = Math.Min(frameTime, Time.maximumDeltaTime) * Time.timeScale;
                Time.ut += Time.udt; Time.t += Time.dt;
                RunStarts();
                while (Time.fixedDeltaTime > 0 && Time.ft + Time.fixedDeltaTime <= Time.t + 1e-7)
                {
                    Time.ft += Time.fixedDeltaTime; fixedCount++; Time.inFixed = true;
                    try
                    {
                        Each("FixedUpdate");
                        if (FixedStep != null) Safe(() => FixedStep(Time.fixedDeltaTime));
                        RunCoroutines(1);
                    }
                    finally { Time.inFixed = false; }
                }
                if (BeforeUpdate != null) Safe(BeforeUpdate);
                RunStarts();
                Each("Update");
                var ops = pendingOps.ToArray(); pendingOps.Clear();
                foreach (var op in ops) op.Finish();
                RunCoroutines(0);
                RunInvokes();
                Each("LateUpdate");
                inEof = true; RunCoroutines(2); inEof = false;
                if (EndOfFrame != null) Safe(EndOfFrame);
                DestroyDue();
                var loads = pendingLoads.ToArray(); pendingLoads.Clear();
                foreach (var l in loads) DoLoad(l.index, l.mode, l.op);
                DestroyDue(); // what a loaded scene's Awake destroyed goes before rendering: it gets no Start
                PlayerPrefs.Flush();
            }
            finally { InFrame = false; inEof = false; Time.inFixed = false; }
        }
        public static void Reset()
        {
            foreach (var g in SceneObjects().Where(g => g.tr.par == null).OrderBy(g => g.sceneHandle == DdolHandle).ToArray()) DestroyNow(g); // ended as a scene unload ends them (OnDisable, OnDestroy), then the kept ones
            foreach (var g in objects) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); invokes.Clear(); destroys.Clear(); pendingOps.Clear();
            scenes.Clear(); sceneInfo.Clear(); loadedScenes.Clear(); pendingLoads.Clear(); resources.Clear(); placeholders.Clear();
            FixedStep = null; BeforeUpdate = null; EndOfFrame = null; Logged = null;
            SceneManager.ClearEvents(); Time.Clear(); PlayerPrefs.Reload(); Debug.unityLogger.logEnabled = true;
            Input.Clear(); Networking.NetworkServer.ResetAll(); RenderingState.Reset();
            frameTime = 1f / 60f; QuitRequested = InFrame = inEof = makingAsset = false; pendingGo = null;
            loadingScene = suspend = fixedCount = 0; dataPath = null;
            NewDefaultScene();
        }

        // ---- registry / lookup ----
        internal static int NewObjectScene => loadingScene != 0 ? loadingScene : activeScene;
        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.asset && !g.destroyed);
        internal static IEnumerable<Object> FindAll(Type type, bool inactive)
        {
            foreach (var g in SceneObjects().ToArray())
            {
                if (!inactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.comps.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
        internal static void MoveRoot(GameObject g, int index)
        {
            objects.Remove(g);
            var roots = objects.Where(o => o.tr.par == null && !o.asset).ToList();
            if (index >= roots.Count) objects.Add(g); else objects.Insert(objects.IndexOf(roots[Math.Max(0, index)]), g);
        }
        internal static Component CreateComponent(GameObject go, Type type)
        {
            if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError("AddComponent: '" + type + "' is not a concrete component type"); return null; }
            var prev = pendingGo; pendingGo = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            finally { pendingGo = prev; }
            c.go = go; go.comps.Add(c);
            Serial.Fill(c, 0);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            return c;
        }

        // ---- messages and lifecycle ----
        internal static MethodInfo FindMethod(Type type, string name, int nParams)
        {
            var key = (type, name, nParams);
            if (methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == nParams && !x.IsGenericMethodDefinition);
            return methods[key] = m;
        }
        static object Invoke(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e, target as Object); return null; }
        }
        internal static void CallIfPresent(object target, string name)
        {
            var m = FindMethod(target.GetType(), name, 0);
            if (m == null) return;
            if (Invoke(target, m, null) is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e, name);
        }
        static void DestroyDue()
        {
            var due = destroys.Where(d => d.at <= Time.t + 1e-6).ToList();
            destroys.RemoveAll(d => d.at <= Time.t + 1e-6);
            foreach (var d in due) DestroyNow(d.obj);
        }
        static void Safe(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
        static void Each(string name)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.on && mb.started && !mb.destroyed && FindMethod(mb.GetType(), name, 0) is MethodInfo m) Invoke(mb, m, null);
        }
        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.on && !mb.started && !mb.destroyed) { mb.started = true; CallIfPresent(mb, "Start"); }
        }
        internal static void Message(IEnumerable<GameObject> gos, string name, object arg, SendMessageOptions options)
        {
            bool any = false;
            foreach (var g in gos.ToArray())
                foreach (var c in g.comps.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed || !mb.enabled) continue;
                    var m = FindMethod(mb.GetType(), name, 1);
                    var pt = m?.GetParameters()[0].ParameterType;
                    object[] args = null;
                    if (m != null && (arg == null ? !pt.IsValueType : pt.IsInstanceOfType(arg))) args = new[] { arg };
                    else m = FindMethod(mb.GetType(), name, 0);
                    if (m == null) continue;
                    any = true;
                    Invoke(mb, m, args);
                }
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
        }
        internal static void Refresh(GameObject go)
        {
            if (suspend > 0 || go.destroyed) return;
            foreach (var t in go.tr.Subtree())
                foreach (var c in t.go.comps.ToArray()) if (c is MonoBehaviour mb) RefreshOne(mb);
        }
        internal static void RefreshOne(MonoBehaviour mb)
        {
            var g = mb.go;
            if (suspend > 0 || mb.destroyed || g == null || mb.dying) return;
            bool act = !g.asset && g.activeInHierarchy;
            if (act && !mb.awoken) { mb.awoken = true; CallIfPresent(mb, "Awake"); act = !mb.destroyed && !g.asset && g.activeInHierarchy; }
            bool want = act && mb.enabled;
            if (want && !mb.on) { mb.on = true; CallIfPresent(mb, "OnEnable"); }
            else if (!want && mb.on) { mb.on = false; CallIfPresent(mb, "OnDisable"); }
            if (!act && coroutines.Count > 0) StopCoroutines(mb, c => true);
        }
        internal static void Quit()
        {
            QuitRequested = true;
            foreach (var mb in behaviours.ToArray()) if (mb.on) CallIfPresent(mb, "OnApplicationQuit");
            PlayerPrefs.Save();
        }
        internal static void Log(LogType type, string msg)
        {
            if (!Debug.unityLogger.logEnabled) return;
            Console.Out.WriteLine(type == LogType.Log || type == LogType.Exception ? msg : type + ": " + msg);
            Logged?.Invoke(type, msg);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object o, float t) { if (Object.Alive(o)) destroys.Add((o, Time.Now + Math.Max(0f, t))); }
        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o) || o.dying) return;
            switch (o)
            {
                case GameObject g:
                    var all = g.tr.Subtree().Select(t => t.go).ToList();
                    foreach (var x in all) x.dying = true;
                    foreach (var x in all) foreach (var c in x.comps.ToArray()) if (c is MonoBehaviour mb) Teardown(mb);
                    if (g.tr.par != null) g.tr.par.kids.Remove(g.tr);
                    foreach (var x in all) { x.destroyed = true; foreach (var c in x.comps) c.destroyed = true; }
                    objects.RemoveAll(x => x.destroyed);
                    behaviours.RemoveAll(b => b.destroyed);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    c.dying = true;
                    if (c is MonoBehaviour m) { Teardown(m); behaviours.Remove(m); }
                    c.go.comps.Remove(c); c.destroyed = true;
                    break;
                default:
                    o.dying = true;
                    if (o is ScriptableObject) { CallIfPresent(o, "OnDisable"); CallIfPresent(o, "OnDestroy"); }
                    o.destroyed = true;
                    break;
            }
        }
        static void Teardown(MonoBehaviour mb)
        {
            if (mb.on) { mb.on = false; CallIfPresent(mb, "OnDisable"); }
            if (mb.awoken) CallIfPresent(mb, "OnDestroy");
            StopCoroutines(mb, c => true);
            invokes.RemoveAll(i => i.owner == mb);
        }

        // ---- coroutines and invokes ----
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            if (!mb.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!"); return null; }
            var co = new Coroutine { owner = mb, routine = routine, method = method };
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> which)
        {
            foreach (var c in coroutines) if (c.owner == mb && !c.done && which(c)) c.done = true;
        }
        static bool Keep(Coroutine co, CustomYieldInstruction cy)
        {
            try { return cy.keepWaiting; } catch (Exception e) { Debug.LogException(e, co.owner); co.done = true; return true; }
        }
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (!Object.Alive(co.owner)) { co.done = true; return; }
                bool more;
                try { more = co.routine.MoveNext(); } catch (Exception e) { Debug.LogException(e, co.owner); more = false; }
                if (co.done) return;
                if (!more) { Finish(co); return; }
                var y = co.routine.Current;
                co.wait = y; co.kind = 0; co.stamp = Time.frameCount;
                switch (y)
                {
                    case CustomYieldInstruction _: break; // keepWaiting is first asked in a later frame
                    case IEnumerator ie:
                        var child = StartCoroutine(co.owner, ie, null);
                        if (child == null || child.done) continue;
                        co.wait = child; co.kind = 3; (child.waiters ??= new List<Coroutine>()).Add(co);
                        break;
                    case Coroutine c:
                        if (c.done || c == co) continue;
                        co.kind = 3; (c.waiters ??= new List<Coroutine>()).Add(co);
                        break;
                    case WaitForSeconds w: co.until = Time.Now + w.seconds; break;
                    case WaitForFixedUpdate _: co.kind = 1; co.stamp = fixedCount; break;
                    case WaitForEndOfFrame _: co.kind = 2; co.stamp = inEof ? Time.frameCount + 1 : Time.frameCount; break;
                    case AsyncOperation op: if (op.isDone) continue; break;
                }
                return;
            }
        }
        static void Finish(Coroutine co)
        {
            co.done = true;
            var w = co.waiters; co.waiters = null;
            if (w != null) foreach (var p in w) if (!p.done && p.wait == co) Step(p);
        }
        static bool Ready(Coroutine co)
        {
            if (co.kind == 1) return fixedCount > co.stamp;
            if (co.kind == 2) return Time.frameCount >= co.stamp;
            if (Time.frameCount <= co.stamp) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.Now >= co.until - 1e-6;
                case CustomYieldInstruction cy: return !Keep(co, cy);
                case AsyncOperation op: return op.isDone;
            }
            return true;
        }
        static void RunCoroutines(int kind)
        {
            if (coroutines.Count == 0) return;
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.kind != kind) continue;
                if (!Object.Alive(co.owner)) { co.done = true; continue; }
                if (Ready(co) && !co.done) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }
        internal static void AddInvoke(MonoBehaviour mb, string name, float time) =>
            invokes.Add(new Invocation { owner = mb, method = name, at = Time.Now + time });
        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (!invokes.Contains(i)) continue;
                if (!Object.Alive(i.owner)) { invokes.Remove(i); continue; }
                if (i.at > Time.t + 1e-6) continue;
                invokes.Remove(i);
                var m = FindMethod(i.owner.GetType(), i.method, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
                else Invoke(i.owner, m, null);
            }
        }

        // ---- scenes ----
        internal static int SceneCount => scenes.Count;
        internal static (string name, int index) SceneInfo(int h) => sceneInfo.TryGetValue(h, out var i) ? i : (null, -1);
        internal static int SceneIndexOf(string name, bool log)
        {
            int i = scenes.FindIndex(s => s.name == name);
            if (i < 0 && log) Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return i;
        }
        internal static void LoadScene(int index, LoadSceneMode mode, AsyncOperation op)
        {
            if (index < 0 || index >= scenes.Count) { if (index >= 0) Debug.LogError("Cannot load scene: Invalid scene index " + index); return; }
            if (InFrame || op != null) pendingLoads.Add((index, mode, op)); else { DoLoad(index, mode, null); DestroyDue(); }
        }
        static void DoLoad(int index, LoadSceneMode mode, AsyncOperation op)
        {
            var prev = activeScene;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in SceneObjects().Where(g => g.tr.par == null && g.sceneHandle != DdolHandle).ToArray()) DestroyNow(g);
                destroys.RemoveAll(d => !Object.Alive(d.obj));
                var old = loadedScenes.ToArray(); loadedScenes.Clear();
                foreach (var h0 in old) SceneManager.RaiseUnloaded(new Scene(h0));
            }
            int h = nextScene++;
            sceneInfo[h] = (scenes[index].name, index);
            loadedScenes.Add(h);
            if (mode == LoadSceneMode.Single) activeScene = h;
            var was = loadingScene; loadingScene = h;
            try { scenes[index].build?.Invoke(); } catch (Exception e) { Debug.LogException(e); } finally { loadingScene = was; }
            SceneManager.RaiseLoaded(new Scene(h), mode);
            if (mode == LoadSceneMode.Single) SceneManager.RaiseActiveChanged(new Scene(prev), new Scene(h));
            op?.Finish();
        }

        // ---- resources ----
        internal static void Pend(AsyncOperation op) => pendingOps.Add(op);
        internal static Object LoadResource(string path, Type type)
        {
            type ??= typeof(Object);
            if (resources.TryGetValue(path, out var r))
            {
                if (type.IsInstanceOfType(r)) return r;
                if (r is GameObject rg && typeof(Component).IsAssignableFrom(type)) return rg.GetComponent(type);
            }
            var n = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(TextAsset))
            {
                var f = new[] { "", ".txt", ".bytes", ".json" }.Select(e => Path.Combine(DataPath, "Resources", path + e)).FirstOrDefault(File.Exists);
                return f == null ? null : new TextAsset { data = File.ReadAllBytes(f), name = n };
            }
            if (placeholders.TryGetValue((path, type), out var p) && Object.Alive(p)) return p;
            Object made = null;
            if (type == typeof(Object) || type == typeof(GameObject)) made = NewPrefab(n);
            else if (type.IsAbstract) return null;
            else if (typeof(Component).IsAssignableFrom(type)) made = NewPrefab(n, type).GetComponent(type);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) made = ScriptableObject.CreateInstance(type);
            else if (typeof(Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null) made = (Object)Activator.CreateInstance(type);
            if (made == null) return null;
            made.name = n;
            return placeholders[(path, type)] = made;
        }

        // ---- instantiate ----
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            switch (original)
            {
                case GameObject g: return Clone(g, parent, worldStays, pos, rot, map);
                case Component c: Clone(c.go, parent, worldStays, pos, rot, map); return (Object)map[c];
                default:
                    var copy = original.ShallowCopy(); copy.dying = false; copy.name = original.name + "(Clone)";
                    return copy;
            }
        }
        static GameObject Clone(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion rot, Dictionary<object, object> map)
        {
            var pairs = new List<(Component s, Component d)>();
            GameObject root;
            var was = makingAsset; makingAsset = false; suspend++;
            try
            {
                root = CloneTree(src, map, pairs);
                foreach (var (s, d) in pairs) Serial.CopyFields(s, d, map);
                root.name = src.name + "(Clone)";
                var rt = root.tr;
                if (pos.HasValue) { rt.SetParent(parent, false); rt.position = pos.Value; rt.rotation = rot; }
                else if (parent == null) { rt.lp = src.tr.position; rt.lr = src.tr.rotation; }
                else { rt.SetParent(parent, false); if (worldStays) { rt.position = src.tr.position; rt.rotation = src.tr.rotation; } }
            }
            finally { suspend--; makingAsset = was; }
            Refresh(root);
            return root;
        }
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.self = src.self;
            if (src.tr.GetType() != typeof(Transform)) g.AddComponent(src.tr.GetType());
            g.tr.lp = src.tr.lp; g.tr.lr = src.tr.lr; g.tr.ls = src.tr.ls;
            map[src] = g; map[src.tr] = g.tr; pairs.Add((src.tr, g.tr));
            foreach (var c in src.comps.ToArray())
            {
                if (c is Transform || c.destroyed) continue;
                var d = CreateComponent(g, c.GetType());
                if (d == null) continue;
                map[c] = d; pairs.Add((c, d));
                if (c is Behaviour b) ((Behaviour)d).en = b.en;
            }
            foreach (var k in src.tr.kids.ToArray())
            {
                var cg = CloneTree(k.go, map, pairs);
                cg.tr.par = g.tr; g.tr.kids.Add(cg.tr);
            }
            return g;
        }
    }

    static class Serial
    {
        internal static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        static bool Stop(Type t) => t == null || t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component)
            || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);
        static bool Engine(Type t) => t.Assembly == typeof(Object).Assembly;
        internal static Type ListElem(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        // Unity's serializer never leaves a serialized string, array, list or [Serializable] class field null.
        internal static void Fill(object o, int depth)
        {
            if (depth > 7 || Engine(o.GetType())) return;
            foreach (var f in Fields(o.GetType()))
            {
                var t = f.FieldType;
                if (f.GetValue(o) != null || t.IsValueType || typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface) continue;
                if (t == typeof(string)) f.SetValue(o, "");
                else if (t.IsArray) { if (t.GetArrayRank() == 1) f.SetValue(o, Array.CreateInstance(t.GetElementType(), 0)); }
                else if (ListElem(t) != null || (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    var v = Activator.CreateInstance(t); f.SetValue(o, v);
                    if (ListElem(t) == null && !t.IsGenericType) Fill(v, depth + 1);
                }
            }
        }
        internal static object Create(Type t)
        {
            if (t.IsValueType || t == typeof(string) || t.IsArray) return t.IsValueType ? Activator.CreateInstance(t) : null;
            try { return Activator.CreateInstance(t, true); } catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }
        // Serialized fields, base class first: public or [SerializeField], not [NonSerialized]; stand-in (engine) types keep all their fields.
        internal static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var r)) return r;
            var chain = new List<Type>();
            for (var t = type; !Stop(t); t = t.BaseType) chain.Insert(0, t);
            return fields[type] = chain.SelectMany(t => t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsDefined(typeof(NonSerializedAttribute), false) && (Engine(t) || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))))).ToArray();
        }
        static bool Plain(Type t)
        {
            if (plain.TryGetValue(t, out var p)) return p;
            plain[t] = true;
            return plain[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .All(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && Plain(f.FieldType)));
        }
        internal static void CopyFields(object s, object d, Dictionary<object, object> map) => CopyFieldsDeep(s, d, map, 0);
        static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate del)
            {
                Delegate r = null;
                foreach (var x in del.GetInvocationList())
                    r = Delegate.Combine(r, x.Target != null && map.TryGetValue(x.Target, out var nt) ? Delegate.CreateDelegate(x.GetType(), nt, x.Method) : x);
                return r;
            }
            if (depth > 10) return Skip;
            if (v is Array a)
            {
                if (a.Rank != 1) return Skip;
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var x = a.GetValue(i); var e = Copy(x, map, depth + 1); r.SetValue(e == Skip ? x : e, i); }
                return r;
            }
            if (ListElem(t) != null)
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) { var e = Copy(x, map, depth + 1); r.Add(e == Skip ? x : e); }
                return r;
            }
            if (t.IsValueType && Plain(t)) return v;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return Skip;
            if (!t.IsValueType && !Engine(t) && !t.IsDefined(typeof(SerializableAttribute), false)) return Skip;
            var c = t.IsValueType ? RuntimeHelpers.GetObjectValue(v) : Create(t);
            CopyFieldsDeep(v, c, map, depth + 1);
            return c;
        }
        static void CopyFieldsDeep(object s, object d, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(s.GetType()))
            {
                var v = Copy(f.GetValue(s), map, depth);
                if (v != Skip) f.SetValue(d, v);
            }
        }
    }
}
