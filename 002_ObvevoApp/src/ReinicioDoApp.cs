using System.Diagnostics;
using System.Globalization;

namespace Obvevo.App;

/// <summary>
/// Reinício do app: o processo novo recebe o pid do anterior e espera ele sair
/// antes de abrir a janela.
/// </summary>
public static class ReinicioDoApp
{
    /// <summary>Passado pelo app que sai ao que o substitui, seguido do pid dele.</summary>
    public const string Argumento = "--depois-de";

    /// <summary>Quanto o processo novo espera o anterior sair.</summary>
    public static readonly TimeSpan Prazo = TimeSpan.FromSeconds(20);

    /// <summary>O pid que o argumento entrega, ou nulo sem ele.</summary>
    public static int? PidDe(string[] args)
    {
        // Only the first occurrence counts. NumberStyles.None rejects signs and spaces, so "-5"
        // and " 12" give null, and pid 0 is refused too.
        int indice = Array.IndexOf(args, Argumento);
        return indice >= 0 && indice + 1 < args.Length
            && int.TryParse(args[indice + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
            && pid > 0
            ? pid
            : null;
    }

    /// <summary>Os argumentos do app que liga outro no lugar.</summary>
    public static string[] ArgumentosDoNovo(int pid)
        => [Argumento, pid.ToString(CultureInfo.InvariantCulture)];

    /// <summary>
    /// Bloqueia até o processo indicado no argumento sair — a tela ainda não foi
    /// aberta, então esperar aqui só adia o que o usuário ia ver de qualquer jeito.
    /// <paramref name="esperar"/> é a espera dos testes; quem chama passa nulo e
    /// vai à espera de verdade.
    /// </summary>
    public static string? EsperarOAnterior(string[] args, TimeSpan prazo,
        Func<int, TimeSpan, bool>? esperar = null)
    {
        if (PidDe(args) is not { } pid)
        {
            return null;
        }
        // Callers pass null and get the real wait; tests substitute their own.
        esperar ??= Esperar;
        return esperar(pid, prazo)
            ? $"reinício: o anterior ({pid}) saiu"
            : $"reinício: o anterior ({pid}) não saiu em {prazo.TotalSeconds:0} s; seguindo assim mesmo";
    }

    /// <summary>
    /// True quando o anterior saiu, já não existe ou o pid é de outro programa;
    /// falso se o prazo acabou com ele ainda de pé.
    /// </summary>
    private static bool Esperar(int pid, TimeSpan prazo)
    {
        try
        {
            using Process anterior = Process.GetProcessById(pid);
            using Process este = Process.GetCurrentProcess();
            // If the old process has exited and its pid was reused by another program, the names
            // differ and there is nothing to wait for.
            if (!string.Equals(anterior.ProcessName, este.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                return true;    // o pid virou outra coisa; não há o que esperar
            }
            // False once the deadline passes, 20 s with Prazo; the caller logs that and carries on
            // anyway.
            return anterior.WaitForExit(prazo);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            // A missing pid, a process that exits mid-query or access being denied are all treated
            // as "already gone", so startup is never blocked.
            return true;
        }
    }

    /// <summary>Nulo se o novo processo subiu; uma mensagem para o diagnóstico se não.</summary>
    public static string? Relancar()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return "reinício: sem o caminho do executável";
        }
        try
        {
            var pedido = new ProcessStartInfo(exe) { UseShellExecute = false };
            // Only the restart argument and this pid are passed; the current command-line
            // arguments are not forwarded to the new process.
            foreach (string argumento in ArgumentosDoNovo(Environment.ProcessId))
            {
                pedido.ArgumentList.Add(argumento);
            }
            using Process? processo = Process.Start(pedido);
            return processo is null ? "reinício: o Windows não abriu o processo novo" : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return $"reinício: não abriu o processo novo: {ex.Message}";
        }
    }
}
