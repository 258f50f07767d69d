// Stand-in for Unity UI Toolkit: IStyle (the inline style of an element) and IResolvedStyle.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>The inline style of an element. Every value set is stored and read back as set;
    /// an unset property reads as "not set" (Unity's StyleKeyword.Null).</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }

        StyleEnum<Align> alignItems { get; set; }

        StyleEnum<Align> alignSelf { get; set; }

        StyleColor backgroundColor { get; set; }

        StyleBackground backgroundImage { get; set; }

        StyleBackgroundPosition backgroundPositionX { get; set; }

        StyleBackgroundPosition backgroundPositionY { get; set; }

        StyleBackgroundRepeat backgroundRepeat { get; set; }

        StyleBackgroundSize backgroundSize { get; set; }

        StyleColor borderBottomColor { get; set; }

        StyleLength borderBottomLeftRadius { get; set; }

        StyleLength borderBottomRightRadius { get; set; }

        StyleFloat borderBottomWidth { get; set; }

        StyleColor borderLeftColor { get; set; }

        StyleFloat borderLeftWidth { get; set; }

        StyleColor borderRightColor { get; set; }

        StyleFloat borderRightWidth { get; set; }

        StyleColor borderTopColor { get; set; }

        StyleLength borderTopLeftRadius { get; set; }

        StyleLength borderTopRightRadius { get; set; }

        StyleFloat borderTopWidth { get; set; }

        StyleLength bottom { get; set; }

        StyleColor color { get; set; }

        StyleEnum<DisplayStyle> display { get; set; }

        StyleLength flexBasis { get; set; }

        StyleEnum<FlexDirection> flexDirection { get; set; }

        StyleFloat flexGrow { get; set; }

        StyleFloat flexShrink { get; set; }

        StyleEnum<Wrap> flexWrap { get; set; }

        StyleLength fontSize { get; set; }

        StyleLength height { get; set; }

        StyleEnum<Justify> justifyContent { get; set; }

        StyleLength left { get; set; }

        StyleLength marginBottom { get; set; }

        StyleLength marginLeft { get; set; }

        StyleLength marginRight { get; set; }

        StyleLength marginTop { get; set; }

        /// <summary>
        /// Unity's IStyle also declares maxHeight next to maxWidth, and further properties such as
        /// letterSpacing, cursor and textOverflow. This stub declares none of them, so code that
        /// sets them does not compile against it.
        /// </summary>
        StyleLength maxWidth { get; set; }

        StyleLength minHeight { get; set; }

        StyleLength minWidth { get; set; }

        StyleFloat opacity { get; set; }

        StyleEnum<Overflow> overflow { get; set; }

        StyleLength paddingBottom { get; set; }

        StyleLength paddingLeft { get; set; }

        StyleLength paddingRight { get; set; }

        StyleLength paddingTop { get; set; }

        StyleEnum<Position> position { get; set; }

        StyleLength right { get; set; }

        StyleRotate rotate { get; set; }

        StyleScale scale { get; set; }

        StyleLength top { get; set; }

        StyleTransformOrigin transformOrigin { get; set; }

        StyleList<TimeValue> transitionDuration { get; set; }

        StyleList<StylePropertyName> transitionProperty { get; set; }

        StyleList<EasingFunction> transitionTimingFunction { get; set; }

        StyleTranslate translate { get; set; }

        StyleColor unityBackgroundImageTintColor { get; set; }

        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }

        StyleEnum<TextAnchor> unityTextAlign { get; set; }

        StyleColor unityTextOutlineColor { get; set; }

        StyleFloat unityTextOutlineWidth { get; set; }

        StyleEnum<Visibility> visibility { get; set; }

        StyleEnum<WhiteSpace> whiteSpace { get; set; }

        StyleLength width { get; set; }
    }

    /// <summary>The computed style; the stand-in resolves only the size, from <see cref="VisualElement.layout"/>.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Unity's IResolvedStyle gives the resolved value of every style property, such as
        /// display, color and the margins. This stub has only width and height.
        /// </summary>
        float width { get; }

        float height { get; }
    }

    /// <summary>The stand-in's store behind <see cref="VisualElement.style"/>.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public StyleEnum<Align> alignContent
        {
            get => Get<StyleEnum<Align>>(nameof(alignContent));
            set => Set(nameof(alignContent), value);
        }

        public StyleEnum<Align> alignItems
        {
            get => Get<StyleEnum<Align>>(nameof(alignItems));
            set => Set(nameof(alignItems), value);
        }

        public StyleEnum<Align> alignSelf
        {
            get => Get<StyleEnum<Align>>(nameof(alignSelf));
            set => Set(nameof(alignSelf), value);
        }

        public StyleColor backgroundColor
        {
            get => Get<StyleColor>(nameof(backgroundColor));
            set => Set(nameof(backgroundColor), value);
        }

        public StyleBackground backgroundImage
        {
            get => Get<StyleBackground>(nameof(backgroundImage));
            set => Set(nameof(backgroundImage), value);
        }

        public StyleBackgroundPosition backgroundPositionX
        {
            get => Get<StyleBackgroundPosition>(nameof(backgroundPositionX));
            set => Set(nameof(backgroundPositionX), value);
        }

        public StyleBackgroundPosition backgroundPositionY
        {
            get => Get<StyleBackgroundPosition>(nameof(backgroundPositionY));
            set => Set(nameof(backgroundPositionY), value);
        }

        public StyleBackgroundRepeat backgroundRepeat
        {
            get => Get<StyleBackgroundRepeat>(nameof(backgroundRepeat));
            set => Set(nameof(backgroundRepeat), value);
        }

        public StyleBackgroundSize backgroundSize
        {
            get => Get<StyleBackgroundSize>(nameof(backgroundSize));
            set => Set(nameof(backgroundSize), value);
        }

        public StyleColor borderBottomColor
        {
            get => Get<StyleColor>(nameof(borderBottomColor));
            set => Set(nameof(borderBottomColor), value);
        }

        public StyleLength borderBottomLeftRadius
        {
            get => Get<StyleLength>(nameof(borderBottomLeftRadius));
            set => Set(nameof(borderBottomLeftRadius), value);
        }

        public StyleLength borderBottomRightRadius
        {
            get => Get<StyleLength>(nameof(borderBottomRightRadius));
            set => Set(nameof(borderBottomRightRadius), value);
        }

        public StyleFloat borderBottomWidth
        {
            get => Get<StyleFloat>(nameof(borderBottomWidth));
            set => Set(nameof(borderBottomWidth), value);
        }

        public StyleColor borderLeftColor
        {
            get => Get<StyleColor>(nameof(borderLeftColor));
            set => Set(nameof(borderLeftColor), value);
        }

        public StyleFloat borderLeftWidth
        {
            get => Get<StyleFloat>(nameof(borderLeftWidth));
            set => Set(nameof(borderLeftWidth), value);
        }

        public StyleColor borderRightColor
        {
            get => Get<StyleColor>(nameof(borderRightColor));
            set => Set(nameof(borderRightColor), value);
        }

        public StyleFloat borderRightWidth
        {
            get => Get<StyleFloat>(nameof(borderRightWidth));
            set => Set(nameof(borderRightWidth), value);
        }

        public StyleColor borderTopColor
        {
            get => Get<StyleColor>(nameof(borderTopColor));
            set => Set(nameof(borderTopColor), value);
        }

        public StyleLength borderTopLeftRadius
        {
            get => Get<StyleLength>(nameof(borderTopLeftRadius));
            set => Set(nameof(borderTopLeftRadius), value);
        }

        public StyleLength borderTopRightRadius
        {
            get => Get<StyleLength>(nameof(borderTopRightRadius));
            set => Set(nameof(borderTopRightRadius), value);
        }

        public StyleFloat borderTopWidth
        {
            get => Get<StyleFloat>(nameof(borderTopWidth));
            set => Set(nameof(borderTopWidth), value);
        }

        public StyleLength bottom
        {
            get => Get<StyleLength>(nameof(bottom));
            set => Set(nameof(bottom), value);
        }

        public StyleColor color
        {
            get => Get<StyleColor>(nameof(color));
            set => Set(nameof(color), value);
        }

        public StyleEnum<DisplayStyle> display
        {
            get => Get<StyleEnum<DisplayStyle>>(nameof(display));
            set => Set(nameof(display), value);
        }

        public StyleLength flexBasis
        {
            get => Get<StyleLength>(nameof(flexBasis));
            set => Set(nameof(flexBasis), value);
        }

        public StyleEnum<FlexDirection> flexDirection
        {
            get => Get<StyleEnum<FlexDirection>>(nameof(flexDirection));
            set => Set(nameof(flexDirection), value);
        }

        public StyleFloat flexGrow
        {
            get => Get<StyleFloat>(nameof(flexGrow));
            set => Set(nameof(flexGrow), value);
        }

        public StyleFloat flexShrink
        {
            get => Get<StyleFloat>(nameof(flexShrink));
            set => Set(nameof(flexShrink), value);
        }

        public StyleEnum<Wrap> flexWrap
        {
            get => Get<StyleEnum<Wrap>>(nameof(flexWrap));
            set => Set(nameof(flexWrap), value);
        }

        public StyleLength fontSize
        {
            get => Get<StyleLength>(nameof(fontSize));
            set => Set(nameof(fontSize), value);
        }

        public StyleLength height
        {
            get => Get<StyleLength>(nameof(height));
            set => Set(nameof(height), value);
        }

        public StyleEnum<Justify> justifyContent
        {
            get => Get<StyleEnum<Justify>>(nameof(justifyContent));
            set => Set(nameof(justifyContent), value);
        }

        public StyleLength left
        {
            get => Get<StyleLength>(nameof(left));
            set => Set(nameof(left), value);
        }

        public StyleLength marginBottom
        {
            get => Get<StyleLength>(nameof(marginBottom));
            set => Set(nameof(marginBottom), value);
        }

        public StyleLength marginLeft
        {
            get => Get<StyleLength>(nameof(marginLeft));
            set => Set(nameof(marginLeft), value);
        }

        public StyleLength marginRight
        {
            get => Get<StyleLength>(nameof(marginRight));
            set => Set(nameof(marginRight), value);
        }

        public StyleLength marginTop
        {
            get => Get<StyleLength>(nameof(marginTop));
            set => Set(nameof(marginTop), value);
        }

        public StyleLength maxWidth
        {
            get => Get<StyleLength>(nameof(maxWidth));
            set => Set(nameof(maxWidth), value);
        }

        public StyleLength minHeight
        {
            get => Get<StyleLength>(nameof(minHeight));
            set => Set(nameof(minHeight), value);
        }

        public StyleLength minWidth
        {
            get => Get<StyleLength>(nameof(minWidth));
            set => Set(nameof(minWidth), value);
        }

        public StyleFloat opacity
        {
            get => Get<StyleFloat>(nameof(opacity));
            set => Set(nameof(opacity), value);
        }

        public StyleEnum<Overflow> overflow
        {
            get => Get<StyleEnum<Overflow>>(nameof(overflow));
            set => Set(nameof(overflow), value);
        }

        public StyleLength paddingBottom
        {
            get => Get<StyleLength>(nameof(paddingBottom));
            set => Set(nameof(paddingBottom), value);
        }

        public StyleLength paddingLeft
        {
            get => Get<StyleLength>(nameof(paddingLeft));
            set => Set(nameof(paddingLeft), value);
        }

        public StyleLength paddingRight
        {
            get => Get<StyleLength>(nameof(paddingRight));
            set => Set(nameof(paddingRight), value);
        }

        public StyleLength paddingTop
        {
            get => Get<StyleLength>(nameof(paddingTop));
            set => Set(nameof(paddingTop), value);
        }

        public StyleEnum<Position> position
        {
            get => Get<StyleEnum<Position>>(nameof(position));
            set => Set(nameof(position), value);
        }

        public StyleLength right
        {
            get => Get<StyleLength>(nameof(right));
            set => Set(nameof(right), value);
        }

        public StyleRotate rotate
        {
            get => Get<StyleRotate>(nameof(rotate));
            set => Set(nameof(rotate), value);
        }

        public StyleScale scale
        {
            get => Get<StyleScale>(nameof(scale));
            set => Set(nameof(scale), value);
        }

        public StyleLength top
        {
            get => Get<StyleLength>(nameof(top));
            set => Set(nameof(top), value);
        }

        public StyleTransformOrigin transformOrigin
        {
            get => Get<StyleTransformOrigin>(nameof(transformOrigin));
            set => Set(nameof(transformOrigin), value);
        }

        public StyleList<TimeValue> transitionDuration
        {
            get => Get<StyleList<TimeValue>>(nameof(transitionDuration));
            set => Set(nameof(transitionDuration), value);
        }

        public StyleList<StylePropertyName> transitionProperty
        {
            get => Get<StyleList<StylePropertyName>>(nameof(transitionProperty));
            set => Set(nameof(transitionProperty), value);
        }

        public StyleList<EasingFunction> transitionTimingFunction
        {
            get => Get<StyleList<EasingFunction>>(nameof(transitionTimingFunction));
            set => Set(nameof(transitionTimingFunction), value);
        }

        public StyleTranslate translate
        {
            get => Get<StyleTranslate>(nameof(translate));
            set => Set(nameof(translate), value);
        }

        public StyleColor unityBackgroundImageTintColor
        {
            get => Get<StyleColor>(nameof(unityBackgroundImageTintColor));
            set => Set(nameof(unityBackgroundImageTintColor), value);
        }

        public StyleEnum<FontStyle> unityFontStyleAndWeight
        {
            get => Get<StyleEnum<FontStyle>>(nameof(unityFontStyleAndWeight));
            set => Set(nameof(unityFontStyleAndWeight), value);
        }

        public StyleEnum<TextAnchor> unityTextAlign
        {
            get => Get<StyleEnum<TextAnchor>>(nameof(unityTextAlign));
            set => Set(nameof(unityTextAlign), value);
        }

        public StyleColor unityTextOutlineColor
        {
            get => Get<StyleColor>(nameof(unityTextOutlineColor));
            set => Set(nameof(unityTextOutlineColor), value);
        }

        public StyleFloat unityTextOutlineWidth
        {
            get => Get<StyleFloat>(nameof(unityTextOutlineWidth));
            set => Set(nameof(unityTextOutlineWidth), value);
        }

        public StyleEnum<Visibility> visibility
        {
            get => Get<StyleEnum<Visibility>>(nameof(visibility));
            set => Set(nameof(visibility), value);
        }

        public StyleEnum<WhiteSpace> whiteSpace
        {
            get => Get<StyleEnum<WhiteSpace>>(nameof(whiteSpace));
            set => Set(nameof(whiteSpace), value);
        }

        public StyleLength width
        {
            get => Get<StyleLength>(nameof(width));
            set => Set(nameof(width), value);
        }

        private T Get<T>(string property) where T : struct
        {
            return _values.TryGetValue(property, out object v) ? (T)v : default;
        }

        private void Set<T>(string property, T value) where T : struct
        {
            _values[property] = value;
            VisualElement.InvalidateLayout();
        }
    }
}
