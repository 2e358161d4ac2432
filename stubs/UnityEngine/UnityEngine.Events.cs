// Stand-in for UnityEngine.Events: UnityEvent and UnityAction (Airmen build without Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners added from code; there are no inspector (persistent) listeners without scene files.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] List<Delegate> calls;
        List<Delegate> List => calls ??= new List<Delegate>();

        protected void Add(Delegate d) { if (d != null) List.Add(d); }
        protected Delegate[] Calls() => List.ToArray();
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
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Calls()) a(arg0); }
    }
}
