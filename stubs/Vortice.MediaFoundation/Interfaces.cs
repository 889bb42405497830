// Stand-in for Vortice.MediaFoundation, the .NET bindings of Windows Media Foundation. No package
// registry reachable here serves that library, and Media Foundation itself is a Windows component,
// so these wrappers carry only the members that Obvevo calls; none of them can be obtained here
// (MediaFactory throws first), and each member throws PlatformNotSupportedException.
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// In this stub every member throws instead of calling into Media Foundation, as the Vortice
/// wrappers do.
/// </summary>
public class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public Result Set(Guid guidKey, uint value) => throw Indisponivel.Erro();
    public Result Set(Guid guidKey, ulong value) => throw Indisponivel.Erro();
    public Result Set(Guid guidKey, Guid value) => throw Indisponivel.Erro();
    public Result GetUInt32(Guid guidKey, out uint value) => throw Indisponivel.Erro();
    public ulong GetUInt64(Guid guidKey) => throw Indisponivel.Erro();
    public Result GetUInt64(Guid guidKey, out ulong value) => throw Indisponivel.Erro();
    public Guid GetGUID(Guid guidKey) => throw Indisponivel.Erro();
    public string? GetAllocatedString(Guid guidKey) => throw Indisponivel.Erro();
}

public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

public class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw Indisponivel.Erro();
    public void ShutdownObject() => throw Indisponivel.Erro();
}

public class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private IMFActivateCollection() { }

    public IEnumerator<IMFActivate> GetEnumerator() => throw Indisponivel.Erro();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class IMFTransform : ComObject
{
    public IMFTransform(nint nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes => throw Indisponivel.Erro();
    public void SetInputType(int inputStreamID, IMFMediaType? type, int flags) => throw Indisponivel.Erro();
    public void SetOutputType(int outputStreamID, IMFMediaType? type, int flags) => throw Indisponivel.Erro();
    public IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw Indisponivel.Erro();
    public IMFMediaType GetOutputCurrentType(int outputStreamID) => throw Indisponivel.Erro();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw Indisponivel.Erro();
    public void ProcessMessage(TMessageType message, nuint param) => throw Indisponivel.Erro();
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw Indisponivel.Erro();
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples,
        out ProcessOutputStatus status) => throw Indisponivel.Erro();
}

public class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime { get => throw Indisponivel.Erro(); set => throw Indisponivel.Erro(); }
    public long SampleDuration { get => throw Indisponivel.Erro(); set => throw Indisponivel.Erro(); }
    public int BufferCount => throw Indisponivel.Erro();
    public void AddBuffer(IMFMediaBuffer buffer) => throw Indisponivel.Erro();
    public IMFMediaBuffer GetBufferByIndex(int index) => throw Indisponivel.Erro();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw Indisponivel.Erro();
    public void RemoveAllBuffers() => throw Indisponivel.Erro();
}

public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public int CurrentLength { get => throw Indisponivel.Erro(); set => throw Indisponivel.Erro(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw Indisponivel.Erro();
    public void Unlock() => throw Indisponivel.Erro();
}

public class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(nint nativePtr) : base(nativePtr) { }

    public int ContiguousLength => throw Indisponivel.Erro();
}

public class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint nativePtr) : base(nativePtr) { }

    public Result ResetDevice(ComObject direct3D11Device) => throw Indisponivel.Erro();
}

public class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags) => throw Indisponivel.Erro();
}

public class IMFMediaEvent : IMFAttributes
{
    public IMFMediaEvent(nint nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType => throw Indisponivel.Erro();
    public Result Status => throw Indisponivel.Erro();
}

public class IMFShutdown : ComObject
{
    public IMFShutdown(nint nativePtr) : base(nativePtr) { }

    public void Shutdown() => throw Indisponivel.Erro();
}

public class IMFCollection : ComObject
{
    public IMFCollection(nint nativePtr) : base(nativePtr) { }
}
