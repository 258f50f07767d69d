// Stand-in for Unity UI Toolkit: events, callback registration and dispatch (bubbling), pointer capture, value changes.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Something that can receive events.</summary>
    public interface IEventHandler
    {
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Holds the callbacks registered per event type and dispatches events to them.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private Dictionary<Type, List<Registration>> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null)
            {
                return;
            }
            _callbacks ??= new Dictionary<Type, List<Registration>>();
            if (!_callbacks.TryGetValue(typeof(TEventType), out List<Registration> list))
            {
                list = new List<Registration>();
                _callbacks[typeof(TEventType)] = list;
            }
            if (list.FindIndex(r => r.Callback.Equals(callback)) < 0)
            {
                list.Add(new Registration(callback, e => callback((TEventType)e)));
            }
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback != null && _callbacks != null && _callbacks.TryGetValue(typeof(TEventType), out List<Registration> list))
            {
                list.RemoveAll(r => r.Callback.Equals(callback));
            }
        }

        internal bool HasCallbacks(Type eventType) =>
            _callbacks != null && _callbacks.TryGetValue(eventType, out List<Registration> list) && list.Count > 0;

        /// <summary>Calls this handler's callbacks for the event's type, in registration order, on a snapshot
        /// (callbacks may register or unregister). As in Unity, an exception in a callback is logged and the
        /// remaining callbacks still run.</summary>
        internal void InvokeCallbacks(EventBase evt)
        {
            if (_callbacks == null || !_callbacks.TryGetValue(evt.GetType(), out List<Registration> list) || list.Count == 0)
            {
                return;
            }
            foreach (Registration r in list.ToArray())
            {
                try
                {
                    r.Invoke(evt);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private readonly struct Registration
        {
            public readonly Delegate Callback;
            public readonly Action<EventBase> Invoke;

            public Registration(Delegate callback, Action<EventBase> invoke)
            {
                Callback = callback;
                Invoke = invoke;
            }
        }
    }

    /// <summary>Base of all events: propagation.</summary>
    public abstract class EventBase : IDisposable
    {
        private bool _propagationStopped;

        /// <summary>The element whose callbacks are running (internal to the stand-in).</summary>
        internal IEventHandler CurrentTarget { get; set; }

        /// <summary>Whether the event goes up through the target's ancestors.</summary>
        internal virtual bool Bubbles => false;

        /// <summary>Stops the event after the current element's callbacks.</summary>
        public void StopPropagation()
        {
            _propagationStopped = true;
        }

        public void Dispose()
        {
        }

        /// <summary>Sends the event to <paramref name="target"/> and, when it bubbles, to each ancestor in turn
        /// until propagation is stopped. After each element's callbacks its default action runs (buttons, toggles).</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt == null || target == null)
            {
                return;
            }
            List<VisualElement> path = new List<VisualElement>();
            for (VisualElement e = target; e != null; e = e.parent)
            {
                path.Add(e);
                if (!evt.Bubbles)
                {
                    break;
                }
            }
            foreach (VisualElement e in path)
            {
                evt.CurrentTarget = e;
                e.InvokeCallbacks(evt);
                e.ExecuteDefaultAction(evt);
                if (evt._propagationStopped)
                {
                    break;
                }
            }
            evt.CurrentTarget = null;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    /// <summary>Pointer events: screen-space position (panel coordinates), button, pointer id.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        internal override bool Bubbles => true;

        /// <summary>Position in panel coordinates.</summary>
        public Vector3 position { get; internal set; }

        /// <summary>Position relative to the element whose callbacks run.</summary>
        public Vector3 localPosition
        {
            get
            {
                if (CurrentTarget is VisualElement ve)
                {
                    Rect wb = ve.worldBound;
                    return new Vector3(position.x - wb.x, position.y - wb.y, position.z);
                }
                return position;
            }
        }

        public Vector3 deltaPosition { get; internal set; }

        public int pointerId { get; internal set; }

        /// <summary>0 = left, 1 = right, 2 = middle; -1 for moves.</summary>
        public int button { get; internal set; }
    }

    /// <summary>Mouse events (the compatibility events Unity sends for the mouse pointer).</summary>
    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        internal override bool Bubbles => true;

        internal Vector2 MousePosition { get; set; }

        /// <summary>Mouse position relative to the element whose callbacks run.</summary>
        public Vector2 localMousePosition
        {
            get
            {
                if (CurrentTarget is VisualElement ve)
                {
                    Rect wb = ve.worldBound;
                    return new Vector2(MousePosition.x - wb.x, MousePosition.y - wb.y);
                }
                return MousePosition;
            }
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    /// <summary>Sent to each element the pointer enters; does not bubble.</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    /// <summary>Sent to each element the pointer leaves; does not bubble.</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent>
    {
    }

    /// <summary>Does not bubble.</summary>
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    /// <summary>Does not bubble.</summary>
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        /// <summary>Scroll amount; y is the vertical wheel.</summary>
        public Vector3 delta { get; internal set; }
    }

    /// <summary>Sent to an element after its layout rect changed (and once after it is attached to a panel).</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; internal set; }
    }

    /// <summary>Sent by a field when its value changes; bubbles.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        internal override bool Bubbles => true;

        public T newValue { get; internal set; }
    }

    /// <summary>A control with a value that raises <see cref="ChangeEvent{T}"/>.</summary>
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    /// <summary>Pointer capture: recorded per pointer id, nothing more.</summary>
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> _captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler != null)
            {
                _captures[pointerId] = handler;
            }
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler != null && _captures.TryGetValue(pointerId, out IEventHandler h) && ReferenceEquals(h, handler);

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId))
            {
                _captures.Remove(pointerId);
            }
        }

        internal static void ClearCaptures()
        {
            _captures.Clear();
        }
    }
}
