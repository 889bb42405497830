using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obvevo.Core;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Novidades;

namespace Obvevo.App.ViewModels;

/// <summary>A janela "Atualização de Obvevo": as novidades da versão nova e, por baixo, as três ações.</summary>
public sealed partial class AtualizacaoDaJanela : ObservableObject, IDisposable
{
    private readonly ResultadoDaBusca _busca;
    private readonly ItemDoAppcast _item;
    private readonly AtualizacaoDoApp _app;
    private readonly IAtualizador _atualizador;
    private readonly Action<Action> _naUi;
    private readonly CancellationTokenSource _parar = new();
    private bool _downloadVoltou;
    private bool _descartada;

    /// <summary>O título da própria janela, na barra dela.</summary>
    public string TituloDaJanela { get; } = AtualizacaoTextos.T("Atualização do Obvevo");

    /// <summary>A pergunta no alto: "há uma versão nova do Obvevo".</summary>
    public string Titulo { get; } = AtualizacaoTextos.T("Há uma versão nova do Obvevo");

    /// <summary>O aviso quando não há novidades para mostrar.</summary>
    public string SemNovidades { get; } = AtualizacaoTextos.T("As novidades desta versão estão na página do Obvevo.");

    /// <summary>O rodapé da lista: quem quer tudo sai pela página do Obvevo no idioma de quem olha.</summary>
    public string VerTodas { get; } = NovidadesTextos.T("Ver todas as novidades");

    /// <summary>O endereço desse rodapé: a página do idioma de quem olha.</summary>
    public string Endereco { get; } = NovidadesTextos.EnderecoNoIdioma;

    public string InstalarEReiniciar { get; } = AtualizacaoTextos.T("Instalar e reiniciar");

    public string InstalarAgoraRotulo { get; } = AtualizacaoTextos.T("Instalar agora");

    public string Depois { get; } = AtualizacaoTextos.T("Depois");

    public string PularEstaVersao { get; } = AtualizacaoTextos.T("Pular esta versão");

    /// <summary>O acordo de instalar sozinho.</summary>
    public string InstalarSozinhoRotulo { get; } = AtualizacaoTextos.T("Baixar e instalar as próximas atualizações sozinho");

    /// <summary>O aviso do que está em andamento, e que instalar interrompe.</summary>
    public string AvisoDeAndamento { get; } = AppTextos.T("Reiniciar agora interrompe o que está em andamento.");

    /// <summary>A versão nova disponível e a versão atual.</summary>
    public string Subtitulo { get; }

    /// <summary>As seções das novidades, já nomeadas no idioma do app.</summary>
    public IReadOnlyList<SecaoDasNovidades> Secoes { get; }

    /// <summary>Se há o que mostrar além disso.</summary>
    public bool TemSecoes => Secoes.Count > 0;

    /// <summary>Os botões ficam livres enquanto nada está sendo baixado.</summary>
    public bool BotoesLivres => !Baixando;

    /// <summary>Pular só vale sem download e sem espera do monitor.</summary>
    public bool PodePular => !Baixando && !EsperandoMonitor;

    /// <summary>"Instalar e reiniciar" aparece enquanto não se espera o monitor.</summary>
    public bool MostrarInstalarEReiniciar => !EsperandoMonitor;

    /// <summary>Se há algo a dizer em <see cref="Estado"/>.</summary>
    public bool TemEstado => Estado.Length > 0;

    /// <summary>A versão a publicar.</summary>
    public VersaoDeMarketing Versao => _item.Versao;

    /// <summary>O acordo de instalar sozinho.</summary>
    public AtualizacaoDoApp Atualizacao => _app;

    /// <summary>"Um monitor está trabalhando" — aparece sobre o botão "Instalar".</summary>
    [ObservableProperty]
    private bool _mostrarAvisoDeAndamento;

    /// <summary>O download ou a espera do monitor estão em curso — aí "Depois", o pular e o fechar esperam.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BotoesLivres), nameof(PodePular), nameof(TemEstado))]
    private bool _baixando;

    /// <summary>O download acabou; a troca vem quando o monitor desligar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarInstalarEReiniciar), nameof(PodePular))]
    private bool _esperandoMonitor;

    /// <summary>A fração baixada, em por cento.</summary>
    [ObservableProperty]
    private double _progresso;

    /// <summary>O que acontece agora, em palavras que servem na tela e na fala.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemEstado))]
    private string _estado = string.Empty;

    /// <summary>Se o que está em <see cref="Estado"/> é um erro, não um andamento.</summary>
    [ObservableProperty]
    private bool _haErro;

    /// <param name="busca">O resultado da busca — de uma versão nova.</param>
    public AtualizacaoDaJanela(ResultadoDaBusca busca, AtualizacaoDoApp app)
    {
        _item = busca.Item ?? throw new ArgumentException("a janela é de uma versão nova", nameof(busca));
        _busca = busca;
        _app = app;
        _atualizador = app.Atualizador;
        _naUi = app.NaUi;
        Subtitulo = AtualizacaoTextos.F("A versão %s está disponível. Você tem a %s.",
            _item.Versao.ToString(), _atualizador.Atual.ToString());
        Secoes = NovidadesTextos.Secoes(busca.NovidadesOuVazio);
        app.JanelaAbriu();
        // Se a tarefa começa (ou termina) enquanto a janela está aberta, a conta se desenha de novo.
        app.AndamentoAtualizado += ReverAndamento;
    }

    /// <summary>Pede que a janela feche.</summary>
    public event Action? FecharPedido;

    /// <summary>Pede que a versão seja pulada; a janela fecha em seguida.</summary>
    public event Action<VersaoDeMarketing>? PularPedido;

    /// <summary>Reavalia o aviso do que está em andamento; o app chama quando a conta muda <i>com a janela aberta</i>.</summary>
    public void ReverAndamento()
    {
        if (_descartada) return;
        var andamento = _app.Andamento();
        // The warning shows when something other than the monitor is running, or when the install
        // waits for a monitor that is still on.
        MostrarAvisoDeAndamento = andamento.AlemDoMonitor || (EsperandoMonitor && andamento.MonitorNoAr);
    }

    // --- Os botões. ---------------------------------------------------------------------------------------------

    [RelayCommand]
    private async Task InstalarAsync()
    {
        if (Baixando || EsperandoMonitor || _descartada) return;
        ReverAndamento();
        // This is reset on each attempt, because a failed download leaves it true and the button
        // can be pressed again.
        _downloadVoltou = false;
        HaErro = false;
        Progresso = 0;
        Baixando = true;
        Estado = TextoDoDownload(0);
        var mostrar = new ProgressoNaInterface(_naUi, fracao =>
        {
            // Reports are delivered later through the UI action, so one can arrive after the
            // download has returned or after an error was shown; those late reports are dropped so
            // they cannot overwrite the final state.
            if (_downloadVoltou || !Baixando) return;
            // Out-of-range fractions are clamped to 0–100; for example, 0.375 becomes 37.5 and
            // shows as 37%, and 1.2 becomes 100.
            Progresso = Math.Clamp(fracao, 0, 1) * 100;
            Estado = TextoDoDownload(Progresso);
        });

        ResultadoDoDownload resultado;
        try
        {
            resultado = await _app.BaixarAsync(_item, mostrar, _parar.Token);
        }
        catch (OperationCanceledException)
        {
            // The token is cancelled only in Dispose, so the window is already closed and there is
            // nothing left to update.
            return;                  // a janela fechou no meio
        }
        catch (Exception ex)
        {
            Diagnostico.Escrever("atualização: o download falhou: " + ex.Message);
            // Any other failure is shown as a network failure, so the window stays open and
            // "Instalar" can be tried again.
            resultado = new ResultadoDoDownload(DesfechoDoDownload.FalhaDeRede, null);
        }

        // This is set before any other check, so progress reports still queued on the UI cannot
        // replace "Abrindo o instalador…" or the error text.
        _downloadVoltou = true;
        // Dispose may have run during the await; in that case nothing is installed and no state is
        // touched.
        if (_descartada)
        {
            Diagnostico.Escrever("atualização: a janela fechou antes de o instalador abrir; nada instalado");
            return;
        }
        if (resultado is { Desfecho: DesfechoDoDownload.Conferido, Caminho: { } caminho })
        {
            Progresso = 100;
            Estado = AtualizacaoTextos.T("Abrindo o instalador…");
            var nomeDoDispositivo = _app.PedirPelaJanela(_busca, caminho);
            // When this is null, Baixando stays true and the window keeps "Abrindo o instalador…"
            // until InstaladorNaoAbriu or closing resets it.
            if (nomeDoDispositivo is not null)
            {
                Baixando = false;
                EsperandoMonitor = true;
                Estado = AtualizacaoTextos.F(
                    "A instalação começa quando o monitor do %s for desligado.", nomeDoDispositivo);
                ReverAndamento();
            }
            return;
        }
        Mostrar(AtualizacaoTextos.Falha(resultado.Desfecho));
    }

    [RelayCommand]
    private void InstalarAgora()
    {
        // This only works after the installer was requested and is waiting for the monitor.
        if (!EsperandoMonitor || _descartada) return;
        EsperandoMonitor = false;
        // Setting Baixando locks "Depois" and "Pular" while the installer opens.
        Baixando = true;
        Estado = AtualizacaoTextos.T("Abrindo o instalador…");
        _app.InstalarAgora();
    }

    /// <summary>O instalador não abriu (cancelado, recusado): diz e fica aberta para repetir.</summary>
    public void InstaladorNaoAbriu() =>
        Mostrar(AtualizacaoTextos.F("O instalador não abriu. O Obvevo continua na versão %s.",
            _atualizador.Atual.ToString()));

    [RelayCommand]
    private void Adiar()
    {
        if (Baixando) return;        // fechar no meio do download deixaria o pedido no ar sem ninguém para cumprir
        FecharPedido?.Invoke();
    }

    [RelayCommand]
    private void Pular()
    {
        if (!PodePular) return;
        // The skip is reported before closing, so it is recorded even if closing disposes the
        // window.
        PularPedido?.Invoke(_item.Versao);
        FecharPedido?.Invoke();
    }

    // --- Fechado: a conta do andamento para de saber desta janela. ----------------------------------------------

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose can run more than once; a second Cancel on the disposed source would throw.
        if (_descartada) return;
        _descartada = true;
        _app.AndamentoAtualizado -= ReverAndamento;
        // Cancel comes before Dispose so a pending download ends with OperationCanceledException.
        _parar.Cancel();
        _parar.Dispose();
        // The app learns whether an install was still waiting for the monitor when the window
        // closed.
        _app.JanelaFechou(EsperandoMonitor);
    }

    private void Mostrar(string erro)
    {
        Baixando = false;
        EsperandoMonitor = false;
        HaErro = true;
        Estado = erro;
    }

    /// <summary>
    /// The cast truncates, so 99.9 shows 99%; a full 100 appears only once the download is checked.
    /// </summary>
    private string TextoDoDownload(double porCento)
        => AtualizacaoTextos.F("Baixando a versão %s… %s%", _item.Versao.ToString(),
            ((int)porCento).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Uma <see cref="IProgress{T}"/> que entrega cada valor pela ação de interface recebida.
    /// </summary>
    private sealed class ProgressoNaInterface(Action<Action> naUi, Action<double> mostrar) : IProgress<double>
    {
        /// <summary>
        /// Report may be called from any thread; each value reaches the UI only through naUi.
        /// </summary>
        public void Report(double value) => naUi(() => mostrar(value));
    }
}
