using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Novidades;

/// <summary>
/// Lê o arquivo de novidades — a cópia publicada no site e a cópia que já vem dentro do
/// instalador (<c>Obvevo.Novidades.windows.json</c>).
/// </summary>
/// <remarks>
/// Qualquer coisa fora do esperado é descartada: o que sobra pode aparecer, o resto nunca
/// derruba o popup.
/// </remarks>
public static class ArquivoDeNovidades
{
    /// <summary>A plataforma desta edição.</summary>
    public const string Plataforma = "windows";

    /// <summary>O recurso embutido do build desta edição, que pode estar mais velho do que o site.</summary>
    public const string RecursoEmbutido = "Obvevo.Novidades." + Plataforma + ".json";

    /// <summary>
    /// O texto em <paramref name="json"/>, ou <c>null</c> se ele estiver quebrado, numa estrutura
    /// não prevista ou de outra plataforma. Versões com número que o app não entende ficam só de
    /// fora.
    /// </summary>
    public static IReadOnlyList<NovidadeDaVersao>? Ler(string json, string plataforma = Plataforma)
    {
        Arquivo? arquivo;
        try
        {
            arquivo = JsonSerializer.Deserialize<Arquivo>(json);
        }
        catch (JsonException erro)
        {
            Diagnostico.Escrever($"novidades: arquivo ilegível ({erro.Message})");
            return null;
        }

        // A JSON null or a missing "versoes" key gives null, while an empty array gives an empty
        // list.
        if (arquivo?.Versoes == null)
        {
            return null;
        }

        // Ordinal, so "Windows" does not match "windows"; a file for another edition is rejected
        // whole rather than partly used.
        if (!string.Equals(arquivo.Plataforma, plataforma, StringComparison.Ordinal))
        {
            Diagnostico.Escrever($"novidades: arquivo de outra plataforma ({arquivo.Plataforma})");
            return null;
        }

        var versoes = new List<NovidadeDaVersao>(arquivo.Versoes.Count);
        foreach (var entrada in arquivo.Versoes)
        {
            // Null array entries and versions that fail to parse are skipped one by one; the rest
            // of the file still counts.
            if (entrada is null || !VersaoDeMarketing.TentarLer(entrada.Versao, out var versao))
            {
                continue;
            }

            var pt = Converter(entrada.Pt);
            var en = Converter(entrada.En);
            if (pt is null || en is null)
            {
                continue; // uma língua só não serve: o popup sabe mostrar as duas ou nenhuma
            }

            versoes.Add(new NovidadeDaVersao(versao, pt, en));
        }

        return versoes;
    }

    /// <summary>A cópia embutida neste build, ou <c>null</c> se o recurso não está no assembly.</summary>
    public static IReadOnlyList<NovidadeDaVersao>? LerEmbutida()
    {
        // The name must match the manifest resource name exactly, or this returns null.
        using var fluxo = typeof(ArquivoDeNovidades).Assembly.GetManifestResourceStream(RecursoEmbutido);
        if (fluxo is null)
        {
            Diagnostico.Escrever("novidades: a cópia embutida não está no build");
            return null;
        }

        using var leitor = new StreamReader(fluxo);
        return Ler(leitor.ReadToEnd());
    }

    private static TextoDaNovidade? Converter(Texto? texto)
    {
        if (texto?.Itens is null)
        {
            return null;
        }

        // Items with blank text are dropped; a blank highlight becomes null, and both strings are
        // trimmed.
        var itens = texto.Itens
            .Where(i => !string.IsNullOrWhiteSpace(i?.Texto))
            .Select(i => new ItemDaNovidade(
                string.IsNullOrWhiteSpace(i.Destaque) ? null : i.Destaque!.Trim(),
                i.Texto!.Trim()))
            .ToList();

        // A language whose items were all dropped counts as missing, which drops the whole
        // version; a missing title becomes "".
        return itens.Count == 0 ? null : new TextoDaNovidade(texto.Titulo?.Trim() ?? "", itens);
    }

    private sealed record Arquivo(
        [property: JsonPropertyName("plataforma")] string? Plataforma,
        [property: JsonPropertyName("versoes")] List<Entrada>? Versoes);

    private sealed record Entrada(
        [property: JsonPropertyName("versao")] string? Versao,
        [property: JsonPropertyName("pt")] Texto? Pt,
        [property: JsonPropertyName("en")] Texto? En);

    private sealed record Texto(
        [property: JsonPropertyName("titulo")] string? Titulo,
        [property: JsonPropertyName("itens")] List<Item>? Itens);

    private sealed record Item(
        [property: JsonPropertyName("destaque")] string? Destaque,
        [property: JsonPropertyName("texto")] string? Texto);
}
