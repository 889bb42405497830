using System.Globalization;
using System.Text.Json.Nodes;

namespace Obvevo.Core.Protocol;

/// <summary>
/// As cores possíveis da borda de um arrastar, em fio e em mundo.
/// O fio lê por postura: o que não for nome conhecido vira branco.
/// </summary>
public static class CoresDaBorda
{
    /// <summary>A cor que vale quando o par nem fala a respeito.</summary>
    public const CorDaBorda Padrao = CorDaBorda.White;

    /// <summary>O nome que essa cor tem no fio do Drag.</summary>
    public static string ParaFio(this CorDaBorda cor) => cor switch
    {
        CorDaBorda.Red => "red",
        CorDaBorda.Orange => "orange",
        CorDaBorda.Yellow => "yellow",
        CorDaBorda.Green => "green",
        CorDaBorda.Blue => "blue",
        CorDaBorda.Lilac => "lilac",
        CorDaBorda.Pink => "pink",
        _ => "white",
    };

    /// <summary>O que o texto do fio diz. Texto que não é nome nenhum vira
    /// <see cref="CorDaBorda.White"/>, sem derrubar a mensagem.</summary>
    public static CorDaBorda LerTexto(string id) => id switch
    {
        "red" => CorDaBorda.Red,
        "orange" => CorDaBorda.Orange,
        "yellow" => CorDaBorda.Yellow,
        "green" => CorDaBorda.Green,
        "blue" => CorDaBorda.Blue,
        "lilac" => CorDaBorda.Lilac,
        "pink" => CorDaBorda.Pink,
        _ => CorDaBorda.White,
    };

    /// <summary>O que o nó diz. Qualquer coisa que não seja string escalar vira
    /// <see cref="CorDaBorda.White"/>, pela mesma regra de <see cref="LerTexto"/>.</summary>
    public static CorDaBorda Ler(JsonNode? no) => LerTexto(ClipboardPush.Texto(no));

    /// <summary>
    /// A cor como cor de tela, na borda do computador.
    /// </summary>
    public static string Hex(this CorDaBorda cor) => cor switch
    {
        CorDaBorda.Red => "#FF8A80",
        CorDaBorda.Orange => "#FFAA5A",
        CorDaBorda.Yellow => "#FFE45E",
        CorDaBorda.Green => "#8EE6A0",
        CorDaBorda.Blue => "#7EC3FF",
        CorDaBorda.Lilac => "#C6A0FF",
        CorDaBorda.Pink => "#FF9FD6",
        _ => "#FFFFFF",
    };

    /// <summary>
    /// A cor como trio de canais, para quem precisa de número no lugar
    /// do <see cref="Hex"/> texto.
    /// </summary>
    public static (byte R, byte G, byte B) Rgb(this CorDaBorda cor)
    {
        // Hex always returns "#RRGGBB", so offsets 1, 3 and 5 skip the '#' and take two digits per
        // channel.
        var hex = cor.Hex();
        // Parsing with the invariant culture keeps the result independent of the machine's locale.
        static byte Canal(string hex, int i) =>
            byte.Parse(hex.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // For example, Red's "#FF8A80" gives (255, 138, 128), and the fallback "#FFFFFF" gives
        // (255, 255, 255).
        return (Canal(hex, 1), Canal(hex, 3), Canal(hex, 5));
    }

    /// <summary>Todas as cores, na ordem do anel.</summary>
    public static IReadOnlyList<CorDaBorda> Todas { get; } =
    [
        CorDaBorda.White, CorDaBorda.Red, CorDaBorda.Orange, CorDaBorda.Yellow,
        CorDaBorda.Green, CorDaBorda.Blue, CorDaBorda.Lilac, CorDaBorda.Pink,
    ];
}
