/*
 * Runs the executable's elevated helper mode, which has no window. It parses the arguments, opens
 * a file log, and installs or removes the virtual monitor through AjudanteDoMonitorVirtual on the
 * Win32 system. The result comes back as a SaidaDoAjudante value, which becomes the process exit
 * code.
 */
using Obvevo.Core;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// O ajudante elevado, rodado pelo próprio executável: sem interface, instala ou remove o monitor
/// virtual e sai com o código da saída.
internal static class AjudanteDoMonitorVirtualNoApp
{
    public static int Rodar(string[] args)
    {
        var lido = ArgumentosDoAjudante.Ler(args, out var erro);
        // The log path comes from the arguments when they parse, otherwise the default diagnostics
        // path, so a parse failure is still written somewhere.
        var registro = new RegistroEmArquivo(lido?.Log ?? Diagnostico.DefaultPath, "monitor virtual (ajudante)");
        if (lido is null)
        {
            registro.Escrever($"argumentos inválidos: {erro}");     // a chamada é do próprio executável; erro nosso
            return (int)SaidaDoAjudante.SemPreparo;
        }

        SaidaDoAjudante saida;
        if (!OperatingSystem.IsWindows())
        {
            registro.Escrever("o monitor virtual só existe no Windows");
            saida = SaidaDoAjudante.Indisponivel;
        }
        else
        {
            try
            {
                var ajudante = new AjudanteDoMonitorVirtual(new SistemaDoMonitorVirtualWin32(), registro.Escrever);
                // The trailing separator is trimmed so the folder given as PastaDoCaminho carries
                // no final slash.
                var pasta = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
                // Install uses the package path from the arguments, or a "monitor-virtual" folder
                // beside the executable. Any other action removes.
                saida = lido.Acao == AcaoDoAjudante.Instalar
                    ? ajudante.Instalar(new PedidoDeInstalacao(
                        lido.Pacote ?? Path.Combine(pasta, "monitor-virtual"),
                        lido.Tablet, lido.Interativo, PastaDoCaminho: pasta))
                    : ajudante.Remover();
            }
            catch (Exception excecao)
            {
                // An unexpected exception becomes Indisponivel, so the caller gets a defined exit
                // code instead of a crash.
                registro.Escrever($"erro inesperado: {excecao}");
                saida = SaidaDoAjudante.Indisponivel;
            }
        }

        // The log pairs the exit code with the text the interface would show for it, worded by
        // action.
        var textoDeTela = lido.Acao == AcaoDoAjudante.Instalar
            ? ScreenViewModel.TextoDaCriacao(saida)
            : ScreenViewModel.TextoDaRemocao(saida);
        registro.Escrever($"saída {(int)saida} ({saida}); a interface diz: {ScreenTextos.T(textoDeTela)}");
        return (int)saida;
    }
}
