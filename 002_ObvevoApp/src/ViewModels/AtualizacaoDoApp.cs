using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Obvevo.Core;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Novidades;
using Obvevo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

// As versões novas: a busca automática roda no relógio da agenda. Com Instalar sozinho ligado e nenhuma janela da
// atualização aberta, a versão achada baixa em segundo plano e, conferida, instala no primeiro momento livre do app
// (nada em andamento durante a folga da agenda) ou ao Sair; senão, avisa. O que a janela pediu espera só a sessão
// do monitor acabar.
// Tudo aqui mora na thread da interface (ObservableObject): os relógios e AndamentoMudou voltam por _naUi.
public sealed partial class AtualizacaoDoApp : ObservableObject, IDisposable
{
    private readonly AppSettings _ajustes;
    private readonly IAtualizador _atualizador;
    private readonly Action<Action> _naUi;
    private readonly TimeProvider _tempo;
    private readonly long _origem;
    private readonly CancellationTokenSource _parar = new();
    private readonly EsperaDoMomentoLivre _espera = new();
    private System.Threading.ITimer? _relogio;
    private System.Threading.ITimer? _relogioDaPronta;
    private bool _descartado;
    private int _buscasEmCurso;
    private Pronta? _pronta;
    private bool _pedida;
    private (VersaoDeMarketing Versao, Task<ResultadoDoDownload> Tarefa, ProgressoCompartilhado Progresso)? _downloadEmCurso;
    private int _janelas;
    private bool _esperaAVista;
    private string? _ultimoAndamento;

    public AtualizacaoRotulos R { get; } = new();

    public Func<AndamentoDoApp> Andamento { get; set; } = () => AndamentoDoApp.Nada;

    [ObservableProperty] private bool _automatica;
    [ObservableProperty] private bool _instalarSozinho;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeProcurar))]
    private bool _procurando;
    [ObservableProperty] private bool _baixandoSozinho;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemEstado))]
    [NotifyPropertyChangedFor(nameof(EstadoNormal), nameof(EstadoProblema))]
    private string _estado = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstadoNormal), nameof(EstadoProblema))]
    private bool _estadoEhProblema;

    public AtualizacaoDoApp(AppSettings ajustes, IAtualizador atualizador, Action<Action> naUi, TimeProvider? tempo = null)
    {
        _ajustes = ajustes;
        _atualizador = atualizador;
        _naUi = naUi;
        _tempo = tempo ?? TimeProvider.System;
        // Agora counts from this timestamp on the same TimeProvider as the timers, so one provider
        // drives both.
        _origem = _tempo.GetTimestamp();
        _automatica = ajustes.AtualizacaoAutomatica;
        // Instalar sozinho só vale com a busca automática ligada; o salvo assim já chega respeitando isso.
        _instalarSozinho = ajustes.AtualizacaoInstalarSozinho && ajustes.AtualizacaoAutomatica;
    }

    public IAtualizador Atualizador => _atualizador;
    internal Action<Action> NaUi => _naUi;

    public string VersaoInstalada => AtualizacaoTextos.F("Versão instalada: %s", _atualizador.Atual.ToString());
    public bool PodeProcurar => !Procurando;
    public bool TemEstado => Estado.Length > 0;
    public bool EstadoNormal => TemEstado && !EstadoEhProblema;
    public bool EstadoProblema => TemEstado && EstadoEhProblema;

    // A versão nova achada; o bool diz se o aviso veio da busca automática.
    public event Action<ResultadoDaBusca, bool>? VersaoNovaAchada;
    public event Action<PedidoDaAtualizacao>? InstalacaoPedida;
    internal event Action? AndamentoAtualizado;

    // A última busca automática que o relógio disparou.
    internal Task? UltimaBuscaAutomatica { get; private set; }

    internal VersaoDeMarketing? VersaoPronta => _pronta?.Item.Versao;
    internal bool ProntaPelaJanela => _pronta is { PelaJanela: true };

    // Tempo decorrido desde que esta instância nasceu, no relógio da agenda.
    private TimeSpan Agora => _tempo.GetElapsedTime(_origem);

    public void Iniciar()
    {
        // Calling it again does nothing; the cleanup and the timer start once.
        if (_relogio != null) return;

        // A pasta da atualização: o que sobrou da vez passada sai, antes da primeira checagem. Não espera.
        _ = Task.Run(() =>
        {
            try { _atualizador.Limpar(); }
            catch (Exception e) { Diagnostico.Escrever("atualização: a limpeza da pasta falhou: " + e.Message); }
        });

        // The timer fires off the UI thread. The search starts on the UI thread, and its task
        // stays in UltimaBuscaAutomatica.
        _relogio = _tempo.CreateTimer(_ =>
            _naUi(() => UltimaBuscaAutomatica = BuscaAutomaticaAsync()),
            null, AgendaDaAtualizacao.PrimeiraBusca, AgendaDaAtualizacao.Intervalo);
    }

    internal async Task BuscaAutomaticaAsync()
    {
        // Desligado ou com busca ou download em curso, não faz nada.
        if (!_ajustes.AtualizacaoAutomatica)
        {
            Diagnostico.Escrever("atualização: busca automática desligada nos Ajustes; não procurou");
            return;
        }
        // Procurando also covers a manual search, so a tick during one is skipped.
        if (Procurando || _downloadEmCurso != null)
            return;
        // Já baixada e conferida à espera da hora: buscar de novo não muda nada.
        if (_pronta is { } pronta && (pronta.PelaJanela || InstalarSozinho))
        {
            Diagnostico.Escrever($"atualização: a {pronta.Item.Versao} já está baixada esperando a hora; sem busca");
            return;
        }
        var busca = await BuscarAsync();
        if (AgendaDaAtualizacao.DeveAvisar(busca.Desfecho, busca.Item, _ajustes.AtualizacaoPulada))
        {
            // Com instalar sozinho e nenhuma janela da atualização aberta, baixa em segundo plano; senão, avisa.
            if (InstalarSozinho && _janelas == 0)
                await BaixarSozinhoAsync(busca);
            else VersaoNovaAchada?.Invoke(busca, true);
        }
        else if (busca is { Desfecho: DesfechoDaBusca.VersaoNova, Item: { } pulada })
            Diagnostico.Escrever($"atualização: a {pulada.Versao} foi pulada nos Ajustes; sem aviso");
    }

    [RelayCommand]
    private async Task ProcurarAsync()
    {
        var busca = await ProcurarAMaoAsync();
        // Pedida por quem usa: avisa mesmo de uma versão pulada.
        if (busca is { Desfecho: DesfechoDaBusca.VersaoNova, Item: not null })
            VersaoNovaAchada?.Invoke(busca, false);
    }

    // A mesma checagem que o botão dispara, sem o aviso automático. Não mexe na agenda do relógio.
    internal async Task<ResultadoDaBusca> ProcurarAMaoAsync()
    {
        EstadoEhProblema = false;
        Estado = AtualizacaoTextos.T("Procurando atualizações…");
        var busca = await BuscarAsync();
        switch (busca.Desfecho)
        {
            case DesfechoDaBusca.VersaoNova when busca.Item is { } nova:
                Estado = AtualizacaoTextos.F("A versão %s está disponível.", nova.Versao.ToString());
                break;
            case DesfechoDaBusca.EstaAtualizado:
                Estado = AtualizacaoTextos.T("Você já tem a versão mais nova.");
                break;
            case DesfechoDaBusca.SistemaAntigo when busca.Item is { } travada:
                EstadoEhProblema = true;
                Estado = AtualizacaoTextos.F("A versão %s precisa de um Windows mais novo que o deste PC.", travada.Versao.ToString());
                break;
            default:
                EstadoEhProblema = true;
                Estado = AtualizacaoTextos.T("Não deu para procurar atualizações agora. Tente de novo mais tarde.");
                break;
        }

        return busca;
    }

    public void Pular(VersaoDeMarketing versao)
    {
        _ajustes.AtualizacaoPulada = versao.ToString();
        Diagnostico.Escrever($"atualização: a {versao} pulada; a busca automática não avisa mais dela");
        // Pulou a versão já baixada sem ter pedido a instalação: ela deixa de esperar o momento livre.
        if (_pronta?.Item.Versao == versao && !_pedida)
        {
            _pronta = null;
            PararConferencia();
        }
    }

    // O download: uma versão já baixada e conferida devolve o próprio caminho, sem baixar de novo; a mesma versão
    // ainda baixando espera o mesmo download e recebe o mesmo resultado e o mesmo progresso.
    internal async Task<ResultadoDoDownload> BaixarAsync(ItemDoAppcast item, IProgress<double>? progresso, CancellationToken ct)
    {
        // If the file is gone from the folder, the check fails and the version downloads again.
        if (_pronta is { } baixada && baixada.Item.Versao == item.Versao && File.Exists(baixada.Caminho))
        {
            Diagnostico.Escrever($"atualização: a {item.Versao} já estava baixada e conferida; sem baixar de novo");
            // Full progress at once, since nothing is left to download.
            progresso?.Report(1);
            return new ResultadoDoDownload(DesfechoDoDownload.Conferido, baixada.Caminho);
        }
        if (_downloadEmCurso is { } emCurso && emCurso.Versao == item.Versao)
        {
            Diagnostico.Escrever($"atualização: a {item.Versao} já está baixando; esperando o mesmo download");
            emCurso.Progresso.Assinar(progresso);
            // WaitAsync stops only this caller's wait. The shared download keeps running under the
            // token of the caller that started it.
            try { return await emCurso.Tarefa.WaitAsync(ct); }
            finally { emCurso.Progresso.Desassinar(progresso); }
        }
        // Outra versão baixando tira a já baixada, para a instalação não seguir o binário anterior.
        if (!_pedida) { _pronta = null; _esperaAVista = false; }
        var compartilhado = new ProgressoCompartilhado();
        compartilhado.Assinar(progresso);
        var tarefa = _atualizador.BaixarAsync(item, compartilhado, ct);
        _downloadEmCurso = (item.Versao, tarefa, compartilhado);
        try { return await tarefa; }
        finally { if (_downloadEmCurso is { } atual && atual.Tarefa == tarefa) _downloadEmCurso = null; }
    }

    // O download em segundo plano: pronto, a versão espera o próximo momento livre ou o Sair. Falhou, fica o aviso.
    private async Task BaixarSozinhoAsync(ResultadoDaBusca resultado)
    {
        var item = resultado.Item!;
        Diagnostico.Escrever($"atualização: baixando a {item.Versao} em segundo plano (instalar sozinho ligado)");
        BaixandoSozinho = true;
        ResultadoDoDownload resultadoBaixado;
        try { resultadoBaixado = await BaixarAsync(item, null, _parar.Token); }
        catch (OperationCanceledException) when (_parar.IsCancellationRequested) { return; }
        catch (OperationCanceledException)
        {
            Diagnostico.Escrever($"atualização: o download da {item.Versao} parou com a janela; fica para a próxima busca");
            return;
        }
        catch (Exception ex)
        {
            Diagnostico.Escrever("atualização: o download sozinho falhou: " + ex.Message);
            resultadoBaixado = new ResultadoDoDownload(DesfechoDoDownload.FalhaDeRede, null);
        }
        finally { BaixandoSozinho = false; }
        // The state may have changed during the await: disposed, install already requested, or the
        // window stored its own version. The background result must not replace any of these.
        if (_descartado || _pedida || _pronta is { PelaJanela: true }) return;
        if (resultadoBaixado is { Desfecho: DesfechoDoDownload.Conferido, Caminho: { } caminho })
            Guardar(new Pronta(resultado, caminho, PelaJanela: false));
        else
        {
            Diagnostico.Escrever($"atualização: a {item.Versao} não baixou sozinha ({resultadoBaixado.Desfecho}); fica o aviso");
            VersaoNovaAchada?.Invoke(resultado, true);
        }
    }

    // A janela pede a instalação do Setup conferido; com o monitor no ar, devolve quem ocupa e espera a sessão acabar.
    public string? PedirPelaJanela(ResultadoDaBusca busca, string setup)
    {
        var pronta = new Pronta(busca, setup, PelaJanela: true);
        var monitor = Andamento().Monitor;
        if (monitor != null)
        {
            Diagnostico.Escrever($"atualização: a {pronta.Item.Versao} conferida espera a sessão do monitor do {monitor} acabar");
            // Waiting "in view": once the monitor session ends, ConferirPronta requests the
            // install even with the window still open.
            Guardar(pronta, true);
            return monitor;
        }
        _pronta = pronta;
        Pedir(pronta, true);
        return null;
    }

    public void InstalarAgora()
    {
        // Only a version requested in the window and not yet requested for install.
        if (_pedida || _pronta is not { PelaJanela: true } pronta) return;
        Diagnostico.Escrever($"atualização: instalar agora a {pronta.Item.Versao}, sem esperar o monitor");
        Pedir(pronta, true);
    }

    // Algo em andamento no app mudou (monitor, VNC, captura, transferência): confere de novo a versão à espera.
    public void AndamentoMudou()
    {
        if (_descartado) return;
        _naUi(() =>
        {
            if (_descartado) return;
            AndamentoAtualizado?.Invoke();
            // Only a version waiting and not yet requested needs the check.
            if (_pronta != null && !_pedida)
                ConferirPronta();
        });
    }

    public PedidoDaAtualizacao? ParaOSair()
    {
        var pronta = _pronta;
        if (_pedida || pronta == null) return null;
        // Nem pedida pela janela nem instalar sozinho: o app não instala escondido por conta própria.
        if (!pronta.PelaJanela && !InstalarSozinho) return null;
        if (!File.Exists(pronta.Caminho))
        {
            Diagnostico.Escrever($"atualização: o Setup da {pronta.Item.Versao} sumiu da pasta; sai sem instalar");
            return null;
        }
        // Marked requested so the timer and AndamentoMudou make no second request. The request
        // goes out with reabrir false.
        _pedida = true;
        PararConferencia();
        Diagnostico.Escrever($"atualização: saindo com a {pronta.Item.Versao} pronta; o Setup instala e o app fica fechado");
        return new PedidoDaAtualizacao(pronta.Item.Versao, pronta.Caminho, false);
    }

    // Setup não abriu: volta a oferecer como no início.
    public void InstaladorNaoAbriu()
    {
        var pronta = _pronta;
        _pronta = null;
        _pedida = false;
        _esperaAVista = false;
        PararConferencia();
        if (pronta != null)
            VersaoNovaAchada?.Invoke(pronta.Busca, true);
    }

    internal void JanelaAbriu() => _janelas++;

    internal void JanelaFechou(bool esperavaOMonitor = false)
    {
        // Never below zero, even if a close arrives without a matching open.
        _janelas = Math.Max(0, _janelas - 1);
        // The window that waited for the monitor closed, so the version falls back to the rule
        // with no window and the app free. The summary is cleared so the next wait is logged
        // again.
        if (esperavaOMonitor && _esperaAVista)
        {
            _esperaAVista = false;
            _ultimoAndamento = null;
        }
        // The idle time is counted again from the moment the window closed.
        _espera.Recomecar();
    }

    internal void ConferirPronta()
    {
        var pronta = _pronta;
        if (_descartado || _pedida || pronta == null)
        {
            PararConferencia();
            return;
        }
        var andamento = Andamento();
        if (pronta.PelaJanela)
        {
            // Pedida pela janela: espera só a sessão do monitor acabar.
            if (andamento.MonitorNoAr) return;
            if (_esperaAVista)
            {
                Diagnostico.Escrever($"atualização: a sessão do monitor acabou; a instalação da {pronta.Item.Versao} segue");
                Pedir(pronta, true);
                return;
            }
            // Without that wait, for example after its window closed, a window request installs
            // only with no update window open and the app free.
            if (_janelas == 0 && andamento.Livre)
            {
                Diagnostico.Escrever($"atualização: a sessão do monitor acabou e o app está livre; a instalação da {pronta.Item.Versao} pedida na janela segue");
                Pedir(pronta, true);
                return;
            }
            var resumo = _janelas > 0
                ? (andamento.Livre ? "janela da atualização" : andamento.Resumo() + ", janela da atualização")
                : andamento.Resumo();
            EscreverAEspera(pronta, resumo);
            return;
        }
        if (!InstalarSozinho)
        {
            PararConferencia();
            return;
        }
        // Uma janela da atualização aberta adia até o próximo momento livre.
        if (_janelas > 0)
        {
            // An open window restarts the idle count, so the full slack is counted after it
            // closes.
            _espera.Recomecar();
            return;
        }
        if (_espera.Conferir(andamento, Agora))
        {
            Diagnostico.Escrever($"atualização: nada em andamento há {AgendaDaAtualizacao.FolgaParaInstalar.TotalSeconds:0} s; instalando a {pronta.Item.Versao}");
            Pedir(pronta, true);
            return;
        }
        if (andamento.Livre)
        {
            EscreverUmaVez(andamento.Resumo(), $"atualização: a {pronta.Item.Versao} instala se o app continuar livre por {AgendaDaAtualizacao.FolgaParaInstalar.TotalSeconds:0} s");
            return;
        }
        EscreverAEspera(pronta, andamento.Resumo());
    }

    private void EscreverAEspera(Pronta pronta, string resumo)
    {
        EscreverUmaVez(resumo, $"atualização: a {pronta.Item.Versao} espera o app ficar livre ({resumo})");
    }

    // Escreve só quando o resumo do andamento muda, para o diagnóstico não repetir a cada conferência.
    private void EscreverUmaVez(string resumo, string linha)
    {
        if (resumo == _ultimoAndamento) return;
        _ultimoAndamento = resumo;
        Diagnostico.Escrever(linha);
    }

    private void Guardar(Pronta pronta, bool aVista = false)
    {
        _pronta = pronta;
        // A new version waiting has not been requested yet. The cleared summary makes the first
        // wait state get logged.
        _pedida = false;
        _esperaAVista = aVista;
        _ultimoAndamento = null;
        _espera.Recomecar();
        if (!pronta.PelaJanela)
            Diagnostico.Escrever($"atualização: a {pronta.Item.Versao} baixada e conferida; instala no primeiro momento livre, ou ao Sair");
        // Starts the timer before the immediate check. If that check already requests the install,
        // Pedir stops the timer. In the other order the timer would keep running after the
        // request, until its first tick.
        LigarConferencia();
        ConferirPronta();
    }

    private void Pedir(Pronta pronta, bool reabrir)
    {
        // Marked as requested before the event, so handlers that call back into this class see it
        // as requested and make no second request.
        _pedida = true;
        PararConferencia();
        InstalacaoPedida?.Invoke(new PedidoDaAtualizacao(pronta.Item.Versao, pronta.Caminho, reabrir));
    }

    private void LigarConferencia()
    {
        if (_relogioDaPronta != null) return;
        // Checks again at every ConferenciaDoMomentoLivre, first tick included, until
        // PararConferencia.
        _relogioDaPronta = _tempo.CreateTimer(_ => _naUi(ConferirPronta),
            null, AgendaDaAtualizacao.ConferenciaDoMomentoLivre, AgendaDaAtualizacao.ConferenciaDoMomentoLivre);
    }

    private void PararConferencia()
    {
        _relogioDaPronta?.Dispose();
        _relogioDaPronta = null;
    }

    private async Task<ResultadoDaBusca> BuscarAsync()
    {
        // Manual and automatic searches can overlap. The counter keeps Procurando true until the
        // last one ends.
        _buscasEmCurso++;
        Procurando = true;
        try
        {
            return await _atualizador.ProcurarAsync(_parar.Token);
        }
        catch (OperationCanceledException)
        {
            return new ResultadoDaBusca(DesfechoDaBusca.Falhou, null, null);
        }
        catch (Exception e)
        {
            Diagnostico.Escrever("atualização: a busca falhou: " + e.Message);
            return new ResultadoDaBusca(DesfechoDaBusca.Falhou, null, null);
        }
        finally
        {
            _buscasEmCurso--;
            Procurando = _buscasEmCurso > 0;
        }
    }

    public void Dispose()
    {
        // Runs once. Cancel comes before Dispose, so pending searches and downloads see the
        // cancellation.
        if (_descartado) return;
        _descartado = true;
        _relogio?.Dispose();
        _relogio = null;
        PararConferencia();
        _parar.Cancel();
        _parar.Dispose();
    }

    partial void OnAutomaticaChanged(bool value)
    {
        _ajustes.AtualizacaoAutomatica = value;
        Diagnostico.Escrever("atualização: busca automática " + (value ? "ligada" : "desligada"));
        if (!value)
            InstalarSozinho = false;
    }

    partial void OnInstalarSozinhoChanged(bool value)
    {
        _ajustes.AtualizacaoInstalarSozinho = value;
        Diagnostico.Escrever("atualização: instalar sozinho " + (value ? "ligado" : "desligado"));
        if (value)
            Automatica = true;
        // A change of mode starts the idle count over.
        _espera.Recomecar();
        if (_pronta is { PelaJanela: false } pronta)
        {
            if (value)
            {
                LigarConferencia();
                ConferirPronta();
                return;
            }
            PararConferencia();
            Diagnostico.Escrever($"atualização: a {pronta.Item.Versao} baixada fica para a janela; não instala sozinha");
        }
    }

    private sealed record Pronta(ResultadoDaBusca Busca, string Caminho, bool PelaJanela)
    {
        public ItemDoAppcast Item => Busca.Item!;
    }

    // Reparte o progresso de um download entre todos que o esperam; quem chega depois recebe o último valor.
    private sealed class ProgressoCompartilhado : IProgress<double>
    {
        private readonly Lock _trava = new();
        private readonly List<IProgress<double>> _quem = new();
        private double? _ultimo;

        public void Assinar(IProgress<double>? progresso)
        {
            if (progresso == null) return;
            double? ultimo;
            lock (_trava)
            {
                _quem.Add(progresso);
                ultimo = _ultimo;
            }
            // The last value is reported outside the lock, so a late subscriber starts at the
            // current progress, not at zero.
            if (ultimo is { } valor)
                progresso.Report(valor);
        }

        public void Desassinar(IProgress<double>? progresso)
        {
            if (progresso == null) return;
            lock (_trava)
            {
                _quem.Remove(progresso);
            }
        }

        public void Report(double value)
        {
            IProgress<double>[] quem;
            lock (_trava)
            {
                _ultimo = value;
                // A copy of the list, so the Report calls run outside the lock and a subscriber
                // may subscribe or unsubscribe while they run.
                quem = _quem.ToArray();
            }
            foreach (var p in quem)
                p.Report(value);
        }
    }
}
