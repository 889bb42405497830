using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// Envelope de um arraste cruzando a borda da transparência. O <c>dragId</c> identifica o arraste:
/// <c>drag.start</c> abre, <c>drag.edge</c> acompanha, <c>drag.launch</c> solta e
/// <c>drag.cancel</c> abandona.
/// </summary>
public abstract record DragMessage
{
    private protected DragMessage(string dragId) => DragId = dragId;

    public string DragId { get; }
    public abstract string Type { get; }
    public abstract object ParaFio();

    public Envelope ParaEnvelope(string? replyTo = null) => Envelope.Create(Type, ParaFio(), replyTo);

    /// <summary>
    /// Lê o payload de um envelope de drag.*; quando o tipo ou um campo é desconhecido, devolve
    /// <c>null</c> (versão vizinha nova ganha e a antiga ignora sem falhar).
    /// </summary>
    public static DragMessage? Ler(string tipo, JsonNode? payload) => tipo switch
    {
        "drag.start" => DragStart.Ler(payload),
        "drag.edge" => DragEdge.Ler(payload),
        "drag.launch" => DragLaunch.Ler(payload),
        "drag.cancel" => DragCancel.Ler(payload),
        "drag.refuse" => DragRefuse.Ler(payload),
        _ => null,
    };

    public static DragMessage? Ler(Envelope envelope) => Ler(envelope.Type, envelope.Payload);
}

/// <summary>
/// O que viaja durante o arraste: nome, tamanho e mime se já conhecidos, além da imagem da
/// transparência (<c>thumbnail</c>) e, quando <c>count</c> passa de 1, a contagem do bloco soltando
/// várias coisas de uma vez, com até duas miniaturas por baixo (<c>stack</c>). As miniaturas viajam
/// em base64.
/// </summary>
public sealed record DragStart : DragMessage
{
    public DragStart(string dragId, string name, long size, DragScreen screen,
        string? mimeType = null, string? thumbnail = null, int? count = null,
        IReadOnlyList<string>? stack = null) : base(dragId)
    {
        Name = name;
        Size = size;
        Screen = screen;
        MimeType = mimeType;
        Thumbnail = thumbnail;
        // The constructor checks the values again, so a value passed directly is held to the same
        // rules as one read from the wire. For example, count 0 or 11 becomes null, and Quantidade
        // then reports 1.
        Count = Contagem(count);
        Stack = PilhaValida(stack);
    }

    public override string Type => "drag.start";

    public string Name { get; }
    public long Size { get; }
    public string? MimeType { get; }
    public string? Thumbnail { get; }
    public DragScreen Screen { get; }
    /// <summary>Quantas coisas o bloco está soltando (1 = um só; ausente também conta 1). Só conta até 10.</summary>
    public int? Count { get; }
    /// <summary>Miniaturas a mais do bloco um pouquinho atrás da de cima (no máximo 2).</summary>
    public IReadOnlyList<string>? Stack { get; }
    /// <summary>A contagem efetiva (<see cref="Count"/> ausente → 1).</summary>
    public int Quantidade => Count ?? 1;
    /// <summary>Os bytes da miniatura principal, ou <c>null</c> se ausente ou descaracterizada.</summary>
    public byte[]? Miniatura => Base64(Thumbnail);
    /// <summary>Os bytes das miniaturas da pilha na ordem do fio, parando na primeira descaracterizada.</summary>
    public IReadOnlyList<byte[]> Pilha
    {
        get
        {
            var bytes = new List<byte[]>();
            // A missing Stack yields an empty list, never null.
            foreach (var texto in Stack ?? Array.Empty<string>())
            {
                // Stops at the first entry that is not base64, so valid entries after it are
                // dropped too. Pilha can therefore be shorter than Stack.
                if (Base64(texto) is not { } quadro) break;
                bytes.Add(quadro);
            }
            return bytes;
        }
    }

    public override object ParaFio() => new
    {
        dragId = DragId,
        name = Name,
        size = Size,
        mimeType = MimeType,
        thumbnail = Thumbnail,
        screen = Screen.ParaFio(),
        count = Count,
        stack = Stack,
    };

    public static DragStart? Ler(JsonNode? payload)
    {
        // Every required field that is missing or out of range makes Ler return null rather than
        // throw.
        if (payload is not JsonObject p) return null;
        var dragId = DragProtocol.DragIdDe(p);
        var name = ClipboardPush.Texto(p["name"]);
        // Name must be text of 1 to 1024 characters; missing, empty or longer rejects the message.
        if (dragId is null || name is not { Length: >= 1 and <= DragProtocol.MaxNameLength }) return null;
        var size = DragProtocol.InteiroNaoNegativo(p["size"]);
        if (size is null) return null;
        if (!Opcional(p["mimeType"], DragProtocol.MaxMimeTypeLength, out var mime)) return null;
        // O texto base64 da miniatura tem o tamanho limitado aqui.
        if (!Opcional(p["thumbnail"], DragProtocol.MaxThumbnailBase64, out var miniatura)) return null;
        var screen = DragScreen.Ler(p["screen"]);
        if (screen is null) return null;
        // An invalid count or stack does not reject the message; the field just becomes null. A
        // bad mimeType or thumbnail, by contrast, returns null for the whole message.
        return new DragStart(dragId, name, size.Value, screen, mime, miniatura,
            Contagem(DragProtocol.InteiroNaoNegativo(p["count"])), LerPilha(p["stack"]));
    }

    /// <summary>
    /// Records compare an IReadOnlyList by reference, so this override compares Stack by contents
    /// with SequenceEqual. Two messages read from the same JSON are then equal even though each
    /// holds its own list.
    /// </summary>
    public bool Equals(DragStart? outro) =>
        outro is not null && base.Equals(outro) && Name == outro.Name && Size == outro.Size
        && MimeType == outro.MimeType && Thumbnail == outro.Thumbnail && Screen == outro.Screen
        && Count == outro.Count
        && (Stack is null ? outro.Stack is null : outro.Stack is not null && Stack.SequenceEqual(outro.Stack));

    /// <summary>
    /// Only a subset of the fields that Equals compares goes into the hash. That keeps equal
    /// messages hashing alike. Any field added here must also be compared in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Name, Size, Count);

    /// <summary>Um campo opcional de texto: ausente (ou nulo) passa valendo <c>null</c>; presente, tem de ser texto dentro do limite.</summary>
    private static bool Opcional(JsonNode? no, int teto, out string? valor)
    {
        valor = null;
        if (no is null) return true;
        if (ClipboardPush.Texto(no) is not { } limpo || limpo.Length > teto) return false;
        valor = limpo;
        return true;
    }

    /// <summary>A contagem fora de 1..10 é descaracterizada (ignorada) e o campo vale ausente (= 1).</summary>
    private static int? Contagem(long? bruto) =>
        bruto is >= 1 and <= DragProtocol.MaxCount ? (int)bruto.Value : null;

    /// <summary>A pilha só conta com no máximo duas miniaturas, cada uma dentro do limite.</summary>
    private static IReadOnlyList<string>? PilhaValida(IReadOnlyList<string>? bruta) =>
        bruta is { Count: <= DragProtocol.StackMaxExtra }
            && bruta.All(t => t is not null && t.Length <= DragProtocol.MaxStackThumbnailBase64) ? [.. bruta] : null;

    /// <summary>O array que veio de fio: cada item tem de ser texto e o limite confere; um item fora disso descaracteriza o campo inteiro.</summary>
    private static IReadOnlyList<string>? LerPilha(JsonNode? no)
    {
        // Rejects a non-array or an array with more than two items before reading any element. Any
        // non-text item in the loop below drops the whole field.
        if (no is not JsonArray array || array.Count > DragProtocol.StackMaxExtra) return null;
        var itens = new List<string>(array.Count);
        foreach (var item in array)
        {
            if (ClipboardPush.Texto(item) is not { } texto) return null;
            itens.Add(texto);
        }
        return PilhaValida(itens);
    }

    /// <summary>Bytes da miniatura, ou <c>null</c> se ausente/descaracterizada.</summary>
    private static byte[]? Base64(string? texto)
    {
        // Checked here because FromBase64String throws on null, and only FormatException is caught
        // below.
        if (texto is null) return null;
        try { return Convert.FromBase64String(texto); }
        catch (FormatException) { return null; }
    }
}

/// <summary>
/// O cursor continua encostado na borda da transparência: <see cref="Y"/> na fração 0..1 do
/// protocolo, <see cref="Side"/> dizendo qual borda e <see cref="Strength"/> marcando o quanto o
/// arraste avança (0..1).
/// </summary>
public sealed record DragEdge(string DragId, double Y, double Strength, DragSide Side) : DragMessage(DragId)
{
    public override string Type => "drag.edge";

    public override object ParaFio() => new { dragId = DragId, y = Y, strength = Strength, side = DragSides.ParaFio(Side) };

    public static DragEdge? Ler(JsonNode? payload)
    {
        if (payload is not JsonObject p) return null;
        var dragId = DragProtocol.DragIdDe(p);
        if (dragId is null) return null;
        // Y and strength both go through the same 0..1 fraction check; either failing rejects the
        // message.
        if (DragProtocol.Fracao(p["y"]) is not { } y) return null;
        if (DragProtocol.Fracao(p["strength"]) is not { } strength) return null;
        if (DragSides.Ler(p["side"]) is not { } side) return null;
        return new DragEdge(dragId, y, strength, side);
    }
}

/// <summary>
/// O arraste foi solto na borda da transparência. <see cref="Y"/> vai na mesma convenção 0..1 do
/// arraste, com a velocidade (mm/s) e a largura (mm) do lançamento.
/// </summary>
public sealed record DragLaunch(string DragId, double Y, DragSide Side, double SpeedMmPerS, double WidthMm) : DragMessage(DragId)
{
    public override string Type => "drag.launch";

    public override object ParaFio() => new { dragId = DragId, y = Y, side = DragSides.ParaFio(Side), speedMmPerS = SpeedMmPerS, widthMm = WidthMm };

    public static DragLaunch? Ler(JsonNode? payload)
    {
        if (payload is not JsonObject p) return null;
        var dragId = DragProtocol.DragIdDe(p);
        if (dragId is null) return null;
        if (DragProtocol.Fracao(p["y"]) is not { } y) return null;
        if (DragSides.Ler(p["side"]) is not { } side) return null;
        // A speed of 0 is accepted, up to 10000 mm/s inclusive.
        if (DragProtocol.Numero(p["speedMmPerS"]) is not { } speed || speed < 0 || speed > DragProtocol.MaxSpeedMmPerS) return null;
        // Width must be strictly positive, so 0 is rejected, up to 1000 mm inclusive.
        if (DragProtocol.Numero(p["widthMm"]) is not { } width || width <= 0 || width > DragProtocol.MaxWidthMm) return null;
        return new DragLaunch(dragId, y, side, speed, width);
    }
}

/// <summary>O arraste foi abandonado.</summary>
public sealed record DragCancel(string DragId) : DragMessage(DragId)
{
    public override string Type => "drag.cancel";

    public override object ParaFio() => new { dragId = DragId };

    public static DragCancel? Ler(JsonNode? payload)
    {
        if (payload is not JsonObject p || DragProtocol.DragIdDe(p) is not { } dragId) return null;
        return new DragCancel(dragId);
    }
}
