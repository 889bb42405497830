using System.Globalization;
using Obvevo.App.ViewModels;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;

namespace Obvevo.App.Arrasto;

/// <summary>
/// O arquivo ao encostar na borda da tela inteira: o que sai com a posição na borda, o que desenha
/// o brilho do outro lado, e o que decide o destino. A oferta que vai atrás do <c>drag.launch</c>
/// sai na hora; o <c>drag.start</c> espera a miniatura, no desenho da tela grande.
/// </summary>
public sealed class SaidaPelaBorda
{
    public const double VelocidadeDaBorda = 150d;
    public const double LarguraDaBorda = 30d;

    private readonly RecepcaoDoArrasto _arrasto;
    private readonly Func<IReadOnlyList<ArranjoDasBordas.Alvo>> _alvos;
    private readonly Func<string, DragMessage, Task<bool>> _mandar;
    private readonly Func<string, IReadOnlyList<string>, string, Task<string?>> _mandarArquivos;
    private readonly Func<bool> _licenciado;
    private readonly Func<bool> _exigirLicenca;
    private readonly Func<Func<DragStart?>, Task<DragStart?>> _montar;
    private readonly Action<string> _falhou;
    private readonly Action<string> _log;
    private readonly Lock _trava = new();
    private string? _dragIdDaMontagem;
    private Task<DragStart?>? _montagem;
    private Task<bool>? _envioDoInicio;

    public SaidaPelaBorda(
        RecepcaoDoArrasto arrasto,
        Func<IReadOnlyList<ArranjoDasBordas.Alvo>> alvos,
        Func<string, DragMessage, Task<bool>> mandar,
        Func<string, IReadOnlyList<string>, string, Task<string?>> mandarArquivos,
        Func<bool> licenciado,
        Func<bool> exigirLicenca,
        Action<string> falhou,
        Action<string> log,
        Func<Func<DragStart?>, Task<DragStart?>>? montar = null)
    {
        _arrasto = arrasto;
        _alvos = alvos;
        _mandar = mandar;
        _mandarArquivos = mandarArquivos;
        _licenciado = licenciado;
        _exigirLicenca = exigirLicenca;
        _falhou = falhou;
        _log = log;
        _montar = montar ?? (montagem => Task.Run(montagem));
    }

    private ModeloDoArrasto Modelo => _arrasto.Modelo;

    public ArranjoDasBordas Arranjo => _arrasto.Ajustes.Arranjo;

    private CorDaBorda CorDa(DragSide lado) => _arrasto.Ajustes.Cores[lado];

    public IReadOnlyList<ArranjoDasBordas.Alvo> Alvos() => _alvos();

    /// <summary>Quem recebe o que sai por <paramref name="lado"/>, com a regra da ordem circular.</summary>
    public string? Destino(DragSide lado) => Arranjo.Destino(lado, _alvos(), Modelo.UltimoAparelho);

    // A borda fixa que recebeu manda uma posição entre 0 e 1; a do aparelho vai em milímetros, e o
    // comprimento da própria borda varia por lado (a tela pronta) e por tela inteira (o painel).
    internal double YParaFora(DragSide lado, string destino, double posDip, TelaDoArrasto tela) =>
        ArranjoDasBordas.YDaSaida(tela.Fracao(lado, posDip) * tela.ComprimentoMm(lado), tela.ComprimentoMm(lado),
            Arranjo.PosicaoNaBorda(destino, lado), Arranjo.EhComputador(destino));

    /// <summary>Diz se um terminal está na janela atual e o quão grande a tela pronta dele é.</summary>
    public void Paredes(ConjuntoDeTelas telas)
    {
        var paredes = new Dictionary<DragSide, DragScreen>();
        foreach (var lado in DragSides.Todas)
        {
            // Sides without a screen are left out of the map.
            if (telas.NaParede(lado) is (_, var tela))
                paredes[lado] = tela.Milimetros;
        }
        _arrasto.Ajustes.DefinirParedes(paredes);
    }

    /// <summary>O arquivo do Finder/Explorer encostou numa borda. Devolve <c>false</c> só se ele está fora da faixa.</summary>
    public bool Encostou(DragSide lado, IReadOnlyList<string> caminhos, double posDip, TelaDoArrasto tela)
    {
        var nomeDoLado = DragSides.ParaFio(lado);
        var quantidade = caminhos.Count;
        // Returns false only for an empty list or one over the limit. Missing licence or receiver
        // still returns true with nothing sent.
        if (quantidade == 0)
        {
            _log($"arrasto na borda {nomeDoLado} recusado: sem arquivo comum");
            return false;
        }
        // The 10 in this log line and in ItensDemais is written out separately from CabeNaFaixa.
        if (!ModeloDoArrasto.CabeNaFaixa(quantidade))
        {
            _log($"arrasto na borda {nomeDoLado} recusado: {quantidade} itens, acima do limite de {10}");
            ItensDemais(lado, posDip, tela);
            return false;
        }

        // Sem licença o arquivo dá no Finder e nada sai: o mesmo veto do outro arrasto, na borda.
        if (!_licenciado())
        {
            _log($"arquivo encostou na borda {nomeDoLado}: sem licença, nada sai");
            return true;
        }
        var destino = Destino(lado);
        if (destino is null)
        {
            _log($"arquivo encostou na borda {nomeDoLado}: nenhum aparelho recebe");
            return true;
        }

        // A miniatura do arquivo de fora: na missão ela passa pelo renderizador no cartão visível.
        var dragId = Guid.NewGuid().ToString();
        // Starts the thumbnail build before taking the lock. The default _montar runs it on the
        // thread pool, so the caller is not blocked.
        var montagem = _montar(() => MiniaturaDoArrasto.Inicio(dragId, caminhos, tela.Milimetros));
        lock (_trava)
        {
            _dragIdDaMontagem = dragId;
            _montagem = montagem;
            // Drops any send left from an earlier drag so it is not reused for this id.
            _envioDoInicio = null;
            // A oferta do fim vale a oferta do arrasto interno; a recusa dela pulou o nó de saída.
            Modelo.ComecouSaida(dragId, destino, lado, quantidade);
        }
        _arrasto.UltimaSaida = new SaidaNaBorda(dragId, lado, posDip, tela);
        _arrasto.Vista?.BrilhoSaindo(tela, lado, posDip, CorDa(lado));
        _log($"arquivo encostou na borda {nomeDoLado}{De(tela)} para {destino}: {quantidade} arquivo(s)");
        // Fire and forget; MandarInicioAsync catches its own exceptions.
        _ = IniciarQuandoMontarAsync(dragId, destino, lado, montagem);
        return true;
    }

    /// <summary>Avisa que a borda largou itens demais. Numa tela inteira o aviso sobressai na tela de fora.</summary>
    private void ItensDemais(DragSide lado, double posDip, TelaDoArrasto tela) =>
        _arrasto.Vista?.Aviso(tela,
            ArrastoTextos.F("Até %s itens por vez", 10),
            lado, posDip);

    /// <summary>
    /// An empty name adds nothing to the log.
    /// </summary>
    private static string De(TelaDoArrasto tela) => tela.Nome.Length > 0 ? $" de {tela.Nome}" : "";

    private async Task IniciarQuandoMontarAsync(string dragId, string destino, DragSide lado, Task<DragStart?> montagem)
    {
        // Waits for the thumbnail build without rethrowing. A faulted build is awaited again in
        // MandarInicioAsync, where the exception is caught and logged.
        await ((Task)montagem).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        TaskCompletionSource<bool> envio;
        ModeloDoArrasto.Saida? saida;
        lock (_trava)
        {
            // A changed id means Saiu, SoltouAsync or a newer Encostou already cleared or replaced
            // this drag. A set send means SoltouAsync started its own drag.start. Either way,
            // sending here would duplicate or revive it.
            if (_dragIdDaMontagem != dragId || _envioDoInicio is not null)
                return;
            saida = Modelo.SaidaAtual;
            // A null output also returns here, because null never equals dragId.
            if (saida?.Iniciado == true || saida?.DragId != dragId)
                return;
            // Continuations run asynchronously so SetResult does not resume SoltouAsync or
            // CancelarDepoisAsync inline on this thread.
            envio = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published under the lock before the send starts, so Saiu and SoltouAsync can wait
            // for it instead of sending a second drag.start.
            _envioDoInicio = envio.Task;
        }
        var enviado = await MandarInicioAsync(dragId, destino, lado, montagem).ConfigureAwait(false);
        envio.SetResult(enviado);
    }

    private async Task<bool> MandarInicioAsync(string dragId, string destino, DragSide lado, Task<DragStart?> montagem)
    {
        try
        {
            var inicio = await montagem.ConfigureAwait(false);
            if (inicio is null)
            {
                _log($"drag.start para {destino} não saiu: arquivo ilegível");
                return false;
            }
            await _arrasto.SaiuPelaBordaAsync(destino, lado, _alvos).ConfigureAwait(false);
            if (!await _mandar(destino, inicio).ConfigureAwait(false))
                return false;
            Modelo.SaidaIniciada(dragId);
            _log($"drag.start para {destino} saiu: {Resumo(inicio)}");
            return true;
        }
        catch (Exception erro)
        {
            _log($"drag.start para {destino} não saiu: {erro.GetType().Name}: {erro.Message}");
            return false;
        }
    }

    /// <summary>
    /// Invariant culture keeps the numbers culture-independent; 344.6 by 215.2 prints as "345x215
    /// mm".
    /// </summary>
    internal static string Resumo(DragStart inicio) =>
        $"{inicio.Quantidade} arquivo(s), {(inicio.Thumbnail is null ? "sem" : "com")} miniatura" +
        $"{(inicio.Quantidade > 1 ? $", {inicio.Stack?.Count ?? 0} na pilha" : "")}" +
        string.Create(CultureInfo.InvariantCulture,
            $", tela de {Math.Round(inicio.Screen.WidthMm):0}x{Math.Round(inicio.Screen.HeightMm):0} mm");

    /// <summary>
    /// Cada passo do arquivo parado na borda: move o brilho no aparelho (e na janela) e pede o
    /// ponto onde ele sai, se o aparelho já recebeu o <c>drag.start</c>.
    /// </summary>
    public bool Andou(DragSide lado, double posDip, TelaDoArrasto tela)
    {
        var saida = Modelo.SaidaAtual;
        // Another side or no output leaves the edge accepting.
        if (saida is null || saida.Lado != lado)
            return true;
        // O aparelho recusou o arquivo: a tela do Mac segue o cursor, o de lá não apareceu.
        if (saida.Recusada)
            return false;
        // Position is updated only when the last output is this same drag.
        if (_arrasto.UltimaSaida is { } antiga && antiga.DragId == saida.DragId)
            _arrasto.UltimaSaida = antiga with {PosDip = posDip};
        _arrasto.Vista?.BrilhoSaindo(tela, lado, posDip, CorDa(lado));
        if (Modelo.PodeMandarEdge())
        {
            _ = _mandar(saida.DeviceId,
                new DragEdge(saida.DragId, YParaFora(lado, saida.DeviceId, posDip, tela), 1d, lado));
        }
        return true;
    }

    /// <summary>O arquivo saiu da borda sem ser largado: chispa de onde ele escapou e desaparece.</summary>
    public void Saiu()
    {
        ModeloDoArrasto.Saida? saida;
        Task<bool>? envio;
        lock (_trava)
        {
            // Ending the output and clearing the build state under one lock means a pending
            // IniciarQuandoMontarAsync finds no id and never sends drag.start afterwards.
            saida = Modelo.TerminouSaida();
            envio = _envioDoInicio;
            Esquecer();
        }
        if (saida is null)
            return;
        _arrasto.VistaCriada?.ApagaBrilho();
        // A recusa já cancelou lá; o que mandou o arquivo no tempo de a recusa chegar sai de novo.
        if (saida.Recusada)
            return;
        if (saida.Iniciado)
        {
            _ = _mandar(saida.DeviceId, new DragCancel(saida.DragId));
            return;
        }
        // The start is still in flight, so cancel only after it completes. If the thumbnail is
        // still building, nothing went out and the cleared state stops it.
        if (envio is not null)
            _ = CancelarDepoisAsync(saida.DeviceId, saida.DragId, envio);
    }

    private async Task CancelarDepoisAsync(string destino, string dragId, Task<bool> envio)
    {
        // A failed or skipped drag.start means the device never saw this drag, so no cancel is
        // sent.
        if (!await envio.ConfigureAwait(false))
            return;
        await _mandar(destino, new DragCancel(dragId)).ConfigureAwait(false);
    }

    /// <summary>O veto ao soltar: sem licença, ou sem quem receba nem saída nessa borda (o seguro duplo com <see cref="Encostou"/>).</summary>
    public bool PodeSoltar(DragSide lado)
    {
        // Checked in order: licence, then a receiver only when no output is active, then an
        // earlier refusal.
        var veto = !_exigirLicenca() ? "sem licença"
            : Modelo.SaidaAtual is null && Destino(lado) is null ? "nenhum aparelho recebe"
            : Modelo.SaidaAtual?.Recusada == true ? "o aparelho já tinha recusado"
            : null;
        if (veto is null)
            return true;
        _log($"soltar na borda recusado: {veto}");
        // Saiu ends the output and cancels on the device where a start went out.
        Saiu();
        return false;
    }

    /// <summary>
    /// O arquivo todo foi largado parado na borda: entra no rio pela borda onde o cursor está e sai
    /// na borda oposta do aparelho, atrás de ofertas. Com uma saída enfim ofertada (o mesmo arquivo
    /// andando), manda só o <c>drag.launch</c>. Se o aparelho recusou, nada sai.
    /// </summary>
    public async Task SoltouAsync(DragSide lado, IReadOnlyList<string> caminhos, double posDip, TelaDoArrasto tela)
    {
        var nomeDoLado = DragSides.ParaFio(lado);
        ModeloDoArrasto.Saida? saida;
        Task<DragStart?>? montagem;
        Task<bool>? envioDoInicio;
        lock (_trava)
        {
            saida = Modelo.TerminouSaida();
            // The pending build is reused only when it belongs to the same drag id; otherwise the
            // start is rebuilt from the paths given at drop.
            montagem = saida is not null && _dragIdDaMontagem == saida.DragId ? _montagem : null;
            envioDoInicio = montagem is null ? null : _envioDoInicio;
            // Cleared inside the lock so a late IniciarQuandoMontarAsync for this drag returns
            // without sending.
            Esquecer();
        }
        if (saida?.Recusada == true)
        {
            _log($"soltou na borda {nomeDoLado}: o aparelho já tinha recusado, nada sai");
            return;
        }
        // No soltar, a oferta que ficou seca no tempo de o cursor cruzar a borda: ninguém recusou.
        var destino = saida?.DeviceId ?? Destino(lado);
        if (destino is null)
        {
            _log($"soltou na borda {nomeDoLado}: sem aparelho, nada sai");
            return;
        }
        // A drop with no recorded output gets a fresh id.
        var dragId = saida?.DragId ?? Guid.NewGuid().ToString();
        var iniciado = saida?.Iniciado == true;
        // O conteúdo do lançamento vale os arquivos que estão ao soltar: trocaram de arquivo ou de
        // quantidade desde o fim do que saiu, os arquivos valem; só falta a descrição deles.
        if (!ModeloDoArrasto.CabeNaFaixa(caminhos.Count))
        {
            _log($"soltou na borda {nomeDoLado}: {caminhos.Count} arquivos, acima do limite, nada sai");
            if (iniciado)
                _ = _mandar(destino, new DragCancel(dragId));
            else if (envioDoInicio is not null)
                _ = CancelarDepoisAsync(destino, dragId, envioDoInicio);
            _arrasto.VistaCriada?.ApagaBrilho();
            // An empty list clears the glow without the too-many-items warning.
            if (caminhos.Count > 0)
                ItensDemais(lado, posDip, tela);
            return;
        }
        _arrasto.UltimaSaida = new SaidaNaBorda(dragId, lado, posDip, tela);
        Modelo.Usou(destino);
        _arrasto.Vista?.Clarao(tela, lado, posDip, CorDa(lado));
        _log($"arrasto para {destino}: {caminhos.Count} arquivo(s) pela borda {nomeDoLado}");

        var lancamento = new DragLaunch(dragId, YParaFora(lado, destino, posDip, tela), lado,
            VelocidadeDaBorda, LarguraDaBorda);
        // Daqui a pouco a oferta vai atrás e o drag.end sai dela: o envio do fim espera esta vez.
        var iniciadoAoSoltar = !iniciado && envioDoInicio is null;
        if (!iniciado)
        {
            // O start ainda não chegou ao aparelho: a descrição monta agora (ou segue a montagem
            // que o ter encostado na borda já tinha começado) e seus bytes saem antes da miniatura
            // desta vez também.
            envioDoInicio ??= MandarInicioAsync(dragId, destino, lado,
                montagem ?? _montar(() => MiniaturaDoArrasto.Inicio(dragId, caminhos, tela.Milimetros)));
            // Without a delivered drag.start, neither the launch nor the files are sent.
            if (!await envioDoInicio.ConfigureAwait(false))
            {
                _log($"arrasto para {destino} não saiu: sem drag.start");
                return;
            }
        }
        // O lançamento e logo depois a oferta: o arquivo chega do outro lado e a oferta parte para
        // o mesmo aparelho, sem disputar o canal com os bytes que encheriam a pipe do outro lado.
        if (!await _mandar(destino, lancamento).ConfigureAwait(false))
        {
            _log($"arrasto para {destino} não saiu: sem drag.launch, a oferta não vai");
            return;
        }
        _log($"drag.launch para {destino} saiu{(iniciadoAoSoltar ? ", com o drag.start mandado ao soltar" : "")}; " +
             "a oferta vai atrás");
        // A null result means success; any text is the failure, passed to _falhou.
        var falha = await _mandarArquivos(destino, caminhos, dragId).ConfigureAwait(false);
        if (falha is null)
            return;
        _log($"oferta do arrasto para {destino} não foi: {falha}");
        _falhou(falha);
    }

    private void Esquecer()
    {
        _dragIdDaMontagem = null;
        _montagem = null;
        _envioDoInicio = null;
    }
}
