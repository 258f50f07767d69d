/*
 * Type-keyed publish/subscribe hub. Handlers are grouped by the exact generic type used to
 * subscribe, and Publish reaches only the handlers under that same type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Core
{
    public static class EventBus
    {
        static readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public static void Subscribe<T>(Action<T> handler)
        {
            var type = typeof(T);
            if (!_handlers.TryGetValue(type, out var list))
            {
                list = new List<Delegate>();
                _handlers[type] = list;
            }
            list.Add(handler);
        }

        public static void Unsubscribe<T>(Action<T> handler)
        {
            if (_handlers.TryGetValue(typeof(T), out var list))
                list.Remove(handler);
        }

        public static void Publish<T>(T evt)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
                return;
            // Loops over a copy, so a handler may subscribe or unsubscribe during dispatch without
            // breaking the loop; those changes apply from the next Publish.
            foreach (var d in list.ToArray())
            {
                // A throwing handler is logged and skipped, so the rest still receive the event.
                try { ((Action<T>)d)(evt); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void Clear() => _handlers.Clear();
    }
}
