using Avalonia;
using Obvevo.App.Compartilhar;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App;

sealed class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Ajudante do monitor virtual: o app relança a si mesmo como NTSERVICE\TermService,
        // o único SYSTEM cuja cota de sessões RDP remotas é livre (roadmap/espelhamento.md).
        // Tem prioridade sobre o resto: nada do app sobe para ele rodar.
        if (ArgumentosDoAjudante.EAjudante(args))
        {
            // The helper returns before language, restart wait and single-instance handling, so it
            // never opens a window or hands files over.
            return AjudanteDoMonitorVirtualNoApp.Rodar(args);
        }

        // Antes de qualquer tela: a língua vale no desenho inicial (skills/i18n.md).
        IdiomaDoApp.AplicarGuardado();
        // Num reinício, espera o processo anterior sair antes de pintar e abrir a
        // conexão. O resultado da espera fica guardado para o diagnóstico.
        string? mensagemDoReinicio = ReinicioDoApp.EsperarOAnterior(args, ReinicioDoApp.Prazo);
        if (mensagemDoReinicio is not null)
        {
            // Kept in a list until the app's own log exists. The lock is needed because the share
            // callback below writes to the same list.
            lock (App.LinhasAntesDoInicio) App.LinhasAntesDoInicio.Add(mensagemDoReinicio);
        }
        IReadOnlyList<string> caminhos = InstanciaUnica.CaminhosDe(args);
        // The share-activation API needs Windows 10 build 19041. Below that, and on other systems,
        // only command-line paths count.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0))
        {
            // Quando o Windows abre o Obvevo como destino de compartilhamento,
            // os arquivos recebidos valem no lugar dos da linha de comando e vão
            // pela mesma instância única; sem arquivo nenhum, o processo termina.
            IReadOnlyList<string>? recebidos = AtivacaoDoCompartilhar.Ler(RegistrarDoCompartilhar);
            if (recebidos is not null)
            {
                App.AbertoPeloCompartilhar = true;
                if (recebidos.Count == 0)
                {
                    // A share activation that delivered nothing exits with 0 and never shows a
                    // window.
                    return 0;
                }
                caminhos = recebidos;
            }
        }

        // Instância única (o menu do Explorador do Python): invocação com
        // caminhos que chega com outra instância de pé entrega por ali e
        // termina. Sem caminhos, é uma abertura comum e a própria processa.
        if (caminhos.Count > 0 && InstanciaUnica.Entregar(caminhos))
        {
            return 0;
        }

        // Os caminhos ficam guardados para quando o app abrir.
        App.ArquivosDaLinhaDeComando = caminhos;
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Público e estático: o designer visual do Avalonia também usa este método.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static void RegistrarDoCompartilhar(string linha)
    {
        // Vai ao diagnóstico e fica com as linhas de antes do início.
        string mensagem = $"compartilhar: {linha}";
        Diagnostico.Escrever(mensagem);
        lock (App.LinhasAntesDoInicio) App.LinhasAntesDoInicio.Add(mensagem);
    }
}
