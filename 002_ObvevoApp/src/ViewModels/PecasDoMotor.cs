using Obvevo.Core;
using Obvevo.Core.Screen;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen;
using Obvevo.Screen.Display;
using Obvevo.Screen.Integracao;
using Obvevo.Screen.Input;
using Obvevo.Screen.Sessao;
using Obvevo.Screen.Video;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Onde, no PC que abriga a janela, o catálogo pega os nomes dos monitores, a foto do
/// que está na tela, o teclado e o mouse, o que o aparelho aceita, o diagnóstico, a
/// pasta das gravações, o ambiente do PC e a saída até ele.
/// </summary>
internal sealed class PecasDoMotor
{
    /// <summary>
    /// Read by MonitoresDaEscolha, which takes the other monitors from it and records which one
    /// each session shows.
    /// </summary>
    public required FonteDeMonitor Fonte { get; init; }

    /// <summary>A fábrica do vídeo de cada sessão.</summary>
    public required IFabricaDeVideo Video { get; init; }

    /// <summary>Por onde os toques do aparelho viram mouse no PC.</summary>
    public required IInputInjector Injetor { get; init; }

    /// <summary>O ambiente do PC em que o motor roda.</summary>
    public required IAmbienteDoPc Ambiente { get; init; }

    /// <summary>Os avisos desta sessão, e o que eles contam no diagnóstico.</summary>
    public required RegistroDoScreen Registro { get; init; }

    /// <summary>Quais codificadores este Windows põe na mesa.</summary>
    public required Func<(IReadOnlyList<string> Hardware, IReadOnlyList<string> Software)> Codificadores { get; init; }

    /// <summary>
    /// A pasta aonde o zip do "Gerar e mandar para os devs" vai parar: o Downloads do
    /// usuário, Desktop se Downloads não estiver lá.
    /// </summary>
    public required Func<string> PastaDoDiagnostico { get; init; }

    /// <summary>A pasta dos logs.</summary>
    public string PastaDosLogs { get; init; }

    /// <summary>
    /// May be null. DoWindows fills it with RetomadasPersistidas.CaminhoPadrao.
    /// </summary>
    public string? ArquivoDeRetomadas { get; init; }

    /// <summary>
    /// Builds the cable from a yes/no question and a text sink. DoWindows uses
    /// CaboUsbmuxDoMotor.Criar.
    /// </summary>
    public Func<Func<bool>, Action<string>, ICaboDoMotor> Cabo { get; init; }

    /// <summary>
    /// The system clock unless set otherwise.
    /// </summary>
    public TimeProvider Relogio { get; init; } = TimeProvider.System;

    /// <summary>Para onde vai um avisinho do monitor virtual.</summary>
    public Action<string> LogDoMonitorVirtual { get; init; } = Diagnostico.Escrever;

    /// <summary>
    /// DoWindows sets the same ScreenHost.PcX64Nativo value this default already holds.
    /// </summary>
    public bool X64Nativo { get; init; } = ScreenHost.PcX64Nativo;

    /// <summary>
    /// As pecas do motor que rodam num PC com Windows, de onde este programa nasceu.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static PecasDoMotor DoWindows()
    {
        // The registry comes first, because both the video factory and the injector's diagnostics
        // write into it.
        RegistroDoScreen registro = new(RegistroDoScreen.PastaPadrao);
        InjetorDeToque injetor = new(new DestinoSendInput());
        // Touch diagnostics share the session registry, prefixed with "toque: " to tell them
        // apart.
        injetor.Diagnostico += t => registro.Registrar("toque: " + t);
        return new PecasDoMotor
        {
            Fonte = FonteDeMonitor.DoWindows(),
            Video = new FabricaDeVideoDoWindows(registro.Registrar),
            Injetor = injetor,
            Ambiente = new AmbienteWindows(),
            Registro = registro,
            Codificadores = () => CodificadorMf.Listar(),
            PastaDoDiagnostico = PastaDeDownloads,
            PastaDosLogs = RegistroDoScreen.PastaPadrao,
            ArquivoDeRetomadas = RetomadasPersistidas.CaminhoPadrao,
            X64Nativo = ScreenHost.PcX64Nativo,
            Cabo = CaboUsbmuxDoMotor.Criar,
        };
    }

    /// <summary>
    /// Builds the path from the user profile and checks that it exists on every call, since
    /// PastaDoDiagnostico is a Func. If Downloads is missing, the Desktop is used.
    /// </summary>
    private static string PastaDeDownloads()
    {
        string baixados = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(baixados)
            ? baixados
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }
}
