using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Obvevo.Core;
using Obvevo.Screen;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Lista de saídas de vídeo vazia: não oferece nenhuma saída e não traz janelas.
/// </summary>
public sealed class SemSaidas : ISaidasDeVideo
{
    public static SemSaidas Instancia { get; } = new SemSaidas();

    public IReadOnlyList<SaidaDeVideo> Listar() => Array.Empty<SaidaDeVideo>();

    public int TrazerJanelas(SaidaDeVideo de, SaidaDeVideo para) => 0;
}

[SupportedOSPlatform("windows")]
public sealed class MonitorVirtualDoWindows : IMonitorVirtual
{
    private readonly SistemaDoMonitorVirtualWin32 _sistema = new();
    private readonly ChamadorDoAjudante _chamador;

    public MonitorVirtualDoWindows()
    {
        _chamador = new ChamadorDoAjudante(ExecutarElevadoAsync, Diagnostico.Escrever);
    }

    public bool PodeCriarNestePc =>
        OfertaDoMonitorVirtual.PodeCriarNestePc(_sistema.Arquitetura, _sistema.ModoS);

    public EstadoDoMonitorVirtual LerEstado()
    {
        // A failed read is logged and reported as unknown state instead of reaching the caller.
        try { return OfertaDoMonitorVirtual.Estado(_sistema.LerMarca(), _sistema.DispositivosDoVdd()); }
        catch (Exception ex)
        {
            Diagnostico.Escrever($"screen: não leu o estado do monitor virtual: {ex.GetType().Name}: {ex.Message}");
            return EstadoDoMonitorVirtual.Desconhecido;
        }
    }

    public Task<SaidaDoAjudante> InstalarAsync(TamanhoDoTablet? tablet, CancellationToken ct) =>
        _chamador.InstalarAsync(tablet, Diagnostico.DefaultPath, ct);

    public Task<SaidaDoAjudante> RemoverAsync(CancellationToken ct) =>
        _chamador.RemoverAsync(Diagnostico.DefaultPath, ct);

    public Task<SaidaDoAjudante> ReconfigurarAsync(TamanhoDoTablet tablet, CancellationToken ct) =>
        _chamador.ReconfigurarAsync(tablet, Diagnostico.DefaultPath, ct);

    public int Estender() => PcDoWindows.Estender();
    public bool ProntoParaPrender()
    {
        // A failed read counts as not ready.
        try { return OfertaDoMonitorVirtual.PodePrender(_sistema.LerMarca(), _sistema.DispositivosDoVdd()); }
        catch (Exception ex)
        {
            Diagnostico.Escrever($"monitor virtual: não leu o dispositivo: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
    public ResultadoDeSoltar Soltar() => ModosDoMonitorWin32.SoltarOVdd();
    public ResultadoDeReligar Religar() => ModosDoMonitorWin32.ReligarOVdd();

    /// <summary>
    /// Lança o próprio executável com o pedido de permissão do ajudante e espera
    /// que ele termine, devolvendo o código de saída.
    /// </summary>
    private static async Task<int> ExecutarElevadoAsync(string argumentos, CancellationToken ct)
    {
        // The helper is this same executable relaunched, so without a known path there is nothing
        // to elevate.
        string programa = Environment.ProcessPath
            ?? throw new InvalidOperationException("sem o caminho do executável");
        using Process processo = Process.Start(ChamadorDoAjudante.PedidoDePermissao(programa, argumentos))
            ?? throw new InvalidOperationException("o Windows não devolveu o processo do ajudante");
        // Cancelling only ends this wait; the elevated helper keeps running and its exit code is
        // never read.
        await processo.WaitForExitAsync(ct).ConfigureAwait(false);
        return processo.ExitCode;
    }
}

/// <summary>
/// A segunda porta do executável: quem roda é o processo elevado que o painel
/// lança. Este código só traduz os argumentos, liga o arquivo de log e monta o
/// sistema do Windows. O código de saída é o contrato: 40 para argumentos
/// inválidos, 50 para falha do ajudante, com o porquê no log.
/// </summary>
internal static class AjudanteDoMonitorVirtualNoApp
{
    public static int Rodar(string[] args)
    {
        ArgumentosDoAjudante? pedido = ArgumentosDoAjudante.Ler(args, out string? erro);
        // The log opens before the arguments are checked, so even an invalid call leaves a record;
        // it uses the requested log path only when parsing succeeded.
        var registro = new RegistroEmArquivo(pedido?.Log ?? Diagnostico.DefaultPath, "monitor virtual (ajudante)");
        if (pedido is null)
        {
            registro.Escrever($"argumentos inválidos: {erro}");
            // Exit code 40 tells the panel the arguments were rejected before any work was done.
            return (int)SaidaDoAjudante.ArgumentosInvalidos;
        }
        SaidaDoAjudante saida;
        // On other platforms the helper still logs a summary and returns the failure code instead
        // of throwing.
        if (!OperatingSystem.IsWindows())
        {
            registro.Escrever("o monitor virtual só existe no Windows");
            saida = SaidaDoAjudante.FalhaNaInstalacao;
        }
        else
        {
            try
            {
                var ajudante = new AjudanteDoMonitorVirtual(new SistemaDoMonitorVirtualWin32(), registro.Escrever);
                // The trailing separator is removed before the directory is combined with the
                // package folder and passed on.
                string aqui = System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
                var pedidoDeInstalacao = new PedidoDeInstalacao(
                    pedido.Pacote ?? System.IO.Path.Combine(aqui, "monitor-virtual"),
                    pedido.Tablet,
                    pedido.Interativo,
                    aqui);
                // Any action other than install or reconfigure falls through to removal.
                saida = pedido.Acao switch
                {
                    AcaoDoAjudante.Instalar => ajudante.Instalar(pedidoDeInstalacao),
                    AcaoDoAjudante.Reconfigurar => ajudante.Reconfigurar(pedidoDeInstalacao),
                    _ => ajudante.Remover(),
                };
            }
            catch (Exception ex)
            {
                // Unexpected exceptions become a plain failure code, with the full exception kept
                // in the log.
                registro.Escrever($"erro inesperado: {ex}");
                saida = SaidaDoAjudante.FalhaNaInstalacao;
            }
        }
        // O número neutro já cabe no log, mas as palavras que mandam na tela são as da ScreenViewModel desse número.
        string resumo = pedido.Acao switch
        {
            AcaoDoAjudante.Instalar => ScreenViewModel.TextoDaCriacao(saida),
            AcaoDoAjudante.Reconfigurar => ScreenViewModel.TextoDoAjuste(saida),
            _ => ScreenViewModel.TextoDaRemocao(saida),
        };
        registro.Escrever($"saída {(int)saida} ({saida}); a interface diz: {ScreenTextos.T(resumo)}");
        return (int)saida;
    }
}
