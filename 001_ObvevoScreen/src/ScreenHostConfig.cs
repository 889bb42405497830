using Obvevo.Core.Identity;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.Sessao;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Obvevo.Screen;

/// <summary>
/// O que o host precisa saber, montado de uma vez so.
/// </summary>
public sealed record ScreenHostConfig
{
    public bool   Enabled      { get; init; } = true;
    /// <summary>
    /// Defaults to 60 frames per second. The property is init-only, so a different rate needs a new
    /// config built with `with`.
    /// </summary>
    public int    Fps          { get; init; } = 60;
    public bool   TouchEnabled { get; init; } = true;

    // As tabelas por aparelho: modo, posicao e ate quando pode retomar.
    public IReadOnlyDictionary<string, ScreenMode>                      Modes       { get; init; } = new Dictionary<string, ScreenMode>();
    /// <summary>
    /// Every table defaults to an empty dictionary, never null, so a device missing from a table
    /// simply has no entry.
    /// </summary>
    public IReadOnlyDictionary<string, Obvevo.Core.Screen.Api.ScreenPlacement> Placements  { get; init; } = new Dictionary<string, Obvevo.Core.Screen.Api.ScreenPlacement>();
    /// <summary>
    /// DateTimeOffset values compare by instant, so grants written with different offsets still
    /// order correctly.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset>                  ResumeGrants { get; init; } = new Dictionary<string, DateTimeOffset>();
    // Onde guardar o que pode ser retomado entre um desligar e outro.
    public string ArquivoDeRetomadas { get; init; }

    /// <summary>
    /// Um CSV por quadro, com os marcos de cada etapa. OFF por padrao.
    /// </summary>
    public bool CsvPorQuadro { get; init; } = false;

    /// <summary>
    /// Os prazos da sessao em um objeto so.
    /// </summary>
    public PrazosDaSessao Prazos { get; init; } = PrazosDaSessao.Padrao;
}

/// <summary>
/// As costuras que o host entrega ao montar a sessao.
/// </summary>
public sealed class DependenciasDoHost
{
    // Se este aparelho tem direito a sessao agora.
    public required Func<bool> IsEntitled { get; init; }

    // Se o cabo do aparelho ja esta vinculado; por padrao, nao.
    public Func<TrustedPeer, string, bool> CaboAutomaticoVinculado { get; init; } = (_, _) => false;

    /// <summary>
    /// Required members must be set in the object initializer; leaving one out fails at compile
    /// time.
    /// </summary>
    public required IScreenUi                   Ui           { get; init; }
    // Quem tem a porta aberta para os outros monitores.
    public required Core.Screen.Api.IVirtualDisplays OutrosMonitores { get; init; }
    public required IFabricaDeVideo Video { get; init; }
    public required IInputInjector              Injetor      { get; init; }
    public required IAmbienteDoPc               Ambiente     { get; init; }

    // Verdadeiro so na build x64.
    public bool                                 X64Nativo            { get; init; } = ScreenHost.PcX64Nativo;

    // A costura do USB. Nula no teste e na ausencia de plugado.
    public Core.Screen.Api.IUsbScreenLinks      Usb          { get; init; } = Core.Screen.Api.NullUsbScreenLinks.Instance;

    // A costura do cabo do iPad. Nula quando nao ha nenhum.
    public Core.Screen.Api.ICaboDoIPad          Cabo         { get; init; } = Core.Screen.Api.NullCaboDoIPad.Instance;

    /// <summary>
    /// ModoEscolhido and AntesDeEstender have no default and are not required, so both stay null
    /// when the host omits them.
    /// </summary>
    public Func<string, ScreenMode?>            ModoEscolhido { get; init; }
    public Func<TrustedPeer, Core.Screen.Api.MonitorSpec, CancellationToken, Task> AntesDeEstender { get; init; }

    // O nome do aparelho no Trust Store, ou null quando nao ha nome.
    public Func<TrustedPeer, string?> NomeNoTrustStore { get; init; } = _ => null;

    // Os relogios do host e da sessao. Padrao = o sistema.
    public TimeProvider                         Relogio      { get; init; } = TimeProvider.System;
    /// <summary>
    /// This is separate from Relogio, so session time limits can run on a different clock than the
    /// host.
    /// </summary>
    public TimeProvider                         RelogioDaSessao { get; init; } = TimeProvider.System;

    // O registro, na pasta padrao.
    public RegistroDoScreen Registro { get; init; } = new RegistroDoScreen(RegistroDoScreen.PastaPadrao, null);
}
