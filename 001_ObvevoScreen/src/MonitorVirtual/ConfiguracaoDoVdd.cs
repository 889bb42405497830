using System.Xml;
using System.Xml.Linq;

namespace Obvevo.Screen.MonitorVirtual;

/// <summary>
/// O <c>vdd_settings.xml</c> que o driver lê: um monitor, 60 Hz, e as resoluções com a do tablet
/// na frente (a preferida), depois as dos tablets de antes e as comuns.
/// </summary>
public static class ConfiguracaoDoVdd
{
    public const int Hz = 60;

    /// <summary>As resoluções que ficam sempre na lista, com ou sem tablet.</summary>
    private static readonly TamanhoDoTablet[] Comuns = [new(1920, 1080), new(2560, 1440), new(3840, 2160)];

    /// <summary>
    /// A lista, sem repetidos: o tablet (quando plausível), os de antes e as comuns. A primeira é a
    /// preferida, e a lista nunca fica vazia.
    /// </summary>
    public static IReadOnlyList<TamanhoDoTablet> Resolucoes(TamanhoDoTablet? tablet, IReadOnlyList<TamanhoDoTablet> manter)
    {
        var lista = new List<TamanhoDoTablet>();
        if (tablet is { Plausivel: true } t) lista.Add(t);
        foreach (var r in manter.Concat(Comuns))
            if (!lista.Contains(r)) lista.Add(r);
        return lista;
    }

    public static string Gerar(TamanhoDoTablet? tablet, IReadOnlyList<TamanhoDoTablet> manter)
    {
        var documento = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("vdd_settings",
                new XElement("monitors", new XElement("count", 1)),
                new XElement("gpu", new XElement("friendlyname", "default")),
                new XElement("global", new XElement("g_refresh_rate", Hz)),
                new XElement("resolutions", Resolucoes(tablet, manter).Select(r =>
                    new XElement("resolution",
                        new XElement("width", r.Largura),
                        new XElement("height", r.Altura),
                        new XElement("refresh_rate", Hz))))));
        return documento.Declaration + Environment.NewLine + documento;
    }

    /// <summary>
    /// As resoluções de tablets que uma configuração já gravada traz: as da lista que não são das
    /// comuns. Sem configuração, ou ilegível, nenhuma.
    /// </summary>
    public static IReadOnlyList<TamanhoDoTablet> TabletsDe(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return [];
        try
        {
            return [.. XDocument.Parse(xml).Descendants("resolution")
                .Select(r => new TamanhoDoTablet((int?)r.Element("width") ?? 0, (int?)r.Element("height") ?? 0))
                .Where(r => r.Plausivel && !Comuns.Contains(r))
                .Distinct()];
        }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            return [];
        }
    }
}
