/*
 * Connects a ScreenViewModel's events to Avalonia windows, and keeps a block of Screen items
 * inside the first tray icon's menu. Ligar builds the instance, subscribes its handlers to the
 * model, hooks up the tray and starts the optional showcase. Consent and setup each live in one
 * field that is cleared when that window closes, so a repeated request reuses the open window.
 * Notices are tracked in a list. The tray block is rebuilt from the model's state after property
 * or collection changes. Several requests in a row are merged into one dispatcher pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.App.Views;

/// <summary>
/// Liga a Tela do Obvevo à interface: as janelas que o motor pede (consentimento, aviso,
/// preparar) e os itens da Tela no menu da bandeja.
/// </summary>
public sealed class ScreenJanelas
{
    private readonly ScreenViewModel _modelo;
    private readonly Action _abrirAjustes;
    private readonly Action? _abrirCortina;
    /// <summary>
    /// Null whenever no consent window is open; the Closed handler below resets it.
    /// </summary>
    private ScreenConsentWindow? _consentimento;
    private ScreenSetupWindow? _preparar;
    /// <summary>
    /// Notice windows still open; each one removes itself when it closes.
    /// </summary>
    private readonly List<ScreenNoticeWindow> _avisos = new();
    private NativeMenu? _menu;
    /// <summary>
    /// Only the items this class inserted into the tray menu, so a rebuild removes these and leaves
    /// the menu's other entries alone.
    /// </summary>
    private readonly List<NativeMenuItemBase> _itens = new();
    /// <summary>
    /// True from posting a rebuild until it runs; requests made in between are dropped.
    /// </summary>
    private bool _reconstrucaoPendente;

    private ScreenJanelas(ScreenViewModel modelo, Action abrirAjustes, Action? abrirCortina)
    {
        _modelo = modelo;
        _abrirAjustes = abrirAjustes;
        _abrirCortina = abrirCortina;
    }

    /// <summary>
    /// The only way to create the object. AjustesPedidos is wired straight to the given delegate,
    /// not through this instance.
    /// </summary>
    public static ScreenJanelas Ligar(Application app, ScreenViewModel modelo,
        Action abrirAjustes, Action? abrirCortina = null)
    {
        var janelas = new ScreenJanelas(modelo, abrirAjustes, abrirCortina);

        modelo.ConsentimentoPedido += janelas.MostrarConsentimento;
        modelo.ConsentimentoEncerrado += janelas.FecharConsentimento;
        modelo.AvisoPedido += janelas.MostrarAviso;
        modelo.PrepararPedido += janelas.AbrirPreparar;
        modelo.AjustesPedidos += abrirAjustes;

        janelas.LigarBandeja(app);

        // Vitrine (dev): se a env var pede um estado, dirige esse caminho depois do prazo.
        janelas.Vitrine();
        return janelas;
    }

    // ---- Consentimento --------------------------------------------------------------------

    private void MostrarConsentimento()
    {
        if (_consentimento is null)
        {
            _consentimento = new ScreenConsentWindow { DataContext = _modelo };
            // Clearing the field on Closed makes the next request build a new window instead of
            // reusing a closed one.
            _consentimento.Closed += (_, _) => _consentimento = null;
        }

        // An existing window is shown only if hidden, and is activated in every case to bring it
        // forward.
        if (!_consentimento.IsVisible)
            _consentimento.Show();

        _consentimento.Activate();
    }

    private void FecharConsentimento()
    {
        // Does nothing when no consent window is open; otherwise the Closed handler clears the
        // field.
        _consentimento?.Close();
    }

    // ---- Aviso ----------------------------------------------------------------------------

    private void MostrarAviso(ScreenAviso aviso)
    {
        // Do mesmo tipo não empilha: o último que chegou é o que vale.
        foreach (var velho in _avisos.Where(a => a.Aviso?.Tipo == aviso.Tipo).ToList())
            velho.Close();

        // Pausado offers disconnecting the monitor, Adaptador offers opening the setup window, and
        // any other type gets no action.
        var acao = aviso.Tipo switch
        {
            TipoDeAviso.Pausado => () => _modelo.DesconectarMonitorCommand.Execute(null),
            TipoDeAviso.Adaptador => AbrirPreparar,
            _ => (Action?)null,
        };

        // The time span handed to the notice window: 60 s for Pausado, 30 s for Adaptador, 10 s
        // otherwise.
        var prazo = aviso.Tipo switch
        {
            TipoDeAviso.Pausado => TimeSpan.FromSeconds(60),
            TipoDeAviso.Adaptador => TimeSpan.FromSeconds(30),
            _ => TimeSpan.FromSeconds(10),
        };

        var janela = new ScreenNoticeWindow(aviso, acao, prazo);
        // Because Close raises this handler and edits _avisos, the loop above copies the same-type
        // matches with ToList before closing them.
        janela.Closed += (_, _) => _avisos.Remove(janela);
        _avisos.Add(janela);
        janela.Show();
    }

    // ---- Preparar -------------------------------------------------------------------------

    /// <summary>A janela de preparar o monitor está aberta.</summary>
    public bool PreparacaoAberta => _preparar is not null;

    /// <summary>
    /// Also the action for Adaptador notices. An existing window is not shown again, only
    /// activated.
    /// </summary>
    private void AbrirPreparar()
    {
        if (_preparar is null)
        {
            _preparar = new ScreenSetupWindow { DataContext = _modelo };
            _preparar.Closed += (_, _) => _preparar = null;
            _preparar.Show();
        }

        _preparar.Activate();
    }

    // ---- Bandeja --------------------------------------------------------------------------

    private void LigarBandeja(Application app)
    {
        // Uses only the first tray icon. With no icon or no menu, the method returns before
        // subscribing to the model, and the menu is never built.
        _menu = TrayIcon.GetIcons(app)?.FirstOrDefault()?.Menu;
        if (_menu is null)
            return;

        // Ao abrir, o menu atualiza o modelo; as mudanças de propriedades e coleções pedem a
        // reconstrução, que **PedirReconstrucao()** junta num só ciclo.
        _menu.Opening += (_, _) => _modelo.Atualizar();
        // Any property change asks for a rebuild, whichever property it was.
        _modelo.PropertyChanged += AoMudarModelo;
        _modelo.Tablets.CollectionChanged += (_, _) => PedirReconstrucao();
        _modelo.Monitores.CollectionChanged += (_, _) => PedirReconstrucao();

        // First build, so the items exist before any change arrives.
        ReconstruirMenu();
    }

    private void AoMudarModelo(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        PedirReconstrucao();
    }

    private void PedirReconstrucao()
    {
        // For example, three property changes raised in one handler post a single rebuild, not
        // three.
        if (_reconstrucaoPendente)
            return;
        _reconstrucaoPendente = true;

        // Reconstrói no próximo ciclo do dispatcher, fora da pilha de notificação, e uma só vez
        // para vários pedidos seguidos.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rebuilding, so a change arriving from here on schedules a
            // fresh pass.
            _reconstrucaoPendente = false;
            ReconstruirMenu();
        });
    }

    /// <summary>
    /// Reads the model once per call, creates new items from its current state and replaces the
    /// previous block in place.
    /// </summary>
    private void ReconstruirMenu()
    {
        if (_menu is null)
            return;

        // Only the items tracked in _itens are removed, so other entries of the tray menu survive.
        foreach (var item in _itens)
            _menu.Items.Remove(item);
        _itens.Clear();

        var m = _modelo;

        // 1. A linha de estado, que vira a ação de usar o tablet quando ele está livre.
        var principal = new NativeMenuItem(m.LinhaDeEstado);
        // One free tablet makes the status line a direct action. Several give a submenu with one
        // entry per tablet, and each entry passes its tablet to the command. Any other state
        // leaves the line disabled, showing LinhaDeEstado.
        if (m.EstaLivre && m.UmTablet && !m.Convidando)
        {
            principal.Header = ScreenTextos.T("Usar o tablet como monitor");
            principal.Click += (_, _) => m.UsarTabletCommand.Execute(null);
        }
        else if (m.EstaLivre && m.VariosTablets && !m.Convidando)
        {
            principal.Header = ScreenTextos.T("Usar o tablet como monitor");
            var submenu = new NativeMenu();
            foreach (var tablet in m.Tablets)
            {
                var item = new NativeMenuItem(tablet.DisplayName);
                // Each iteration's tablet is captured, so each entry sends its own tablet.
                item.Click += (_, _) => m.UsarTabletCommand.Execute(tablet);
                submenu.Items.Add(item);
            }
            principal.Menu = submenu;
        }
        else
        {
            // Nenhuma ação agora: o texto sozinho já diz o estado.
            principal.IsEnabled = false;
        }
        _itens.Add(principal);

        // Desconectar o monitor só aparece com o monitor em uso.
        if (m.EmUso)
        {
            var desconectar = new NativeMenuItem(ScreenTextos.T("Desconectar o monitor"));
            desconectar.Click += (_, _) => m.DesconectarMonitorCommand.Execute(null);
            _itens.Add(desconectar);
        }

        // 2. O monitor: espelhar a principal ou usar outro monitor do PC.
        var espelhar = new NativeMenuItem(ScreenTextos.T("Espelhar a tela principal"))
        {
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = m.ModoEspelhar,
        };
        // The radio checks only reflect the model at build time; after a click, the model's
        // property change triggers a rebuild that moves the check.
        espelhar.Click += (_, _) => m.UsarEspelhoCommand.Execute(null);
        _itens.Add(espelhar);

        var outro = new NativeMenuItem(ScreenTextos.T("Usar outro monitor do PC"))
        {
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = m.ModoOutroMonitor,
        };
        outro.Click += (_, _) => m.UsarOutroMonitorCommand.Execute(null);
        _itens.Add(outro);

        // No other monitor adds a disabled hint. Several add a chooser submenu. Exactly one other
        // monitor adds neither.
        if (!m.TemOutroMonitor)
        {
            _itens.Add(new NativeMenuItem(ScreenTextos.T("Nenhum outro monitor neste PC"))
                { IsEnabled = false });
        }
        else if (m.VariosMonitores)
        {
            var escolher = new NativeMenuItem(ScreenTextos.T("Escolher monitor"));
            var submenu = new NativeMenu();
            // Read once, and each monitor is compared to it with == to decide which radio is
            // checked.
            var escolhido = m.MonitorEscolhido;
            foreach (var monitor in m.Monitores)
            {
                var item = new NativeMenuItem(monitor.Rotulo)
                {
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = monitor == escolhido,
                };
                item.Click += (_, _) => m.EscolherMonitorCommand.Execute(monitor);
                submenu.Items.Add(item);
            }
            escolher.Menu = submenu;
            _itens.Add(escolher);
        }

        if (m.PodeTrazerJanelas)
        {
            var trazer = new NativeMenuItem(ScreenTextos.T("Trazer as janelas para a tela principal"));
            trazer.Click += (_, _) => m.TrazerJanelasCommand.Execute(null);
            _itens.Add(trazer);
        }

        var organizar = new NativeMenuItem(ScreenTextos.T("Organizar monitores…"));
        organizar.Click += (_, _) => m.OrganizarMonitoresCommand.Execute(null);
        _itens.Add(organizar);

        // The separator closes the block and is removed with it on the next rebuild.
        _itens.Add(new NativeMenuItemSeparator());

        // Os itens entram a partir da posição 2 do menu da bandeja, ou no fim se ele for menor.
        var total = _itens.Count;
        // Consecutive indices keep the order of _itens. With five existing entries the block lands
        // at positions 2 to 2+total-1; with one entry it starts at position 1, after that entry.
        var insercao = Math.Min(2, _menu.Items.Count);
        for (var i = 0; i < total; i++)
            _menu.Items.Insert(insercao + i, _itens[i]);
    }

    // ---- Vitrine --------------------------------------------------------------------------

    private void Vitrine()
    {
        // The format is "state:seconds"; for example "preparar:5" waits 5 s. A missing or
        // unparsable seconds part falls back to 1.
        var estado = Environment.GetEnvironmentVariable("OBVEVO_SCREEN_VITRINE");
        // Só com a pasta de dados desviada, para a vitrine não tocar o emparelhamento de verdade.
        if (string.IsNullOrWhiteSpace(estado) || !PastaDeDados.Desviada)
            return;

        // Splitting into at most two parts keeps any further colons inside the seconds text.
        var partes = estado.Split(':', 2);
        estado = partes[0].Trim();
        var segundos = partes.Length > 1 && int.TryParse(partes[1],
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 1;

        // Idioma forçado, para conferir os textos nas duas línguas.
        var idioma = Environment.GetEnvironmentVariable("OBVEVO_SCREEN_IDIOMA");
        if (idioma is not null)
        {
            // Any value beginning with "en", in any case, forces English; anything else clears it.
            // Atualizar then refreshes the texts.
            ScreenTextos.ForcarIngles = idioma.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            _modelo.Atualizar();
        }

        Diagnostico.Escrever($"screen vitrine: {estado} em {segundos} s");

        // A made-up session and peer shared by every case below.
        var tablet = new ScreenSessionInfo("vitrine0000000000000000000000000000",
            "Galaxy Tab S9 FE", ScreenTransportKind.Wifi, ScreenMode.Mirror);
        var peer = new PeerInfo(tablet.DeviceId, tablet.DisplayName, ScreenTransportKind.Wifi);

        // Runs once on the UI thread after the delay, which is clamped to at least zero. A state
        // matching no case does nothing.
        DispatcherTimer.RunOnce(async () =>
        {
            switch (estado)
            {
                case "consentimento-espelho":
                case "consentimento-estender":
                    // The mode comes from the state's suffix: "espelho" means Mirror, otherwise
                    // Extend.
                    var modo = estado.EndsWith("espelho", StringComparison.Ordinal)
                        ? ScreenMode.Mirror : ScreenMode.Extend;
                    var resposta = await _modelo.AskConsentAsync(peer, modo, CancellationToken.None);
                    Diagnostico.Escrever($"screen vitrine: resposta {resposta}");
                    break;

                case "preparar":
                    _modelo.PrepararCommand.Execute(null);
                    break;

                case "aviso-adaptador":
                    // Resolves the made-up device to Extend before publishing Streaming for it.
                    _modelo.Resolver(tablet.DeviceId, ScreenMode.Extend);
                    _modelo.Publish(new ScreenPhase.Streaming(tablet));
                    break;

                case "aviso-pausado":
                case "pausado":
                    _modelo.Publish(new ScreenPhase.Streaming(tablet));
                    // The pause carries a deadline 60 s from now.
                    _modelo.Publish(new ScreenPhase.Paused(tablet,
                        DateTimeOffset.UtcNow.AddSeconds(60), ScreenPauseReason.Paused));
                    // Only plain "pausado" also opens the curtain; "aviso-pausado" stops at the
                    // notice.
                    if (estado == "pausado")
                        _abrirCortina?.Invoke();
                    break;

                case "transmitindo":
                    _modelo.Publish(new ScreenPhase.Streaming(tablet));
                    _abrirCortina?.Invoke();
                    break;

                case "cortina":
                    _abrirCortina?.Invoke();
                    break;

                case "ajustes":
                    _abrirAjustes();
                    // Espera a janela abrir e rola até o painel da Tela.
                    await Task.Delay(800);
                    // Windows can only be searched under the classic desktop lifetime; otherwise
                    // this step is skipped.
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
                    {
                        var painel = life.Windows.SelectMany(j => j.GetVisualDescendants())
                            .OfType<ScreenSettingsPanel>().FirstOrDefault();
                        painel?.BringIntoView();
                    }
                    break;
            }
        }, TimeSpan.FromSeconds(Math.Max(0, segundos)));
    }
}
