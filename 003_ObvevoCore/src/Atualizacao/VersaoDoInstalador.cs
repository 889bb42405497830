using System.Diagnostics;

namespace Obvevo.Core.Atualizacao;

/// <summary>A versão gravada no recurso de versão do Setup baixado.</summary>
public static class VersaoDoInstalador
{
    /// <summary>A versão do produto (ou do arquivo) do executável; nula se ele não traz uma legível.</summary>
    public static Version? Ler(string caminho)
    {
        var info = FileVersionInfo.GetVersionInfo(caminho);
        var texto = (info.ProductVersion ?? info.FileVersion)?.Split('+', '-', ' ')[0];
        return Version.TryParse(texto, out var versao) ? versao : null;
    }
}
