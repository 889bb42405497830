using System.Globalization;
using System.Text.Json.Nodes;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Protocol;

/// <summary>Regras de pareamento e medidas do Drag.</summary>
public static class DragProtocol
{
    /// <summary>Lado da miniatura do ícone do item.</summary>
    public const int ThumbnailMaxSide = 240;

    /// <summary>Bytes da miniatura antes do Base64.</summary>
    public const int MaxThumbnailBytes = 48 * 1024;

    /// <summary>O tamanho em Base64 que o remetente aceita gerar para a miniatura.</summary>
    public const int MaxThumbnailBase64 = 64 * 1024;

    /// <summary>Miniaturas extras na pilha do clipboard.</summary>
    public const int StackMaxExtra = 2;

    /// <summary>Lado da miniatura da pilha, menor que o do item.</summary>
    public const int StackThumbnailMaxSide = 160;

    /// <summary>Bytes da miniatura da pilha antes do Base64.</summary>
    public const int MaxStackThumbnailBytes = 16 * 1024;

    /// <summary>O que de cada miniatura da pilha o remetente aceita gerar.</summary>
    public const int MaxStackThumbnailBase64 = (MaxStackThumbnailBytes + 2) / 3 * 4;

    /// <summary>Quantos itens um lote oferece.</summary>
    public const int MaxCount = 10;

    /// <summary>O menor intervalo, em milissegundos, entre dois <c>drag.edge</c>.</summary>
    public const int EdgeMinIntervalMs = 16;

    /// <summary>A janela, em milissegundos, em que um <c>drag.pre</c> espera o dono.</summary>
    public const int OfferWindowMs = 15_000;

    /// <summary>O maior deslocamento, para qualquer lado, aceito no <c>drag.arrange</c>.</summary>
    public const double MaxArrangeOffsetMm = 2000;

    /// <summary>A menor revisão aceita no <c>drag.arrange</c>.</summary>
    public const int MinArrangeRev = 1;

    /// <summary>A maior revisão aceita no <c>drag.arrange</c>.</summary>
    public const int MaxArrangeRev = int.MaxValue;

    /// <summary>A maior largura/altura de tela aceita: 2000 mm.</summary>
    internal const double MaxScreenMm = 2000;

    /// <summary>O maior nome de um item aceito.</summary>
    internal const int MaxNameLength = 1024;

    /// <summary>O maior tipo MIME de um item aceito.</summary>
    internal const int MaxMimeTypeLength = 255;

    /// <summary>A maior velocidade aceita, em milímetros por segundo.</summary>
    internal const double MaxSpeedMmPerS = 10_000;

    /// <summary>A maior largura aceita, em milímetros.</summary>
    internal const double MaxWidthMm = 1000;

    /// <summary>O <c>drag.computer</c> está no par.</summary>
    public static bool ArrastaComComputador(IEnumerable<string> capacidadesDoPar) =>
        capacidadesDoPar.Contains("drag.computer");

    /// <summary>O par recebe a cor da borda: <c>drag</c> com <c>drag.color</c>
    /// e SEM <c>drag.computer</c>.</summary>
    public static bool RecebeCorDaBorda(IEnumerable<string> capacidadesDoPar)
    {
        // Ordinal matching means the names must match case exactly, and the sequence is enumerated
        // only once for all three checks.
        var capacidades = capacidadesDoPar.ToHashSet(StringComparer.Ordinal);
        return capacidades.Contains("drag") && capacidades.Contains("drag.color") &&
            !capacidades.Contains("drag.computer");
    }

    /// <summary>O par devolve a cor da borda: <c>drag.color</c> com <c>drag.computer</c>.
    /// É o par do <see cref="RecebeCorDaBorda"/>.</summary>
    public static bool EspelhaCorDaBorda(IEnumerable<string> capacidadesDoPar)
    {
        var capacidades = capacidadesDoPar.ToHashSet(StringComparer.Ordinal);
        // Because both methods test "drag.computer" in opposite ways, no capability set makes both
        // RecebeCorDaBorda and EspelhaCorDaBorda true.
        return capacidades.Contains("drag.color") && capacidades.Contains("drag.computer");
    }

    /// <summary>Um texto é <c>dragId</c> se é uma UUID.</summary>
    public static bool IsDragId(string? texto) =>
        texto is not null && ScreenFormats.IsUuid(texto);

    /// <summary>O <c>dragId</c> de um nó, ou <c>null</c> se não for um.</summary>
    public static string? LerDragId(JsonNode? valor)
    {
        var texto = ClipboardPush.Texto(valor);
        // Missing, non-text and non-UUID values all give null, so callers see one "no dragId"
        // case.
        return texto is null || !IsDragId(texto) ? null : texto;
    }

    /// <summary>O intervalo mínimo entre dois <c>drag.edge</c>.</summary>
    public static TimeSpan EdgeMinInterval { get; } = TimeSpan.FromMilliseconds(EdgeMinIntervalMs);

    /// <summary>Por quanto tempo um <c>drag.pre</c> espera o dono pelo INÍCIO.</summary>
    public static TimeSpan OfferWindow { get; } = TimeSpan.FromMilliseconds(OfferWindowMs);

    /// <summary>Onde o cursor sai na tela do destino, no que o lado dele pede.
    /// <paramref name="ajusteMm"/> é onde o cursor estava entre as bordas.</summary>
    public static double PosicaoNoDestino(
        double y,
        DragSide side,
        DragScreen origem,
        DragScreen destino,
        double ajusteMm = 0) =>
        side.BordaHorizontal()
            ? PosicaoAoLongo(y, origem.WidthMm, destino.WidthMm, ajusteMm)
            : AlturaNoDestino(y, origem, destino, ajusteMm);

    /// <summary>A posição ao longo da altura da tela do destino.</summary>
    public static double AlturaNoDestino(
        double y,
        DragScreen origem,
        DragScreen destino,
        double ajusteMm = 0) =>
        PosicaoAoLongo(y, origem.HeightMm, destino.HeightMm, ajusteMm);

    /// <summary>A fração de 0 a 1 ao longo da medida do destino.</summary>
    private static double PosicaoAoLongo(double y, double origemMm, double destinoMm, double ajusteMm) =>
        Math.Clamp((y * origemMm - origemMm / 2 + destinoMm / 2 + ajusteMm) / destinoMm, 0, 1);

    /// <summary>
    /// Returns a finite double, or null for anything else. Quoted numbers like "12" and booleans
    /// are not numbers here.
    /// </summary>
    internal static double? Numero(JsonNode? no)
    {
        if (no is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            return null;
        // When the stored value does not convert straight to double, its JSON text is parsed
        // instead, with the invariant culture so the decimal point is always '.'.
        if (!v.TryGetValue<double>(out var d)
            && !double.TryParse(v.ToJsonString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d))
            return null;
        // Text such as 1e400 parses to Infinity, and this check turns it into null.
        return double.IsFinite(d) ? d : null;
    }

    /// <summary>
    /// Both ends are inclusive: 0 and 1 are accepted, while -0.01 and 1.01 give null.
    /// </summary>
    internal static double? Fracao(JsonNode? no) =>
        Numero(no) is { } d && d >= 0 && d <= 1 ? d : null;

    /// <summary>
    /// The limit is 2^63, the double that long.MaxValue rounds to. Keeping strictly below it keeps
    /// the cast to long in range.
    /// </summary>
    internal static long? InteiroNaoNegativo(JsonNode? no) =>
        Numero(no) is { } d && d >= 0 && d == Math.Floor(d) && d < 9223372036854776e3
            ? (long)d : null;

    /// <summary>
    /// Gives null when "dragId" is missing or is not a UUID.
    /// </summary>
    internal static string? DragIdDe(JsonObject payload) => LerDragId(payload["dragId"]);
}
