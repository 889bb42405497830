using System.Linq;
using Obvevo.Core.Novidades;

namespace Obvevo.App.ViewModels;

/// <summary>
/// As palavras da janela das novidades de cada versão, em português ou em inglês.
/// </summary>
public static class NovidadesTextos
{
    /// <summary>O título da janela.</summary>
    public const string TituloDaJanela = "Novidades do Obvevo";

    /// <summary>O cabeçalho de cada versão.</summary>
    public const string Titulo = "Novidades da versão %s";

    /// <summary>O botão de dispensar.</summary>
    public const string Entendi = "Entendi";

    public const string VerTodas = "Ver todas as novidades";
    public const string Endereco = "https://novidades.example/novidades#windows";

    /// <summary>As novidades no inglês.</summary>
    public const string EnderecoEmIngles = "https://novidades.example/en/whats-new#windows";

    /// <summary>Se os textos saem em português.</summary>
    public static bool EmPortugues => !ScreenTextos.EmIngles;

    /// <summary>
    /// The Portuguese text itself is the key. A phrase missing from Todas stays in Portuguese even
    /// in English mode.
    /// </summary>
    public static string T(string pt) => ScreenTextos.EmIngles && Ingles.TryGetValue(pt, out string? en) ? en : pt;

    /// <summary>
    /// The template is translated before the %s slots are filled.
    /// </summary>
    public static string F(string pt, params object[] valores) => ScreenTextos.Preencher(T(pt), valores);

    /// <summary>O link das novidades, no idioma das dela.</summary>
    public static string EnderecoNoIdioma => ScreenTextos.EmIngles ? EnderecoEmIngles : Endereco;

    /// <summary>As seções da janela, uma por versão, a mais nova primeiro.</summary>
    public static IReadOnlyList<SecaoDasNovidades> Secoes(IReadOnlyList<NovidadeDaVersao> versoes)
    {
        // The language is read once, so every section comes out in the same one.
        bool portugues = EmPortugues;
        return [.. versoes.Select((versao, i) =>
        {
            TextoDaNovidade texto = versao.No(portugues);
            string cabecalho = F(Titulo, versao.Versao.ToString());
            string titulo = texto.Titulo;
            // Only the first section in the given order is marked as new.
            bool nova = i == 0;
            IReadOnlyList<LinhaDasNovidades> linhas = [.. texto.Itens.Select(item =>
                new LinhaDasNovidades(item.Destaque is { } d ? d + " " : string.Empty, item.Texto))];
            return new SecaoDasNovidades(cabecalho, titulo, nova, linhas);
        })];
    }

    /// <summary>Cada frase desta janela com o que pôr no lugar dela em inglês.</summary>
    public static IReadOnlyList<Frase> Todas { get; } =
    [
        new Frase("",
            TituloDaJanela, "What’s new in Obvevo"),
        new Frase("", Titulo, "What’s new in %s"),
        new Frase("",
            Entendi, "Got it"),
        new Frase("",
            VerTodas, "See all release notes"),
    ];

    /// <summary>
    /// Built from Todas when the class initializes. Static fields initialize in textual order, so
    /// Todas must stay above this line or it is still null here. ToDictionary throws if two phrases
    /// share a Portuguese text.
    /// </summary>
    private static readonly Dictionary<string, string> Ingles =
        Todas.ToDictionary(f => f.Pt, f => f.En, StringComparer.Ordinal);
}
