// Stand-in for Vortice.MediaFoundation, the .NET bindings of Windows Media Foundation. No package
// registry reachable here serves that library, and Media Foundation itself is a Windows component,
// so this holds only the plain structs, enums and GUID keys (values from the Windows SDK headers)
// that Obvevo's callers use, named as in Vortice.MediaFoundation 3.x.
namespace Vortice.MediaFoundation;

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageCommandDrain = 1,
    MessageSetD3DManager = 2,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum ProcessOutputStatus
{
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

public enum MFVideoInterlaceMode
{
    Progressive = 2,
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid D3D11Aware = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid Mpeg2Level = new("96f66574-11c5-4015-8666-bff516436da7");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    public static readonly Guid VideoPrimaries = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    public static readonly Guid TransferFunction = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}
