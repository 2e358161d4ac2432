// Stand-in for Unity animation: Animator with a small state machine, legacy Animation, clips (Airmen build without Unity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        internal readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
        public float length { get; set; }
        readonly List<AnimationEvent> evs = new List<AnimationEvent>();
        public bool legacy { get; set; }
        public AnimationEvent[] events { get => evs.ToArray(); set { evs.Clear(); evs.AddRange(value ?? new AnimationEvent[0]); } }
        public void AddEvent(AnimationEvent evt) => evs.Add(evt);
        public WrapMode wrapMode { get; set; }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves[relativePath + "/" + type?.Name + "." + propertyName] = curve;
            if (curve != null && curve.length > 0) length = Math.Max(length, curve[curve.length - 1].time);
        }
    }

    // A call a clip makes at its time: the Animator playing it sends functionName to its GameObject's scripts.
    public class AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public class AnimationState
    {
        float start, offset; bool playing;
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public WrapMode wrapMode { get; set; }
        public float speed { get; set; } = 1;
        public bool enabled { get => playing; set { if (value == playing) return; offset = time; start = Time.time; playing = value; } }
        public float length => clip != null ? clip.length : 0;
        public float time { get => playing ? offset + (Time.time - start) * speed : offset; set { offset = value; start = Time.time; } }
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
        internal bool isPlaying => playing && (wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong || wrapMode == WrapMode.ClampForever || time < length);
        internal void Play() { playing = true; time = 0; }
        internal void Stop() { playing = false; offset = 0; }
    }

    public class Animation : Behaviour
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool animatePhysics { get; set; }
        public bool isPlaying => enabled && states.Exists(s => s.isPlaying);
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = clip, wrapMode = clip.wrapMode });
        }
        public bool Play()
        {
            if (clip != null && this[clip.name] == null) AddClip(clip, clip.name);
            return Play(clip != null ? clip.name : states.FirstOrDefault()?.name);
        }
        public bool Play(string animation)
        {
            var s = animation == null ? null : this[animation];
            if (s == null) return false;
            foreach (var o in states) if (o != s) o.Stop();
            s.Play();
            return true;
        }
        public void Stop() { foreach (var s in states) s.Stop(); }
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool IsTag(string tag) => tagHash == Animator.StringToHash(tag);
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    // Unity keeps states in an editor asset; here the host describes them on the controller.
    public class RuntimeAnimatorController : Object
    {
        public class State
        {
            public string name, tag = "";
            public int layer;
            public float length = 1;
            public string speedParameter;
            public AnimationClip motion;
            public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
            public List<Transition> transitions = new List<Transition>();
        }
        // Leaves a state for `to`: when its trigger is set (which it consumes), or with no trigger, when the state has played its length;
        // with a parameter named, only while its value is within [min, max].
        public class Transition
        {
            public string trigger, to, parameter;
            public float min = float.MinValue, max = float.MaxValue;
        }
        public List<State> states = new List<State>();
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal virtual RuntimeAnimatorController Source => this;
        internal virtual AnimationClip Clip(AnimationClip c) => c;
        public AnimationClip[] animationClips => Source.states.Select(s => s.motion).Where(c => c != null).Distinct().ToArray();
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> map = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        internal override RuntimeAnimatorController Source => runtimeAnimatorController != null ? runtimeAnimatorController.Source : this;
        internal override AnimationClip Clip(AnimationClip c) => c != null && map.TryGetValue(c, out var o) && o != null ? o : runtimeAnimatorController != null ? runtimeAnimatorController.Clip(c) : c;
        public int overridesCount => animationClips.Length;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in animationClips) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, map.TryGetValue(c, out var o) ? o : null));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var kv in overrides) if (kv.Key != null) map[kv.Key] = kv.Value;
        }
    }

    public class Animator : Behaviour
    {
        class Layer { public RuntimeAnimatorController.State state; public int hash; public float time, weight = 1; public bool entered; }
        static readonly List<Animator> all = new List<Animator>();
        static readonly Action tickAll = () => { all.RemoveAll(a => !a); foreach (var a in all.ToArray()) a.Tick(Time.deltaTime); };
        // EngineHost.Reset drops subscribers: each new animator re-subscribes (remove first: no duplicates).
        public Animator() { EngineHost.BeforeUpdate -= tickAll; EngineHost.BeforeUpdate += tickAll; all.Add(this); }

        [NonSerialized] readonly Dictionary<int, float> values = new Dictionary<int, float>();
        [NonSerialized] readonly List<Layer> layers = new List<Layer>();
        [NonSerialized] readonly Dictionary<RuntimeAnimatorController.State, StateMachineBehaviour[]> behaviours = new Dictionary<RuntimeAnimatorController.State, StateMachineBehaviour[]>();
        RuntimeAnimatorController controller;
        [NonSerialized] RuntimeAnimatorController built;
        public bool keepAnimatorControllerStateOnDisable { get; set; }
        public bool isInitialized => controller != null && isActiveAndEnabled;
        public void StopPlayback() { } // leaves recorder playback mode; there is no recorder

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Build(); }
        }
        // Layers and per-animator behaviours are (re)built when the controller changes, also after Instantiate copied the field.
        void Ensure() { if (built != controller) Build(); }
        void Build()
        {
            built = controller; layers.Clear(); behaviours.Clear();
            if (controller == null) return;
            foreach (var s in controller.Source.states)
            {
                behaviours[s] = s.behaviours.Select(Copy).ToArray();
                while (layers.Count <= s.layer) layers.Add(new Layer());
            }
            if (layers.Count == 0) layers.Add(new Layer());
            foreach (var p in controller.Source.parameters)
                values.TryAdd(StringToHash(p.name), p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1 : 0);
        }
        // Each animator gets its own behaviour instances, as in Unity.
        static StateMachineBehaviour Copy(StateMachineBehaviour b)
        {
            var c = (StateMachineBehaviour)ScriptableObject.CreateInstance(b.GetType());
            for (var t = b.GetType(); t != typeof(StateMachineBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(c, f.GetValue(b));
            return c;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float v = GetFloat(id);
            values[id] = dampTime > 0 ? v + (value - v) * Math.Min(1, deltaTime / dampTime) : value;
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => values.TryGetValue(id, out var v) ? v : 0;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => values[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => values[id] = value ? 1 : 0;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => GetFloat(id) != 0;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => values[id] = 1;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => values[id] = 0;

        public int layerCount { get { Ensure(); return controller != null ? layers.Count : 0; } }
        public void SetLayerWeight(int layerIndex, float weight) { Ensure(); if (layerIndex >= 0 && layerIndex < layers.Count) layers[layerIndex].weight = weight; }
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Ensure(layerIndex) < layers.Count ? Info(layers[layerIndex]) : default;
        int Ensure(int layerIndex) { Ensure(); return layerIndex < 0 ? int.MaxValue : layerIndex; }
        public T GetBehaviour<T>() where T : StateMachineBehaviour => GetBehaviours<T>().FirstOrDefault();
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour => Ensure(0) >= 0 ? behaviours.Values.SelectMany(b => b).OfType<T>().ToArray() : null;

        float Length(RuntimeAnimatorController.State s)
        {
            var clip = s.motion != null ? controller.Clip(s.motion) : null;
            return clip != null && clip.length > 0 ? clip.length : s.length > 0 ? s.length : 1;
        }
        AnimatorStateInfo Info(Layer l) => new AnimatorStateInfo
        {
            tagHash = l.state != null ? StringToHash(l.state.tag) : 0,
            normalizedTime = l.state != null ? l.time / Length(l.state) : l.time
        };

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        // Hash 0 restarts the layer's current state.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Ensure();
            float nt = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime;
            int li = Math.Max(layer, 0);
            var s = controller?.Source.states.Find(x => StringToHash(x.name) == stateNameHash && (layer < 0 || x.layer == layer));
            if (s != null) li = s.layer;
            while (layers.Count <= li) layers.Add(new Layer());
            var l = layers[li];
            if (stateNameHash == 0 || (s == null && l.hash == stateNameHash)) { l.time = nt * (l.state != null ? Length(l.state) : 1); return; }
            Enter(li, s, stateNameHash, nt);
        }

        void Enter(int li, RuntimeAnimatorController.State s, int hash, float nt)
        {
            var l = layers[li];
            if (l.state != null && behaviours.TryGetValue(l.state, out var old)) { var info = Info(l); foreach (var b in old) b.OnStateExit(this, info, li); }
            l.state = s; l.hash = hash; l.entered = true;
            l.time = s != null ? nt * Length(s) : nt;
            if (s != null && behaviours.TryGetValue(s, out var now)) { var info = Info(l); foreach (var b in now) b.OnStateEnter(this, info, li); }
        }

        public void Update(float deltaTime) => Tick(deltaTime);

        // Advances every layer and runs OnStateUpdate.
        void Tick(float dt)
        {
            Ensure();
            if (controller == null || !isActiveAndEnabled || gameObject.asset) return;
            var src = controller.Source;
            for (int li = 0; li < layers.Count; li++)
            {
                var l = layers[li];
                if (!l.entered)
                {
                    var first = src.states.Find(s => s.layer == li);
                    if (first != null) Enter(li, first, StringToHash(first.name), 0); else l.entered = true;
                    continue;
                }
                if (l.state == null) continue;
                var s = l.state; float was = l.time;
                l.time += dt * (s.speedParameter != null ? GetFloat(s.speedParameter) : 1);
                if (behaviours.TryGetValue(s, out var bs)) { var info = Info(l); foreach (var b in bs) b.OnStateUpdate(this, info, li); }
                var clip = s.motion != null ? controller.Clip(s.motion) : null;
                if (clip != null) foreach (var e in clip.events) if (e.time > was && e.time <= l.time) gameObject.SendMessage(e.functionName, SendMessageOptions.DontRequireReceiver);
                if (l.state != s) continue;
                var go = s.transitions.Find(t => (t.trigger != null ? GetBool(t.trigger) : l.time >= Length(s)) && (t.parameter == null || GetFloat(t.parameter) >= t.min && GetFloat(t.parameter) <= t.max));
                if (go == null) continue;
                if (go.trigger != null) ResetTrigger(go.trigger);
                Play(go.to, li);
            }
        }
    }
}
