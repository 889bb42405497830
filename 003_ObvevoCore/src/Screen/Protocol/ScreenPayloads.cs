/*
 * Converts the screen protocol's session and state payloads between UTF-8 JSON bytes and records.
 * Parse hands the bytes to StrictJson.ParseObject, and FromJson reads each field by name, maps
 * enums through the ScreenWireNames tables, then checks ranges with StrictJson.Require. ToJson
 * writes the same field names back through Escrita.Json. ScreenInputState is shared by both
 * payloads and always appears as a nested "input" object.
 */
using System.Text.Json.Nodes;

namespace Obvevo.Core.Screen.Protocol;

public sealed record ScreenInputState(bool Enabled, ScreenInputOffReason? Reason = null)
{
    /// <summary>
    /// Reads the required "enabled" boolean and an optional "reason" mapped through the InputOff
    /// name table; path is passed on to each StrictJson read.
    /// </summary>
    internal static ScreenInputState FromJson(System.Text.Json.JsonElement i, string path) =>
        new(StrictJson.Booleano(i, "enabled", path),
            StrictJson.EnumeradoOpc<ScreenInputOffReason>(i, "reason", ScreenWireNames.InputOff, path));

    /// <summary>
    /// Writes a named "input" property, so it must be called while the writer is inside an open
    /// object; "reason" is left out when null, matching the optional read in FromJson.
    /// </summary>
    internal void Write(System.Text.Json.Utf8JsonWriter w)
    {
        w.WriteStartObject("input");
        w.WriteBoolean("enabled", Enabled);
        if (Reason != null) w.WriteString("reason", ScreenWireNames.Of(Reason.Value));
        w.WriteEndObject();
    }
}

public sealed record ScreenRect(int X, int Y, int W, int H);

public sealed record ScreenSessionPayload(
    int Proto,
    int Session,
    ScreenCodec Codec,
    ScreenMime Mime,
    int Width,
    int Height,
    int Fps,
    int BitrateKbps,
    ScreenMode Mode,
    ScreenRefresh Refresh,
    ScreenRect Content,
    ScreenInputState Input)
{
    public static ScreenSessionPayload Parse(ReadOnlySpan<byte> json) => FromJson(StrictJson.ParseObject(json));

    public static ScreenSessionPayload FromJson(System.Text.Json.JsonElement o)
    {
        o = StrictJson.RequireObject(o, "payload");
        var content = StrictJson.Objeto(o, "content");
        var payload = new ScreenSessionPayload(
            StrictJson.Inteiro(o, "proto"),
            StrictJson.Inteiro(o, "session"),
            StrictJson.Enumerado<ScreenCodec>(o, "codec", ScreenWireNames.Codec),
            StrictJson.Enumerado<ScreenMime>(o, "mime", ScreenWireNames.Mime),
            StrictJson.Inteiro(o, "width"),
            StrictJson.Inteiro(o, "height"),
            StrictJson.Inteiro(o, "fps"),
            StrictJson.Inteiro(o, "bitrateKbps"),
            StrictJson.Enumerado<ScreenMode>(o, "mode", ScreenWireNames.Mode),
            StrictJson.Enumerado<ScreenRefresh>(o, "refresh", ScreenWireNames.Refresh),
            new ScreenRect(StrictJson.Inteiro(content, "x", "content"), StrictJson.Inteiro(content, "y", "content"),
                           StrictJson.Inteiro(content, "w", "content"), StrictJson.Inteiro(content, "h", "content")),
            ScreenInputState.FromJson(StrictJson.Objeto(o, "input"), "input"));
        // Range checks run only after the record is built, so a payload with fps 0 passes Inteiro
        // but fails here; every numeric session field must be at least 1.
        StrictJson.Require(payload.Proto > 0 && payload.Session > 0 && payload.Width > 0 && payload.Height > 0 && payload.Fps > 0
                           && payload.BitrateKbps > 0, "campo numérico da session fora da faixa");
        // The content origin may be 0, but its width and height must be at least 1; the rectangle
        // is not compared with Width or Height.
        StrictJson.Require(payload.Content.X >= 0 && payload.Content.Y >= 0 && payload.Content.W > 0 && payload.Content.H > 0,
                           "content inválido");
        return payload;
    }

    public byte[] ToJson() => Escrita.Json(w =>
    {
        w.WriteNumber("proto", Proto);
        w.WriteNumber("session", Session);
        w.WriteString("codec", ScreenWireNames.Of(Codec));
        w.WriteString("mime", ScreenWireNames.Of(Mime));
        w.WriteNumber("width", Width);
        w.WriteNumber("height", Height);
        w.WriteNumber("fps", Fps);
        w.WriteNumber("bitrateKbps", BitrateKbps);
        w.WriteString("mode", ScreenWireNames.Of(Mode));
        w.WriteString("refresh", ScreenWireNames.Of(Refresh));
        w.WriteStartObject("content");
        w.WriteNumber("x", Content.X);
        w.WriteNumber("y", Content.Y);
        w.WriteNumber("w", Content.W);
        w.WriteNumber("h", Content.H);
        w.WriteEndObject();
        // Input goes last as the nested "input" object, which FromJson reads as required.
        Input.Write(w);
    });
}

public sealed record ScreenStatePayload(ScreenStateName State, ScreenInputState? Input = null, string? Detail = null)
{
    public static ScreenStatePayload Parse(ReadOnlySpan<byte> json) => FromJson(StrictJson.ParseObject(json));

    public static ScreenStatePayload FromJson(System.Text.Json.JsonElement o)
    {
        o = StrictJson.RequireObject(o, "payload");
        var inputElement = StrictJson.ObjetoOpc(o, "input");
        // Unlike the session payload, input is optional here; an absent object gives null, and
        // ToJson then writes nothing for it.
        var input = inputElement == null ? null : ScreenInputState.FromJson(inputElement.Value, "input");
        var payload = new ScreenStatePayload(
            StrictJson.Enumerado<ScreenStateName>(o, "state", ScreenWireNames.State),
            input,
            StrictJson.TextoOpc(o, "detail"));
        // The cap counts UTF-16 chars via string Length and applies only when detail is present.
        if (payload.Detail != null) StrictJson.Require(payload.Detail.Length <= 512, "detail longo demais");
        return payload;
    }

    public byte[] ToJson() => Escrita.Json(w =>
    {
        w.WriteString("state", ScreenWireNames.Of(State));
        Input?.Write(w);
        if (Detail != null) w.WriteString("detail", Detail);
    });
}

public readonly record struct ScreenFrameLimits(int Min, int Max);

public sealed class ScreenFramingException(string message) : Exception(message);
