using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Obvevo.App.ViewModels;
using Obvevo.App.Compartilhar;
using Obvevo.App.Views;
using Obvevo.Core;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Novidades;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Themes.Fluent;
using System.Net.Http;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using Obvevo.Mirror;
using Obvevo.App.Arrasto;
using Obvevo.Screen;
using Avalonia.Platform.Storage;

namespace Obvevo.App;

public class App : Application
{
    private CurtainWindow? _cortina;
    private SettingsWindow? _ajustes;
    private DecisionWindow? _decisao;
    private MirrorWindow? _espelho;
    private TransfersWindow? _transferencias;
    private OrganizarAparelhosWindow? _organizar;
    private SobreWindow? _sobre;
    private ScreenJanelas? _janelasDoScreen;
    private MainViewModel? _modelo;
    private int _seletoresAbertos;
    private NativeMenuItem? _itemDoClipboard;
    private string? _alvoDoClipboard;
    private ScreenNoticeWindow? _avisoDoClipboard;
    private NativeMenuItem? _itemDoOrganizar;
    private AtualizacaoWindow? _janelaDaAtualizacao;
    private ScreenNoticeWindow? _avisoDaAtualizacao;
    private BuscaDaAtualizacaoWindow? _buscaPelaBandeja;
    private NativeMenuItem? _itemDaAtualizacao;
    private readonly CancellationTokenSource _parar = new();
    private bool _saindo;
    public static IReadOnlyList<string> ArquivosDaLinhaDeComando { get; set; } = Array.Empty<string>();
    public static bool AbertoPeloCompartilhar { get; set; }

    /// <summary>Versão do app, usada no diagnóstico.</summary>
    private static string Versao => VersaoDoApp.Atual;

    /// <summary>
    /// Linhas de diagnóstico escritas antes de o log abrir; saem no começo dele.
    /// </summary>
    public static List<string> LinhasAntesDoInicio { get; } = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Textos do menu de contexto dos campos de texto.
        Resources["StringTextFlyoutCutText"] = AppTextos.T("Recortar");
        // These keys replace the built-in texts of the text box context menu and are set after
        // Load.
        Resources["StringTextFlyoutCopyText"] = AppTextos.T("Copiar");
        Resources["StringTextFlyoutPasteText"] = AppTextos.T("Colar");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Without a classic desktop lifetime nothing in this app is wired.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        // A tray app: closing every window must not end the process, so only Sair shuts it down.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Read here and handed to MostrarNovidadesAsync, which runs later without awaiting.
        bool usoAnterior = NovidadesDaVersao.HaUsoAnterior(null);
        // Abre o diagnóstico antes de qualquer outra coisa, para não perder o arranque. As linhas jogadas
        // antes saem aqui, à frente do que for acontecendo.
        Diagnostico.Iniciar(Versao, null);
        Diagnostico.Escrever("app iniciado");
        // Writers elsewhere must lock the same list for this to exclude them. Lines added after
        // Clear are not written by this loop.
        lock (LinhasAntesDoInicio)
        {
            foreach (string linha in LinhasAntesDoInicio)
                Diagnostico.Escrever(linha);
            LinhasAntesDoInicio.Clear();
        }
        Dispatcher.UIThread.UnhandledException += (_, evento) =>
        {
            Diagnostico.Escrever($"ERRO não tratado: {evento.Exception}");
            // Marked handled so an error on the UI thread is logged and the tray app keeps
            // running.
            evento.Handled = true;
        };

        _modelo = new MainViewModel();
        _modelo.SettingsRequested += AbrirAjustes;
        // Goes through AoSair, so a ready update is installed on exit just as from the tray.
        _modelo.QuitRequested += () => AoSair(null, EventArgs.Empty);
        // Troca de idioma na tela de Ajustes: o app sai e reabre no idioma novo.
        _modelo.Idioma.ReinicioPedido += Reiniciar;
        _modelo.FolderPicker = EscolherPastaAsync;
        _modelo.FilePicker = EscolherArquivosAsync;
        _modelo.DecisionNeeded += MostrarDecisao;
        _modelo.DecisionEnded += FecharDecisao;
        _modelo.MirrorRequested += AbrirEspelho;
        _modelo.ParRenomeado += (deviceId, nome) =>
            (_espelho?.DataContext as MirrorViewModel)?.Renomear(deviceId, nome);
        _modelo.TransfersRequested += AbrirTransferencias;
        _modelo.SobreRequested += AbrirSobre;
        _janelasDoScreen = ScreenJanelas.Ligar(this, _modelo.ScreenUi, AbrirAjustes,
            () => AoClicarNaBandeja(null, EventArgs.Empty));
        NotificacaoJanelas.Ligar(_modelo.Notificacoes);
        _modelo.JanelaDoAppEmUso = JanelaDoAppEmUso;
        LigarClipboardNaBandeja();
        _modelo.Arrasto.CriarVista = () => new Sobreposicoes();
        var bordas = new BordasDoArrasto(_modelo.SaidaDoArrasto);
        _modelo.AlvosDoArrastoMudaram += () => bordas.Atualizar(false);
        bordas.Atualizar(false);
        _modelo.OrganizarRequested += AbrirOrganizar;
        LigarOrganizarNaBandeja();
        ComandosDeTeste.Ligar(_modelo, () => AoSair(null, EventArgs.Empty));

        // Menu do Explorador e início com o Windows; no perfil isolado de teste ficam como estão.
        if (OperatingSystem.IsWindows() && !PastaDeDados.Desviada)
        {
            MenuDoExplorador.Registrar();
            InicioComOWindows.Reafirmar();
            // Com uma janela de compartilhamento aberta, o registro do pacote não é conferido.
            if (!AbertoPeloCompartilhar && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
                _ = Task.Run(RegistroDoPacote.ConferirAsync);
        }

        if (OperatingSystem.IsWindows())
        {
            // Arquivos passados a uma segunda execução chegam aqui e são enviados.
            InstanciaUnica.Ouvir(caminhos =>
                Dispatcher.UIThread.Post(() => _modelo?.SendFiles(caminhos)), _parar.Token);

            // Limpa a pasta do compartilhado em segundo plano.
            Task.Run(() => PastaDoCompartilhado.Limpar(null, DateTime.Now));
        }
        _ = MostrarNovidadesAsync(usoAnterior);
        LigarAtualizacao();

        if (ArquivosDaLinhaDeComando.Count > 0)
        {
            var pendentes = ArquivosDaLinhaDeComando;
            // Taken and reset first, so these files are sent once; Post runs the send after
            // startup finishes.
            ArquivosDaLinhaDeComando = Array.Empty<string>();
            Dispatcher.UIThread.Post(() => _modelo?.SendFiles(pendentes));
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void AoClicarNaBandeja(object? sender, EventArgs e)
    {
        if (_modelo is null) return;
        // A tray click toggles the curtain. The curtain is built once and then reused, never
        // discarded.
        if (_cortina is { IsVisible: true })
        {
            _cortina.Hide();
            return;
        }
        _cortina ??= new CurtainWindow { DataContext = _modelo };
        _modelo.RefreshLicense();
        _cortina.MostrarPertoDaBandeja();
    }

    private void MostrarDecisao()
    {
        _cortina?.Hide();
        // A decisão vem para a frente sem ficar sempre por cima.
        if (_decisao is null)
        {
            _decisao = new DecisionWindow { DataContext = _modelo };
            _decisao.Closed += (_, _) => _decisao = null;
            // Closing by the user cancels the pending decision; Closed then clears the field so
            // the next decision builds a new window.
            _decisao.Closing += (_, _) => _modelo?.CancelarDecisao();
        }
        if (!_decisao.IsVisible)
        {
            _decisao.Show();
        }
        _decisao.Topmost = true;
        _decisao.Activate();
        // Raising Topmost and dropping it again after Activate brings the decision to the front
        // without leaving it pinned above other windows.
        _decisao.Topmost = false;
    }

    /// <summary>
    /// Hidden rather than closed, so Closing does not fire and the pending decision is not
    /// cancelled; the same window is shown again on the next decision.
    /// </summary>
    private void FecharDecisao() => _decisao?.Hide();

    private void AbrirAjustes()
    {
        _cortina?.Hide();
        if (_ajustes is null)
        {
            _ajustes = new SettingsWindow { DataContext = _modelo };
            _ajustes.Closed += (_, _) => _ajustes = null;
            _ajustes.Show();
        }
        _ajustes.Activate();
    }

    private void AbrirTransferencias()
    {
        _cortina?.Hide();
        if (_transferencias is null)
        {
            _transferencias = new TransfersWindow { DataContext = _modelo };
            _transferencias.Closed += (_, _) => _transferencias = null;
            _transferencias.Show();
        }
        _transferencias.Activate();
    }

    private void AbrirSobre()
    {
        if (_modelo is null) return;
        _cortina?.Hide();
        if (_sobre is null)
        {
            _sobre = new SobreWindow(_modelo.CriarSobre());
            _sobre.Closed += (_, _) => _sobre = null;
            _sobre.Show();
        }
        _sobre.Activate();
    }

    private void AbrirEspelho(string deviceId, string nome, MirrorSource origem)
    {
        if (_modelo is null) return;
        _cortina?.Hide();

        // The old window's Closed handler runs while _espelho still points to it, so it clears
        // EspelhoAberto; the lines below set the new window and turn EspelhoAberto back on.
        _espelho?.Close();
        var modelo = new MirrorViewModel(_modelo.Server, deviceId, nome, origem);
        var janela = new MirrorWindow { DataContext = modelo };
        // Posted so the window closes outside the call that raised CloseRequested.
        modelo.CloseRequested += () => Dispatcher.UIThread.Post(janela.Close);
        janela.Closed += (_, _) =>
        {
            modelo.Dispose();
            // A late Closed from a replaced window must not clear the field or the flag that now
            // belong to the newer window. The view model is disposed either way.
            if (!ReferenceEquals(_espelho, janela))
                return;
            _espelho = null;
            if (_modelo is not null)
                _modelo.EspelhoAberto = false;
        };
        _espelho = janela;
        _modelo.EspelhoAberto = true;
        janela.Show();
        modelo.Start();
    }

    private async Task<string?> EscolherPastaAsync()
    {
        // The picker needs an owner: Settings if open, else the curtain. With neither, no picker
        // opens and null is returned.
        Window? janela = (Window?)_ajustes ?? _cortina;
        if (janela is null) return null;
        // While the count is above zero, JanelaDoAppEmUso reports the app as in use. The finally
        // keeps it balanced when the picker throws or is cancelled.
        _seletoresAbertos++;
        try
        {
            var pastas = await janela.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = AppTextos.T("Onde gravar os arquivos recebidos"),
                AllowMultiple = false
            });
            // Cancelling the picker returns an empty list, which becomes null.
            return pastas.Count == 0 ? null : pastas[0].Path.LocalPath;
        }
        finally
        {
            _seletoresAbertos--;
        }
    }

    private async Task<IReadOnlyList<string>> EscolherArquivosAsync()
    {
        Window? janela = new Window?[] { _decisao, _ajustes, _cortina }.FirstOrDefault(j => j?.IsVisible == true);
        if (janela is null) return Array.Empty<string>();
        _seletoresAbertos++;
        try
        {
            var arquivos = await janela.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = AppTextos.T("Enviar por Obvevo"),
                AllowMultiple = true
            });
            // Só os arquivos com caminho local.
            var caminhos = new List<string>();
            // Items without a local path are dropped, so the list may be empty even when files
            // were chosen.
            caminhos.AddRange(arquivos
                .Select(a => a.TryGetLocalPath())
                .Where(caminho => !string.IsNullOrEmpty(caminho))
                .Select(caminho => caminho!));
            return caminhos;
        }
        finally
        {
            _seletoresAbertos--;
        }
    }

    /// <summary>
    /// Item da bandeja que envia a área de transferência do PC a um Android pareado.
    /// </summary>
    private void LigarClipboardNaBandeja()
    {
        if (_modelo is null) return;
        _itemDoClipboard = TrayIcon.GetIcons(this)?.FirstOrDefault()?.Menu?
            .Items.OfType<NativeMenuItem>()
            .FirstOrDefault(i => i.Header == RotulosDaBandeja.EnviarAreaDeTransferencia);
        if (_itemDoClipboard is null) return;
        _modelo.ClipboardTargetsChanged += RefazerItemDoClipboard;
        _modelo.ClipboardNotice += MostrarAvisoDoClipboard;
        RefazerItemDoClipboard();
    }

    /// <summary>
    /// Reconstrói o item e, quando há submenu, um item por aparelho.
    /// </summary>
    private void RefazerItemDoClipboard()
    {
        if (_itemDoClipboard is null || _modelo is null) return;
        ItemDaBandeja itemMontado = BandejaDoClipboard.Montar(_modelo.ClipboardTargets);
        _itemDoClipboard.IsEnabled = itemMontado.Habilitado;
        _itemDoClipboard.ToolTip = itemMontado.Dica;
        // With no single target this is null and a click on the top item does nothing.
        _alvoDoClipboard = itemMontado.DeviceId;
        if (itemMontado.Submenu is not { } opcoes)
        {
            // No submenu: the item itself is the click target.
            _itemDoClipboard.Menu = null;
            return;
        }
        var menu = new NativeMenu();
        foreach (ItemDaBandeja item in opcoes)
        {
            var sub = new NativeMenuItem(item.Rotulo) { IsEnabled = item.Habilitado };
            // Copied per item so each click handler sends to its own device.
            string? id = item.DeviceId;
            sub.Click += (_, _) =>
            {
                if (id is not null) _modelo?.SendClipboard(id);
            };
            menu.Items.Add(sub);
        }
        _itemDoClipboard.Menu = menu;
    }

    private void AoEnviarAreaDeTransferencia(object? sender, EventArgs e)
    {
        if (_alvoDoClipboard is not null)
            _modelo?.SendClipboard(_alvoDoClipboard);
    }

    /// <summary>
    /// Uma janela por aviso: a que está mostrando um aviso antigo fecha antes de abrir a nova.
    /// </summary>
    private void MostrarAvisoDoClipboard(string frase)
    {
        // The old notice's Closed runs while the field still points to it and clears it; the new
        // notice is stored right after and closes itself after 8 seconds.
        _avisoDoClipboard?.Close();
        var aviso = new ScreenNoticeWindow(AppTextos.T("Área de transferência"), frase,
            TimeSpan.FromSeconds(8));
        aviso.Closed += (_, _) =>
        {
            if (ReferenceEquals(_avisoDoClipboard, aviso))
                _avisoDoClipboard = null;
        };
        _avisoDoClipboard = aviso;
        aviso.Show();
    }

    private void AbrirOrganizar()
    {
        if (_modelo is null) return;
        _cortina?.Hide();
        if (_organizar is null)
        {
            OrganizarAparelhos organizar = _modelo.CriarOrganizar();
            // O editor acompanha os alvos do arrasto. Soltá-lo ao fechar evita atualizar uma
            // janela morta na próxima vez que os alvos mudarem.
            _modelo.AlvosDoArrastoMudaram += organizar.Atualizar;
            _organizar = new OrganizarAparelhosWindow { DataContext = organizar };
            _organizar.Closed += (_, _) =>
            {
                // Unhooked on close so a later target change does not update an editor whose
                // window is gone.
                _modelo.AlvosDoArrastoMudaram -= organizar.Atualizar;
                _organizar = null;
            };
            _organizar.Show();
            ConjuntoDeTelas? pelasTelas = Sobreposicoes.LerTelas(_organizar.Screens);
            if (pelasTelas is not null)
                _modelo.SaidaDoArrasto.Paredes(pelasTelas);
            Diagnostico.Escrever($"arrasto: organizar aparelhos aberto; {_modelo.SaidaDoArrasto.Arranjo.Resumo()}; {_modelo.SaidaDoArrasto.Arranjo.ResumoDosComputadores()}");
        }
        _organizar.Activate();
    }

    /// <summary>
    /// Item Organizar aparelhos na bandeja, logo depois do item da área de transferência.
    /// RefazerItemDoOrganizar o atualiza quando os alvos do arrasto mudam e a cada abertura do menu.
    /// </summary>
    private void LigarOrganizarNaBandeja()
    {
        if (_modelo is null) return;
        if (TrayIcon.GetIcons(this)?.FirstOrDefault()?.Menu is not { } menu) return;
        // The label for 0 is only a placeholder; RefazerItemDoOrganizar below replaces it and sets
        // visibility.
        _itemDoOrganizar = new NativeMenuItem(ArrastoTextos.ItemDaBandeja(0));
        _itemDoOrganizar.Click += (_, _) => AbrirOrganizar();
        int posicaoDoClipboard = _itemDoClipboard is { } clip ? menu.Items.IndexOf(clip) : -1;
        // With the menu from App.axaml (Abrir, separator, clipboard, separator, Verificar, Sair)
        // the clipboard item sits at 2, so the new item goes to 3. If the clipboard item is not
        // found, Count - 3 = 3 gives the same place; Max keeps a short menu at 0 or above.
        int depoisDoClipboard = posicaoDoClipboard >= 0
            ? posicaoDoClipboard + 1
            : Math.Max(0, menu.Items.Count - 3);
        menu.Items.Insert(depoisDoClipboard, _itemDoOrganizar);
        _modelo.AlvosDoArrastoMudaram += RefazerItemDoOrganizar;
        // Refazer na abertura do menu acompanha o que muda sem AlvosDoArrastoMudaram.
        menu.Opening += (_, _) => RefazerItemDoOrganizar();
        RefazerItemDoOrganizar();
    }

    private void RefazerItemDoOrganizar()
    {
        if (_itemDoOrganizar is null || _modelo is null) return;
        BandejaDoArrasto.Item item = _modelo.ItemDoOrganizar();
        _itemDoOrganizar.IsVisible = item.Visivel;
        _itemDoOrganizar.Header = item.Rotulo;
    }

    private async Task MostrarNovidadesAsync(bool usoAnterior)
    {
        if (_modelo is null) return;
        try
        {
            // The client lives only until PrepararAsync returns; the window gets the versions
            // already read.
            using var http = new HttpClient();
            var novidades = new NovidadesDaVersao(_modelo.Settings, usoAnterior, http);
            IReadOnlyList<NovidadeDaVersao> lidas = await novidades.PrepararAsync(_parar.Token);
            if (lidas.Count == 0)
                return;
            Diagnostico.Escrever("novidades: mostrando " + string.Join(", ", lidas.Select(v => v.Versao)));
            var janela = new NovidadesWindow(new NovidadesDaJanela(lidas));
            // Marked as seen only once the window has opened.
            janela.Opened += (_, _) => novidades.MarcarComoVista();
            janela.Show();
        }
        catch (OperationCanceledException) when (_parar.IsCancellationRequested)
        {
        }
        catch (Exception erro)
        {
            Diagnostico.Escrever($"novidades: falhou: {erro.Message}");
        }
    }

    /// <summary>
    /// Busca de atualização: o aviso automático e, clicado, o cartão da versão nova, além do item
    /// Verificar atualizações da bandeja.
    /// </summary>
    private void LigarAtualizacao()
    {
        if (_modelo is null) return;
        AtualizacaoDoApp atualizacao = _modelo.Atualizacao;
        atualizacao.VersaoNovaAchada += AoAcharVersaoNova;
        atualizacao.InstalacaoPedida += AoPedirInstalacao;
        LigarAtualizacaoNaBandeja(atualizacao);
        // Perfil isolado de teste: sem busca automática.
        if (PastaDeDados.Desviada)
        {
            Diagnostico.Escrever("atualização: perfil isolado; sem busca automática (a dos Ajustes e a da bandeja funcionam)");
            return;
        }
        atualizacao.Iniciar();
    }

    /// <summary>
    /// O item "Verificar atualizações" da bandeja: habilitado só quando uma busca pode começar.
    /// </summary>
    private void LigarAtualizacaoNaBandeja(AtualizacaoDoApp atualizacao)
    {
        _itemDaAtualizacao = TrayIcon.GetIcons(this)?.FirstOrDefault()?.Menu?
            .Items.OfType<NativeMenuItem>()
            .FirstOrDefault(i => i.Header == RotulosDaBandeja.VerificarAtualizacoes);
        if (_itemDaAtualizacao is null) return;
        atualizacao.PropertyChanged += (_, evento) =>
        {
            if (evento.PropertyName == nameof(AtualizacaoDoApp.PodeProcurar))
                RefazerItemDaAtualizacao();
        };
        // O item também é refeito a cada abertura do menu.
        _itemDaAtualizacao.Parent!.Opening += (_, _) => RefazerItemDaAtualizacao();
        RefazerItemDaAtualizacao();
    }

    private void RefazerItemDaAtualizacao()
    {
        if (_itemDaAtualizacao is not null && _modelo is not null)
            _itemDaAtualizacao.IsEnabled = _modelo.Atualizacao.PodeProcurar;
    }

    /// <summary>
    /// Alguma janela do app em uso: uma janela aberta, a preparação do Screen, a cortina visível ou
    /// um seletor de pasta ou de arquivos.
    /// </summary>
    private bool JanelaDoAppEmUso()
    {
        // The decision and mirror windows are not counted here.
        if (_ajustes is not null || _organizar is not null || _transferencias is not null || _sobre is not null
            || (_janelasDoScreen?.PreparacaoAberta ?? false) || _cortina is { IsVisible: true })
            return true;
        return _seletoresAbertos > 0;
    }

    /// <summary>
    /// Item da bandeja: abre a janela da busca e, se ela achar versão nova, o cartão da atualização.
    /// </summary>
    private void AoVerificarAtualizacoes(object? sender, EventArgs e)
    {
        // The menu can be stale, so the search is checked again here.
        if (_modelo is not { Atualizacao.PodeProcurar: true })
            return;
        _cortina?.Hide();
        // The previous search window's Closed clears the field before the new window is stored.
        _buscaPelaBandeja?.Close();
        var busca = new BuscaPelaBandeja(_modelo.Atualizacao);
        busca.VersaoNovaAchada += AbrirAtualizacao;
        var janela = new BuscaDaAtualizacaoWindow(busca);
        janela.Closed += (_, _) =>
        {
            if (ReferenceEquals(_buscaPelaBandeja, janela))
                _buscaPelaBandeja = null;
        };
        _buscaPelaBandeja = janela;
        janela.Show();
        janela.Activate();
        // Not awaited; a version found reaches AbrirAtualizacao through VersaoNovaAchada.
        busca.ProcurarAsync();
    }

    private void AoAcharVersaoNova(ResultadoDaBusca resultado, bool automatica)
    {
        // Automatic searches only show a corner notice; a search the user started opens the card
        // directly.
        if (automatica)
            MostrarAvisoDaAtualizacao(resultado);
        else
            AbrirAtualizacao(resultado);
    }

    /// <summary>
    /// Aviso no canto da tela da versão nova achada pela busca automática; o clique abre o cartão
    /// da atualização.
    /// </summary>
    private void MostrarAvisoDaAtualizacao(ResultadoDaBusca resultado)
    {
        ItemDoAppcast? item = resultado.Item;
        // No notice while the update window is already open; a missing Item means there is nothing
        // to announce.
        if (item is null || _janelaDaAtualizacao is not null) return;
        _avisoDaAtualizacao?.Close();
        var aviso = new ScreenNoticeWindow(AtualizacaoTextos.T("Há uma versão nova do Obvevo"),
            AtualizacaoTextos.F("A versão %s está disponível.", item.Versao.ToString()), AtualizacaoTextos.T("Ver detalhes"),
            () => { _avisoDaAtualizacao = null; AbrirAtualizacao(resultado); }, TimeSpan.FromSeconds(30));
        aviso.Closed += (_, _) =>
        {
            if (ReferenceEquals(_avisoDaAtualizacao, aviso))
                _avisoDaAtualizacao = null;
        };
        _avisoDaAtualizacao = aviso;
        Diagnostico.Escrever($"atualização: aviso da {item.Versao} no canto da tela");
        aviso.Show();
    }

    /// <summary>
    /// A janela da atualização: uma só, aberta ou reaproveitada; o aviso e o item da bandeja levam
    /// para ela.
    /// </summary>
    private void AbrirAtualizacao(ResultadoDaBusca resultado)
    {
        if (_modelo is not { } modelo || resultado.Item is null) return;
        _cortina?.Hide();
        _avisoDaAtualizacao?.Close();
        if (_janelaDaAtualizacao is null)
        {
            var modelo_da_janela = new AtualizacaoDaJanela(resultado, modelo.Atualizacao);
            // Only a new window takes this result; an open window keeps the result it was built
            // with and is just activated.
            modelo_da_janela.PularPedido += modelo.Atualizacao.Pular;
            _janelaDaAtualizacao = new AtualizacaoWindow(modelo_da_janela);
            _janelaDaAtualizacao.Closed += (_, _) => _janelaDaAtualizacao = null;
            _janelaDaAtualizacao.Show();
        }
        _janelaDaAtualizacao.Activate();
    }

    private void AoPedirInstalacao(PedidoDaAtualizacao pedido)
    {
        // Once exiting, a request to install is ignored.
        if (_modelo is not { } modelo || _saindo) return;
        // O app sai para o instalador trocar os arquivos. Se o instalador não abrir, o app continua aberto.
        string? erro = InstaladorDaAtualizacao.Lancar(pedido.Setup, modelo.Atualizacao.Atualizador.LogDoInstalador, pedido.Reabrir);
        if (erro is not null)
        {
            Diagnostico.Escrever(erro);
            modelo.Atualizacao.InstaladorNaoAbriu();
            _janelaDaAtualizacao?.Modelo?.InstaladorNaoAbriu();
            return;
        }
        Diagnostico.Escrever($"atualização: instalador da {pedido.Versao} aberto ({Path.GetFileName(pedido.Setup)}); saindo para ele trocar os arquivos");
        // instalarPronta is false because an installer is already running; InstalarAoSair would
        // launch a second one.
        Sair(false, pedido.Reabrir);
    }

    /// <summary>
    /// Versão pronta não instalada roda o instalador ao sair do app, sem reabrir o app.
    /// </summary>
    private void InstalarAoSair()
    {
        if (_modelo?.Atualizacao is not { } atualizacao || atualizacao.ParaOSair() is not { } pedido)
        {
            return;
        }
        string? erro = InstaladorDaAtualizacao.Lancar(pedido.Setup,
            atualizacao.Atualizador.LogDoInstalador, false);
        // The app exits whether or not the installer opened; only the log records which.
        Diagnostico.Escrever(erro ?? $"atualização: instalador da {pedido.Versao} aberto ao Sair; o app fica fechado");
    }

    /// <summary>Idioma trocado na tela de Ajustes: relança o app e segue o caminho de Sair, com a flag de reabrir.</summary>
    private void Reiniciar()
    {
        // If the relaunch fails the app stays open in the current language.
        if (ReinicioDoApp.Relancar() is { } erro)
        {
            Diagnostico.Escrever(erro);
            return;
        }
        Diagnostico.Escrever("reinício: idioma trocado, saindo para o processo novo abrir");
        Sair(instalarPronta: false, reabre: true);
    }

    private void AoSair(object? sender, EventArgs e) => Sair(instalarPronta: true);

    private void Sair(bool instalarPronta, bool reabre = false)
    {
        // Runs at most once. InstalarAoSair comes before the flag is set, and ReabreAoSair is set
        // before Dispose so the model reads it while shutting down.
        if (_saindo) return;
        if (instalarPronta) InstalarAoSair();
        _saindo = true;
        // Stops the single-instance listener and any pending news download.
        _parar.Cancel();

        if (_modelo is { })
            _modelo.ReabreAoSair = reabre;
        _modelo?.Dispose();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With OnExplicitShutdown this is the only place the process is told to end.
            desktop.Shutdown();
        }
    }
}
