using Obvevo.Screen.Sessao;

namespace Obvevo.Screen.Usbmux;

/// <summary>
/// O passo a passo de cada aparelho na escuta do cabo: quando cada um foi dado por ligado,
/// tirado do cabo ou posto de lado, e quando ele pode ser chamado de novo. Sem entrada nem
/// saida; aqui fica so a parte de programar a proxima tentativa.
///
/// <list type="bullet">
///   <item><see cref="Curto"/> nos <see cref="JanelaCurta"/> depois de um aparelho entrar ou voltar
///   a ser visto;</item>
///   <item><see cref="NaPausa"/> logo depois de uma sessao que terminou, enquanto durar
///   <see cref="JanelaDaPausa"/>;</item>
///   <item><see cref="Longo"/> daquele ponto em diante;</item>
///   <item>e <see cref="DepoisDaFalha"/> depois de uma falha.</item>
/// </list>
/// </summary>
public sealed class RitmoDoCabo
{
    /// <summary>O ritmo do aparelho dentro da <see cref="JanelaCurta"/>.</summary>
    public static readonly TimeSpan Curto = TimeSpan.FromSeconds(2);

    /// <summary>O ritmo de um aparelho fora da janela curta e fora da janela da pausa.</summary>
    public static readonly TimeSpan Longo = TimeSpan.FromSeconds(5);

    /// <summary>O repouso de um aparelho penalizado por uma falha.</summary>
    public static readonly TimeSpan DepoisDaFalha = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Por quanto tempo, desde que o aparelho entrou no cabo ou voltou a ser visto, vale o
    /// <see cref="Curto"/>.
    /// </summary>
    public static readonly TimeSpan JanelaCurta = TimeSpan.FromMinutes(2);

    /// <summary>
    /// O intervalo logo depois de uma sessao que terminou, enquanto dura <see cref="JanelaDaPausa"/>.
    /// </summary>
    public static readonly TimeSpan NaPausa = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Por quanto tempo depois do fim de uma sessao vale o <see cref="NaPausa"/>; o mesmo prazo de
    /// <see cref="MotivoDeFim.PrazoDePausa"/>.
    /// </summary>
    public static readonly TimeSpan JanelaDaPausa = MotivoDeFim.PrazoDePausa;

    private sealed class Aparelho
    {
        /// <summary>
        /// This is the id that usbmuxd gave the device. Ligou refreshes it on every attach, and
        /// Vencidos returns it for Connect.
        /// </summary>
        public long DeviceId;

        /// <summary>Desde quando conta a janela curta.</summary>
        public TimeSpan InicioDaJanela;

        /// <summary>
        /// Marcado depois de uma falha: o intervalo passa a ser <see cref="DepoisDaFalha"/> ate o
        /// aparelho ser reaberto ou fechar um tunel com sessao.
        /// </summary>
        public bool Penalizado;

        /// <summary>
        /// O instante em que a ultima sessao terminou, para contar a <see cref="JanelaDaPausa"/>.
        /// </summary>
        public TimeSpan? FimDaSessao;

        /// <summary>
        /// The instant from which the device is due. It is only read while Fase is Livre.
        /// </summary>
        public TimeSpan Proxima;

        /// <summary>
        /// Set when the device is reopened while it is trying or has a tunnel. Recusou and
        /// FechouTunel then schedule it for right away and clear the flag.
        /// </summary>
        public bool RepetirJa;

        public Fase Fase;

        public Aparelho(long deviceId, TimeSpan agora)
        {
            DeviceId = deviceId;
            InicioDaJanela = agora;
            Proxima = agora;
        }
    }

    private enum Fase
    {
        Livre = 0,
        Tentando = 1,
        Tunel = 2,
    }

    /// <summary>O que o cabo sabe de cada aparelho, pelo UDID.</summary>
    private readonly Dictionary<string, Aparelho> _ligados = new(StringComparer.Ordinal);

    /// <summary>
    /// This outlives entries in _ligados. A device removed without deVerdade that is attached again
    /// stays ignored.
    /// </summary>
    private readonly HashSet<string> _ignorados = new(StringComparer.Ordinal);

    /// <summary>UDIDs que o cabo conhece.</summary>
    public IReadOnlyCollection<string> Ligados => _ligados.Keys;

    /// <summary>Quantos tuneis estao abertos agora.</summary>
    public int Tuneis => _ligados.Values.Count(a => a.Fase == Fase.Tunel);

    public bool EstaLigado(string udid) => _ligados.ContainsKey(udid);

    public bool Ignorado(string udid) => _ignorados.Contains(udid);

    public bool Penalizado(string udid) => _ligados.TryGetValue(udid, out var a) && a.Penalizado;

    /// <summary>
    /// O instante em que <paramref name="udid"/> pode ser discado de novo, ou <c>null</c> quando
    /// nao e candidato agora — foi embora, esta ignorado, ou ja esta tentando ou com tunel aberto.
    /// </summary>
    public TimeSpan? ProximaDe(string udid)
        => _ligados.TryGetValue(udid, out var a) && a.Fase == Fase.Livre && !_ignorados.Contains(udid)
            ? a.Proxima
            : null;

    /// <summary>O aparelho acaba de ser dado por conectado pelo cabo.</summary>
    public void Ligou(string udid, long deviceId, TimeSpan agora)
    {
        // A device that is already known keeps its Fase and FimDaSessao. Only its id and its short
        // window are renewed.
        if (_ligados.TryGetValue(udid, out var a)) { a.DeviceId = deviceId; Reabrir(a, agora); return; }
        _ligados[udid] = new Aparelho(deviceId, agora);
    }

    /// <summary>O cabo avisou que o aparelho foi pareado.</summary>
    public void Pareou(string udid, TimeSpan agora)
    {
        if (_ligados.TryGetValue(udid, out var a)) Reabrir(a, agora);
    }

    /// <summary>
    /// Tira o aparelho do cabo: some da fila de candidatos, da contagem e do ritmo.
    /// </summary>
    /// <param name="deVerdade">
    /// O aparelho foi desligado do cabo de fato; so entao ele deixa de estar entre os ignorados.
    /// </param>
    public void Desligou(string udid, bool deVerdade)
    {
        _ligados.Remove(udid);
        if (deVerdade) _ignorados.Remove(udid);
    }

    /// <summary>
    /// Reabre todos os aparelhos conhecidos: voltam a janela curta sem penalidade e, os que estao
    /// livres, podem ser discados ja.
    /// </summary>
    public void PedidoDoCabo(TimeSpan agora)
    {
        // Ignored devices are reopened too, but they stay out of Vencidos and ProximaDe while
        // ignored.
        foreach (var a in _ligados.Values)
        {
            Reabrir(a, agora);
        }
    }

    /// <summary>
    /// Poe o aparelho de lado: ele deixa de ser candidato ate ser desligado de verdade. Devolve
    /// <c>false</c> se nao estava no cabo ou ja estava ignorado.
    /// </summary>
    public bool Ignorar(string udid) => _ligados.ContainsKey(udid) && _ignorados.Add(udid);

    /// <summary>
    /// Os aparelhos cuja vez chegou e que podem receber o pedido de conexao agora. Quem venceu mas
    /// nao pode discar (<paramref name="podeDiscar"/> falso, ou <paramref name="foraDoLaco"/>
    /// responde que sim) tem a proxima vez remarcada pelo seu intervalo.
    /// </summary>
    public IReadOnlyList<(string Udid, long DeviceId)> Vencidos(
        TimeSpan agora,
        bool podeDiscar,
        Func<string, bool>? foraDoLaco = null)
    {
        var venceram = new List<(string, long)>();
        foreach (var (udid, a) in _ligados)
        {
            // Only devices that are free, not ignored and already due are considered.
            if (a.Fase != Fase.Livre || _ignorados.Contains(udid) || a.Proxima > agora) continue;

            if (!podeDiscar || (foraDoLaco is not null && foraDoLaco(udid)))
            {
                // The time is pushed forward by the interval, so a blocked device does not come up
                // on every call. For example, at 30 s inside the short window, Proxima becomes 32
                // s.
                a.Proxima = agora + Intervalo(a, agora);
                continue;
            }

            // Fase stays Livre here. The caller must call Comecou, or the same device wins again
            // on the next call.
            venceram.Add((udid, a.DeviceId));
        }

        return venceram;
    }

    /// <summary>Quando o proximo aparelho vence, ou <c>null</c> se nao ha nenhum na escuta.</summary>
    public TimeSpan? ProximoVencimento()
    {
        TimeSpan? proximo = null;
        foreach (var (udid, a) in _ligados)
        {
            if (a.Fase != Fase.Livre || _ignorados.Contains(udid)) continue;
            if (proximo is null || a.Proxima < proximo) proximo = a.Proxima;
        }

        return proximo;
    }

    public void Comecou(string udid)
    {
        if (_ligados.TryGetValue(udid, out var a)) a.Fase = Fase.Tentando;
    }

    /// <summary>
    /// O <c>usbmuxd</c> recusou a conexao: o aparelho volta a ser candidato no seu intervalo, ou
    /// ja, se foi reaberto durante a tentativa.
    /// </summary>
    public void Recusou(string udid, TimeSpan agora)
    {
        if (!_ligados.TryGetValue(udid, out var a)) return;
        a.Fase = Fase.Livre;
        a.Proxima = a.RepetirJa ? agora : agora + Intervalo(a, agora);
        a.RepetirJa = false;
    }

    /// <summary>O <c>usbmuxd</c> respondeu; a porta do iPad esta aberta.</summary>
    public void AbriuTunel(string udid)
    {
        if (_ligados.TryGetValue(udid, out var a)) a.Fase = Fase.Tunel;
    }

    /// <summary>
    /// O tunel com o iPad fechou e o aparelho volta a ser candidato.
    /// </summary>
    /// <param name="udid">O aparelho.</param>
    /// <param name="agora">O instante do fechamento.</param>
    /// <param name="semSessao">
    /// O tunel fechou sem ter havido sessao: o aparelho fica <see cref="Penalizado"/>. Senao, a
    /// penalidade some e comeca a <see cref="JanelaDaPausa"/>.
    /// </param>
    public void FechouTunel(string udid, TimeSpan agora, bool semSessao)
    {
        if (!_ligados.TryGetValue(udid, out var a)) return;
        a.Fase = Fase.Livre;

        if (semSessao)
        {
            a.Penalizado = true;
            // This is cleared so that a later Reabrir, which lifts the penalty, does not bring
            // back the pause interval.
            a.FimDaSessao = null;
        }
        else
        {
            a.Penalizado = false;
            // A finished session restarts the short window too. For example, closing at 100 s
            // gives 500 ms while the pause lasts, then Curto up to 220 s, then Longo.
            a.InicioDaJanela = agora;
            a.FimDaSessao = agora;
        }

        a.Proxima = a.RepetirJa ? agora : agora + Intervalo(a, agora);
        a.RepetirJa = false;
    }

    /// <summary>
    /// A sessao com o iPad falhou: o aparelho fica penalizado e, se esta livre, so volta a ser
    /// discado depois de <see cref="DepoisDaFalha"/>.
    /// </summary>
    public void SessaoFalhou(string udid, TimeSpan agora)
    {
        if (!_ligados.TryGetValue(udid, out var a)) return;
        a.Penalizado = true;
        a.FimDaSessao = null;
        // A device that is trying or has a tunnel keeps its Proxima. The penalty applies once
        // Recusou or FechouTunel reschedules it.
        if (a.Fase == Fase.Livre) a.Proxima = agora + DepoisDaFalha;
    }

    /// <summary>O intervalo que o proximo pedido de conexao a este aparelho deve usar.</summary>
    public TimeSpan IntervaloDe(string udid, TimeSpan agora)
        => _ligados.TryGetValue(udid, out var a) ? Intervalo(a, agora) : Longo;

    /// <summary>
    /// Precedence is penalty first, then pause, then short window, then long. A device that is not
    /// penalized, has had no session and entered 90 s ago gets 2 s; at 150 s it gets 5 s.
    /// </summary>
    private static TimeSpan Intervalo(Aparelho a, TimeSpan agora)
    {
        if (!a.Penalizado)
        {
            return a.FimDaSessao is { } fim && agora - fim < JanelaDaPausa
                ? NaPausa
                : agora - a.InicioDaJanela < JanelaCurta ? Curto : Longo;
        }

        return DepoisDaFalha;
    }

    /// <summary>
    /// O aparelho voltou a ser visto: volta a janela curta sem penalidade e, se estava livre, pode
    /// ser discado ja; senao fica marcado para repetir assim que a tentativa atual acabar.
    /// </summary>
    /// <param name="a">O aparelho.</param>
    /// <param name="agora">O instante de agora.</param>
    private static void Reabrir(Aparelho a, TimeSpan agora)
    {
        a.InicioDaJanela = agora;
        // FimDaSessao is kept, so a reopen during the pause still gets NaPausa.
        a.Penalizado = false;
        if (a.Fase == Fase.Livre)
        {
            a.Proxima = agora;
        }
        else
        {
            a.RepetirJa = true;
        }
    }
}
