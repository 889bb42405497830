using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transfers;

namespace Obvevo.App.Arrasto;

/// <summary>
/// O estado dos arrastos, sem tela nem rede: as chegadas (do <c>drag.start</c> ao pouso dos
/// arquivos gravados) e a saída pela borda em curso. Chamado da rede e da interface, por isso
/// cada passo corre sob uma trava.
/// </summary>
public sealed class ModeloDoArrasto
{
    /// <summary>Sem <c>drag.edge</c> por este tempo, o brilho da parede apaga.</summary>
    public static readonly TimeSpan Silencio = TimeSpan.FromMilliseconds(600);

    private readonly Lock _trava = new();
    private readonly TimeProvider _relogio;
    private readonly DateTimeOffset _criado;
    private readonly Dictionary<string, Chegada> _chegadas = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Chegada> _transferencias = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AceiteDoArrasto.Lancamento> _lancamentos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TimeSpan> _recusados = new(StringComparer.Ordinal);
    private Saida? _saida;
    private TimeSpan? _ultimoEdge;
    private string? _ultimoAparelho;

    public ModeloDoArrasto(TimeProvider? relogio = null)
    {
        _relogio = relogio ?? TimeProvider.System;
        _criado = _relogio.GetUtcNow();
    }

    /// <summary>Se até 10 arquivos: o que a faixa da borda deixa sair de uma vez.</summary>
    public static bool CabeNaFaixa(int quantidade) => quantidade is >= 1 and <= DragProtocol.MaxCount;

    /// <summary>Se algum arrasto chega ou sai agora.</summary>
    public bool EmCurso
    {
        get { lock (_trava) { return _chegadas.Count > 0 || _saida is not null; } }
    }

    /// <summary>O último aparelho para onde um arrasto saiu.</summary>
    public string? UltimoAparelho
    {
        get { lock (_trava) { return _ultimoAparelho; } }
    }

    /// <summary>A saída pela borda em curso, ou null.</summary>
    public Saida? SaidaAtual
    {
        get { lock (_trava) { return _saida; } }
    }

    private TimeSpan Agora => _relogio.GetUtcNow() - _criado;

    // ── A chegada ──

    /// <summary>
    /// Decide um <c>drag.start</c>: o motivo da recusa, ou null e a chegada guardada. As chegadas
    /// do mesmo aparelho ainda sem oferta saem em <paramref name="substituidos"/>; a de outro
    /// aparelho em curso deixa este ocupado.
    /// </summary>
    public DragRefuseReason? DecidirInicio(DragStart inicio, string de, bool ligado, bool licenciado,
        out IReadOnlyList<string> substituidos)
    {
        lock (_trava)
        {
            var doMesmo = _chegadas.Values.Where(c => c.DeviceId == de && c.TransferId is null && c.DragId != inicio.DragId)
                .Select(c => c.DragId).ToList();
            var ocupado = _chegadas.Values.Any(c => c.DeviceId != de || c.TransferId is not null);
            var recusa = AceiteDoArrasto.DoInicio(ligado, licenciado, ocupado);
            if (recusa is not null)
            {
                substituidos = [];
                _recusados[inicio.DragId] = Agora;
                return recusa;
            }

            foreach (var velho in doMesmo)
            {
                _chegadas.Remove(velho);
                _lancamentos.Remove(velho);
            }
            substituidos = doMesmo;
            _chegadas[inicio.DragId] = new Chegada(inicio.DragId, de, inicio.Screen, inicio.Quantidade) { Visto = Agora };
            return null;
        }
    }

    /// <summary>Um <c>drag.edge</c>: a chegada dele, se é do aparelho que a começou.</summary>
    public Chegada? Sinal(string dragId, string de)
    {
        lock (_trava)
        {
            if (Da(dragId, de) is not { } chegada) return null;
            chegada.Visto = Agora;
            return chegada;
        }
    }

    /// <summary>Um <c>drag.launch</c>: a chegada atravessou e a oferta dela pode vir sem pergunta.</summary>
    public Chegada? Lancou(string dragId, string de)
    {
        lock (_trava)
        {
            if (Da(dragId, de) is not { } chegada) return null;
            chegada.Visto = Agora;
            _lancamentos[dragId] = new AceiteDoArrasto.Lancamento(de, Agora, chegada.Quantidade);
            return chegada;
        }
    }

    /// <summary>Um <c>drag.cancel</c>: devolve se havia a chegada, que é esquecida.</summary>
    public bool Cancelou(string dragId, string de)
    {
        lock (_trava)
        {
            if (Da(dragId, de) is not { } chegada) return false;
            Esquecer(chegada);
            _recusados[dragId] = Agora;
            return true;
        }
    }

    /// <summary>
    /// Se a oferta entra sem pergunta (<see cref="AceiteDoArrasto.SemPergunta"/>); se entra, a
    /// transferência dela fica ligada à chegada.
    /// </summary>
    public bool AceitarSemPergunta(TransferOffer oferta, bool licenciado, bool ligado)
    {
        lock (_trava)
        {
            if (!AceiteDoArrasto.SemPergunta(oferta.Purpose, oferta.DragId, oferta.FromDeviceId, oferta.Files.Count,
                    _lancamentos, _recusados.Keys.ToHashSet(StringComparer.Ordinal), licenciado, ligado, Agora)
                || !_chegadas.TryGetValue(oferta.DragId!, out var chegada))
                return false;
            _lancamentos.Remove(chegada.DragId);
            chegada.TransferId = oferta.TransferId;
            chegada.ArquivosDaOferta = oferta.Files.Count;
            _transferencias[oferta.TransferId] = chegada;
            return true;
        }
    }

    /// <summary>Se a transferência é a de uma chegada do arrasto.</summary>
    public bool EhDoArrasto(string transferId)
    {
        lock (_trava) { return _transferencias.ContainsKey(transferId); }
    }

    /// <summary>Um arquivo da chegada foi gravado. Devolve a chegada quando o último gravou: ela pousa.</summary>
    public Chegada? Gravou(string transferId, string caminho)
    {
        lock (_trava)
        {
            if (!_transferencias.TryGetValue(transferId, out var chegada) || chegada.Pousou) return null;
            chegada.Gravados = [.. chegada.Gravados, caminho];
            if (chegada.Gravados.Count < chegada.ArquivosDaOferta) return null;
            chegada.Pousou = true;
            return chegada;
        }
    }

    /// <summary>A transferência da chegada acabou, bem ou mal: a chegada sai do modelo.</summary>
    public Chegada? Terminou(string transferId)
    {
        lock (_trava)
        {
            if (!_transferencias.TryGetValue(transferId, out var chegada)) return null;
            Esquecer(chegada);
            return chegada;
        }
    }

    /// <summary>
    /// Esquece as chegadas que ficaram sem oferta por mais que a janela dela, e devolve os
    /// <c>dragId</c> delas.
    /// </summary>
    public IReadOnlyList<string> EsquecerVelhos()
    {
        lock (_trava)
        {
            var agora = Agora;
            var velhas = _chegadas.Values
                .Where(c => c.TransferId is null && agora - c.Visto >= AceiteDoArrasto.JanelaDaOferta).ToList();
            foreach (var velha in velhas) Esquecer(velha);
            foreach (var recusado in _recusados.Where(r => agora - r.Value >= AceiteDoArrasto.JanelaDaOferta).ToList())
                _recusados.Remove(recusado.Key);
            return velhas.Select(c => c.DragId).ToList();
        }
    }

    private Chegada? Da(string dragId, string de) =>
        _chegadas.TryGetValue(dragId, out var chegada) && chegada.DeviceId == de ? chegada : null;

    private void Esquecer(Chegada chegada)
    {
        _chegadas.Remove(chegada.DragId);
        _lancamentos.Remove(chegada.DragId);
        if (chegada.TransferId is { } transferencia) _transferencias.Remove(transferencia);
    }

    // ── A saída pela borda ──

    /// <summary>O arquivo encostou na borda com destino: começa a saída.</summary>
    public void ComecouSaida(string dragId, string destino, DragSide lado, int quantidade)
    {
        lock (_trava)
        {
            _saida = new Saida(dragId, destino, lado);
            _ultimoEdge = null;
        }
    }

    /// <summary>O <c>drag.start</c> da saída chegou ao aparelho.</summary>
    public void SaidaIniciada(string dragId)
    {
        lock (_trava)
        {
            if (_saida?.DragId == dragId) _saida.Iniciado = true;
        }
    }

    /// <summary>O aparelho recusou o arrasto que saiu daqui.</summary>
    public void SaidaRecusada(string dragId)
    {
        lock (_trava)
        {
            if (_saida?.DragId == dragId) _saida.Recusada = true;
        }
    }

    /// <summary>
    /// Se já pode sair mais um <c>drag.edge</c>: só depois do <c>drag.start</c>, sem recusa, e
    /// espaçados de <see cref="DragProtocol.EdgeMinInterval"/>.
    /// </summary>
    public bool PodeMandarEdge()
    {
        lock (_trava)
        {
            if (_saida is not { Iniciado: true, Recusada: false }) return false;
            var agora = Agora;
            if (_ultimoEdge is { } ultimo && agora - ultimo < DragProtocol.EdgeMinInterval) return false;
            _ultimoEdge = agora;
            return true;
        }
    }

    /// <summary>A saída acabou (solta ou abandonada): devolve a que estava em curso.</summary>
    public Saida? TerminouSaida()
    {
        lock (_trava)
        {
            var saida = _saida;
            _saida = null;
            return saida;
        }
    }

    /// <summary>O arrasto saiu para <paramref name="destino"/>.</summary>
    public void Usou(string destino)
    {
        lock (_trava) { _ultimoAparelho = destino; }
    }

    /// <summary>Um arrasto que chega: de quem, a tela de lá e o que já gravou.</summary>
    public sealed class Chegada(string dragId, string deviceId, DragScreen tela, int quantidade)
    {
        public string DragId { get; } = dragId;
        public string DeviceId { get; } = deviceId;
        /// <summary>A tela do aparelho de onde vem, em milímetros.</summary>
        public DragScreen Tela { get; } = tela;
        /// <summary>Quantos arquivos a oferta aceita trouxe.</summary>
        public int ArquivosDaOferta { get; internal set; }
        /// <summary>Os caminhos já gravados, na ordem em que gravaram.</summary>
        public IReadOnlyList<string> Gravados { get; internal set; } = [];
        /// <summary>Se a foto já pousou.</summary>
        public bool Pousou { get; internal set; }
        internal int Quantidade { get; } = quantidade;
        internal TimeSpan Visto { get; set; }
        internal string? TransferId { get; set; }
    }

    /// <summary>Um arrasto que sai pela borda <see cref="Lado"/> para o aparelho <see cref="DeviceId"/>.</summary>
    public sealed class Saida(string dragId, string deviceId, DragSide lado)
    {
        public string DragId { get; } = dragId;
        public string DeviceId { get; } = deviceId;
        public DragSide Lado { get; } = lado;
        /// <summary>Se o <c>drag.start</c> já chegou ao aparelho.</summary>
        public bool Iniciado { get; internal set; }
        /// <summary>Se o aparelho recusou.</summary>
        public bool Recusada { get; internal set; }
    }
}
