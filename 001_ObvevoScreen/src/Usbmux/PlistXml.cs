/*
 * Converts between plain .NET values and the XML property lists that usbmux exchanges. Escrever
 * writes the XML declaration by hand, then the DOCTYPE and <plist version="1.0"> around a
 * recursive EscreverValor. Ler strips trailing NULs and whitespace, rejects binary input, steps
 * inside the <plist> root and hands its first child to LerValor, which recurses through dict and
 * array while counting depth. XmlException is rethrown as FormatException. Values come back as
 * long, double, bool, string, byte[], DateTimeOffset, List<object?> or an ordinal Dictionary.
 */
using System.Globalization;
using System.Xml;

namespace Obvevo.Screen.Usbmux;

// o plist do usbmux no formato em que a gente lê e devolve: XML. o binário
// (bplist) é rejeitado de propósito. não processa dtd e aceita o {} e o []
// vazios.
//
// o formato é dict/key/string/integer/real/data/date/true/false/array, com o
// DOCTYPE com os identificadores que a Apple usa. o que estiver fora desse
// encaixe é um FormatException, nunca um valor no lugar errado
public static class PlistXml
{
    // quantos níveis de <dict>/<array> o leitor aceita
    public const int ProfundidadeMaxima = 16;

    private const string IdPublico = "-//Apple//DTD PLIST 1.0//EN";
    private const string IdDoSistema = "http://www.apple.com/DTDs/PropertyList-1.0.dtd";

    public static byte[] Escrever(IReadOnlyDictionary<string, object?> dicionario)
    {
        var memoria = new MemoryStream();
        // The declaration is written raw and OmitXmlDeclaration is set, so the header is exactly
        // this line. UTF8Encoding(false) keeps a BOM from appearing after it.
        memoria.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"u8);
        var ajustes = new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false),
            OmitXmlDeclaration = true,
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\n",
        };
        // Disposing the writer flushes its buffered XML into memoria before the trailing newline
        // is appended. CloseOutput defaults to false, so memoria stays writable afterwards.
        using (var x = XmlWriter.Create(memoria, ajustes))
        {
            x.WriteDocType("plist", IdPublico, IdDoSistema, null);
            x.WriteStartElement("plist");
            x.WriteAttributeString("version", "1.0");
            EscreverValor(x, dicionario);
            x.WriteEndElement();
        }
        memoria.WriteByte((byte)'\n');
        return memoria.ToArray();
    }

    // o topo da mensagem é sempre um dicionário
    public static Dictionary<string, object?> LerDicionario(ReadOnlySpan<byte> xml) =>
        Ler(xml) as Dictionary<string, object?>
        ?? throw new FormatException("o plist do usbmux não é um dicionário");

    public static object? Ler(ReadOnlySpan<byte> xml)
    {
        // tira \0 e espaços do fim, do jeito que alguns clientes mandam
        while (!xml.IsEmpty && (xml[^1] == 0 || xml[^1] is 9 or 10 or 13 or 32))
            xml = xml[..^1];

        if (xml.StartsWith("bplist"u8))
            throw new FormatException("o usbmux respondeu em plist binário (bplist), e só o XML é lido");

        var configuracao = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
        };

        try
        {
            using var entrada = new MemoryStream(xml.ToArray());
            using var x = XmlReader.Create(entrada, configuracao);
            // MoveToContent skips the declaration and the DOCTYPE to land on the root element.
            x.MoveToContent();
            if (x.NodeType != XmlNodeType.Element || x.LocalName != "plist")
                throw new FormatException($"o usbmux respondeu sem <plist> (veio <{x.LocalName}>)");
            // A self-closing <plist/> holds no value, so it is rejected before Read moves past the
            // root.
            if (x.IsEmptyElement) throw new FormatException("<plist> vazio");
            // Read plus MoveToContent leave the reader on the first child's start tag, which is
            // the state LerValor expects.
            x.Read();
            x.MoveToContent();
            return LerValor(x, 0);
        }
        catch (XmlException error)
        {
            throw new FormatException($"plist ilegível: {error.Message}", error);
        }
    }

    /// <summary>
    /// Expects the reader on a value's start tag and leaves it just past that value's end. This is
    /// what lets the dict and array loops call it again and again. nivel counts the containers that
    /// enclose the value.
    /// </summary>
    private static object? LerValor(XmlReader x, int nivel)
    {
        if (x.NodeType != XmlNodeType.Element)
            throw new FormatException($"esperava um valor do plist, veio {x.NodeType}");
        // Only containers are limited. The root is level 0, so a dict or array at level 16 throws,
        // while a scalar at that level still parses; 16 nested container levels are accepted.
        if ((x.LocalName is "dict" or "array") && nivel >= ProfundidadeMaxima)
            throw new FormatException($"plist do usbmux fundo demais (mais de {ProfundidadeMaxima} níveis de <dict>/<array>)");

        switch (x.LocalName)
        {
            case "dict":
            {
                var dicionario = new Dictionary<string, object?>(StringComparer.Ordinal);
                if (x.IsEmptyElement) { x.Read(); return dicionario; }
                x.Read();
                // The loop stops at the first non-element node, normally </dict>, which
                // ReadEndElement consumes. Text in that spot makes ReadEndElement throw, and the
                // throw surfaces as FormatException.
                while (x.MoveToContent() == XmlNodeType.Element)
                {
                    if (x.LocalName != "key")
                        throw new FormatException($"<dict> com <{x.LocalName}> no lugar de <key>");
                    // Reading the key moves past </key>. A key with no value leaves the reader on
                    // </dict>, so LerValor rejects it as a non-element. A repeated key overwrites
                    // the earlier value.
                    var chave = x.ReadElementContentAsString();
                    x.MoveToContent();
                    dicionario[chave] = LerValor(x, nivel + 1);
                }
                x.ReadEndElement();
                return dicionario;
            }
            case "array":
            {
                var lista = new List<object?>();
                if (x.IsEmptyElement) { x.Read(); return lista; }
                x.Read();
                while (x.MoveToContent() == XmlNodeType.Element)
                    lista.Add(LerValor(x, nivel + 1));
                x.ReadEndElement();
                return lista;
            }
            case "string":
                return x.IsEmptyElement ? Pular(x, "") : x.ReadElementContentAsString();
            case "integer":
            {
                var texto = x.ReadElementContentAsString().Trim();
                // Signed long is tried first. Values above long.MaxValue but within ulong are kept
                // as their bit pattern, so 18446744073709551615 comes back as -1.
                // NumberStyles.None refuses a sign on that second try.
                if (long.TryParse(texto, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var com))
                    return com;
                if (ulong.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out var sem))
                    return (long)sem;
                throw new FormatException($"<integer> ilegível: {texto}");
            }
            case "real":
            {
                var texto = x.ReadElementContentAsString().Trim();
                if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
                    throw new FormatException($"<real> ilegível: {texto}");
                return real;
            }
            case "true": return Pular(x, true);
            case "false": return Pular(x, false);
            case "data":
            {
                // All whitespace, including the line breaks of wrapped base64, is removed before
                // decoding. Invalid base64 throws FormatException from Convert.
                var base64 = x.IsEmptyElement ? (string)Pular(x, "")! : x.ReadElementContentAsString();
                return Convert.FromBase64String(new string(base64.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            }
            case "date":
                // A malformed date throws FormatException straight from Parse. A date without an
                // offset takes the local one.
                return DateTimeOffset.Parse(x.ReadElementContentAsString().Trim(), CultureInfo.InvariantCulture);
            default:
                throw new FormatException($"tipo de plist desconhecido: <{x.LocalName}>");
        }
    }

    /// <summary>
    /// Consumes an element whose content is irrelevant and returns the fixed value. For a
    /// self-closing tag Read is enough; otherwise Skip moves past the matching end tag.
    /// </summary>
    private static object? Pular(XmlReader x, object? valor)
    {
        if (x.IsEmptyElement) x.Read(); else x.Skip();
        return valor;
    }

    /// <summary>
    /// Null, float, sbyte and DateTimeOffset reach the default and throw. Collections of value
    /// types such as List&lt;int&gt; are not IEnumerable&lt;object?&gt; under covariance, so they
    /// throw too; byte[] has its own data case.
    /// </summary>
    private static void EscreverValor(XmlWriter x, object? valor)
    {
        switch (valor)
        {
            case string texto: x.WriteElementString("string", texto); return;
            case bool booleano: x.WriteStartElement(booleano ? "true" : "false"); x.WriteEndElement(); return;
            // Narrower integers all go through long, so a byte 255 and an int 255 both write
            // <integer>255</integer>. ulong has its own case because Convert.ToInt64 overflows
            // above long.MaxValue.
            case int or long or uint or ushort or short or byte:
                x.WriteElementString("integer", Convert.ToInt64(valor, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                return;
            case ulong semSinal: x.WriteElementString("integer", semSinal.ToString(CultureInfo.InvariantCulture)); return;
            // The "R" format keeps enough digits for the reader's double.TryParse to recover the
            // same value.
            case double ponto: x.WriteElementString("real", ponto.ToString("R", CultureInfo.InvariantCulture)); return;
            case byte[] dados: x.WriteElementString("data", Convert.ToBase64String(dados)); return;
            case IReadOnlyDictionary<string, object?> dicionario:
                x.WriteStartElement("dict");
                foreach (var (chave, valorInterno) in dicionario)
                {
                    x.WriteElementString("key", chave);
                    EscreverValor(x, valorInterno);
                }
                x.WriteEndElement();
                return;
            case IEnumerable<object?> lista:
                x.WriteStartElement("array");
                foreach (var itemInterno in lista) EscreverValor(x, itemInterno);
                x.WriteEndElement();
                return;
            default:
                throw new ArgumentException($"tipo sem plist: {valor?.GetType().Name ?? "null"}", nameof(valor));
        }
    }
}
