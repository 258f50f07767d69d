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

    /// <summary>
    /// Unity also defines Relative as 0, the default; this stub names only Absolute, so a default
    /// Position here matches no named member.
    /// </summary>
    public enum Position
    {
        Absolute = 1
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
        SpaceBetween
    }

    public enum Wrap
    {
        Wrap = 1
    }

    public enum WhiteSpace
    {
        Normal
    }

    public enum Overflow
    {
        Hidden = 1
    }

    public enum BackgroundSizeType
    {
        Cover,
        Contain
    }

    public enum BackgroundPositionKeyword
    {
        Center,
        Top,
        Left
    }

    public enum Repeat
    {
        Repeat
    }

    public enum ScrollerVisibility
    {
        Auto,
        Hidden
    }

    public enum TimeUnit
    {
        Second
    }

    public enum EasingMode
    {
        EaseInOutSine,
        EaseOutCubic
    }

    /// <summary>Unit of a <see cref="Length"/> (internal to the stand-in).</summary>
    internal enum LengthUnit
    {
        Pixel,
        Percent
    }
}
