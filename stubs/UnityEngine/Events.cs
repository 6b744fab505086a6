// Stand-in for Unity's UnityEvent and UnityAction (headless): listeners added at run time, called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
        // Listeners added while Host builds a scene stand for the ones a scene file holds, and are copied by Instantiate.
        internal readonly List<Delegate> persistent = new List<Delegate>();

        protected void Add(Delegate d)
        {
            listeners.Add(d);
            if (Host.Building) persistent.Add(d);
        }

        protected void Remove(Delegate d) { listeners.Remove(d); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }

        public void RemoveListener(UnityAction call) { Remove(call); }

        public void Invoke()
        {
            foreach (UnityAction d in listeners.ToArray()) d();
        }
    }
}
