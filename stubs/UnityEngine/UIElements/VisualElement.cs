// Stand-in for Unity UI Toolkit: Focusable and VisualElement (tree, names, classes, styles, enabled state, a small layout).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element that can take keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        private bool _focusable;

        /// <summary>Whether the element can take focus (true on buttons and fields).</summary>
        public virtual bool focusable
        {
            get => _focusable;
            set => _focusable = value;
        }
    }

    /// <summary>
    /// A node of the UI tree. No rendering. <see cref="layout"/> comes from a small stand-in layout:
    /// a document root is the screen; sizes are the pixel or percent values set on the style, the
    /// stretch of absolute elements with both offsets, flex-grow along the parent's direction and
    /// the default stretch across it (else 0); in-flow children stack along the parent's direction.
    /// Text is never measured.
    /// </summary>
    public class VisualElement : Focusable, IVisualElementScheduler, IResolvedStyle
    {
        private static int _layoutGeneration = 1;

        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private VisualElement _parent;
        private string _name = string.Empty;
        private bool _enabledSelf = true;
        private VisualElementStyleSheetSet _styleSheetSet;
        private List<StyleSheet> _styleSheets;
        private int _layoutCacheGeneration;
        private Rect _layoutCache;
        private int _sizeCacheGeneration;
        private Vector2 _sizeCache;

        public VisualElement()
        {
        }

        // ----- identity -----

        public string name
        {
            get => _name;
            set
            {
                _name = value ?? string.Empty;
                InvalidateLayout();
            }
        }

        public string tooltip { get; set; }

        public PickingMode pickingMode { get; set; }

        /// <summary>Called by the renderer to draw custom geometry; stored only (nothing renders).</summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        // ----- tree -----

        /// <summary>The hierarchy parent.</summary>
        public VisualElement parent => _parent;

        /// <summary>Where <see cref="Add"/> puts children (itself, or an inner element such as ScrollView's).</summary>
        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer._children.Count;

        public IEnumerable<VisualElement> Children() => contentContainer._children.AsReadOnly();

        public void Add(VisualElement child)
        {
            VisualElement cc = contentContainer;
            cc.HierarchyInsert(cc._children.Count, child);
        }

        public void Insert(int index, VisualElement element)
        {
            contentContainer.HierarchyInsert(index, element);
        }

        public void Remove(VisualElement element)
        {
            contentContainer.HierarchyRemove(element);
        }

        public void Clear()
        {
            VisualElement cc = contentContainer;
            foreach (VisualElement child in cc._children.ToArray())
            {
                cc.HierarchyRemove(child);
            }
        }

        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);

        public void RemoveFromHierarchy()
        {
            _parent?.HierarchyRemove(this);
        }

        /// <summary>Moves the element last among its siblings (drawn on top).</summary>
        public void BringToFront()
        {
            if (_parent == null)
            {
                return;
            }
            List<VisualElement> siblings = _parent._children;
            siblings.Remove(this);
            siblings.Add(this);
            InvalidateLayout();
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentException("Cannot insert null child");
            }
            if (child == this)
            {
                throw new ArgumentException("Cannot insert element as its own child");
            }
            child._parent?.HierarchyRemoveNoCheck(child);
            // An out-of-range index is clamped here, unlike Unity, where the underlying
            // List.Insert throws ArgumentOutOfRangeException.
            index = Math.Clamp(index, 0, _children.Count);
            _children.Insert(index, child);
            child._parent = this;
            InvalidateLayout();
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (child._parent != this)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            HierarchyRemoveNoCheck(child);
        }

        private void HierarchyRemoveNoCheck(VisualElement child)
        {
            _children.Remove(child);
            child._parent = null;
            InvalidateLayout();
        }

        /// <summary>The element and all its descendants, depth first.</summary>
        internal void CollectSubtree(List<VisualElement> into)
        {
            into.Add(this);
            foreach (VisualElement child in _children)
            {
                child.CollectSubtree(into);
            }
        }

        internal VisualElement TopAncestor
        {
            get
            {
                VisualElement e = this;
                while (e._parent != null)
                {
                    e = e._parent;
                }
                return e;
            }
        }

        // ----- classes -----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className))
            {
                _classes.Add(className);
                InvalidateLayout();
            }
        }

        public void RemoveFromClassList(string className)
        {
            if (_classes.Remove(className))
            {
                InvalidateLayout();
            }
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        // ----- enabled -----

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also gives the element the :disabled pseudo-state.
        /// </summary>
        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
        }

        // ----- styles -----

        /// <summary>The inline style: every value set reads back as set.</summary>
        public IStyle style => _style;

        public IResolvedStyle resolvedStyle => this;

        float IResolvedStyle.width => layout.width;

        float IResolvedStyle.height => layout.height;

        public VisualElementStyleSheetSet styleSheets => _styleSheetSet ??= new VisualElementStyleSheetSet(this);

        internal List<StyleSheet> StyleSheetList => _styleSheets ??= new List<StyleSheet>();

        internal bool HasStyleSheets => _styleSheets != null && _styleSheets.Count > 0;

        /// <summary>display from the inline style, else from the style sheets on the element or its ancestors.</summary>
        internal DisplayStyle ResolvedDisplay
        {
            get
            {
                StyleEnum<DisplayStyle> d = _style.display;
                if (d.IsSet)
                {
                    return d.value;
                }
                return StyleSheet.TryResolve(this, "display", out string v) && UssParser.TryEnum(v, out DisplayStyle sheet) ? sheet : DisplayStyle.Flex;
            }
        }

        /// <summary>visibility from the inline style, else from the style sheets, else inherited from the parent.</summary>
        internal Visibility ResolvedVisibility
        {
            get
            {
                StyleEnum<Visibility> v = _style.visibility;
                if (v.IsSet)
                {
                    return v.value;
                }
                if (StyleSheet.TryResolve(this, "visibility", out string s) && UssParser.TryEnum(s, out Visibility sheet))
                {
                    return sheet;
                }
                return _parent != null ? _parent.ResolvedVisibility : Visibility.Visible;
            }
        }

        // ----- panel, scheduling -----

        /// <summary>The panel of the live UIDocument whose root this element is under; null otherwise.</summary>
        public IPanel panel
        {
            get
            {
                UIDocument doc = TopAncestor.Document;
                return doc != null && doc.IsAttached ? doc.Panel : null;
            }
        }

        /// <summary>Set on a UIDocument's root element.</summary>
        internal UIDocument Document { get; set; }

        public IVisualElementScheduler schedule => this;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            return UIToolkitHost.Schedule(this, timerUpdateEvent);
        }

        // ----- events -----

        /// <summary>What the element does with an event after its callbacks (buttons, toggles).</summary>
        internal virtual void ExecuteDefaultAction(EventBase evt)
        {
        }

        // ----- geometry -----

        /// <summary>Position and size relative to the parent.</summary>
        public Rect layout
        {
            get
            {
                if (_layoutCacheGeneration != _layoutGeneration)
                {
                    _layoutCache = ComputeLayout();
                    _layoutCacheGeneration = _layoutGeneration;
                }
                return _layoutCache;
            }
        }

        /// <summary>The layout rect minus border and padding, in the element's own space.</summary>
        public Rect contentRect
        {
            get
            {
                Vector2 size = Size;
                ContentBox(size, out float l, out float t, out float w, out float h);
                return new Rect(l, t, w, h);
            }
        }

        /// <summary>The layout rect in panel coordinates (transforms ignored).</summary>
        public Rect worldBound
        {
            get
            {
                Rect r = layout;
                for (VisualElement p = _parent; p != null; p = p._parent)
                {
                    Rect pl = p.layout;
                    r.x += pl.x;
                    r.y += pl.y;
                }
                return r;
            }
        }

        /// <summary>The host tick the element last had its geometry checked, and the rect it last reported
        /// in a GeometryChangedEvent (internal to the stand-in).</summary>
        internal int GeometryTick { get; set; } = int.MinValue;

        internal Rect GeometryRect { get; set; }

        /// <summary>Marks every cached layout stale (any style, class or tree change; each host tick).</summary>
        internal static void InvalidateLayout()
        {
            _layoutGeneration++;
        }

        private float BorderLeft => Border(_style.borderLeftWidth);

        private float BorderRight => Border(_style.borderRightWidth);

        private float BorderTop => Border(_style.borderTopWidth);

        private float BorderBottom => Border(_style.borderBottomWidth);

        private static float Border(StyleFloat f) => f.IsSet ? f.value : 0f;

        private static float Edge(StyleLength l, float reference) => l.IsSet ? l.value.Resolve(reference) : 0f;

        private bool IsAbsolute => _style.position.IsSet && _style.position.value == Position.Absolute;

        private bool InFlow => !IsAbsolute && ResolvedDisplay != DisplayStyle.None;

        /// <summary>Offset and size of the content box (inside border and padding) for an element of this size.</summary>
        private void ContentBox(Vector2 size, out float left, out float top, out float width, out float height)
        {
            left = BorderLeft + Edge(_style.paddingLeft, size.x);
            top = BorderTop + Edge(_style.paddingTop, size.x);
            float right = BorderRight + Edge(_style.paddingRight, size.x);
            float bottom = BorderBottom + Edge(_style.paddingBottom, size.x);
            width = Math.Max(0f, size.x - left - right);
            height = Math.Max(0f, size.y - top - bottom);
        }

        /// <summary>The element's size; it depends only on the parent's size and the styles, never on positions.</summary>
        private Vector2 Size
        {
            get
            {
                if (_sizeCacheGeneration != _layoutGeneration)
                {
                    _sizeCache = ComputeSize();
                    _sizeCacheGeneration = _layoutGeneration;
                }
                return _sizeCache;
            }
        }

        private Vector2 ComputeSize()
        {
            VisualElement p = _parent;
            if (p == null)
            {
                if (Document != null)
                {
                    return new Vector2(Screen.width, Screen.height);
                }
                return new Vector2(Clamp(true, _style.width.IsSet ? _style.width.value.Resolve(0f) : 0f, 0f),
                    Clamp(false, _style.height.IsSet ? _style.height.value.Resolve(0f) : 0f, 0f));
            }
            if (ResolvedDisplay == DisplayStyle.None)
            {
                return Vector2.zero;
            }
            Vector2 ps = p.Size;
            p.ContentBox(ps, out _, out _, out float contentW, out float contentH);
            if (IsAbsolute)
            {
                // Offsets are from the parent's padding box (inside its border).
                float boxW = Math.Max(0f, ps.x - p.BorderLeft - p.BorderRight);
                float boxH = Math.Max(0f, ps.y - p.BorderTop - p.BorderBottom);
                return new Vector2(AbsoluteSize(true, contentW, boxW), AbsoluteSize(false, contentH, boxH));
            }
            bool parentRow = IsRow(p);
            float mx = Edge(_style.marginLeft, contentW) + Edge(_style.marginRight, contentW);
            float my = Edge(_style.marginTop, contentW) + Edge(_style.marginBottom, contentW);
            return new Vector2(FlowSize(true, parentRow, contentW, mx), FlowSize(false, parentRow, contentH, my));
        }

        private static bool IsRow(VisualElement p)
        {
            FlexDirection dir = p._style.flexDirection.IsSet ? p._style.flexDirection.value : FlexDirection.Column;
            return dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
        }

        private Rect ComputeLayout()
        {
            Vector2 size = Size;
            VisualElement p = _parent;
            if (p == null)
            {
                return Document != null
                    ? new Rect(0f, 0f, size.x, size.y)
                    : new Rect(Edge(_style.left, 0f), Edge(_style.top, 0f), size.x, size.y);
            }
            if (ResolvedDisplay == DisplayStyle.None)
            {
                return new Rect(0f, 0f, 0f, 0f);
            }

            Vector2 ps = p.Size;
            p.ContentBox(ps, out float padL, out float padT, out float contentW, out float contentH);
            float mL = Edge(_style.marginLeft, contentW);
            float mR = Edge(_style.marginRight, contentW);
            float mT = Edge(_style.marginTop, contentW);
            float mB = Edge(_style.marginBottom, contentW);

            if (IsAbsolute)
            {
                float boxW = Math.Max(0f, ps.x - p.BorderLeft - p.BorderRight);
                float boxH = Math.Max(0f, ps.y - p.BorderTop - p.BorderBottom);
                float ax = _style.left.IsSet ? p.BorderLeft + _style.left.value.Resolve(boxW) + mL
                    : _style.right.IsSet ? p.BorderLeft + boxW - _style.right.value.Resolve(boxW) - size.x - mR
                    : padL + mL;
                float ay = _style.top.IsSet ? p.BorderTop + _style.top.value.Resolve(boxH) + mT
                    : _style.bottom.IsSet ? p.BorderTop + boxH - _style.bottom.value.Resolve(boxH) - size.y - mB
                    : padT + mT;
                return new Rect(ax, ay, size.x, size.y);
            }

            FlexDirection dir = p._style.flexDirection.IsSet ? p._style.flexDirection.value : FlexDirection.Column;
            bool parentRow = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            bool reverse = dir == FlexDirection.RowReverse || dir == FlexDirection.ColumnReverse;

            // Main axis: after the previous in-flow siblings (justify: start, center or end).
            float mainContent = parentRow ? contentW : contentH;
            float used = 0f;
            float before = 0f;
            bool seenSelf = false;
            foreach (VisualElement s in p._children)
            {
                if (s == this)
                {
                    seenSelf = true;
                }
                if (!s.InFlow)
                {
                    continue;
                }
                Vector2 ss = s.Size;
                float extent = parentRow
                    ? Edge(s._style.marginLeft, contentW) + ss.x + Edge(s._style.marginRight, contentW)
                    : Edge(s._style.marginTop, contentW) + ss.y + Edge(s._style.marginBottom, contentW);
                used += extent;
                if (!seenSelf)
                {
                    before += extent;
                }
            }
            Justify justify = p._style.justifyContent.IsSet ? p._style.justifyContent.value : Justify.FlexStart;
            float free = Math.Max(0f, mainContent - used);
            // SpaceBetween, SpaceAround and SpaceEvenly fall through to a zero lead, so children
            // stay packed at the start with no gaps, unlike Unity, which spreads the free space
            // among them.
            float lead = justify == Justify.Center ? free / 2f : justify == Justify.FlexEnd ? free : 0f;
            float mainSize = parentRow ? size.x : size.y;
            float main = reverse
                ? mainContent - lead - before - (parentRow ? mR : mB) - mainSize
                : lead + before + (parentRow ? mL : mT);

            // Cross axis: start, center, end or stretch.
            float crossContent = parentRow ? contentH : contentW;
            float crossSize = parentRow ? size.y : size.x;
            float cStart = parentRow ? mT : mL;
            float cEnd = parentRow ? mB : mR;
            Align align = CrossAlign(p);
            float cross = align == Align.Center ? (crossContent - crossSize - cStart - cEnd) / 2f + cStart
                : align == Align.FlexEnd ? crossContent - crossSize - cEnd
                : cStart;

            float x = padL + (parentRow ? main : cross);
            float y = padT + (parentRow ? cross : main);
            // Relative offsets.
            x += _style.left.IsSet ? _style.left.value.Resolve(contentW) : _style.right.IsSet ? -_style.right.value.Resolve(contentW) : 0f;
            y += _style.top.IsSet ? _style.top.value.Resolve(contentH) : _style.bottom.IsSet ? -_style.bottom.value.Resolve(contentH) : 0f;
            return new Rect(x, y, size.x, size.y);
        }

        private Align CrossAlign(VisualElement p)
        {
            if (_style.alignSelf.IsSet && _style.alignSelf.value != Align.Auto)
            {
                return _style.alignSelf.value;
            }
            if (p._style.alignItems.IsSet && p._style.alignItems.value != Align.Auto)
            {
                return p._style.alignItems.value;
            }
            return Align.Stretch;
        }

        private float AbsoluteSize(bool horizontal, float content, float box)
        {
            StyleLength size = horizontal ? _style.width : _style.height;
            StyleLength a = horizontal ? _style.left : _style.top;
            StyleLength b = horizontal ? _style.right : _style.bottom;
            float v = size.IsSet ? size.value.Resolve(content)
                : a.IsSet && b.IsSet ? box - a.value.Resolve(box) - b.value.Resolve(box)
                : 0f;
            return Clamp(horizontal, v, content);
        }

        private float FlowSize(bool horizontal, bool parentRow, float content, float margins)
        {
            StyleLength size = horizontal ? _style.width : _style.height;
            float v;
            if (size.IsSet)
            {
                v = size.value.Resolve(content);
            }
            else if (horizontal == parentRow)
            {
                v = FlexGrowShare(horizontal, content);
            }
            else
            {
                v = CrossAlign(_parent) == Align.Stretch ? content - margins : 0f;
            }
            return Clamp(horizontal, v, content);
        }

        /// <summary>Main-axis size of an element without a set size: its basis plus, when it grows, its
        /// share of the space the in-flow siblings leave free.</summary>
        private float FlexGrowShare(bool horizontal, float content)
        {
            float grow = _style.flexGrow.IsSet ? _style.flexGrow.value : 0f;
            float basis = Basis(content);
            if (grow <= 0f)
            {
                return basis;
            }
            float used = 0f;
            float totalGrow = 0f;
            foreach (VisualElement s in _parent._children)
            {
                if (!s.InFlow)
                {
                    continue;
                }
                StyleLength ss = horizontal ? s._style.width : s._style.height;
                used += (ss.IsSet ? ss.value.Resolve(content) : s.Basis(content)) + (horizontal
                    ? Edge(s._style.marginLeft, content) + Edge(s._style.marginRight, content)
                    : Edge(s._style.marginTop, content) + Edge(s._style.marginBottom, content));
                if (!ss.IsSet && s._style.flexGrow.IsSet && s._style.flexGrow.value > 0f)
                {
                    totalGrow += s._style.flexGrow.value;
                }
            }
            // Free space is clamped at 0 and nothing ever shrinks, so children that overflow keep
            // their sizes, unlike Unity, where the default flex-shrink of 1 shrinks them to fit.
            float free = Math.Max(0f, content - used);
            return basis + (totalGrow > 0f ? free * grow / totalGrow : 0f);
        }

        private float Basis(float content) => _style.flexBasis.IsSet ? _style.flexBasis.value.Resolve(content) : 0f;

        private float Clamp(bool horizontal, float v, float content)
        {
            StyleLength min = horizontal ? _style.minWidth : _style.minHeight;
            // Only max-width is applied; max-height is ignored in this stub, unlike Unity, which
            // caps the height at max-height.
            if (horizontal && _style.maxWidth.IsSet)
            {
                v = Math.Min(v, _style.maxWidth.value.Resolve(content));
            }
            if (min.IsSet)
            {
                v = Math.Max(v, min.value.Resolve(content));
            }
            return Math.Max(0f, v);
        }

        public override string ToString() => string.IsNullOrEmpty(_name) ? GetType().Name : GetType().Name + " " + _name;
    }

    /// <summary>The style sheets attached to an element; they apply to it and its descendants.</summary>
    public class VisualElementStyleSheetSet
    {
        private readonly VisualElement _element;

        internal VisualElementStyleSheetSet(VisualElement element)
        {
            _element = element;
        }

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null)
            {
                throw new ArgumentNullException(nameof(styleSheet));
            }
            if (!_element.StyleSheetList.Contains(styleSheet))
            {
                _element.StyleSheetList.Add(styleSheet);
                VisualElement.InvalidateLayout();
            }
        }

        public bool Contains(StyleSheet styleSheet) => styleSheet != null && _element.HasStyleSheets && _element.StyleSheetList.Contains(styleSheet);
    }
}
