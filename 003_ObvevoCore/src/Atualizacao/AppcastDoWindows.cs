using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>
/// O feed do Sparkle para o Windows: só entram itens do próprio sistema, com
/// <c>sparkle:edSignature</c>, versão x.y.z, instalador .exe em https no mesmo host do feed
/// e tamanho dentro do teto.
/// </summary>
public static class AppcastDoWindows
{
    /// <summary>O endereço padrão do feed.</summary>
    public static readonly Uri EnderecoPadrao = new(
        "https://updates.example/download/appcast-windows.xml");

    /// <summary>
    /// Elements and attributes match by namespace URI, so the prefix used in the feed does not
    /// matter.
    /// </summary>
    private static readonly XNamespace Sparkle =
        "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>
    /// This holds the same text as Sparkle above; both must change together.
    /// </summary>
    public const string NamespaceDoSparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>O teto, em caracteres, do feed que se aceita ler.</summary>
    public const long TetoDoFeed = 1024 * 1024;

    /// <summary>O teto do instalador que o feed pode mandar baixar.</summary>
    public const long TetoDoArquivo = 256 * 1024 * 1024;

    /// <summary>
    /// Lê o appcast sem DTD nem resolvedor externo; devolve <c>null</c> se o feed não é
    /// XML ou não tem rss/channel, e os itens aceitos nos demais casos.
    /// </summary>
    public static IReadOnlyList<ItemDoAppcast> Ler(string xml, Uri feed)
    {
        XDocument doc;
        try
        {
            // A DOCTYPE or a feed over TetoDoFeed characters raises XmlException. That lands in
            // the catch below, so the whole feed is read as failed.
            var configuracao = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = TetoDoFeed,
            };
            using var leitor = XmlReader.Create(new StringReader(xml), configuracao);
            doc = XDocument.Load(leitor);
        }
        catch (XmlException e)
        {
            Diagnostico.Escrever("atualização: o feed não é XML (" + e.Message + ")");
            return null;
        }

        var raiz = doc.Root;
        // The root is matched by local name only. channel must have no namespace.
        var canal = raiz?.Name.LocalName == "rss" ? raiz.Element("channel") : null;
        if (canal == null)
        {
            Diagnostico.Escrever("atualização: o feed não tem rss/channel");
            return null;
        }

        var itens = new List<ItemDoAppcast>();
        foreach (var item in canal.Elements("item"))
        {
            // A refused item is logged and skipped without failing the feed. If no item is
            // accepted, the result is an empty list, not null.
            var aceito = LerItem(item, feed, out var motivo);
            if (aceito != null) itens.Add(aceito);
            else Diagnostico.Escrever("atualização: item \"" + (string)item.Element("title")
                + "\" recusado: " + motivo);
        }
        return itens;
    }

    /// <summary>
    /// O desfecho da busca e o item escolhido: o mais novo que se instala neste sistema, ou,
    /// se nenhum se instala, o mais novo de todos. "Mais novo" é a versão de marketing.
    /// </summary>
    public static (DesfechoDaBusca, ItemDoAppcast) Escolher(
        IReadOnlyList<ItemDoAppcast> itens, VersaoDeMarketing atual, Version sistema)
    {
        // Null means the feed could not be read. An empty list instead ends as EstaAtualizado.
        if (itens == null) return (DesfechoDaBusca.Falhou, null);
        var deste = Normalizar(sistema);

        var maisNovos = itens.Where(i => i.Versao > atual).ToList();
        // Revision is dropped and a missing build counts as 0. A minimum of "10.0" compares as
        // 10.0.0, and 10.0.19045 is below 10.0.22000.
        var instalavel = maisNovos.Where(i => Normalizar(i.SistemaMinimo) <= deste)
            .MaxBy(i => i.Versao);
        if (instalavel != null) return (DesfechoDaBusca.VersaoNova, instalavel);

        // Nothing newer is installable here, so the newest of all is returned with SistemaAntigo.
        var maisNovo = maisNovos.MaxBy(i => i.Versao);
        return maisNovo == null
            ? (DesfechoDaBusca.EstaAtualizado, null)
            : (DesfechoDaBusca.SistemaAntigo, maisNovo);
    }

    /// <summary>
    /// O endereço só é aceito se for absoluto, em https na porta padrão, sem usuário e senha
    /// e no mesmo host do feed.
    /// </summary>
    public static bool EnderecoAceito(Uri endereco, Uri feed) =>
        endereco is { IsAbsoluteUri: true }
        && endereco.Scheme == Uri.UriSchemeHttps && endereco.IsDefaultPort
        && string.IsNullOrEmpty(endereco.UserInfo)
        && string.Equals(endereco.IdnHost, feed.IdnHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A versão como é comparada: maior, menor e build, este nunca negativo.
    /// </summary>
    public static Version Normalizar(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0));

    private static ItemDoAppcast LerItem(XElement item, Uri feed, out string motivo)
    {
        var enclo = item.Element("enclosure");
        if (enclo == null) { motivo = "sem enclosure"; return null; }

        // Sem sparkle:os o item vale; com ele, só "windows".
        var so = (string)enclo.Attribute(Sparkle + "os");
        // sparkle:os is compared trimmed and case-insensitive, so " Windows " is accepted.
        if (so != null && !string.Equals(so.Trim(), "windows", StringComparison.OrdinalIgnoreCase))
        { motivo = "de outro sistema (" + so + ")"; return null; }

        var assinatura = ((string)enclo.Attribute(Sparkle + "edSignature"))?.Trim();
        if (string.IsNullOrEmpty(assinatura))
        { motivo = "sem sparkle:edSignature"; return null; }
        if (!AssinaturaDaAtualizacao.TemFormatoDeAssinatura(assinatura))
        { motivo = "sparkle:edSignature não é uma assinatura Ed25519 em base64"; return null; }

        // sparkle:version on the item wins, then the one on the enclosure, then
        // shortVersionString.
        var versao = (string)item.Element(Sparkle + "version")
            ?? (string)enclo.Attribute(Sparkle + "version")
            ?? (string)item.Element(Sparkle + "shortVersionString");
        if (!LerVersao(versao?.Trim(), out var deMarketing))
        {
            motivo = "sparkle:version não é x.y.z (" + (versao?.Trim() ?? "ausente") + ")";
            return null;
        }

        if (!Uri.TryCreate(((string)enclo.Attribute("url"))?.Trim(), UriKind.Absolute, out var url)
            || !EnderecoAceito(url, feed))
        { motivo = "endereço fora de https://" + feed.Host + "/ (" + (string)enclo.Attribute("url") + ")"; return null; }
        // Only the path is checked, so a query string after ".exe" does not matter.
        if (!url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        { motivo = "o arquivo não é um .exe (" + url.AbsolutePath + ")"; return null; }

        // NumberStyles.None refuses a sign, spaces and separators, so "+5" and " 5" fail.
        if (!long.TryParse((string)enclo.Attribute("length"), NumberStyles.None,
            CultureInfo.InvariantCulture, out var tamanho) || tamanho <= 0 || tamanho > TetoDoArquivo)
        { motivo = "length ausente ou fora do teto (" + (string)enclo.Attribute("length") + ")"; return null; }

        // Without a minimum, every system qualifies.
        var minimo = new Version(0, 0, 0);
        var texto = (string)item.Element(Sparkle + "minimumSystemVersion");
        if (texto != null)
        {
            if (!System.Version.TryParse(texto.Trim(), out var lida))
            { motivo = "sparkle:minimumSystemVersion ilegível (" + texto + ")"; return null; }
            minimo = lida;
        }

        motivo = string.Empty;
        return new ItemDoAppcast(deMarketing, minimo, url, tamanho, assinatura);
    }

    /// <summary>
    /// Só três partes, e só dígitos e pontos.
    /// </summary>
    private static bool LerVersao(string texto, out VersaoDeMarketing versao)
    {
        versao = default;
        if (texto == null || texto.Split('.').Length != 3 || !texto.All(c => char.IsAsciiDigit(c) || c == '.'))
            return false;
        return VersaoDeMarketing.TentarLer(texto, out versao);
    }
}
