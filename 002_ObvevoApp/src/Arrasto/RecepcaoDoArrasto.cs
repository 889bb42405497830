using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obvevo.App.ViewModels;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transfers;
using Obvevo.Core.Transport;
using Alvo = Obvevo.Core.Drag.ArranjoDasBordas.Alvo;

namespace Obvevo.App.Arrasto;

/// <summary>
/// A metade do arrasto que recebe: uma oferta com purpose <c>drag</c> aceita sem a pergunta, os
/// eventos da borda pintando a parede, a conclusão pousando os arquivos gravados.
///
/// A vista (<see cref="IVistaDoArrasto"/>) sobe sob demanda: sem arrasto não há janela nenhuma, e
/// se ela não abrir o arquivo chega sem animação.
///
/// Na saída, a ponte espera a entrega das cores (<see cref="ArrastoAjustes.EntregarCoresAsync"/>)
/// por um prazo curto antes de seguir.
/// </summary>
public sealed class RecepcaoDoArrasto
{
    /// <summary>
    /// Até quanto esperar a entrega da cor antes de seguir mesmo assim: uma entrega lenta não trava
    /// o arrasto.
    /// </summary>
    public static readonly TimeSpan PrazoDaCor = TimeSpan.FromSeconds(1);

    private readonly Func<IReadOnlyList<Alvo>> _alvos;
    private readonly Func<string, DragMessage, Task<bool>> _mandar;
    private readonly Func<bool> _licenciado;
    private readonly Action<Action> _naInterface;
    private readonly Action _semLicenca;
    private readonly Action<string> _log;

    private IVistaDoArrasto? _vista;
    private bool _vistaFalhou;

    /// <param name="alvos">Os alvos do arrasto ligados agora, um instantâneo fresco a cada chamada.</param>
    /// <param name="mandar">Manda o <c>drag.refuse</c> ao aparelho certo.</param>
    /// <param name="licenciado">Se o PC tem licença em dia: sem ela o arrasto é recusado.</param>
    /// <param name="naInterface">Roda a ação na thread da interface (o serviço passa <c>e =&gt; e()</c>).</param>
    /// <param name="semLicenca">Abre o aviso de "sem licença" quando um arrasto é recusado por isso.</param>
    public RecepcaoDoArrasto(ModeloDoArrasto modelo, ArrastoAjustes ajustes, Func<IReadOnlyList<Alvo>> alvos,
        Func<string, DragMessage, Task<bool>> mandar, Func<bool> licenciado, Action<Action> naInterface,
        Action semLicenca, Action<string> log)
    {
        Modelo = modelo;
        Ajustes = ajustes;
        _alvos = alvos;
        _mandar = mandar;
        _licenciado = licenciado;
        _naInterface = naInterface;
        _semLicenca = semLicenca;
        _log = log;
    }

    /// <summary>O estado dos arrastos que chegam e saem.</summary>
    public ModeloDoArrasto Modelo { get; }

    /// <summary>As cores, a parede de cada aparelho e a sua borda.</summary>
    public ArrastoAjustes Ajustes { get; }

    /// <summary>
    /// Como levantar a vista: chamada na primeira vez que a vista é pedida. Se falhar, não se tenta
    /// de novo e o arrasto segue sem animação.
    /// </summary>
    public Func<IVistaDoArrasto>? CriarVista { get; set; }

    /// <summary>A vista, levantada na primeira vez que é pedida; nula se não houver como levantá-la.</summary>
    public IVistaDoArrasto? Vista
    {
        get
        {
            // The view is built at most once successfully. After a throw, `_vistaFalhou` keeps
            // every later call returning null with no retry. If `CriarVista` returns null without
            // throwing, the next call tries again.
            if (_vista is not null || _vistaFalhou || CriarVista is null)
                return _vista;
            try
            {
                _vista = CriarVista();
            }
            catch (Exception erro)
            {
                _vistaFalhou = true;
                _log($"arrasto: a sobreposição não abriu, o arquivo chega sem animação: {erro.GetType().Name}: {erro.Message}");
            }
            return _vista;
        }
    }

    /// <summary>
    /// A vista <b>se já existir</b>, sem levantar nenhuma.
    /// </summary>
    public IVistaDoArrasto? VistaCriada => _vista;

    /// <summary>A última saída pela borda, para casar com uma recusa.</summary>
    public SaidaNaBorda? UltimaSaida { get; set; }

    /// <summary>Tudo que chega de arrasto, entregue com o <c>De:</c> de quem o mandou.</summary>
    public void AoArrastar(string de, DragMessage mensagem)
    {
        // Stale arrivals are purged before every message, so a new message never meets leftovers
        // of an unfinished drag.
        EsquecerVelhos();
        switch (mensagem)
        {
            case DragStart inicio:
                Comecou(de, inicio);
                break;
            case DragEdge borda:
                Sinalizou(de, borda);
                break;
            case DragLaunch lancamento:
                Lancou(de, lancamento);
                break;
            case DragCancel cancelamento:
                Cancelou(de, cancelamento);
                break;
            case DragRefuse recusa:
                Recusou(de, recusa);
                break;
        }
    }

    private void Comecou(string de, DragStart inicio)
    {
        // `substituidos` are arrivals from this sender that this start supersedes; their ids are
        // cleared from the wall below.
        var recusa = Modelo.DecidirInicio(inicio, de, Ajustes.Ligado(de), _licenciado(),
            out var substituidos);

        if (recusa is { } motivo)
        {
            // The refusal is sent without awaiting, and its result is not checked; the log line
            // and notice follow regardless.
            _ = _mandar(de, new DragRefuse(inicio.DragId, motivo));
            _log($"arrasto de {de} recusado: {DragRefuseReasons.ParaFio(motivo)}");
            // Only the license refusal opens the notice, and it is marshalled to the UI thread.
            if (motivo == DragRefuseReason.License)
                _naInterface(_semLicenca);
            return;
        }

        var miniatura = inicio.Miniatura;
        var pilha = inicio.Pilha;
        _log($"arrasto de {de} começou: {inicio.Quantidade} arquivo(s), {inicio.MimeType ?? "tipo desconhecido"} "
            + $"em cima, {inicio.Size} bytes, {(miniatura is null ? "sem" : "com")} miniatura"
            + (inicio.Quantidade > 1 ? $", {pilha.Count} na pilha" : ""));

        // A tela de quem começou fica guardada para a entrada.
        var tela = inicio.Screen;
        _naInterface(() =>
        {
            // The sender's screen is stored before the view starts, inside the same UI callback,
            // so later edge and launch handling can find it.
            Ajustes.GuardarTela(de, tela);
            // O que ficou preso de uma chegada que não terminou sai da parede antes de esta subir.
            foreach (var feito in substituidos)
                _vista?.Descarta(feito);
            Vista?.Inicio(inicio.DragId, inicio.Name, miniatura, inicio.Quantidade, pilha);
        });
    }

    private void Sinalizou(string de, DragEdge borda)
    {
        var chegada = Modelo.Sinal(borda.DragId, de);
        // An edge signal for a drag the model does not know, or from another sender, is ignored.
        if (chegada is null)
            return;

        // A posição na entrada: o deslocamento em milímetros quando houver, senão o ajuste da porta.
        var posicao = Ajustes.Arranjo.AjusteNaEntrada(de, borda.Side);
        var deslocamentoMm = Ajustes.Arranjo.DeslocamentoNaEntradaMm(de, borda.Side);
        _naInterface(() =>
        {
            var quem = Vista;
            if (quem is null)
                return;
            // The sender reports its own side; the opposite one picks the wall of this PC where
            // the drag enters.
            var porta = quem.NaParede(DragSides.Oposta(borda.Side));
            // With no wall on that side, nothing is lit.
            if (porta is null) return;

            quem.Acende(
                porta,
                porta.EntradaDe(borda.Y, borda.Side, chegada.Tela,
                    deslocamentoMm ?? porta.AjusteDaPosicao(borda.Side, posicao)),
                borda.Strength,
                Ajustes.Cores[DragSides.Oposta(borda.Side)]);
        });
    }

    private void Lancou(string de, DragLaunch lancamento)
    {
        var chegada = Modelo.Lancou(lancamento.DragId, de);
        if (chegada is null)
        {
            _log($"drag.launch de {de} sem drag.start aceito: ignorado");
            return;
        }

        _log($"arrasto de {de} atravessou pela borda {DragSides.ParaFio(lancamento.Side)}");
        var posicao = Ajustes.Arranjo.AjusteNaEntrada(de, lancamento.Side);
        var deslocamentoMm = Ajustes.Arranjo.DeslocamentoNaEntradaMm(de, lancamento.Side);
        // Com deslocamento em milímetros, a entrada vem de um computador.
        var doMac = deslocamentoMm is not null;
        _naInterface(() =>
        {
            Ajustes.Chegou(de, lancamento.Side, _alvos());
            if (doMac)
                Ajustes.InicioDoPar(de, lancamento.Side, chegada.Tela);

            var quem = Vista;
            if (quem is null)
                return;

            var aEntrada = DragSides.Oposta(lancamento.Side);
            var porta = quem.NaParede(aEntrada);
            if (porta is null)
            {
                _log($"arrasto de {de} atravessou, mas o PC está sem tela");
                return;
            }
            // O rótulo da porta: de que tela vem e em que borda o arrasto entra, quando há quem diga.
            if (porta.Nome.Length > 0)
                _log($"arrasto de {de} entra pela borda {DragSides.ParaFio(aEntrada)} de {porta.Nome}");
            quem.Lanca(porta, chegada.DragId,
                porta.EntradaDe(lancamento.Y, lancamento.Side, chegada.Tela,
                    deslocamentoMm ?? porta.AjusteDaPosicao(lancamento.Side, posicao)),
                lancamento.WidthMm, lancamento.SpeedMmPerS,
                Ajustes.Cores[aEntrada]);
        });
    }

    private void Cancelou(string de, DragCancel cancelamento)
    {
        if (!Modelo.Cancelou(cancelamento.DragId, de))
        {
            _log($"drag.cancel de {de} sem arrasto chegando: ignorado");
            return;
        }

        _log($"arrasto de {de} cancelado lá");
        _naInterface(() =>
        {
            // The glow goes out before the entry is removed, so nothing stays lit for a discarded
            // drag.
            _vista?.ApagaBrilho();
            _vista?.Descarta(cancelamento.DragId);
        });
    }

    private void Recusou(string de, DragRefuse recusa)
    {
        _log($"o arrasto para {de} foi recusado lá: {DragRefuseReasons.ParaFio(recusa.Reason)}");
        // The model is told about the refusal before the match check, so even refusals that raise
        // no notice update its state.
        Modelo.SaidaRecusada(recusa.DragId);
        // Só a recusa da última saída acende o aviso.
        var doMac = Ajustes.Arranjo.EhComputador(de);
        _naInterface(() =>
        {
            var saida = UltimaSaida;
            // A refusal only warns if it matches the most recent exit's `DragId`. Refusals of
            // earlier drags are logged and dropped.
            if (saida is null || saida.DragId != recusa.DragId)
            {
                _log("a recusa não é do último arrasto que saiu daqui: ignorada");
                return;
            }
            var quem = Vista;
            // The exit's own screen is preferred. The wall on the exit side is used only when none
            // was recorded.
            var porta = quem is null ? null : saida.Tela ?? quem.NaParede(saida.Lado);
            if (quem is null || porta is null)
                return;
            quem.ApagaBrilho();
            quem.Aviso(porta, ArrastoTextos.DaRecusa(recusa.Reason, doMac), saida.Lado, saida.PosDip);
        });
    }

    /// <summary>
    /// Um arrasto saiu por uma borda: registra a saída e espera a entrega das cores, no máximo
    /// <see cref="PrazoDaCor"/>. A tarefa termina também se o registro falhar.
    /// </summary>
    public Task SaiuPelaBordaAsync(string deviceId, DragSide borda,
        Func<IReadOnlyList<Alvo>>? alvos = null)
    {
        // Continuations run asynchronously, so whoever awaits this task does not resume inline
        // inside the UI callback that calls `TrySetResult`.
        var feito = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _naInterface(() =>
        {
            Task entrega;
            try
            {
                Ajustes.Saiu(deviceId, borda, (alvos ?? _alvos)());
                entrega = Ajustes.EntregarCoresAsync();
            }
            catch (Exception erro)
            {
                _log($"arrasto: o registro da saída de {deviceId} falhou: {erro.GetType().Name}: {erro.Message}");
                // The task must complete even when recording the exit throws; otherwise the caller
                // waiting on it would hang.
                feito.TrySetResult();
                return;
            }
            // The delivery is already done, so no timer is started and the caller continues at
            // once.
            if (entrega.IsCompleted)
            {
                feito.TrySetResult();
                return;
            }
            _ = EsperarACorAsync(entrega, deviceId, feito);
        });
        return feito.Task;
    }

    private async Task EsperarACorAsync(Task entrega, string deviceId, TaskCompletionSource feito)
    {
        try
        {
            // Whichever finishes first wins. A slow delivery is not cancelled, only no longer
            // waited for. `ConfigureAwait(false)` keeps the rest off the UI thread.
            var venceu = await Task.WhenAny(entrega, Task.Delay(PrazoDaCor)).ConfigureAwait(false);
            if (venceu != entrega)
                _log($"arrasto: a cor para {deviceId} não saiu em {PrazoDaCor.TotalSeconds:0} s; "
                    + "o drag.start vai assim mesmo");
        }
        finally
        {
            // In `finally` so the caller is always released, whatever happens in the wait.
            feito.TrySetResult();
        }
    }

    /// <summary>
    /// Aceita a oferta do arrasto sem pergunta, quando o modelo a reconhece e o aparelho está
    /// ligado e licenciado. Devolve se aceitou; senão a oferta vai pela pergunta de sempre.
    /// </summary>
    public bool AceitarSemPergunta(TransferOffer oferta)
    {
        if (oferta.Purpose != "drag")
            return false;
        // The purge happens only for drag offers; other offers return above without touching the
        // model.
        EsquecerVelhos();
        var de = oferta.FromDeviceId;
        // An offer with no sender id cannot be checked against the device's settings, so it falls
        // back to the usual prompt.
        if (de is null || !Modelo.AceitarSemPergunta(oferta, _licenciado(), Ajustes.Ligado(de)))
        {
            _log($"oferta do arrasto {oferta.DragId ?? "-"} de {oferta.FromDeviceId ?? "-"} com "
                + $"{oferta.Files.Count} arquivo(s) vai pela pergunta de sempre");
            return false;
        }

        _log($"oferta do arrasto de {oferta.FromDeviceId} aceita sem pergunta: "
            + $"{oferta.Files.Count} arquivo(s), {oferta.TotalBytes} bytes");
        return true;
    }

    /// <summary>
    /// Os recibos da transferência do arrasto quando ela termina. Devolve <c>true</c> se o resultado
    /// era dela, assim a rotina comum não volta a pousar a mesma entrega por cima.
    /// </summary>
    public bool AoTerminar(TransferFinishedEvent fim)
    {
        if (!Modelo.EhDoArrasto(fim.TransferId))
            return false;

        foreach (var recibo in fim.Receipts)
            if (recibo.Outcome != FileOutcome.ChecksumMismatch && Modelo.Gravou(fim.TransferId, recibo.Path) is { } pronta)
            {
                _log($"arrasto de {pronta.DeviceId} gravado: {pronta.Gravados.Count} arquivo(s), a foto pousa");
                Pousar(pronta);
            }

        // Runs after the receipts, so an arrival that already landed is not landed again.
        // Returning true keeps the common routine from landing it a second time.
        PousarOQueSobrou(Modelo.Terminou(fim.TransferId));
        return true;
    }

    /// <summary>
    /// A transferência do arrasto falhou. Se não pousou com tudo, o que já gravou pousa agora.
    /// </summary>
    public void AoFalhar(string transferId)
    {
        var chegada = Modelo.Terminou(transferId);
        if (chegada is null)
            return;
        _log($"arrasto de {chegada.DeviceId} falhou com {chegada.Gravados.Count} "
            + $"de {chegada.ArquivosDaOferta} arquivo(s) gravado(s)");
        PousarOQueSobrou(chegada);
    }

    private void PousarOQueSobrou(ModeloDoArrasto.Chegada? chegada)
    {
        // `Pousou` guards against a second landing when a failure follows a finish or a partial
        // landing.
        if (chegada is null || chegada.Pousou)
            return;
        // With zero files saved there is nothing to show, so the entry is removed instead of
        // landing empty.
        if (chegada.Gravados.Count == 0)
        {
            // Nada foi gravado: a entrada sai da parede.
            _naInterface(() => _vista?.Descarta(chegada.DragId));
            return;
        }
        _log($"arrasto de {chegada.DeviceId} terminou com {chegada.Gravados.Count} "
            + $"de {chegada.ArquivosDaOferta} arquivo(s): a foto pousa");
        Pousar(chegada);
    }

    private void Pousar(ModeloDoArrasto.Chegada chegada)
    {
        var gravados = chegada.Gravados;
        // Uses `Vista`, so landing may raise the overlay if it was not open yet. `gravados` is
        // read before the UI callback runs.
        _naInterface(() => Vista?.Pousa(chegada.DragId, gravados));
    }

    /// <summary>Esquece as chegadas velhas que não acabaram e as tira da parede.</summary>
    private void EsquecerVelhos()
    {
        var velhos = Modelo.EsquecerVelhos();
        if (velhos.Count == 0)
            return;
        _naInterface(() =>
        {
            // `_vista`, not `Vista`: purging stale arrivals must not open the overlay just to
            // remove things from it.
            foreach (var antigo in velhos)
                _vista?.Descarta(antigo);
        });
    }
}
