/*
 * Drag protocol vocabulary: border colours, message type names, refusal reasons and screen sides.
 */
namespace Obvevo.Core.Protocol;

/// <summary>
/// White is 0, so an unset CorDaBorda reads as White.
/// </summary>
public enum CorDaBorda
{
    White,
    Red,
    Orange,
    Yellow,
    Green,
    Blue,
    Lilac,
    Pink,
}

public static class DragColorMessageType
{
    public const string Color = "drag.color";
}

public static class DragComputerMessageType
{
    public const string Arrange = "drag.arrange";
}

public enum DragRefuseReason
{
    License,
    Disabled,
    Busy,
    Failed,
}

public enum DragSide
{
    Left,
    Right,
    Top,
    Bottom,
}
