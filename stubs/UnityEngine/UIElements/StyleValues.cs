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

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value);

        /// <summary>Pixels, resolving a percent against <paramref name="reference"/>.</summary>
        internal float Resolve(float reference) => _unit == LengthUnit.Percent ? reference * _value / 100f : _value;

        public bool Equals(Length other) => _value == other._value && _unit == other._unit;

        public override bool Equals(object obj) => obj is Length other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_value, _unit);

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
        /// <summary>
        /// The sprite is dropped in this stub, and the texture overload below drops its texture
        /// too, unlike Unity, whose StyleBackground keeps the image to draw.
        /// </summary>
        public StyleBackground(Sprite v)
        {
        }

        public StyleBackground(Texture2D v)
        {
        }
    }

    public struct BackgroundSize
    {
        public BackgroundSize(BackgroundSizeType sizeType)
        {
        }

        public BackgroundSize(Length sizeX, Length sizeY)
        {
        }
    }

    public struct StyleBackgroundSize
    {
        /// <summary>
        /// Gives an empty value here and discards the size, whereas Unity keeps it; the repeat,
        /// scale, rotate and transform-origin conversions below also drop their value.
        /// </summary>
        public static implicit operator StyleBackgroundSize(BackgroundSize value) => new StyleBackgroundSize();
    }

    public struct BackgroundPosition
    {
        public BackgroundPosition(BackgroundPositionKeyword keyword)
        {
        }

        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset)
        {
        }
    }

    public struct StyleBackgroundPosition
    {
        public StyleBackgroundPosition(BackgroundPosition v)
        {
        }

        public static implicit operator StyleBackgroundPosition(BackgroundPosition value) => new StyleBackgroundPosition(value);
    }

    public struct BackgroundRepeat
    {
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY)
        {
        }
    }

    public struct StyleBackgroundRepeat
    {
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat value) => new StyleBackgroundRepeat();
    }

    public struct Scale
    {
        public Scale(Vector2 scale)
        {
        }
    }

    public struct StyleScale
    {
        public static implicit operator StyleScale(Scale value) => new StyleScale();
    }

    public struct Translate
    {
        /// <summary>
        /// Ignores x, y and z in this stub, unlike Unity's Translate, which stores them.
        /// </summary>
        public Translate(Length x, Length y, float z)
        {
        }

        public Translate(Length x, Length y) : this(x, y, 0f)
        {
        }
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate v)
        {
        }

        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate(value);
    }

    /// <summary>An angle in degrees.</summary>
    public struct Angle
    {
        /// <summary>
        /// Keeps no value in this stub, whereas a Unity Angle holds the degrees it is given.
        /// </summary>
        public Angle(float value)
        {
        }
    }

    public struct Rotate
    {
        public Rotate(Angle angle)
        {
        }
    }

    public struct StyleRotate
    {
        public static implicit operator StyleRotate(Rotate value) => new StyleRotate();
    }

    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y, float z)
        {
        }
    }

    public struct StyleTransformOrigin
    {
        public static implicit operator StyleTransformOrigin(TransformOrigin value) => new StyleTransformOrigin();
    }

    public struct TimeValue
    {
        public TimeValue(float value, TimeUnit unit)
        {
        }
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
        public EasingFunction(EasingMode mode)
        {
        }
    }

    /// <summary>A style list (transition properties, durations, easings).</summary>
    public struct StyleList<T>
    {
        /// <summary>
        /// Does not keep the list, unlike Unity's StyleList, which wraps it.
        /// </summary>
        public StyleList(List<T> v)
        {
        }
    }
}
