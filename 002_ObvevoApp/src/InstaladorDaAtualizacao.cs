using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;

namespace Obvevo.App;

/// <summary>
/// A passagem do app que se substitui para o instalador de uma versão nova.
/// Para o instalador começar a trocar arquivos, o próprio app tem que ter saído
/// — a memória do <c>.exe</c> atual trava os arquivos que a troca mexe. O
/// instalador então espera por ele sair (<c>/ESPERAR</c> no script) antes de
/// copiar qualquer coisa.
/// </summary>
/// <remarks>
/// Espelho do <c>InstalarAtualizacao</c> de <c>frontend/tauri/src-tauri/main.js</c>:
/// os mesmos argumentos, de propósito — o endpoint de atualização não muda de
/// lado por causa da troca de casca (ver <c>roadmap/desktop-nativo.md</c>).
/// </remarks>
public static class InstaladorDaAtualizacao
{
    /// <summary>Os argumentos do instalador, na ordem em que ele os recebe.</summary>
    /// <param name="reabrir">
    /// Se o instalador sobe o Obvevo outra vez quando acaba. Atualização, em
    /// regra; instalação manual, não. Sai no mesmo lance que o log, porque os dois
    /// dizem respeito à passagem do app e de nada mais.
    /// </param>
    public static IReadOnlyList<string> Argumentos(int pid, string log, bool reabrir = true)
    {
        // The three quiet switches always come first, then the optional reopen flag, then the wait
        // and the log, so each argument sits at a fixed, testable position.
        var argumentos = new List<string>
        {
            // Instalador do Inno Setup: sem nada escrito e sem janela; só "Concluir".
            "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
        };
        // Reopening is opt-in per call: the default is true, and a caller that passes false gets
        // an installer that exits without starting the app again.
        if (reabrir)
        {
            argumentos.Add(Reabrir);
        }
        // Invariant culture keeps the pid as plain digits whatever the user's locale; pid 4812
        // becomes "/ESPERAR=4812".
        argumentos.Add($"{Esperar}={pid.ToString(CultureInfo.InvariantCulture)}");
        // No quotes are added here: each ArgumentList entry is quoted as a whole when the process
        // starts, so a log path with spaces stays one argument.
        argumentos.Add($"/LOG={log}");
        return argumentos;
    }

    /// <summary>Pede ao instalador que reabra o app quando acabar.</summary>
    public const string Reabrir = "/REABRIR";

    /// <summary>Pede ao instalador que espere o processo indicado sair antes de copiar.</summary>
    public const string Esperar = "/ESPERAR";

    /// <summary>
    /// Monta o pedido, sem disparar. Separado de <see cref="Lancar"/> porque
    /// <c>ProcessStartInfo</c> não executa nada ao ser preenchido — o teste pode
    /// conferir os argumentos de um instalador que não existe.
    /// </summary>
    /// <remarks>
    /// <c>ArgumentList</c>, e não string única: cada argumento o Windows recebe
    /// como veio, sem passar por costura de aspas (ver .NET, "Parsing C++ command-line
    /// arguments"). Resolve o ponto que
    /// <c>backend/core/domain/updates/instalar_windows.py</c> só contorna com
    /// <c>_ARGUMENTO_WINDOWS</c> e <c>_executavel</c>.
    /// </remarks>
    public static ProcessStartInfo Pedido(string setup, int pid, string log, bool reabrir = true)
    {
        // Shell execution is off so the installer starts directly as a child, receiving the
        // ArgumentList entries unchanged.
        var pedido = new ProcessStartInfo(setup)
        {
            UseShellExecute = false,
            // O instalador do Inno Setup olha o próprio local atrás de dados anexos;
            // herdar o diretório de trabalho do Obvevo faria ele olhar no lugar
            // errado e não achar o arquivo da atualização.
            WorkingDirectory = Path.GetDirectoryName(setup) ?? string.Empty,
        };
        foreach (var argumento in Argumentos(pid, log, reabrir))
        {
            pedido.ArgumentList.Add(argumento);
        }
        return pedido;
    }

    /// <summary>
    /// Nulo se o instalador subiu; uma mensagem para o diagnóstico se não.
    /// </summary>
    public static string? Lancar(string setup, string log, bool reabrir = true)
    {
        // Elsewhere nothing is started, and the caller gets a message instead of an exception.
        if (!OperatingSystem.IsWindows())
        {
            return "atualização: o instalador só roda no Windows";
        }
        try
        {
            // This process's own pid goes into the wait switch, so after a null return the caller
            // has to exit before the installer will copy anything. Disposing the handle does not
            // stop the installer.
            using var processo = Process.Start(Pedido(setup, Environment.ProcessId, log, reabrir));
            return processo is null ? "atualização: o Windows não abriu o instalador" : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only failures to start are turned into a message; any other exception still
            // propagates.
            return $"atualização: não abriu o instalador: {ex.Message}";
        }
    }
}
