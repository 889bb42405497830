using System.IO.Pipes;
using System.Security.Principal;

namespace Obvevo.App;

/// <summary>
/// Uma janela por usuário: quando o Explorador abre o Obvevo com a mesma
/// pergunta outra vez, entrega o arquivo à janela que já está de pé em vez de
/// subir uma segunda. Como no Python.
/// </summary>
public static class InstanciaUnica
{
    /// <summary>
    /// Must match the verb written into the context-menu command, or paths sent from the file
    /// manager would not be recognised.
    /// </summary>
    public const string Verbo = "--enviar";

    /// <summary>Por usuário: duas contas na mesma máquina não se entregam os arquivos.</summary>
    private static string NomeDoCano()
    {
        // The SID on Windows and the user name elsewhere; either way each account gets its own
        // pipe name.
        string usuario = OperatingSystem.IsWindows()
            ? WindowsIdentity.GetCurrent().User?.Value ?? "anon"
            : Environment.UserName;
        return $"Obvevo-{usuario}";
    }

    /// <summary>Os caminhos depois de <see cref="Verbo"/>; vazio se a pergunta não é essa.</summary>
    public static IReadOnlyList<string> CaminhosDe(string[] args)
    {
        // Only the first occurrence of the verb counts, and anything before it is ignored.
        int indice = Array.IndexOf(args, Verbo);
        if (indice < 0)
        {
            return Array.Empty<string>();
        }
        var caminhos = new List<string>();
        for (int posicao = indice + 1; posicao < args.Length; posicao++)
        {
            // O argumento do reinício pode vir junto com os caminhos.
            if (args[posicao] == ReinicioDoApp.Argumento)
            {
                posicao++;    // o valor que segue é o pid, não um caminho
            }
            else if (!args[posicao].StartsWith('-'))
            {
                // Any other argument starting with '-' is dropped, so a path that itself begins
                // with '-' is never delivered.
                caminhos.Add(args[posicao]);
            }
        }
        return caminhos;
    }

    /// <summary>
    /// True se alguém recebeu os arquivos; falso se não há ninguém (este processo
    /// pode seguir como o único que existe).
    /// </summary>
    public static bool Entregar(IReadOnlyList<string> caminhos)
    {
        if (caminhos.Count == 0)
        {
            return false;
        }
        try
        {
            using var cano = new NamedPipeClientStream(".", NomeDoCano(), PipeDirection.Out);
            // Half a second keeps a first launch, with nobody listening, from stalling noticeably
            // before the window opens.
            cano.Connect(timeout: 500);
            using var escritor = new StreamWriter(cano) { AutoFlush = true };
            foreach (string caminho in caminhos)
            {
                // One path per line, matching the listener's ReadLineAsync loop; disposing the
                // writer closes the pipe and ends that loop.
                escritor.WriteLine(caminho);
            }
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Ninguém atendeu no prazo, ou o nome não está disponível: daqui para
            // baixo esta é a única instância.
            return false;
        }
    }

    /// <summary>
    /// Fica escutando até <paramref name="ct"/> cancelar, um cliente de cada vez.
    /// </summary>
    public static void Ouvir(Action<IReadOnlyList<string>> aoReceber, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A single server instance: each client is read to the end and the pipe
                    // disposed before the next one is created.
                    using var cano = new NamedPipeServerStream(
                        NomeDoCano(), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await cano.WaitForConnectionAsync(ct);
                    using var leitura = new StreamReader(cano);
                    var caminhos = new List<string>();
                    while (await leitura.ReadLineAsync(ct) is { } linha)
                    {
                        if (linha.Length > 0)
                        {
                            caminhos.Add(linha);
                        }
                    }
                    if (caminhos.Count > 0)
                    {
                        // Runs on a thread-pool thread, not the UI thread.
                        aoReceber(caminhos);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException)
                {
                    // Um cliente morreu no meio da escrita; volta a aguardar.
                }
            }
        }, ct);
    }
}
