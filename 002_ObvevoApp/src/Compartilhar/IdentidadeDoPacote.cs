using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace Obvevo.App.Compartilhar;

/// <summary>
/// As versões do pacote de identidade: a que o MSIX ao lado traz no manifesto e a
/// que corresponde à versão do app (o pacote tem sempre quatro números).
/// </summary>
public static class IdentidadeDoPacote
{
    /// <summary>
    /// A versão do <c>Identity</c> no AppxManifest.xml de dentro do MSIX; null se o
    /// arquivo não abre ou o manifesto não diz.
    /// </summary>
    public static Version? VersaoDoMsix(string caminho)
    {
        try
        {
            using var zip = ZipFile.OpenRead(caminho);
            var manifesto = zip.GetEntry("AppxManifest.xml");
            if (manifesto is null)
            {
                return null;
            }
            using var fluxo = manifesto.Open();
            var identidade = XDocument.Load(fluxo).Root?.Element(XName.Get("Identity", "http://schemas.microsoft.com/appx/manifest/foundation/windows10"));
            return Version.TryParse(identidade?.Attribute("Version")?.Value, out var versao) ? versao : null;
        }
        catch (Exception erro) when (erro is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// A versão do app em quatro números, como o pacote a leva: "1.4.2" vira 1.4.2.0,
    /// e o que vem depois de '-' (pré-versão) não conta.
    /// </summary>
    public static Version VersaoDoPacote(string versaoDoApp)
    {
        var numeros = new int[4];
        var partes = versaoDoApp.Split('-')[0].Split('.');
        for (var i = 0; i < numeros.Length && i < partes.Length; i++)
        {
            // A part that isn't a number counts as 0.
            numeros[i] = int.TryParse(partes[i], out var n) && n >= 0 ? n : 0;
        }
        return new Version(numeros[0], numeros[1], numeros[2], numeros[3]);
    }
}
