// Stand-in for Unity UI Toolkit: the controls (TextElement, Label, Button, fields, Slider, Toggle, TextField, ScrollView).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement
    {
    }

    /// <summary>An element that shows text.</summary>
    public class TextElement : BindableElement
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        /// <summary>Whether rich-text tags are interpreted (stored only).</summary>
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty)
        {
        }

        public Label(string text)
        {
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    /// <summary>A clickable text element. A left click (pointer down then up on it) raises <see cref="clicked"/>;
    /// the button swallows the pointer down/up it handles, as Unity's Clickable does.</summary>
    public class Button : TextElement
    {
        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            if (clickEvent != null)
            {
                clicked += clickEvent;
            }
        }

        public event Action clicked;

        internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (!Clickable.Handles(evt))
            {
                return;
            }
            if (evt is PointerUpEvent && enabledInHierarchy)
            {
                UIToolkitHost.SafeInvoke(clicked);
            }
            evt.StopPropagation();
        }
    }

    /// <summary>The left-button presses a Clickable (Button, Toggle) handles (internal to the stand-in).</summary>
    internal static class Clickable
    {
        internal static bool Handles(EventBase evt) =>
            (evt is PointerDownEvent down && down.button == 0)
            || (evt is PointerUpEvent up && up.button == 0)
            || evt is MouseDownEvent;
    }

    /// <summary>A field: an optional label and an input part, holding a value that raises ChangeEvent when it changes.</summary>
    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        private readonly Label _labelElement;
        private TValueType _value;

        protected BaseField(string label, VisualElement visualInput)
        {
            focusable = true;
            AddToClassList("unity-base-field");
            _labelElement = new Label();
            _labelElement.AddToClassList("unity-base-field__label");
            VisualInput = visualInput ?? new VisualElement();
            VisualInput.AddToClassList("unity-base-field__input");
            HierarchyInsert(0, VisualInput);
            this.label = label;
        }

        /// <summary>The input part (internal to the stand-in).</summary>
        internal VisualElement VisualInput { get; }

        public Label labelElement => _labelElement;

        /// <summary>The label text; the label element is in the hierarchy only while it is not empty.</summary>
        public string label
        {
            get => _labelElement.text;
            set
            {
                _labelElement.text = value;
                bool show = !string.IsNullOrEmpty(value);
                if (show && _labelElement.parent != this)
                {
                    HierarchyInsert(0, _labelElement);
                }
                else if (!show && _labelElement.parent == this)
                {
                    HierarchyRemove(_labelElement);
                }
            }
        }

        /// <summary>Setting a different value raises <see cref="ChangeEvent{T}"/> (bubbling) after storing it.</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value))
                {
                    return;
                }
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value))
                {
                    return;
                }
                ChangeEvent<TValueType> evt = new ChangeEvent<TValueType> { newValue = _value };
                EventBase.Dispatch(evt, this);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            UpdateDisplay();
        }

        /// <summary>Shows the value in the input part (internal to the stand-in).</summary>
        internal virtual void UpdateDisplay()
        {
        }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        private protected TextInputBaseField(string label, VisualElement visualInput) : base(label, visualInput)
        {
        }
    }

    /// <summary>A text field; its input part is named "unity-text-input" and holds a TextElement showing the value.
    /// The host's Type() sets the value of the focused text field.</summary>
    public class TextField : TextInputBaseField<string>
    {
        private readonly TextElement _textElement;

        public TextField(string label) : base(label, new VisualElement { name = "unity-text-input" })
        {
            AddToClassList("unity-text-field");
            _textElement = new TextElement();
            VisualInput.HierarchyInsert(0, _textElement);
            SetValueWithoutNotify(string.Empty);
        }

        public override string value
        {
            get => base.value;
            set => base.value = value ?? string.Empty;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? string.Empty);
        }

        internal override void UpdateDisplay()
        {
            if (_textElement != null)
            {
                _textElement.text = value;
            }
        }
    }

    /// <summary>A slider: the value is kept between lowValue and highValue.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType _lowValue;
        private TValueType _highValue;

        private protected BaseSlider(string label, TValueType start, TValueType end) : base(label, null)
        {
            AddToClassList("unity-base-slider");
            _lowValue = start;
            _highValue = end;
        }

        public override TValueType value
        {
            get => base.value;
            set => base.value = Clamp(value);
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(Clamp(newValue));
        }

        private TValueType Clamp(TValueType v)
        {
            TValueType min = _lowValue;
            TValueType max = _highValue;
            if (min == null || max == null || v == null)
            {
                return v;
            }
            if (min.CompareTo(max) > 0)
            {
                (min, max) = (max, min);
            }
            if (v.CompareTo(min) < 0)
            {
                return min;
            }
            return v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(float start, float end) : base(null, start, end)
        {
            AddToClassList("unity-slider");
        }
    }

    public abstract class BaseBoolField : BaseField<bool>
    {
        private protected BaseBoolField(string label) : base(label, null)
        {
            VisualInput.HierarchyInsert(0, new VisualElement { name = "unity-checkmark" });
        }

        /// <summary>A left click flips the value (Unity's Clickable on the field).</summary>
        internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (!Clickable.Handles(evt))
            {
                return;
            }
            if (evt is PointerUpEvent && enabledInHierarchy)
            {
                value = !value;
            }
            evt.StopPropagation();
        }
    }

    public class Toggle : BaseBoolField
    {
        public Toggle() : base(null)
        {
            AddToClassList("unity-toggle");
        }
    }

    /// <summary>A scroll bar of a ScrollView (no parts; it only carries styles and classes).</summary>
    public class Scroller : VisualElement
    {
        internal Scroller()
        {
            AddToClassList("unity-scroller");
        }
    }

    /// <summary>A scrolling area. Add puts children in its content container; nothing scrolls, the offset is stored.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _contentContainer;
        private readonly Scroller _verticalScroller;

        public ScrollView()
        {
            AddToClassList("unity-scroll-view");
            VisualElement viewport = new VisualElement { name = "unity-content-viewport" };
            viewport.style.flexGrow = 1f;
            _contentContainer = new VisualElement { name = "unity-content-container" };
            viewport.HierarchyInsert(0, _contentContainer);
            HierarchyInsert(0, viewport);
            Scroller horizontal = new Scroller { name = "unity-horizontal-scroller" };
            horizontal.style.position = Position.Absolute;
            HierarchyInsert(1, horizontal);
            _verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            _verticalScroller.style.position = Position.Absolute;
            HierarchyInsert(2, _verticalScroller);
        }

        public override VisualElement contentContainer => _contentContainer;

        public Vector2 scrollOffset { get; set; }

        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Scroller verticalScroller => _verticalScroller;
    }

    /// <summary>The element <see cref="VisualTreeAsset.Instantiate"/> returns, holding the cloned tree.</summary>
    public class TemplateContainer : BindableElement
    {
        internal TemplateContainer()
        {
        }
    }
}
