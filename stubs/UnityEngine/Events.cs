// Stand-in for Unity: UnityAction delegates and UnityEvent, a list of listeners called in the order added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
    }

    /// <summary>An event with one argument: listeners added in code are called by <see cref="Invoke"/> in the order added.</summary>
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        /// <summary>Removes every registration of the listener (same target and method).</summary>
        public void RemoveListener(UnityAction<T0> call)
        {
            if (call != null)
            {
                _listeners.RemoveAll(l => l.Equals(call));
            }
        }

        /// <summary>Calls the listeners registered when the call starts.</summary>
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}
