using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>Os envelopes do protocolo Drag.</summary>
public sealed record DragColor(CorDaBorda Color)
{
    /// <inheritdoc cref="DragArrange.Type"/>
    public string Type => "drag.color";

    /// <summary>O corpo do envelope.</summary>
    public JsonObject ParaJson() => new() { ["color"] = Color.ParaFio() };

    /// <summary>O envelope, pronto para enfileirar.</summary>
    public Envelope ParaEnvelope() => new() { Type = Type, Payload = ParaJson() };

    /// <summary>Lê o corpo de um <c>drag.color</c>. Lê por postura: cor que não
    /// é nome conhecido cai em <see cref="CorDaBorda.White"/>.</summary>
    public static DragColor? Ler(JsonNode? payload) =>
        payload is JsonObject o
            ? new DragColor(CoresDaBorda.Ler(o["color"]))
            : null;

    /// <summary>Lê o envelope. <c>null</c> se não for um <c>drag.color</c>.</summary>
    public static DragColor? Ler(Envelope envelope) =>
        envelope.Type == "drag.color" ? Ler(envelope.Payload) : null;
}

/// <summary>As laterais pelas quais um <c>drag.edge</c> sai.</summary>
public static class DragSides
{
    /// <summary>As laterais sempre pedidas, de quando o par não declara
    /// <c>drag.edges</c>.</summary>
    public static IReadOnlyList<DragSide> Laterais { get; } = [DragSide.Left, DragSide.Right];

    /// <summary>Todas as bordas do telefone: as laterais e as horizontais.</summary>
    public static IReadOnlyList<DragSide> Todas { get; } =
        [DragSide.Left, DragSide.Right, DragSide.Top, DragSide.Bottom];

    /// <summary>Quais bordas o <c>drag.edge</c> pede do telefone: se o outro lado
    /// declara <c>drag.edges</c>, as quatro; se não, só as laterais.</summary>
    public static IReadOnlyList<DragSide> DoPar(IEnumerable<string> capacidadesDoPar) =>
        capacidadesDoPar.Contains("drag.edges") ? Todas : Laterais;

    /// <summary>A borda da frente: esquerda e direita trocam entre si, acima e abaixo
    /// também.</summary>
    public static DragSide Oposta(this DragSide lado) => lado switch
    {
        DragSide.Left => DragSide.Right,
        DragSide.Right => DragSide.Left,
        DragSide.Top => DragSide.Bottom,
        DragSide.Bottom => DragSide.Top,
        _ => throw new ArgumentOutOfRangeException(nameof(lado), lado, "borda que não existe"),
    };

    /// <summary>Se a borda é a de cima ou a de baixo. A <c>offsetMm</c> dela anda ao
    /// longo da LARGURA do mundo.</summary>
    public static bool BordaHorizontal(this DragSide lado) =>
        lado is DragSide.Top or DragSide.Bottom;

    /// <summary>O nome que a borda tem no fio do Drag.</summary>
    public static string ParaFio(this DragSide lado) => lado switch
    {
        DragSide.Left => "left",
        DragSide.Right => "right",
        DragSide.Top => "top",
        DragSide.Bottom => "bottom",
        _ => throw new ArgumentOutOfRangeException(nameof(lado), lado, "borda que não existe"),
    };

    /// <summary>A borda do texto, ou <c>null</c> se não é nome de borda conhecido. A
    /// chamada trata como ignorar o envelope, não derrubar a conexão.</summary>
    public static DragSide? Ler(JsonNode? no)
    {
        // Unlike the colour, an unknown or non-text side has no fallback and yields null, so
        // callers can drop the whole message.
        return ClipboardPush.Texto(no) switch
        {
            "left" => DragSide.Left,
            "right" => DragSide.Right,
            "top" => DragSide.Top,
            "bottom" => DragSide.Bottom,
            _ => null,
        };
    }

    /// <summary>A borda de uma mensagem de arrasto, ou <c>null</c> se ela não tem uma.</summary>
    public static DragSide? De(DragMessage mensagem) => mensagem switch
    {
        DragEdge e => e.Side,
        DragLaunch l => l.Side,
        _ => null,
    };
}

/// <summary>O nome de cada motivo no fio do Drag.</summary>
public static class DragRefuseReasons
{
    /// <summary>O jeito de escrever o motivo de um <c>drag.refuse</c>.</summary>
    public static string ParaFio(this DragRefuseReason motivo) => motivo switch
    {
        DragRefuseReason.License => "license",
        DragRefuseReason.Disabled => "disabled",
        DragRefuseReason.Busy => "busy",
        _ => "failed",
    };

    /// <summary>O motivo do texto. Qualquer coisa que não seja um dos três vira <c>failed</c>:
    /// ele é diagnóstico, e um nome novo não pode derrubar a conexão.</summary>
    public static DragRefuseReason Ler(JsonNode? valor) =>
        ClipboardPush.Texto(valor) switch
        {
            "license" => DragRefuseReason.License,
            "disabled" => DragRefuseReason.Disabled,
            "busy" => DragRefuseReason.Busy,
            _ => DragRefuseReason.Failed,
        };
}

/// <summary>A tela de um par, em milímetros.</summary>
public sealed record DragScreen(double WidthMm, double HeightMm)
{
    /// <summary>Lê um objeto da tela do Drag. <c>null</c> se falta o <c>widthMm</c> ou o
    /// <c>heightMm</c>, se um dos dois não é número finito maior que zero, ou se um dos dois
    /// passa de dois mil. A largura em zero daria <c>y / 0</c>, que é <c>Infinity</c>.</summary>
    public static DragScreen? Ler(JsonNode? no)
    {
        // A screen sent as an array, a scalar or JSON null is rejected outright.
        if (no is not JsonObject o)
            return null;
        // Numero already rejects NaN and Infinity. The width must be above zero because the
        // position mapping divides by the destination width.
        if (DragProtocol.Numero(o["widthMm"]) is not { } width ||
            width <= 0 || width > DragProtocol.MaxScreenMm)
            return null;
        // The height has the same rule as the width, since the mapping divides by the destination
        // height on side edges.
        if (DragProtocol.Numero(o["heightMm"]) is not { } height ||
            height <= 0 || height > DragProtocol.MaxScreenMm)
            return null;
        // Both measures are finite and in (0, 2000] here. For example, 70 by 150 is accepted,
        // while 0 by 150 or 70 by 2500 is not.
        return new DragScreen(width, height);
    }

    /// <summary>Valor de rede: os dois números com os nomes que o <see cref="Ler"/> lê.</summary>
    internal object ParaFio() => new { widthMm = WidthMm, heightMm = HeightMm };

    /// <summary>
    /// Both fields are always written, so a screen read by Ler and written back gives the same
    /// object.
    /// </summary>
    internal JsonObject ParaJson() => new()
    {
        ["widthMm"] = WidthMm,
        ["heightMm"] = HeightMm,
    };
}

/// <summary>O <c>drag.arrange</c>: o cantinho em que os dois aparelhos encostam e
/// quanto o segundo anda ao longo dele, para um arrasto cruzar para o outro lado sem
/// degrau.</summary>
public sealed record DragArrange
{
    /// <summary>Sem borda, a tela e a cor não valem e ficam <c>null</c>.</summary>
    public DragArrange(
        DragSide? side,
        double offsetMm,
        DragScreen? screen,
        int rev,
        CorDaBorda? color = null)
    {
        // The constructor accepts any side, offset and rev; the range checks live only in Ler.
        Side = side;
        OffsetMm = offsetMm;
        // A sideless arrange never keeps a screen or a colour, even if the caller passes them, so
        // it always serialises to the same minimal body.
        Screen = side is null ? null : screen;
        // Rev is taken as given. Only Ler limits it to MinArrangeRev..MaxArrangeRev.
        Rev = rev;
        Color = side is null ? null : color;
    }

    /// <summary>O tipo do envelope.</summary>
    public string Type => "drag.arrange";

    /// <summary>O lado em que o outro aparelho encosta, ou <c>null</c> sem borda.</summary>
    public DragSide? Side { get; }

    /// <summary>Quanto o outro aparelho anda ao longo da borda.</summary>
    public double OffsetMm { get; }

    /// <summary>A tela do outro aparelho, ou <c>null</c> sem borda.</summary>
    public DragScreen? Screen { get; }

    /// <summary>A revisão da disposição.</summary>
    public int Rev { get; }

    /// <summary>A cor da borda, ou <c>null</c>.</summary>
    public CorDaBorda? Color { get; }

    /// <summary>Sem borda nenhuma: o outro lado some do mapa, como se nunca tivesse
    /// pareado. <paramref name="rev"/> tem que passar de qualquer um já emitido.</summary>
    public static DragArrange SemBorda(int rev) => new(null, 0, null, rev);

    /// <summary>O mesmo, com a cor da borda do computador.</summary>
    public DragArrange ComCor(CorDaBorda cor) => new(Side, OffsetMm, Screen, Rev, cor);

    /// <summary>O mesmo, sem cor. O que manda o telefone voltar a pintar o seu anel.</summary>
    public DragArrange SemCor() => Color is null ? this : new(Side, OffsetMm, Screen, Rev);

    /// <summary>O corpo do envelope.</summary>
    public JsonObject ParaJson()
    {
        // "side" is always written, as JSON null when sideless, because Ler rejects a body without
        // the key but accepts it set to null.
        var corpo = new JsonObject
        {
            ["side"] = Side is { } s ? DragSides.ParaFio(s) : null,
            ["offsetMm"] = OffsetMm,
        };
        // The screen goes out only with a side, matching Ler, which requires a screen exactly when
        // a side is present.
        if (Side is not null && Screen is not null)
            corpo["screen"] = Screen.ParaJson();
        corpo["rev"] = Rev;
        // The colour is written only alongside a side. With no colour the key is left out, which
        // the reader takes as no colour, not white.
        if (Side is not null && Color is { } cor)
            corpo["color"] = cor.ParaFio();
        return corpo;
    }

    /// <summary>O envelope, pronto para enfileirar.</summary>
    public Envelope ParaEnvelope() => new() { Type = Type, Payload = ParaJson() };

    /// <summary>Lê o corpo de um <c>drag.arrange</c>.
    ///
    /// O que entra vira geometria de tela e decide qual disposição ganha, por isso a
    /// faixa de <c>offsetMm</c>, <c>rev</c> e <c>screen</c> fica no próprio
    /// <see cref="Ler(JsonNode?)"/>.</summary>
    public static DragArrange? Ler(JsonNode? payload)
    {
        // A body that is not an object, including JSON null, is not an arrange.
        if (payload is not JsonObject o)
            return null;
        // A missing "side" key rejects the message. A present key set to null is the deliberate
        // sideless arrange.
        if (o.TryGetPropertyValue("side", out var sideNo) == false)
            return null;
        DragSide? side = null;
        if (sideNo is not null)
        {
            // An unknown side name drops the whole message instead of being read as sideless, so a
            // typo cannot erase the peer from the map.
            if (DragSides.Ler(sideNo) is not { } s)
                return null;
            side = s;
        }
        // The offset is checked even when sideless. Both ends are inclusive, so -2000 and 2000
        // pass and 2000.5 does not.
        if (DragProtocol.Numero(o["offsetMm"]) is not { } offset ||
            offset < -DragProtocol.MaxArrangeOffsetMm ||
            offset > DragProtocol.MaxArrangeOffsetMm)
            return null;
        // The rev must be a whole number from 1 to int.MaxValue. Values like 2.5, 0 and 3e9 are
        // all rejected, so the cast below never truncates or overflows.
        if (DragProtocol.Numero(o["rev"]) is not { } rev ||
            rev != Math.Floor(rev) || rev < DragProtocol.MinArrangeRev ||
            rev > DragProtocol.MaxArrangeRev)
            return null;
        // With no side, any "screen" field is ignored instead of validated.
        DragScreen? screen = side is null ? null : DragScreen.Ler(o["screen"]);
        if (side is not null && screen is null)
            return null;
        // A cor vale quando o lado está. Ausente fica sem cor; malformada cai em branco,
        // leitura por postura como a do drag.color
        var colorNo = o["color"];
        // An explicit JSON null colour counts as absent.
        var color = side is null || colorNo is null ? null : (CorDaBorda?)CoresDaBorda.Ler(colorNo);
        return new DragArrange(side, offset, screen, (int)rev, color);
    }

    /// <summary>Lê o envelope. <c>null</c> se não for um <c>drag.arrange</c>.</summary>
    public static DragArrange? Ler(Envelope envelope) =>
        envelope.Type == "drag.arrange" ? Ler(envelope.Payload) : null;

    /// <summary>O arranjo em texto: para os diagnósticos do par.</summary>
    public string Resumo() =>
        Side is not { } s
            ? $"sem borda, rev {Rev}"
            : FormattableString.Invariant(
                $"{DragSides.ParaFio(s)} {OffsetMm:0.##} mm, rev {Rev}{(Color is { } cor ? ", " + cor.ParaFio() : "")}");
}
