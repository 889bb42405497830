/*
 * Reads the command line of the elevated virtual-monitor helper. EAjudante only checks that the
 * first argument is the marker. Ler also requires a known verb as the second argument, maps it
 * back to its action through Verbos, then walks the remaining options and stops with an error at
 * the first one it does not recognize.
 */
using System.Globalization;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>O que o ajudante elevado do monitor virtual vai fazer.</summary>
public enum AcaoDoAjudante
{
    Instalar,
    Reconfigurar,
    Remover,
}

/// <summary>
/// A linha de comando do ajudante, como o <see cref="ChamadorDoAjudante"/> a escreve:
/// <c>--monitor-virtual &lt;instalar|reconfigurar|remover&gt; [--tablet LxA] [--interativo]
/// [--pacote pasta] [--log arquivo]</c>.
/// </summary>
public sealed record ArgumentosDoAjudante(AcaoDoAjudante Acao, TamanhoDoTablet? Tablet, bool Interativo, string? Pacote, string? Log)
{
    /// <summary>O primeiro argumento que faz do processo o ajudante.</summary>
    public const string Marca = "--monitor-virtual";

    /// <summary>
    /// ChamadorDoAjudante writes verbs from this table and Ler maps them back, so renaming a verb
    /// here changes both sides at once.
    /// </summary>
    internal static readonly IReadOnlyDictionary<AcaoDoAjudante, string> Verbos = new Dictionary<AcaoDoAjudante, string>
    {
        [AcaoDoAjudante.Instalar] = "instalar",
        [AcaoDoAjudante.Reconfigurar] = "reconfigurar",
        [AcaoDoAjudante.Remover] = "remover",
    };

    public static bool EAjudante(string[] args) => args.Length > 0 && args[0] == Marca;

    /// <summary>O pedido lido, ou null com o porquê em <paramref name="erro"/>.</summary>
    public static ArgumentosDoAjudante? Ler(string[] args, out string? erro)
    {
        erro = null;
        if (!EAjudante(args) || args.Length < 2 || !Verbos.Any(v => v.Value == args[1]))
        {
            erro = "esperado " + Marca + " instalar|reconfigurar|remover";
            return null;
        }
        // First cannot throw here, because the check above already found a matching verb.
        var acao = Verbos.First(v => v.Value == args[1]).Key;
        TamanhoDoTablet? tablet = null;
        var interativo = false;
        string? pacote = null, log = null;
        for (var i = 2; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--interativo":
                    interativo = true;
                    break;
                // A --tablet whose value is not a valid size, or that comes last, fails this guard
                // and drops to default, so the whole parse fails as an unexpected argument.
                case "--tablet" when i + 1 < args.Length && LerTamanho(args[i + 1]) is { } t:
                    tablet = t;
                    i++;
                    break;
                // The next argument is taken as is, even when it starts with "--".
                case "--pacote" when i + 1 < args.Length:
                    pacote = args[++i];
                    break;
                case "--log" when i + 1 < args.Length:
                    log = args[++i];
                    break;
                default:
                    erro = $"argumento inesperado: {args[i]}";
                    return null;
            }
        }
        return new ArgumentosDoAjudante(acao, tablet, interativo, pacote, log);
    }

    /// <summary>"2388x1668".</summary>
    private static TamanhoDoTablet? LerTamanho(string texto)
    {
        // NumberStyles.None rejects signs and spaces, so "2388x1668" gives 2388 by 1668, while
        // "-5x3", "10 x 20" or "2388X1668" give null.
        var partes = texto.Split('x');
        return partes.Length == 2
               && int.TryParse(partes[0], NumberStyles.None, CultureInfo.InvariantCulture, out var largura)
               && int.TryParse(partes[1], NumberStyles.None, CultureInfo.InvariantCulture, out var altura)
            ? new TamanhoDoTablet(largura, altura)
            : null;
    }
}
