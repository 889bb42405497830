namespace Obvevo.Screen.Usbmux;

/// <summary>
/// A escuta do <c>usbmuxd</c>: mantém a conversa do <c>Listen</c> aberta e conta quem entra e
/// sai do cabo. Quando o serviço cai, os aparelhos saem sem ser "de verdade" (ninguém os tirou
/// do cabo) e a escuta tenta de novo a cada <see cref="EsperaParaReabrir"/>.
/// Só os aparelhos pelo cabo (<see cref="AparelhoUsbmux.PeloCabo"/>) contam.
/// </summary>
public sealed class VigiaUsbmux : IAsyncDisposable
{
    public static readonly TimeSpan EsperaParaReabrir = TimeSpan.FromSeconds(5);

    private readonly ClienteUsbmux _cliente;
    private readonly TimeProvider _relogio;
    private readonly Action<string> _log;
    private readonly Lock _trava = new();
    private readonly Dictionary<long, AparelhoUsbmux> _aparelhos = [];
    private readonly CancellationTokenSource _parar = new();
    private Task? _laco;
    private bool? _servicoNoAr;

    public VigiaUsbmux(ClienteUsbmux cliente, TimeProvider relogio, Action<string> log)
    {
        _cliente = cliente;
        _relogio = relogio;
        _log = log;
    }

    public event Action<AparelhoUsbmux>? Ligou;

    /// <summary>O aparelho saiu; <c>deVerdade</c> só quando o usbmux disse que ele foi desligado.</summary>
    public event Action<AparelhoUsbmux, bool>? Desligou;

    public event Action<AparelhoUsbmux>? Pareou;

    public event Action<bool?>? ServicoMudou;

    public IReadOnlyList<AparelhoUsbmux> Aparelhos
    {
        get { using (_trava.EnterScope()) return [.. _aparelhos.Values]; }
    }

    /// <summary>Se o usbmux respondeu; null antes da primeira tentativa.</summary>
    public bool? ServicoNoAr
    {
        get { using (_trava.EnterScope()) return _servicoNoAr; }
    }

    public void Iniciar()
    {
        using (_trava.EnterScope())
            _laco ??= Task.Run(() => EscutarAsync(_parar.Token));
    }

    private async Task EscutarAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var escuta = await _cliente.EscutarAsync(ct).ConfigureAwait(false);
                MudarServico(true);
                // The list brings whoever was already on the cable before the Listen.
                foreach (var aparelho in await _cliente.ListarAsync(ct).ConfigureAwait(false))
                    Entrou(aparelho);
                while (true)
                {
                    switch (await escuta.ProximaAsync(ct).ConfigureAwait(false))
                    {
                        case MensagemUsbmux.Ligado ligado:
                            Entrou(ligado.Aparelho);
                            break;
                        case MensagemUsbmux.Desligado desligado:
                            Saiu(desligado.DeviceId, deVerdade: true);
                            break;
                        case MensagemUsbmux.Pareado pareado when Achar(pareado.DeviceId) is { } aparelho:
                            Pareou?.Invoke(aparelho);
                            break;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception erro)
            {
                if (ServicoNoAr != false) _log("usbmux fora do ar: " + erro.Message);
                MudarServico(false);
                // The service went away, not the devices: they leave without "de verdade".
                foreach (var aparelho in Aparelhos) Saiu(aparelho.DeviceId, deVerdade: false);
            }
            try { await Task.Delay(EsperaParaReabrir, _relogio, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private AparelhoUsbmux? Achar(long deviceId)
    {
        using (_trava.EnterScope()) return _aparelhos.GetValueOrDefault(deviceId);
    }

    private void Entrou(AparelhoUsbmux aparelho)
    {
        if (!aparelho.PeloCabo) return;
        using (_trava.EnterScope())
        {
            // The Listen also announces who was already there, so the list may repeat a device.
            if (_aparelhos.TryGetValue(aparelho.DeviceId, out var conhecido) && conhecido == aparelho) return;
            _aparelhos[aparelho.DeviceId] = aparelho;
        }
        Ligou?.Invoke(aparelho);
    }

    private void Saiu(long deviceId, bool deVerdade)
    {
        AparelhoUsbmux? aparelho;
        using (_trava.EnterScope())
            if (!_aparelhos.Remove(deviceId, out aparelho)) return;
        Desligou?.Invoke(aparelho, deVerdade);
    }

    private void MudarServico(bool noAr)
    {
        using (_trava.EnterScope())
        {
            if (_servicoNoAr == noAr) return;
            _servicoNoAr = noAr;
        }
        ServicoMudou?.Invoke(noAr);
    }

    public async ValueTask DisposeAsync()
    {
        Task? laco;
        using (_trava.EnterScope()) laco = _laco;
        _parar.Cancel();
        if (laco is not null) await laco.ConfigureAwait(false);
    }
}
