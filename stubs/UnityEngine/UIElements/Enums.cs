// Stand-in for Unity UI Toolkit: the style and control enums the game uses (Unity's values and order).
namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Visibility
    {
        Visible,
        Hidden
    }

    public enum PickingMode
    {
        Position,
        Ignore
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    public enum FlexDirection
    {
        Column,
        ColumnReverse,
        Row,
        RowReverse
    }

    public enum Align
    {
        Auto,
        FlexStart,
        Center,
        FlexEnd,
        Stretch
    }

    public enum Justify
    {
        FlexStart,
        Center,
        FlexEnd,
        SpaceBetween,
        SpaceAround,
        SpaceEvenly
    }

    public enum Wrap
    {
        NoWrap,
        Wrap,
        WrapReverse
    }

    public enum WhiteSpace
    {
        Normal,
        NoWrap
    }

    public enum Overflow
    {
        Visible,
        Hidden
    }

    public enum BackgroundSizeType
    {
        Length,
        Cover,
        Contain
    }

    public enum BackgroundPositionKeyword
    {
        Center,
        Top,
        Bottom,
        Left,
        Right
    }

    public enum Repeat
    {
        NoRepeat,
        Space,
        Round,
        Repeat
    }

    public enum ScrollerVisibility
    {
        Auto,
        AlwaysVisible,
        Hidden
    }

    public enum TimeUnit
    {
        Second,
        Millisecond
    }

    public enum EasingMode
    {
        Ease,
        EaseIn,
        EaseOut,
        EaseInOut,
        Linear,
        EaseInSine,
        EaseOutSine,
        EaseInOutSine,
        EaseInCubic,
        EaseOutCubic,
        EaseInOutCubic,
        EaseInCirc,
        EaseOutCirc,
        EaseInOutCirc,
        EaseInElastic,
        EaseOutElastic,
        EaseInOutElastic,
        EaseInBack,
        EaseOutBack,
        EaseInOutBack,
        EaseInBounce,
        EaseOutBounce,
        EaseInOutBounce
    }

    /// <summary>Unit of a <see cref="Length"/> (internal to the stand-in).</summary>
    internal enum LengthUnit
    {
        Pixel,
        Percent
    }
}
