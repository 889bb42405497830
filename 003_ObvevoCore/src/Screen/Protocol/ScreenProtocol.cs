/*
 * Wire vocabulary for the screen protocol. It holds byte-valued frame types, goodbye codes, input
 * actions, buttons and flags, frame flags and stats status, and IDR request reasons. It also holds
 * enums for codecs, modes, states and transports, and the device identity strings with their
 * indices.
 */
namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Explicit byte values run from 0 to 13 with Normal at 0, so a zeroed byte reads as Normal;
/// renumbering any member changes what each byte means.
/// </summary>
public enum ScreenByeCode : byte
{
    Normal = 0,
    Busy = 1,
    VersionMismatch = 2,
    ProtocolError = 3,
    Unauthorized = 4,
    NoDecoder = 5,
    Internal = 6,
    NoScreenRecording = 7,
    Timeout = 8,
    Paused = 9,
    LicenceExpired = 10,
    Declined = 11,
    ExtendUnavailable = 12,
    Reconnect = 13,
}

public static class ScreenCabo
{
    public const ushort UsbmuxPort = 47315;
}

public enum ScreenCodec
{
    H264,
    Hevc,
}

public static class ScreenConstants
{
    /// <summary>
    /// These are the identity strings; Index below gives each one its number.
    /// </summary>
    public const string Manufacturer = "Obvevo";
    public const string Model = "Obvevo Screen";
    public const string DescriptionPt = "Monitor extra para o PC";
    public const string DescriptionEn = "Extra display for your PC";
    public const string Version = "1";
    public const string Uri = "https://obvevo.example/screen";

    /// <summary>
    /// Indices 0 to 4 follow the order of the constants above, with DescriptionPt and DescriptionEn
    /// sharing 2; Serial takes 5.
    /// </summary>
    public static class Index
    {
        public const ushort Manufacturer = 0;
        public const ushort Model = 1;
        public const ushort Description = 2;
        public const ushort Version = 3;
        public const ushort Uri = 4;
        public const ushort Serial = 5;
    }
}

/// <summary>
/// These are bit values: Key is 1 and Refresh is 2, so a frame that is both carries 3.
/// </summary>
public static class ScreenFrameFlag
{
    public const ushort Key = 1;
    public const ushort Refresh = 2;
}

/// <summary>
/// Status codes run from 0 to 3, with Rendered at 0.
/// </summary>
public static class ScreenFrameStatsStatus
{
    public const byte Rendered = 0;
    public const byte NotRendered = 1;
    public const byte Dropped = 2;
    public const byte NoOutput = 3;
}

/// <summary>
/// Json is 0x01, the next types run from 0x10 to 0x17, Bye is 0x1F, and Input stands apart at 0x40.
/// </summary>
public static class ScreenFrameType
{
    public const byte Json = 0x01;
    public const byte ReservedHello = 0x10;
    public const byte ReservedSession = 0x11;
    public const byte CodecConfig = 0x12;
    public const byte Frame = 0x13;
    public const byte FrameStats = 0x14;
    public const byte RequestIdr = 0x15;
    public const byte Ping = 0x16;
    public const byte Pong = 0x17;
    public const byte Bye = 0x1F;
    public const byte Input = 0x40;
}

/// <summary>
/// These are sequential codes from 0 to 7, one per action, not bit flags.
/// </summary>
public static class ScreenInputAction
{
    public const byte Move = 0;
    public const byte Down = 1;
    public const byte Drag = 2;
    public const byte Up = 3;
    public const byte Cancel = 4;
    public const byte Scroll = 5;
    public const byte ScrollEnd = 6;
    public const byte ReleaseAll = 7;
}

public static class ScreenInputButton
{
    public const byte None = 0;
    public const byte Left = 1;
    public const byte Right = 2;
    public const byte Middle = 3;
}

/// <summary>
/// The values are powers of two, so flags combine by OR: a hovering pen is Pen | Hover = 3, and
/// TwoFingers with Inertia gives 24.
/// </summary>
public static class ScreenInputFlag
{
    public const byte Pen = 1;
    public const byte Hover = 2;
    public const byte PenButton = 4;
    public const byte Inertia = 8;
    public const byte TwoFingers = 16;
}

public enum ScreenInputOffReason
{
    Accessibility,
    Disabled,
    MirrorOff,
}

public enum ScreenInviteDeclineReason
{
    Declined,
    Busy,
    Unsupported,
}

public static class ScreenMessageType
{
    public const string Invite = "screen.invite";
    public const string InviteResponse = "screen.invite_response";
    public const string CableHint = "screen.cable_hint";
    public const string Hello = "screen.hello";
    public const string Session = "screen.session";
    public const string State = "screen.state";
}

public enum ScreenMime
{
    Avc,
    Hevc,
}

public enum ScreenMode
{
    Extend,
    Mirror,
    Debug,
}

public enum ScreenOrientation
{
    Landscape,
    Portrait,
}

public enum ScreenRefresh
{
    Idr,
    Repeat,
    None,
}

public static class ScreenRequestIdrReason
{
    public const byte Start = 0;
    public const byte QueueFull = 1;
    public const byte CodecError = 2;
    public const byte Watchdog = 3;
    public const byte NoCodecConfig = 4;
    public const byte Other = 5;
}

public enum ScreenStateName
{
    PreparingDisplay,
    AwaitingApproval,
    NeedsScreenRecording,
    MacAsleep,
    MacLocked,
    Streaming,
}

public enum ScreenTransportName
{
    Usb,
    Wifi,
}
