// Stand-in for UnityEngine.Events: UnityEvent and UnityAction, and UnityEditor.Events.UnityEventTools (Airmen build without Unity).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners added from code, and the inspector's (persistent) ones a scene builder sets (UnityEventTools): only these
    // are copied with the object, remapped to the copy, and RemoveAllListeners leaves them, as in Unity.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] List<Delegate> calls;
        List<Delegate> persistentCalls;
        List<object> persistentArguments; // a call's argument set in the inspector (a bool), else null
        List<Delegate> List => calls ??= new List<Delegate>();

        protected void Add(Delegate d) { if (d != null) List.Add(d); }
        internal void AddPersistent(Delegate d, object argument = null) { (persistentCalls ??= new List<Delegate>()).Add(d); (persistentArguments ??= new List<object>()).Add(argument); }
        protected Delegate[] Calls() => (persistentCalls ?? new List<Delegate>())
            .Select((d, i) => persistentArguments[i] is bool b ? (UnityAction)(() => ((UnityAction<bool>)d)(b)) : d).Concat(List).ToArray();
        public void RemoveAllListeners() => List.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() { foreach (UnityAction a in Calls()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (var d in Calls()) if (d is UnityAction<T0> a) a(arg0); else ((UnityAction)d)(); } // a void persistent call takes no argument
    }
}

namespace UnityEditor.Events
{
    // The editor's way to add an inspector listener: what a scene file's persistent call is.
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEngine.Events.UnityEvent unityEvent, UnityEngine.Events.UnityAction call) => unityEvent.AddPersistent(call);
        public static void AddPersistentListener<T0>(UnityEngine.Events.UnityEvent<T0> unityEvent, UnityEngine.Events.UnityAction<T0> call) => unityEvent.AddPersistent(call);
        public static void AddVoidPersistentListener(UnityEngine.Events.UnityEventBase unityEvent, UnityEngine.Events.UnityAction call) => unityEvent.AddPersistent(call);
        public static void AddBoolPersistentListener(UnityEngine.Events.UnityEventBase unityEvent, UnityEngine.Events.UnityAction<bool> call, bool argument) => unityEvent.AddPersistent(call, argument);
    }
}
