// Stand-in for Unity UI Toolkit: the style value types (Length, Style* wrappers and their implicit conversions).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>A length in pixels or percent.</summary>
    public struct Length : IEquatable<Length>
    {
        private float _value;
        private LengthUnit _unit;

        public Length(float value)
        {
            _value = value;
            _unit = LengthUnit.Pixel;
        }

        internal Length(float value, LengthUnit unit)
        {
            _value = value;
            _unit = unit;
        }

        public float value => _value;

        internal LengthUnit unit => _unit;

        internal bool IsPercent => _unit == LengthUnit.Percent;

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);

        /// <summary>Pixels, resolving a percent against <paramref name="reference"/>.</summary>
        internal float Resolve(float reference) => _unit == LengthUnit.Percent ? reference * _value / 100f : _value;

        public bool Equals(Length other) => _value == other._value && _unit == other._unit;

        public override bool Equals(object obj) => obj is Length other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_value, _unit);

        public static bool operator ==(Length a, Length b) => a.Equals(b);

        public static bool operator !=(Length a, Length b) => !a.Equals(b);

        public override string ToString() =>
            _value.ToString(CultureInfo.InvariantCulture) + (_unit == LengthUnit.Percent ? "%" : "px");
    }

    /// <summary>A style length; the default value of an unset inline property is "not set".</summary>
    public struct StyleLength
    {
        private Length _value;
        private bool _isSet;

        internal StyleLength(Length value)
        {
            _value = value;
            _isSet = true;
        }

        public Length value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleLength(float value) => new StyleLength(new Length(value));

        public static implicit operator StyleLength(Length value) => new StyleLength(value);

        public override string ToString() => _isSet ? _value.ToString() : "null";
    }

    public struct StyleFloat
    {
        private float _value;
        private bool _isSet;

        internal StyleFloat(float value)
        {
            _value = value;
            _isSet = true;
        }

        public float value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);

        public override string ToString() => _isSet ? _value.ToString(CultureInfo.InvariantCulture) : "null";
    }

    public struct StyleColor
    {
        private Color _value;
        private bool _isSet;

        internal StyleColor(Color value)
        {
            _value = value;
            _isSet = true;
        }

        public Color value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleColor(Color value) => new StyleColor(value);

        public override string ToString() => _isSet ? _value.ToString() : "null";
    }

    /// <summary>A style enum value; two values are equal when both are unset or both hold the same value.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T _value;
        private bool _isSet;

        internal StyleEnum(T value)
        {
            _value = value;
            _isSet = true;
        }

        public T value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);

        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);

        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);

        public bool Equals(StyleEnum<T> other) =>
            _isSet == other._isSet && EqualityComparer<T>.Default.Equals(_value, other._value);

        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_value, _isSet);

        public override string ToString() => _isSet ? _value.ToString() : "null";
    }

    /// <summary>A background image: a Sprite or a Texture2D (or none).</summary>
    public struct StyleBackground
    {
        private Sprite _sprite;
        private Texture2D _texture;
        private bool _isSet;

        public StyleBackground(Sprite v)
        {
            _sprite = v;
            _texture = null;
            _isSet = true;
        }

        public StyleBackground(Texture2D v)
        {
            _sprite = null;
            _texture = v;
            _isSet = true;
        }

        internal Sprite Sprite => _sprite;

        internal Texture2D Texture => _texture;

        internal bool IsSet => _isSet;
    }

    public struct BackgroundSize
    {
        private BackgroundSizeType _sizeType;
        private Length _x;
        private Length _y;

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            _sizeType = sizeType;
            _x = default;
            _y = default;
        }

        public BackgroundSize(Length sizeX, Length sizeY)
        {
            _sizeType = BackgroundSizeType.Length;
            _x = sizeX;
            _y = sizeY;
        }

        internal BackgroundSizeType SizeType => _sizeType;

        internal Length X => _x;

        internal Length Y => _y;
    }

    public struct StyleBackgroundSize
    {
        private BackgroundSize _value;
        private bool _isSet;

        internal StyleBackgroundSize(BackgroundSize value)
        {
            _value = value;
            _isSet = true;
        }

        internal BackgroundSize Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleBackgroundSize(BackgroundSize value) => new StyleBackgroundSize(value);
    }

    public struct BackgroundPosition
    {
        private BackgroundPositionKeyword _keyword;
        private Length _offset;

        public BackgroundPosition(BackgroundPositionKeyword keyword)
        {
            _keyword = keyword;
            _offset = default;
        }

        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset)
        {
            _keyword = keyword;
            _offset = offset;
        }

        internal BackgroundPositionKeyword Keyword => _keyword;

        internal Length Offset => _offset;
    }

    public struct StyleBackgroundPosition
    {
        private BackgroundPosition _value;
        private bool _isSet;

        public StyleBackgroundPosition(BackgroundPosition v)
        {
            _value = v;
            _isSet = true;
        }

        internal BackgroundPosition Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleBackgroundPosition(BackgroundPosition value) => new StyleBackgroundPosition(value);
    }

    public struct BackgroundRepeat
    {
        private Repeat _x;
        private Repeat _y;

        public BackgroundRepeat(Repeat repeatX, Repeat repeatY)
        {
            _x = repeatX;
            _y = repeatY;
        }

        internal Repeat X => _x;

        internal Repeat Y => _y;
    }

    public struct StyleBackgroundRepeat
    {
        private BackgroundRepeat _value;
        private bool _isSet;

        internal StyleBackgroundRepeat(BackgroundRepeat value)
        {
            _value = value;
            _isSet = true;
        }

        internal BackgroundRepeat Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat value) => new StyleBackgroundRepeat(value);
    }

    public struct Scale
    {
        private Vector3 _scale;

        public Scale(Vector2 scale)
        {
            _scale = new Vector3(scale.x, scale.y, 1f);
        }

        internal Vector3 Value => _scale;
    }

    public struct StyleScale
    {
        private Scale _value;
        private bool _isSet;

        internal StyleScale(Scale value)
        {
            _value = value;
            _isSet = true;
        }

        internal Scale Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleScale(Scale value) => new StyleScale(value);
    }

    public struct Translate
    {
        private Length _x;
        private Length _y;
        private float _z;

        public Translate(Length x, Length y, float z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public Translate(Length x, Length y) : this(x, y, 0f)
        {
        }

        internal Length X => _x;

        internal Length Y => _y;

        internal float Z => _z;
    }

    public struct StyleTranslate
    {
        private Translate _value;
        private bool _isSet;

        public StyleTranslate(Translate v)
        {
            _value = v;
            _isSet = true;
        }

        internal Translate Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate(value);
    }

    /// <summary>An angle in degrees.</summary>
    public struct Angle
    {
        private float _value;

        public Angle(float value)
        {
            _value = value;
        }

        internal float Degrees => _value;
    }

    public struct Rotate
    {
        private Angle _angle;

        public Rotate(Angle angle)
        {
            _angle = angle;
        }

        internal Angle Angle => _angle;
    }

    public struct StyleRotate
    {
        private Rotate _value;
        private bool _isSet;

        internal StyleRotate(Rotate value)
        {
            _value = value;
            _isSet = true;
        }

        internal Rotate Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleRotate(Rotate value) => new StyleRotate(value);
    }

    public struct TransformOrigin
    {
        private Length _x;
        private Length _y;
        private float _z;

        public TransformOrigin(Length x, Length y, float z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        internal Length X => _x;

        internal Length Y => _y;

        internal float Z => _z;
    }

    public struct StyleTransformOrigin
    {
        private TransformOrigin _value;
        private bool _isSet;

        internal StyleTransformOrigin(TransformOrigin value)
        {
            _value = value;
            _isSet = true;
        }

        internal TransformOrigin Value => _value;

        internal bool IsSet => _isSet;

        public static implicit operator StyleTransformOrigin(TransformOrigin value) => new StyleTransformOrigin(value);
    }

    public struct TimeValue
    {
        private float _value;
        private TimeUnit _unit;

        public TimeValue(float value, TimeUnit unit)
        {
            _value = value;
            _unit = unit;
        }

        internal float Seconds => _unit == TimeUnit.Millisecond ? _value / 1000f : _value;
    }

    public struct StylePropertyName
    {
        private string _name;

        public StylePropertyName(string name)
        {
            _name = name;
        }

        public override string ToString() => _name ?? string.Empty;
    }

    public struct EasingFunction
    {
        private EasingMode _mode;

        public EasingFunction(EasingMode mode)
        {
            _mode = mode;
        }

        internal EasingMode Mode => _mode;
    }

    /// <summary>A style list (transition properties, durations, easings).</summary>
    public struct StyleList<T>
    {
        private List<T> _value;
        private bool _isSet;

        public StyleList(List<T> v)
        {
            _value = v;
            _isSet = true;
        }

        internal List<T> Value => _value;

        internal bool IsSet => _isSet;
    }
}
