namespace Obvevo.Core;

/// <summary>
/// O arquivo de diagnóstico do app: uma linha por acontecimento, com a hora na frente.
/// Antes de <see cref="Iniciar"/> nada é gravado; o app guarda essas linhas e as passa depois.
/// </summary>
public static class Diagnostico
{
    private static readonly Lock Trava = new();
    private static string? _caminho;

    /// <summary>Onde o log mora: a pasta de dados local do app.</summary>
    public static string DefaultPath => Path.Combine(PastaDeDados.Local, "Obvevo", "diagnostico.log");

    /// <summary>Abre o log em <paramref name="caminho"/> (ou no padrão) e anota a versão que arrancou.</summary>
    public static void Iniciar(string versao, string? caminho)
    {
        lock (Trava)
            _caminho = caminho ?? DefaultPath;
        Escrever($"Obvevo {versao} · {Environment.OSVersion}");
    }

    /// <summary>Acrescenta uma linha; uma falha do disco não derruba quem escreve.</summary>
    public static void Escrever(string linha)
    {
        lock (Trava)
        {
            if (_caminho is null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_caminho)!);
                File.AppendAllText(_caminho, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {linha}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
