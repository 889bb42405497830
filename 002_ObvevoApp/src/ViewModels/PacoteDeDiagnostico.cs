using System.IO;
using System.IO.Compression;
using Obvevo.Screen.Sessao;

namespace Obvevo.App.ViewModels;

/// <summary>O que entra no zip do diagnóstico.</summary>
internal sealed class FontesDoDiagnostico
{
    /// <summary>A linha do sistema: versão, Windows, arquitetura, .NET.</summary>
    public required string Sistema { get; init; }

    /// <summary>O log do Screen, onde o pacote conta o que não conseguiu juntar.</summary>
    public required RegistroDoScreen Registro { get; init; }

    /// <summary>Os logs copiados como estão; um que não existe fica de fora.</summary>
    public IReadOnlyList<string> Arquivos { get; init; } = [];

    /// <summary>Textos montados na hora, pelo nome da entrada no zip.</summary>
    public Dictionary<string, Func<string>> Secoes { get; init; } = [];
}

/// <summary>O zip do "Gerar e mandar para os devs".</summary>
internal static class PacoteDeDiagnostico
{
    /// <summary>Grava o zip em <paramref name="destino"/> e devolve o caminho dele.</summary>
    public static string Gerar(string destino, FontesDoDiagnostico fontes, DateTimeOffset agora)
    {
        Directory.CreateDirectory(destino);
        string arquivo = Path.Combine(destino, $"obvevo-diagnostico-{agora:yyyyMMdd-HHmmss}.zip");
        using ZipArchive zip = ZipFile.Open(arquivo, ZipArchiveMode.Create);

        Escrever(zip, "sistema.txt", fontes.Sistema);
        foreach (string caminho in fontes.Arquivos.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The logs are still open for appending, so they are read with shared access.
                using FileStream origem = new(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using Stream entrada = zip.CreateEntry(Path.GetFileName(caminho)).Open();
                origem.CopyTo(entrada);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                fontes.Registro.Registrar($"diagnóstico: {Path.GetFileName(caminho)} ficou de fora: {e.Message}");
            }
        }

        foreach ((string nome, Func<string> texto) in fontes.Secoes)
        {
            Escrever(zip, nome, texto());
        }
        return arquivo;
    }

    private static void Escrever(ZipArchive zip, string nome, string texto)
    {
        using StreamWriter escritor = new(zip.CreateEntry(nome).Open());
        escritor.Write(texto);
    }
}
