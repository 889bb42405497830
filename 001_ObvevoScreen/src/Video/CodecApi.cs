/*
 * Wraps a Media Foundation encoder's ICodecAPI interface with raw vtable calls. De queries the
 * interface from an IUnknown pointer, and the constructor binds GetParameterRange, GetValue and
 * SetValue as delegates. The setters marshal values through a VARIANT-shaped struct and return the
 * raw HRESULT. Valor and Faixa turn results into text for logging. Dispose releases the reference
 * that De obtained.
 */
using System.Runtime.InteropServices;

namespace Obvevo.Screen.Video;

// Vortice.MediaFoundation 4.0.9 nao traz ICodecAPI nem as chaves MPV.
// PInvoke proprio: interface pequena, IID oficial, sem puxar lib nova.
public sealed class CodecApi : IDisposable
{
    /// <summary>
    /// The interface ID passed to QueryInterface in De.
    /// </summary>
    private static readonly Guid IID = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    // Os GUIDs saem dos headers do SDK (codecapi.h).
    public static readonly Guid AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid AVEncCommonBufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");
    public static readonly Guid AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid AVEncVideoMaxNumRefFrame = new("964829ed-94f9-43b4-b74d-ef40944b69a0");

    // VARIANT: vt em 0, union em 8, 24 bytes no x64.
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variante
    {
        /// <summary>
        /// Vt holds the VARTYPE; U8, U4 and B overlay the same union bytes at offset 8.
        /// </summary>
        [FieldOffset(0)] public ushort Vt;
        [FieldOffset(8)] public ulong U8;
        [FieldOffset(8)] public uint U4;
        [FieldOffset(8)] public short B;
    }

    private const ushort VT_EMPTY = 0, VT_I4 = 3, VT_BOOL = 11, VT_UI4 = 19, VT_I8 = 20, VT_UI8 = 21, VT_INT = 22, VT_UINT = 23;

    /// <summary>
    /// Native methods take the interface pointer as their first argument, so each delegate call
    /// passes _p explicitly.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FnValor(IntPtr self, ref Guid api, ref Variante v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FnFaixa(IntPtr self, ref Guid api, ref Variante min, ref Variante max, ref Variante passo);

    /// <summary>
    /// Holds the single COM reference from QueryInterface, released in Dispose.
    /// </summary>
    private readonly IntPtr _p;
    private readonly FnValor _get, _set;
    private readonly FnFaixa _faixa;

    private CodecApi(IntPtr p)
    {
        _p = p;
        // Na vtable ICodecAPI a entrada 5 e GetParameterRange, a 8 GetValue e a 9 SetValue.
        // O vortice nao expoe e o PInvoke fica aqui.
        var vt = Marshal.ReadIntPtr(p);
        // Reads vtable slot i; on x64, slot 8 sits at byte offset 64.
        nint gn(int i) => Marshal.ReadIntPtr(vt, i * IntPtr.Size);
        _faixa = Marshal.GetDelegateForFunctionPointer<FnFaixa>(gn(5));
        _get = Marshal.GetDelegateForFunctionPointer<FnValor>(gn(8));
        _set = Marshal.GetDelegateForFunctionPointer<FnValor>(gn(9));
    }

    public static CodecApi? De(IntPtr unknown)
    {
        var iid = IID;
        // A failed query or a null pointer yields null, so no wrapper is created.
        if (Marshal.QueryInterface(unknown, in iid, out var p) != 0 || p == 0) return null;
        return new CodecApi(p);
    }

    public int SetUInt(Guid g, uint v)
    { var x = new Variante { Vt = VT_UI4, U4 = v }; return _set(_p, ref g, ref x); }

    public int SetBool(Guid g, bool v)
    { var x = new Variante { Vt = VT_BOOL, B = v ? (short)-1 : (short)0 }; return _set(_p, ref g, ref x); }

    /// <summary>
    /// Unlisted types print the type number and the raw 8 union bytes.
    /// </summary>
    private static string Texto(Variante v) => v.Vt switch
    {
        VT_EMPTY => "vazio",
        VT_BOOL => v.B != 0 ? "true" : "false",
        VT_UI4 or VT_UINT or VT_I4 or VT_INT => v.U4.ToString(),
        VT_UI8 or VT_I8 => v.U8.ToString(),
        _ => $"vt{v.Vt}:{v.U8}",
    };

    public string Valor(Guid g)
    {
        var v = new Variante();
        int hr = _get(_p, ref g, ref v);
        // A failed GetValue returns the HRESULT as hex text instead of a value.
        if (hr != 0) return $"hr=0x{hr:X8}";
        return Texto(v);
    }

    public string Faixa(Guid g)
    {
        var vmin = new Variante();
        var vmax = new Variante();
        var vpasso = new Variante();
        int hr = _faixa(_p, ref g, ref vmin, ref vmax, ref vpasso);
        // A failed GetParameterRange returns its HRESULT; otherwise it returns minimum, maximum
        // and step.
        if (hr != 0) return $"faixa hr=0x{hr:X8}";
        return $"[{Texto(vmin)}..{Texto(vmax)} passo {Texto(vpasso)}]";
    }

    public void Dispose()
    {
        if (_p != 0) Marshal.Release(_p);
    }
}
