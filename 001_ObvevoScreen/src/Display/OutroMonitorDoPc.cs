using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>
/// A fonte de monitor que <b>não cria nada</b>: o possuído é um monitor real do PC e o tablet
/// passa a mostrar o que ele já mostra. <see cref="CreateAsync"/> só confirma que o possuído
/// é esse.
/// </summary>
public sealed class OutroMonitorDoPc : IVirtualDisplays
{
    private readonly FonteDeMonitor _fonte;

    public OutroMonitorDoPc(FonteDeMonitor fonte) => _fonte = fonte;

    // Sem outro monitor não há o que emprestar; com ele a fonte está pronta desde o começo.
    public DriverState State => _fonte.TemOutroMonitor ? DriverState.Instalado : DriverState.Ausente;

    public Task<IVirtualMonitor> CreateAsync(MonitorSpec spec, CancellationToken ct)
    {
        // Cancellation is checked only here, because nothing after this point waits.
        ct.ThrowIfCancellationRequested();
        // De novo contra a lembrança do tablet e a lista AGORA.
        var decisao = _fonte.Resolver(spec.DeviceId, ScreenMode.Extend);
        if (decisao.Modo != ScreenMode.Extend || decisao.Saida is null)
            throw new InvalidOperationException(
                "o PC não tem outro monitor além do principal; a sessão devia ter saído em espelho");
        return Task.FromResult<IVirtualMonitor>(new MonitorExistente(_fonte, spec.DeviceId, decisao));
    }
}

/// <summary>
/// O monitor emprestado do PC. <see cref="Bounds"/> vale a saída como o Windows publica agora.
/// Não fecha esta saída de jeito nenhum: o monitor é físico, não aberto por nós.
/// </summary>
public sealed class MonitorExistente : IVirtualMonitor, IAsyncDisposable
{
    private readonly FonteDeMonitor _fonte;
    private readonly string _deviceId;
    private readonly Lock _trava = new();
    private DecisaoDeSaida _decisao;
    private bool _encerrado;

    internal MonitorExistente(FonteDeMonitor fonte, string deviceId, DecisaoDeSaida decisao)
    {
        _fonte = fonte;
        _deviceId = deviceId;
        _decisao = decisao;
        // GdiName is fixed at creation. Saida and Bounds follow later relistings.
        GdiName = decisao.Saida!.GdiName;
        // Aqui ajustar é só REAVALIAR.
        _fonte.SaidasMudaram += AoMudarSaidas;
        _fonte.EscolhaMudou += AoMudarEscolha;
    }

    /// <summary>O nome GDI da saída emprestada no nascimento.</summary>
    public string GdiName { get; }

    /// <summary>
    /// A saída que este lease captura <b>agora</b> (a da decisão corrente, que troca a cada
    /// relistagem).
    /// </summary>
    public SaidaDeVideo Saida { get { lock (_trava) return _decisao.Saida!; } }
    /// <summary>O retângulo, vivo: sai da saída publicada agora.</summary>
    public PixelRect Bounds => Saida.Bounds;
    /// <summary>A decisão corrente, para o conector comparar modo e saída.</summary>
    public DecisaoDeSaida Decisao { get { lock (_trava) return _decisao; } }
    public event Action? BoundsChanged;

    /// <summary>O modo ou a saída deste tablet tem de trocar. O lease não sabe fazer isso em
    /// vivo: se encerra e avisa. Uma só vez.</summary>
    public event Action<AcaoDeSaida.Trocar>? Trocou;

    /// <summary>
    /// Não há nada a segurar: volta na hora.
    /// </summary>
    public Task LingerAsync(TimeSpan courtesy) => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        // Setting the flag before removing the handlers makes a handler that is already running
        // return at the _encerrado check.
        lock (_trava) _encerrado = true;
        _fonte.SaidasMudaram -= AoMudarSaidas;
        _fonte.EscolhaMudou -= AoMudarEscolha;
        return ValueTask.CompletedTask;
    }

    private void AoMudarEscolha(string deviceId)
    {
        if (deviceId == _deviceId) Reavaliar();
    }

    private void AoMudarSaidas(MudancaDeSaidas _) => Reavaliar();

    private void Reavaliar()
    {
        AcaoDeSaida acao;
        lock (_trava)
        {
            if (_encerrado) return;
            // This runs under the lease lock, so two concurrent events cannot both reevaluate from
            // the same _decisao.
            acao = _fonte.Reavaliar(_deviceId, _decisao);
            if (acao is AcaoDeSaida.LimitesMudaram l)
            {
                // Only a bounds change adopts the new decision. A Trocar closes the lease, so
                // later events return early and Trocou fires at most once.
                _decisao = l.Nova;
            }
            else if (acao is AcaoDeSaida.Trocar) _encerrado = true;
        }
        // Os avisos saem fora da trava.
        switch (acao)
        {
            // The handlers run after the lock is released, so they can read Saida, Bounds or
            // Decisao without deadlocking.
            case AcaoDeSaida.LimitesMudaram when BoundsChanged is { } bounds: bounds(); break;
            case AcaoDeSaida.Trocar t when Trocou is { } trocou: trocou(t); break;
        }
    }
}
