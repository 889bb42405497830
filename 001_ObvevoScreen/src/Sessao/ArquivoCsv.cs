/*
 * Writes a per-session CSV log of video measurements. Abrir creates the folder and file, writes
 * the header, and returns null instead of throwing on IO or permission errors. Escrever appends
 * lines under the lock, and Dispose closes the writer under the same lock.
 */
namespace Obvevo.Screen.Sessao;

using System.Text;

/// <summary>
/// O caderno de medição de vídeo, em CSV.
/// </summary>
public sealed class ArquivoCsv : IDisposable
{
    /// <summary>
    /// The lock keeps Escrever and Dispose from overlapping, so a line is never written to a writer
    /// mid-disposal.
    /// </summary>
    private readonly Lock _trava = new();
    private StreamWriter? _escritor;

    public const string Cabecalho =
        "frame_id,flags,bytes,status," +
        "t_cap_ns,t_cod_ns,t_env_ns,t_rec_cli_ns,t_fila_cli_ns,t_dec_cli_ns,t_ren_cli_ns," +
        "theta_ns,rtt_ns,cap_cod_ms,cod_rec_ms,rec_dec_ms,dec_ren_ms,total_ms";

    public string Caminho { get; }

    private ArquivoCsv(string caminho, StreamWriter escritor)
    {
        Caminho = caminho;
        _escritor = escritor;
    }

    /// <summary>Não é o caderno que derruba a sessão: se a pasta não deixar escrever, a sessão segue sem ele.</summary>
    public static ArquivoCsv? Abrir(string pasta, int sessao)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            // The name carries the session and Unix seconds, so two openings of one session within
            // the same second hit the same path and, with append false, the later one overwrites.
            var caminho = Path.Combine(pasta, $"screen-sessao-{sessao}-{DateTimeOffset.Now.ToUnixTimeSeconds()}.csv");
            StreamWriter escritor = new(caminho, append: false, Encoding.UTF8);
            escritor.WriteLine(Cabecalho);
            return new ArquivoCsv(caminho, escritor);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Escrever(string linha)
    {
        using (_trava.EnterScope())
        {
            // After Dispose the writer is null, so later lines are dropped silently.
            if (_escritor is null) return;
            _escritor.WriteLine(linha);
        }
    }

    public void Dispose()
    {
        using (_trava.EnterScope()) { _escritor?.Dispose(); _escritor = null; }
    }
}
