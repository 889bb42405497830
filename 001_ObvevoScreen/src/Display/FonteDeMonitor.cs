using System.Collections.Concurrent;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>
/// A fonte de monitor do PC — a que enxerga os monitores reais dele. Ela não cria nada no
/// driver: é listar as saídas (<see cref="IEnumeradorDeSaidas"/>), acompanhar a troca de
/// resolução (<see cref="ISinalDeTela"/>) e recusar modo que não existe. Quem criava passa a
/// ser quem resolve: <see cref="Resolver"/>.
/// </summary>
public sealed class FonteDeMonitor : IDisposable
{
    private readonly IEnumeradorDeSaidas _enumerador;
    private readonly ISinalDeTela? _sinal;
    private readonly MemoriaDeSaidas _memoria;

    /// <summary>
    /// _trava guards _saidas, _iniciada, _querEstender and _avisados. Atualizar takes _serie and
    /// then _trava, so code that holds _trava must never wait on _serie.
    /// </summary>
    private readonly Lock _trava = new();
    // As relistagens entre si: duas chegando embaralhadas iam trocando o `_saidas` e um tablet
    // cujo pedido foi resolvido contra uma relistagem antiga recebia uma saída que o PC já
    // tinha arrancado. Uma por vez.
    private readonly object _serie = new();
    private IReadOnlyList<SaidaDeVideo> _saidas = [];
    private bool _iniciada;

    // Os tablets que pediram para estender e foram rebaixados. Não se persiste (uma
    // reinicialização volta a tentar o que foi pedido): é a memória de CURTO prazo.
    private readonly HashSet<string> _querEstender = new(StringComparer.Ordinal);
    // Quais tablets a falta de uma tela secundária já avisou nesta sessão. `Avisar` sai UMA
    // vez; as próximas conexões saem `false`.
    private readonly HashSet<string> _avisados = new(StringComparer.Ordinal);

    /// <param name="enumerador">Quem lista as saídas. Aqui porque testes passam o seu; o
    /// `DoWindows` é o fio do real.</param>
    /// <param name="memoria">Onde a escolha sobrevive a uma reinicialização.</param>
    /// <param name="sinal">Quem avisa que o desktop do PC mudou de tamanho (a troca de
    /// resolução). Opcional porque nem todo host da fonte pode ouvir os eventos.</param>
    public FonteDeMonitor(
        IEnumeradorDeSaidas enumerador,
        MemoriaDeSaidas memoria,
        ISinalDeTela? sinal = null)
    {
        _enumerador = enumerador;
        _memoria = memoria;
        _sinal = sinal;
    }

    /// <summary>
    /// A fonte dos monitores reais deste Windows: as saídas pelo DXGI e a troca de resolução
    /// pelo sinal do Win32.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static FonteDeMonitor DoWindows(MemoriaDeSaidas? memoria = null)
        => new(
            new SaidasDxgi(),
            memoria ?? new MemoriaDeSaidas(),
            new SinalDeTelaWin32());

    public event Action<MudancaDeSaidas>? SaidasMudaram;
    public event Action<string>? EscolhaMudou; // o deviceId
    /// <summary>
    /// O mapa das saídas não pôde ser relido. Sai com o texto do porquê, em vez de a lista de
    /// monitores ficar do estado anterior em silêncio.
    /// </summary>
    public event Action<string>? Falha;

    /// <summary>Os monitores do PC agora.</summary>
    public IReadOnlyList<SaidaDeVideo> Saidas
    {
        get { lock (_trava) return _saidas; }
    }

    /// <summary>
    /// O principal. Só o <see cref="SeletorDeSaida"/> sabe onde ele mora: saber isso é trabalho
    /// de quem resolve, não de quem enumera.
    /// </summary>
    public SaidaDeVideo? Principal => SeletorDeSaida.PrincipalDe(Saidas);

    public IReadOnlyList<SaidaDeVideo> Outras => SeletorDeSaida.OutrasDe(Saidas);

    public bool TemOutroMonitor => Outras.Count > 0;

    /// <summary>
    /// Faz a primeira listagem e começa a ouvir a troca de resolução. Só a primeira chamada
    /// conta.
    /// </summary>
    public void Iniciar()
    {
        lock (_trava)
        {
            // The flag is set under the lock before any listing, so a second concurrent Iniciar
            // returns at once and never subscribes AoSinal a second time.
            if (_iniciada) return;
            _iniciada = true;
        }
        Atualizar();
        if (_sinal is not null)
        {
            // The handler is attached before the signal starts, so a resolution change raised
            // while it starts still reaches Atualizar.
            _sinal.Sinal += AoSinal;
            _sinal.Iniciar();
        }
    }

    /// <summary>
    /// Relista as saídas e, havendo mudança, avisa. Devolve se mudou: nenhuma chamada por
    /// engano acorda os tablets.
    /// </summary>
    public bool Atualizar()
    {
        lock (_serie)
        {
        IReadOnlyList<SaidaDeVideo> saidas;
        try
        {
            saidas = _enumerador.Listar();
        }
        catch (Exception erro)
        {
            // Não propaga: quem chama é o ouvinte do sinal. O sinal seguinte tenta de novo,
            // mas não no escuro.
            Falha?.Invoke($"listar saídas: {erro.GetType().Name}: {erro.Message}");
            return false;
        }

        MudancaDeSaidas? mudanca = null;
        lock (_trava)
        {
            // The lists are compared element by element with SaidaDeVideo's equality. An identical
            // relisting raises nothing and returns false.
            if (_saidas.SequenceEqual(saidas)) return false;
            // The change is computed and the list swapped under the same lock, so no reader sees
            // the new list paired with an old change.
            mudanca = SeletorDeSaida.Comparar(_saidas, saidas);
            _saidas = saidas;
        }
        // This is raised outside _trava, so handlers can read Saidas or call Reavaliar. It stays
        // inside _serie, so handlers receive changes in listing order.
        SaidasMudaram?.Invoke(mudanca);
        return true;
        }
    }

    /// <summary>
    /// Onde o mundo dos monitores encontra o do tablet: o pedido mais a memória desta fonte
    /// viram a <see cref="DecisaoDeSaida"/> de um tablet, contra as saídas do PC AGORA.
    /// </summary>
    public DecisaoDeSaida Resolver(string deviceId, ScreenMode pedido)
    {
        EscolhaDoTablet? memoria = _memoria.Ler(deviceId);
        ScreenMode desejado;
        // The stored choice wins, then a downgraded Extend wish, then the request. For example, a
        // tablet that was downgraded and reconnects asking for Mirror still tries Extend first.
        lock (_trava) desejado = memoria?.Modo ?? (_querEstender.Contains(deviceId) ? ScreenMode.Extend : pedido);
        var decisao = SeletorDeSaida.Resolver(
            Saidas, desejado, memoria?.Saida, null);

        lock (_trava)
        {
            if (decisao.Rebaixada)
            {
                // The wish to extend is kept so the next connection tries Extend again once
                // another monitor appears.
                _querEstender.Add(deviceId);
                // `Add` devolve `false` quando o tablet já estava aqui: só a primeira vez avisa.
                if (_avisados.Add(deviceId)) decisao = decisao with { Avisar = true };
            }
            else if (decisao.Modo == ScreenMode.Extend)
            {
                // Extend was granted, so the short-term wish is settled.
                _querEstender.Remove(deviceId);
            }
        }
        return decisao;
    }

    /// <summary>
    /// A outra metade do <see cref="Resolver"/>, para a sessão que já está no ar: o que muda do que
    /// estava para o que deve ser. A aplicação do que ela devolve é de quem abriu a sessão, não
    /// desta fonte.
    /// </summary>
    public AcaoDeSaida Reavaliar(string deviceId, DecisaoDeSaida atual)
    {
        EscolhaDoTablet? memoria = _memoria.Ler(deviceId);
        // A intenção lembrada do tablet vira o `Querido` da decisão corrente.
        var recriada = memoria is null ? atual : atual with { Querido = memoria.Modo };
        return SeletorDeSaida.Reavaliar(recriada, Saidas, memoria?.Saida);
    }

    /// <summary>
    /// O usuário escolheu o monitor. Vira memória. Chamar com o <see cref="Principal"/> é o
    /// mesmo que pedir espelho, e qualquer escolha também limpa a conta de uma virada
    /// temporária (<see cref="_querEstender"/>).
    /// </summary>
    public void Escolher(string deviceId, SaidaDeVideo saida)
    {
        // The match is by Chave only. With no principal identified, every choice is stored as
        // Extend.
        bool EhOPrincipal() { var p = Principal; return p is not null && p.Chave == saida.Chave; }
        Gravar(deviceId,
            EhOPrincipal()
                ? new EscolhaDoTablet(ScreenMode.Mirror, null)
                : new EscolhaDoTablet(ScreenMode.Extend, SaidaLembrada.De(saida)));
    }

    /// <summary>
    /// Troca o modo sem mudar a saída lembrada.
    /// </summary>
    public void EscolherModo(string deviceId, ScreenMode modo)
    {
        EscolhaDoTablet? atual = _memoria.Ler(deviceId);
        Gravar(deviceId, new EscolhaDoTablet(modo, atual?.Saida));
    }

    public EscolhaDoTablet? EscolhaDe(string deviceId) => _memoria.Ler(deviceId);

    /// <summary>
    /// Apaga a memória e a lembrança desta sessão. Não fecha a sessão.
    /// </summary>
    public void Esquecer(string deviceId)
    {
        _memoria.Esquecer(deviceId);
        lock (_trava)
        {
            _querEstender.Remove(deviceId);
            _avisados.Remove(deviceId);
        }
        EscolhaMudou?.Invoke(deviceId);
    }

    public IReadOnlyList<OpcaoDeSaida> OpcoesPara(string deviceId)
    {
        var saidas = Saidas;
        // Sem o principal identificado a lista não tem cabeça.
        var principal = SeletorDeSaida.PrincipalDe(saidas);
        // With no principal, the list is empty even when other outputs exist.
        if (principal is null) return [];

        var memoria = _memoria.Ler(deviceId);
        var decisao = SeletorDeSaida.Resolver(
            saidas,
            memoria?.Modo ?? ScreenMode.Mirror, // primeiro contato: espelho
            memoria?.Saida,
            null);

        // The principal always comes first, then the others in the order OutrasDe gives them.
        var dispostas = new[] { principal }.Concat(SeletorDeSaida.OutrasDe(saidas)).ToList();
        return [.. dispostas.Select(s => new OpcaoDeSaida(
            s,
            Escolhida: decisao.Saida?.Chave == s.Chave,
            TextosDoMonitor.Rotulo(s)))];
    }

    public void Dispose()
    {
        if (_sinal is null) return;
        // Removing the handler is harmless even when Iniciar never attached it.
        _sinal.Sinal -= AoSinal;
        _sinal.Dispose();
    }

    private void Gravar(string deviceId, EscolhaDoTablet escolha)
    {
        _memoria.Gravar(deviceId, escolha);
        lock (_trava) _querEstender.Remove(deviceId);
        // This is raised after the file write, so listeners that reread the memory see the new
        // choice.
        EscolhaMudou?.Invoke(deviceId);
    }

    private void AoSinal()
    {
        Atualizar();
    }
}
