// Stand-in for Unity UI Toolkit: UIToolkitHost, the stand-in-only API the engine loop, the start program and tests use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Stand-in only (not Unity API): drives UI Toolkit without a renderer and plays the user's part.
    /// The engine loop calls <see cref="Tick"/> once per frame. A front end lists <see cref="Documents"/>,
    /// walks their trees, asks <see cref="IsDisplayed"/>, and acts with <see cref="Click"/>, <see cref="Hover"/>,
    /// <see cref="Type"/> and <see cref="Wheel"/>. Pointer events carry the element's panel position
    /// (the centre of its worldBound unless a point is given) and pointer id 0 (the mouse).
    /// </summary>
    public static class UIToolkitHost
    {
        private static readonly List<UIDocument> _documents = new List<UIDocument>();
        private static readonly List<ScheduledItem> _scheduled = new List<ScheduledItem>();
        private static readonly List<VisualElement> _hovered = new List<VisualElement>();
        private static VisualElement _focused;
        private static Vector2 _pointer;
        private static int _tick;

        /// <summary>The live documents (enabled, on an active object, not destroyed), lowest sortingOrder first.</summary>
        public static IReadOnlyList<UIDocument> Documents =>
            _documents.Where(d => d != null && d.IsAttached && d.isActiveAndEnabled).OrderBy(d => d.sortingOrder).ToList();

        /// <summary>The element with keyboard focus (a focusable element of a live document), or null.</summary>
        public static VisualElement Focused => _focused != null && _focused.panel != null ? _focused : null;

        /// <summary>One frame of UI: runs the scheduled items that are due (Time.time in milliseconds) on
        /// elements in a live panel, then sends GeometryChangedEvent to elements that registered for it,
        /// once after they are attached and again whenever their layout rect changes.</summary>
        public static void Tick()
        {
            _tick++;
            VisualElement.InvalidateLayout();
            RunScheduled();
            SendGeometryChanged();
        }

        /// <summary>Whether the element is shown: under the root of a live document, with neither itself nor an
        /// ancestor at display None (inline or from a style sheet) and visibility not Hidden.</summary>
        public static bool IsDisplayed(VisualElement element)
        {
            if (element == null)
            {
                return false;
            }
            if (element.ResolvedVisibility == Visibility.Hidden)
            {
                return false;
            }
            VisualElement top = element;
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.ResolvedDisplay == DisplayStyle.None)
                {
                    return false;
                }
                top = e;
            }
            UIDocument doc = top.Document;
            return doc != null && doc.IsAttached && doc.isActiveAndEnabled;
        }

        /// <summary>A left click on the element. If it is displayed and enabled: the pointer moves onto it
        /// (<see cref="Hover"/>), focus goes to the nearest focusable element at or above it, then PointerDownEvent,
        /// MouseDownEvent, PointerUpEvent and ClickEvent are sent, bubbling. An element with pickingMode Ignore
        /// passes the click to its nearest pickable ancestor. A Button raises clicked (on pointer up), a Toggle
        /// flips. Returns whether the click was delivered.</summary>
        public static bool Click(VisualElement element)
        {
            VisualElement target = PointerTarget(element);
            if (target == null)
            {
                return false;
            }
            Hover(target);
            Vector2 p = Centre(target);
            VisualElement focus = target;
            while (focus != null && !(focus.focusable && focus.enabledInHierarchy))
            {
                focus = focus.parent;
            }
            SetFocus(focus);
            EventBase.Dispatch(new PointerDownEvent { position = p, pointerId = 0, button = 0 }, target);
            EventBase.Dispatch(new MouseDownEvent { MousePosition = p }, target);
            EventBase.Dispatch(new PointerUpEvent { position = p, pointerId = 0, button = 0 }, target);
            EventBase.Dispatch(new ClickEvent { position = p, pointerId = 0, button = 0 }, target);
            return true;
        }

        /// <summary>Moves the pointer onto the element (null: off every element): PointerLeaveEvent and
        /// MouseLeaveEvent to the elements it leaves, PointerEnterEvent and MouseEnterEvent to those it enters
        /// (the element and its ancestors), then a PointerMoveEvent to the element, at <paramref name="at"/>
        /// (default: its centre). Returns false (and only leaves) when the element is not displayed and enabled.</summary>
        public static bool Hover(VisualElement element, Vector2? at = null)
        {
            VisualElement target = PointerTarget(element);
            Vector2 p = target != null ? at ?? Centre(target) : _pointer;
            Vector2 delta = p - _pointer;
            _pointer = p;
            List<VisualElement> path = new List<VisualElement>();
            for (VisualElement e = target; e != null; e = e.parent)
            {
                path.Add(e);
            }
            foreach (VisualElement left in _hovered.Where(e => !path.Contains(e) && e.panel != null).ToList())
            {
                EventBase.Dispatch(new PointerLeaveEvent { position = p, pointerId = 0, button = -1 }, left);
                EventBase.Dispatch(new MouseLeaveEvent { MousePosition = p }, left);
            }
            List<VisualElement> entered = path.Where(e => !_hovered.Contains(e)).Reverse().ToList();
            _hovered.Clear();
            _hovered.AddRange(path);
            foreach (VisualElement e in entered)
            {
                EventBase.Dispatch(new PointerEnterEvent { position = p, pointerId = 0, button = -1 }, e);
                EventBase.Dispatch(new MouseEnterEvent { MousePosition = p }, e);
            }
            if (target == null)
            {
                return false;
            }
            EventBase.Dispatch(new PointerMoveEvent { position = p, deltaPosition = delta, pointerId = 0, button = -1 }, target);
            return true;
        }

        /// <summary>Sets the focused TextField's value (raising ChangeEvent&lt;string&gt;). False when no text field has focus.</summary>
        public static bool Type(string text)
        {
            if (!(Focused is TextField field) || !field.enabledInHierarchy)
            {
                return false;
            }
            field.value = text ?? string.Empty;
            return true;
        }

        /// <summary>Turns the mouse wheel over the element (delta &gt; 0: towards the user / down): a bubbling WheelEvent.
        /// At <paramref name="at"/> (default: its centre). Returns whether it was delivered.</summary>
        public static bool Wheel(VisualElement element, float delta, Vector2? at = null)
        {
            VisualElement target = PointerTarget(element);
            if (target == null)
            {
                return false;
            }
            Hover(target, at);
            EventBase.Dispatch(new WheelEvent { MousePosition = at ?? Centre(target), delta = new Vector3(0f, delta, 0f) }, target);
            return true;
        }

        /// <summary>A left-button drag on the element by <paramref name="delta"/> panel pixels: PointerDownEvent
        /// at <paramref name="at"/> (default: its centre), one PointerMoveEvent carrying the delta, PointerUpEvent
        /// (bubbling). Returns whether it was delivered.</summary>
        public static bool Drag(VisualElement element, Vector2 delta, Vector2? at = null)
        {
            VisualElement target = PointerTarget(element);
            if (target == null)
            {
                return false;
            }
            Hover(target, at);
            Vector2 p = at ?? Centre(target), q = p + delta;
            EventBase.Dispatch(new PointerDownEvent { position = p, pointerId = 0, button = 0 }, target);
            EventBase.Dispatch(new PointerMoveEvent { position = q, deltaPosition = delta, pointerId = 0, button = -1 }, target);
            EventBase.Dispatch(new PointerUpEvent { position = q, pointerId = 0, button = 0 }, target);
            return true;
        }

        /// <summary>Clears all UI state: the document list, scheduled items, focus, hover and pointer captures.</summary>
        public static void Reset()
        {
            _documents.Clear();
            _scheduled.Clear();
            _hovered.Clear();
            _focused = null;
            _pointer = Vector2.zero;
            _tick = 0;
            PointerCaptureHelper.ClearCaptures();
            VisualElement.InvalidateLayout();
        }

        // ---------------------------------------------------------------- internal

        internal static long NowMs => (long)Math.Round(Time.time * 1000.0);

        internal static void SetFocus(VisualElement element)
        {
            _focused = element;
        }

        internal static void Attach(UIDocument document)
        {
            if (!_documents.Contains(document))
            {
                _documents.Add(document);
            }
        }

        internal static void Detach(UIDocument document)
        {
            _documents.Remove(document);
        }

        internal static IVisualElementScheduledItem Schedule(VisualElement element, Action action)
        {
            ScheduledItem item = new ScheduledItem(element, action, NowMs);
            AddScheduled(item);
            return item;
        }

        internal static void AddScheduled(ScheduledItem item)
        {
            _scheduled.Add(item);
        }

        /// <summary>Invokes an action, logging (as Unity does) rather than throwing what it throws.</summary>
        internal static void SafeInvoke(Action action)
        {
            if (action == null)
            {
                return;
            }
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>The element pointer events go to: itself or its nearest ancestor that is not picking-ignored,
        /// when displayed and enabled; else null.</summary>
        private static VisualElement PointerTarget(VisualElement element)
        {
            if (element == null || !IsDisplayed(element) || !element.enabledInHierarchy)
            {
                return null;
            }
            VisualElement target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore)
            {
                target = target.parent;
            }
            return target;
        }

        private static Vector2 Centre(VisualElement e)
        {
            Rect r = e.worldBound;
            return new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
        }

        private static void RunScheduled()
        {
            long now = NowMs;
            foreach (ScheduledItem item in _scheduled.ToArray())
            {
                if (!item.Active)
                {
                    continue;
                }
                if (item.Element.panel == null)
                {
                    // Detached: wait for a reattach, unless its document is gone for good.
                    UIDocument doc = item.Element.TopAncestor.Document;
                    if (!ReferenceEquals(doc, null) && doc == null)
                    {
                        item.Active = false;
                        _scheduled.Remove(item);
                    }
                    continue;
                }
                if (now < item.StartMs + item.DelayMs)
                {
                    continue;
                }
                if (item.IntervalMs > 0)
                {
                    item.StartMs = now;
                    item.DelayMs = item.IntervalMs;
                }
                else
                {
                    item.Active = false;
                    _scheduled.Remove(item);
                }
                SafeInvoke(item.Action);
            }
        }

        private static void SendGeometryChanged()
        {
            List<VisualElement> elements = new List<VisualElement>();
            foreach (UIDocument doc in Documents)
            {
                doc.rootVisualElement.CollectSubtree(elements);
            }
            List<(VisualElement element, Rect newRect)> changed = new List<(VisualElement, Rect)>();
            foreach (VisualElement e in elements)
            {
                if (!e.HasCallbacks(typeof(GeometryChangedEvent)))
                {
                    continue;
                }
                Rect r = e.layout;
                bool fresh = e.GeometryTick != _tick - 1;
                Rect old = e.GeometryRect;
                e.GeometryTick = _tick;
                if (fresh || !SameRect(old, r))
                {
                    e.GeometryRect = r;
                    changed.Add((e, r));
                }
            }
            foreach ((VisualElement element, Rect newRect) in changed)
            {
                EventBase.Dispatch(new GeometryChangedEvent { newRect = newRect }, element);
            }
        }

        private static bool SameRect(Rect a, Rect b) =>
            a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
    }
}
