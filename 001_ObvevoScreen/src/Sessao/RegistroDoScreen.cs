using Obvevo.Core;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// O log do Screen: um arquivo <c>screen-*.log</c> por execução, na pasta dos logs, com a hora na
/// frente de cada linha. As linhas comuns também saem pelo evento <see cref="Linha"/>; os resumos
/// de sessão, pelo eco, quando há um.
/// </summary>
public sealed class RegistroDoScreen
{
    private readonly Lock _trava = new();
    private readonly string _arquivo;
    private readonly TextWriter? _eco;

    public RegistroDoScreen(string pasta, TextWriter? eco = null)
    {
        _arquivo = Path.Combine(pasta, $"screen-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        _eco = eco;
    }

    /// <summary>A pasta dos logs do Screen (e dos CSVs por quadro).</summary>
    public static string PastaPadrao => Path.Combine(PastaDeDados.Local, "Obvevo", "screen");

    public event Action<string>? Linha;

    public void Registrar(string linha)
    {
        Escrever(linha);
        Linha?.Invoke(linha);
    }

    /// <summary>A linha de resumo da sessão: vai ao arquivo e ao eco, não ao evento.</summary>
    public void RegistrarResumo(string linha)
    {
        Escrever(linha);
        _eco?.WriteLine(linha);
    }

    private void Escrever(string linha)
    {
        using (_trava.EnterScope())
        {
            // A disk failure never reaches whoever logs.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
                File.AppendAllText(_arquivo, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {linha}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
