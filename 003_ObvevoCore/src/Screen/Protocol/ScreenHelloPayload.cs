/*
 * Converts the screen-mirroring HELLO message between JSON bytes and an immutable record, in both
 * directions. Parse and FromJson read every field through StrictJson helpers, build the record,
 * and then run Validate, so each parsed instance has passed the semantic limits. ToJson writes the
 * record back out through Escrita.Json. It writes the optional fields only when they hold a value,
 * so a field that is absent stays absent on the way out. The nested modes, decoders and touch data
 * become their own small records.
 */
using System.Text.Json;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>HELLO — payload do ping/hello.</summary>
/// <remarks>
/// <para><c>mode</c> é OBRIGATÓRIO no HELLO do sender. Ausente/inválido → erro nomeando o campo.</para>
/// <para><c>proto</c> só é validado como positivo — a versão é guardada como veio.</para>
/// <para><c>orientation</c> — orientação do display que está sendo espelhado.</para>
/// </remarks>
public sealed record ScreenHelloPayload(
    int Proto, ScreenMode Mode, string App, string Model, int Sdk,
    ScreenTransportName Transport,
    int WidthPx, int HeightPx, int? WidthMm, int? HeightMm, int? DensityDpi,
    double? Xdpi, double? Ydpi,
    double RefreshHz, double? MaxRefreshHz, long? VsyncNs,
    IReadOnlyList<ScreenDisplayMode>? Modes, string? Window, ScreenOrientation Orientation,
    IReadOnlyList<ScreenDecoderInfo> Decoders, ScreenTouchInfo Touch)
{
    /// <summary>
    /// Parsing raw bytes goes through StrictJson.ParseObject and then FromJson, so both entry
    /// points end in the same Validate call.
    /// </summary>
    public static ScreenHelloPayload Parse(ReadOnlySpan<byte> json) => FromJson(StrictJson.ParseObject(json));

    public static ScreenHelloPayload FromJson(JsonElement o)
    {
        o = StrictJson.RequireObject(o, "payload");
        List<ScreenDisplayMode>? modes = null;
        // The modes list is optional: when ListaOpc yields nothing, Modes stays null rather than
        // empty. ToJson and Validate both tell those two cases apart.
        if (StrictJson.ListaOpc(o, "modes") is { } modesEl)
        {
            modes = [];
            foreach (var m in modesEl.EnumerateArray())
            {
                // Each element must be an object, and the same "modes[]" label is passed to every
                // field read so that reports can point at the array.
                var mo = StrictJson.RequireObject(m, "modes[]");
                modes.Add(new(StrictJson.Inteiro(mo, "id", "modes[]"),
                              StrictJson.Inteiro(mo, "w", "modes[]"),
                              StrictJson.Inteiro(mo, "h", "modes[]"),
                              StrictJson.Real(mo, "hz", "modes[]")));
            }
        }
        // The decoders array is read with Lista rather than ListaOpc, so Decoders is never null.
        // An empty array gives an empty list, which Validate accepts.
        var decoders = new List<ScreenDecoderInfo>();
        foreach (var d in StrictJson.Lista(o, "decoders").EnumerateArray())
        {
            var dd = StrictJson.RequireObject(d, "decoders[]");
            decoders.Add(new(
                StrictJson.Texto(dd, "mime", "decoders[]"),
                StrictJson.Texto(dd, "name", "decoders[]"),
                StrictJson.Booleano(dd, "hw", "decoders[]"),
                StrictJson.Booleano(dd, "lowLatency", "decoders[]"),
                StrictJson.Booleano(dd, "ok60", "decoders[]"),
                StrictJson.Booleano(dd, "ok120", "decoders[]")));
        }
        // The touch object is read on its own first, and its two fields take "touch" as their
        // label.
        var touchEl = StrictJson.Objeto(o, "touch");
        var payload = new ScreenHelloPayload(
            StrictJson.Inteiro(o, "proto"),
            StrictJson.Enumerado(o, "mode", ScreenWireNames.Mode),
            StrictJson.Texto(o, "app"),
            StrictJson.Texto(o, "model"),
            StrictJson.Inteiro(o, "sdk"),
            StrictJson.Enumerado(o, "transport", ScreenWireNames.Transport),
            StrictJson.Inteiro(o, "widthPx"),
            StrictJson.Inteiro(o, "heightPx"),
            StrictJson.InteiroOpc(o, "widthMm"),
            StrictJson.InteiroOpc(o, "heightMm"),
            StrictJson.InteiroOpc(o, "densityDpi"),
            StrictJson.RealOpc(o, "xdpi"),
            StrictJson.RealOpc(o, "ydpi"),
            StrictJson.Real(o, "refreshHz"),
            StrictJson.RealOpc(o, "maxRefreshHz"),
            StrictJson.LongoOpc(o, "vsyncNs"),
            modes,
            StrictJson.TextoOpc(o, "window"),
            StrictJson.Enumerado(o, "orientation", ScreenWireNames.Orientation),
            decoders,
            new ScreenTouchInfo(StrictJson.Booleano(touchEl, "pen", "touch"),
                                StrictJson.Inteiro(touchEl, "maxPointers", "touch")));
        // Validate runs only after every field has been read. Structural problems in the JSON are
        // therefore met before any semantic limit is checked.
        payload.Validate();
        return payload;
    }

    /// <summary>Regras semânticas (os limites estão fixados aqui).</summary>
    private void Validate()
    {
        // Proto is only required to be positive and is kept as given. For example, a proto of 7
        // passes, and 0 or -1 fail.
        StrictJson.Require(Proto > 0, "proto precisa ser positivo");
        StrictJson.Require(App.Length <= 32, "app longo demais");
        StrictJson.Require(Model.Length <= 128, "model longo demais");
        StrictJson.Require(Sdk >= 0, "sdk negativo");
        StrictJson.Require(WidthPx > 0 && HeightPx > 0, "widthPx/heightPx precisam ser positivos");
        // The array is typed as long? so that the int? fields widen and share one check with
        // VsyncNs. A widthMm of 0 fails with "widthMm precisa ser positivo", and a null value is
        // skipped.
        foreach (var (campo, valor) in new (string, long?)[]
                 { ("widthMm", WidthMm), ("heightMm", HeightMm), ("densityDpi", DensityDpi), ("vsyncNs", VsyncNs) })
            if (valor is { } n) StrictJson.Require(n > 0, $"{campo} precisa ser positivo");
        if (Modes != null)
        {
            // Only count and size are limited here: 64 modes pass and 65 fail. Id and hz are not
            // checked.
            StrictJson.Require(Modes.Count <= 64, "modes demais");
            foreach (var m in Modes)
                StrictJson.Require(m.W > 0 && m.H > 0, "modo inválido");
        }
        if (Window != null)
            StrictJson.Require(ScreenFormats.IsWindow(Window), "window inválida");
        // The decoders list may hold at most 8 entries. Each entry needs a mime of 1 to 64
        // characters and a name of 1 to 128, so an empty mime fails.
        StrictJson.Require(Decoders.Count <= 8, "decoders demais");
        foreach (var d in Decoders)
            StrictJson.Require(d.Mime.Length is >= 1 and <= 64 && d.Name.Length is >= 1 and <= 128,
                               "decoder inválido");
        // Xdpi, Ydpi, RefreshHz and MaxRefreshHz get no range check in Validate.
        StrictJson.Require(Touch.MaxPointers >= 0, "maxPointers negativo");
    }

    public byte[] ToJson() => Escrita.Json(w =>
    {
        w.WriteNumber("proto", Proto);
        w.WriteString("mode", ScreenWireNames.Of(Mode));
        w.WriteString("app", App);
        w.WriteString("model", Model);
        w.WriteNumber("sdk", Sdk);
        w.WriteString("transport", ScreenWireNames.Of(Transport));
        w.WriteNumber("widthPx", WidthPx);
        w.WriteNumber("heightPx", HeightPx);
        // Each nullable field is written only when it holds a value, which mirrors the Opc reads
        // in FromJson.
        if (WidthMm is { } wm) w.WriteNumber("widthMm", wm);
        if (HeightMm is { } hm) w.WriteNumber("heightMm", hm);
        if (DensityDpi is { } dd) w.WriteNumber("densityDpi", dd);
        if (Xdpi is { } x) w.WriteNumber("xdpi", x);
        if (Ydpi is { } y) w.WriteNumber("ydpi", y);
        w.WriteNumber("refreshHz", RefreshHz);
        if (MaxRefreshHz is { } m) w.WriteNumber("maxRefreshHz", m);
        if (VsyncNs is { } v) w.WriteNumber("vsyncNs", v);
        // A null Modes writes no "modes" key, while an empty list writes an empty array, so the
        // null-versus-empty distinction survives the round trip.
        if (Modes != null)
        {
            w.WriteStartArray("modes");
            foreach (var md in Modes)
            {
                w.WriteStartObject();
                w.WriteNumber("id", md.Id); w.WriteNumber("w", md.W); w.WriteNumber("h", md.H);
                w.WriteNumber("hz", md.Hz);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        if (Window != null) w.WriteString("window", Window);
        w.WriteString("orientation", ScreenWireNames.Of(Orientation));
        // Decoders is always written, even when it is empty, because FromJson requires the key.
        w.WriteStartArray("decoders");
        foreach (var d in Decoders)
        {
            w.WriteStartObject();
            w.WriteString("mime", d.Mime);
            w.WriteString("name", d.Name);
            w.WriteBoolean("hw", d.Hw);
            w.WriteBoolean("lowLatency", d.LowLatency);
            w.WriteBoolean("ok60", d.Ok60);
            w.WriteBoolean("ok120", d.Ok120);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // Touch is always written as a nested object with both fields, matching the Objeto read in
        // FromJson.
        w.WriteStartObject("touch");
        w.WriteBoolean("pen", Touch.Pen);
        w.WriteNumber("maxPointers", Touch.MaxPointers);
        w.WriteEndObject();
    });
}
