using System.IO;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Um log de processo à parte (o ajudante elevado): acrescenta linhas com a hora e o título na
/// frente ao arquivo dado. Uma falha do disco não derruba quem escreve.
/// </summary>
internal sealed class RegistroEmArquivo(string arquivo, string titulo)
{
    private readonly Lock _trava = new();

    public void Escrever(string linha)
    {
        using (_trava.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arquivo))!);
                File.AppendAllText(arquivo, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {titulo}: {linha}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
