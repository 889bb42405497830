/*
 * Builds the whole curtain window in code rather than markup and wires every visible value to the
 * window's DataContext by binding path. InitializeComponent sets the window's fixed properties,
 * registers a data template for ItemDaCortina, and stacks three rows into the Miolo grid: a
 * header, a scrolling middle, and a footer. Item and ItemOpcional only host view-model objects,
 * and those objects are drawn through the ItemDaCortina template by ConstruirItemDaCortina and
 * ConstruirSubitem. Active transfers and recents use their own item templates,
 * ConstruirTransferencia and ConstruirRecente. The names Rolagem and Miolo go into a NameScope
 * that is attached to the window and completed at the end.
 */
using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obvevo.App.Views;

/// <summary>
/// Janela compacta sem chrome de sistema, sempre por cima e sem ícone na barra de tarefas. Mostra
/// o estado do dispositivo, o envio de arquivos, as transferências e as ações rápidas, com a
/// altura ajustada ao conteúdo.
/// </summary>
public partial class CurtainWindow : Window
{
    /// <summary>
    /// The root grid with rows Auto, star and Auto for the header, list and footer. It is assigned
    /// only in InitializeComponent, and it is focusable.
    /// </summary>
    private Grid Miolo = null!;
    /// <summary>
    /// The star row of Miolo. The window sizes to its content up to MaxHeight, so once that limit
    /// is reached this row is squeezed and its vertical scroll bar appears.
    /// </summary>
    private ScrollViewer Rolagem = null!;

    /// <summary>
    /// Paired sections use opposite bindings so only one of each pair shows. envio binds to CanSend
    /// and envioIndisponivel to !CanSend, and the same holds for monitorLivre and monitorEmSessao.
    /// SetNameScope and Complete run last, after both names are registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nomes = new NameScope();

        Title = "Obvevo";
        Width = 340;
        MinHeight = 200;
        MaxHeight = Teto;
        SizeToContent = SizeToContent.Height;
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        Background = Brushes.Transparent;

        DataTemplates.Add(new FuncDataTemplate<ItemDaCortina>((item, _) => ConstruirItemDaCortina(item)));

        // Cabeçalho: dispositivo, estado e botões de atualizar e configurações.
        var iconeAtualizar = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Classes = { "icone" },
            Text = "\uE72C",
        };
        iconeAtualizar.BindClass("girando", new Binding("Reconectando"), null);

        var cabecalho = new Grid
        {
            [Grid.RowProperty] = 0,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Children =
            {
                new Border
                {
                    Classes = { "tile" },
                    Margin = new Thickness(0, 0, 11, 0),
                    Child = new TextBlock
                    {
                        Classes = { "icone" },
                        FontSize = 15,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new Binding("CorDoGlifoDaCortina"),
                        [!TextBlock.TextProperty] = new Binding("GlifoDaCortina"),
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "cardTitle" },
                            [!TextBlock.TextProperty] = new Binding("TituloDaCortina"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Ellipse
                                {
                                    Width = 6,
                                    Height = 6,
                                    Margin = new Thickness(0, 0, 6, 0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!Shape.FillProperty] = new Binding("CorDoPontoDaCortina"),
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "meta" },
                                    [!TextBlock.TextProperty] = new Binding("LinhaDaCortina"),
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                            },
                        },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "icon" },
                    Margin = new Thickness(4, 0, 0, 0),
                    [!ToolTip.TipProperty] = new Binding("C.Reconectar"),
                    [!AutomationProperties.NameProperty] = new Binding("C.Reconectar"),
                    [!Button.CommandProperty] = new Binding("ReconectarCommand"),
                    Content = iconeAtualizar,
                },
                new Button
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "icon" },
                    [!ToolTip.TipProperty] = new Binding("C.Ajustes"),
                    [!AutomationProperties.NameProperty] = new Binding("C.Ajustes"),
                    [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
                    Content = new TextBlock
                    {
                        Classes = { "icone" },
                        FontSize = 13,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Text = "\uE713",
                    },
                },
            },
        };

        // Aviso clicável no topo da lista.
        var aviso = new Button
        {
            Classes = { "plano" },
            [!Visual.IsVisibleProperty] = new Binding("HasLicenseNotice"),
            [!ToolTip.TipProperty] = new Binding("C.AbrirAjustesDeLicenca"),
            [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
            Content = new Border
            {
                CornerRadius = Recurso("RadiusMd") as CornerRadius? ?? default,
                Padding = new Thickness(11, 8),
                [!Border.BackgroundProperty] = new Binding("FundoDoAvisoDeLicenca"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            Classes = { "icone" },
                            FontSize = 12,
                            Margin = new Thickness(0, 0, 8, 0),
                            [!TextBlock.ForegroundProperty] = new Binding("CorDoGlifoDoAvisoDeLicenca"),
                            [!TextBlock.TextProperty] = new Binding("GlifoDoAvisoDeLicenca"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "meta" },
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 2,
                            Foreground = Recurso("TextSecondary") as IBrush,
                            [!TextBlock.TextProperty] = new Binding("LicenseNotice"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "icone" },
                            FontSize = 9,
                            Margin = new Thickness(8, 0, 0, 0),
                            Foreground = Recurso("TextFaint") as IBrush,
                            Text = "\uE76C",
                        },
                    },
                },
            },
        };

        // Envio de arquivos, ou o motivo de não estar disponível.
        var envio = new Button
        {
            Classes = { "envio" },
            [!AutomationProperties.NameProperty] = new Binding("C.EscolherArquivos"),
            [!Visual.IsVisibleProperty] = new Binding("CanSend"),
            [!Button.CommandProperty] = new Binding("ChooseFilesCommand"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "icone", "glifo" },
                        Text = "\uE898",
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("C.EscolherArquivos"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };

        var envioIndisponivel = new Border
        {
            CornerRadius = new CornerRadius(10),
            Height = 40,
            BorderBrush = Recurso("NeutralS800") as IBrush,
            BorderThickness = new Thickness(1),
            [!Visual.IsVisibleProperty] = new Binding("!CanSend"),
            Child = new StackPanel
            {
                Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "body" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = Recurso("TextTertiary") as IBrush,
                        [!TextBlock.TextProperty] = new Binding("C.NenhumAparelhoConectado"),
                    },
                    new TextBlock
                    {
                        Classes = { "faint" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("C.ConecteNaMesmaRede"),
                    },
                },
            },
        };

        // Transferências em curso e recentes.
        var transferencias = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("HasActive"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "sectionLabel" },
                    [!TextBlock.TextProperty] = new Binding("C.EmAndamento"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Active"),
                    ItemTemplate = new FuncDataTemplate<TransferItem>((item, _) => ConstruirTransferencia(item)),
                },
            },
        };

        var recentes = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("HasRecent"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "sectionLabel" },
                    [!TextBlock.TextProperty] = new Binding("C.Recentes"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("RecentesDaCortina"),
                    Margin = new Thickness(-6, 0, -6, 0),
                    ItemsPanel = new FuncTemplate<Panel?>(ConstruirPainelRecentes),
                    ItemTemplate = new FuncDataTemplate<TransferItem>((item, _) => ConstruirRecente(item)),
                },
            },
        };

        // Ações rápidas.
        var monitorLivre = new StackPanel
        {
            Spacing = 5.6,
            [!Visual.IsVisibleProperty] = new Binding("MonitorLivre"),
            Children =
            {
                Item("ItemDoMonitor"),
                new TextBlock
                {
                    Classes = { "meta" },
                    Margin = new Thickness(8, 0, 8, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Recurso("Warning") as IBrush,
                    [!Visual.IsVisibleProperty] = new Binding("TemAlertaDoMonitor"),
                    [!TextBlock.TextProperty] = new Binding("AlertaDoMonitor"),
                },
                ItemOpcional("ItemAbrirAjustesDoMonitor"),
            },
        };

        var monitorEmSessao = new StackPanel
        {
            Spacing = 5.6,
            [!Visual.IsVisibleProperty] = new Binding("MonitorEmSessao"),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("22,*"),
                    Margin = new Thickness(8, 0, 8, 0),
                    MinHeight = 30,
                    Children =
                    {
                        new Ellipse
                        {
                            Width = 6,
                            Height = 6,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Shape.FillProperty] = new Binding("CorDaSessao"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "body" },
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 2,
                            [!TextBlock.TextProperty] = new Binding("ScreenUi.LinhaDeEstado"),
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 5.6,
                    [!Visual.IsVisibleProperty] = new Binding("MonitorEmSessao"),
                    Children =
                    {
                        Item("ItemModoEspelhar"),
                        Item("ItemModoOutroMonitor"),
                        new TextBlock
                        {
                            Classes = { "meta" },
                            Margin = new Thickness(30, 0, 8, 0),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.ForegroundProperty] = new Binding("CorDaLinhaDoOutroMonitor"),
                            [!Visual.IsVisibleProperty] = new Binding("TemLinhaDoOutroMonitor"),
                            [!TextBlock.TextProperty] = new Binding("LinhaDoOutroMonitor"),
                        },
                        ItemOpcional("ItemTrazerJanelas"),
                        Item("ItemDesconectarMonitor"),
                        Item("ItemOrganizarMonitores"),
                    },
                },
            },
        };

        var acoes = new StackPanel
        {
            Spacing = 5.6,
            Children =
            {
                new Rectangle
                {
                    Height = 1,
                    Fill = Recurso("NeutralS900") as IBrush,
                    Margin = new Thickness(0, 2.8, 0, 2.8),
                },
                Item("ItemParear"),
                Item("ItemTransferencias"),
                Item("ItemDoClipboard"),
                Item("ItemDoEspelho"),
                Item("ItemDaCamera"),
                ItemOpcional("ItemDoOrganizarNaCortina"),
                monitorLivre,
                monitorEmSessao,
            },
        };

        Rolagem = new ScrollViewer
        {
            Name = "Rolagem",
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 11, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Spacing = 11,
                Children =
                {
                    aviso,
                    envio,
                    envioIndisponivel,
                    transferencias,
                    recentes,
                    acoes,
                },
            },
        };
        nomes.Register("Rolagem", Rolagem);

        // Rodapé com as ações fixas.
        var rodape = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Spacing = 5.6,
            Margin = new Thickness(0, 5.6, 0, 0),
            Children =
            {
                Item("ItemSobre"),
                Item("ItemSair"),
            },
        };

        Miolo = new Grid
        {
            Name = "Miolo",
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Focusable = true,
            Children =
            {
                cabecalho,
                Rolagem,
                rodape,
            },
        };
        nomes.Register("Miolo", Miolo);

        Content = new Border
        {
            Background = Recurso("SurfaceBackground") as IBrush,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Recurso("NeutralS800") as IBrush,
            BorderThickness = new Thickness(1),
            Child = Miolo,
        };

        NameScope.SetNameScope(this, nomes);
        nomes.Complete();
    }

    /// <summary>
    /// Searches from the window rather than from the new control, because the controls built here
    /// are not yet in the tree. It falls back to the application's resources, and returns null when
    /// neither has the key. Callers cast with as, so a missing key leaves a brush null or a corner
    /// radius at default.
    /// </summary>
    private object? Recurso(string chave) =>
        this.FindResource(chave) ?? Application.Current?.FindResource(chave);

    /// <summary>
    /// The Content follows the bound view-model object, so an ItemDaCortina there is drawn by the
    /// window-level template. The control is always visible.
    /// </summary>
    private static ContentControl Item(string caminho) =>
        new()
        {
            [!ContentControl.ContentProperty] = new Binding(caminho),
        };

    /// <summary>
    /// Visibility binds to the same path plus .Visivel. For example, "ItemTrazerJanelas" also binds
    /// IsVisible to "ItemTrazerJanelas.Visivel".
    /// </summary>
    private static ContentControl ItemOpcional(string caminho) =>
        new()
        {
            [!ContentControl.ContentProperty] = new Binding(caminho),
            [!Visual.IsVisibleProperty] = new Binding(caminho + ".Visivel"),
        };

    /// <summary>
    /// Uma linha da cortina: o botão do item e, com a lista aberta, os subitens. The bindings have
    /// no source, so they resolve against the ItemDaCortina being templated.
    /// </summary>
    private Control ConstruirItemDaCortina(ItemDaCortina item) =>
        new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new Button
                {
                    // The grid's columns are a fixed 22 for the glyph, Auto for the label, star
                    // for the highlight (which trims), and Auto for the list glyph. The subitem
                    // list is indented by the same 22, so it lines up under the label.
                    Classes = { "menuItem" },
                    [!InputElement.IsEnabledProperty] = new Binding("Habilitado"),
                    [!ToolTip.TipProperty] = new Binding("Dica"),
                    [!AutomationProperties.NameProperty] = new Binding("Rotulo"),
                    [!Button.CommandProperty] = new Binding("ClicarCommand"),
                    Content = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("22,Auto,*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // This glyph sits in the fixed 22-wide column, which keeps labels
                                // aligned whatever glyph each item shows.
                                Classes = { "icone" },
                                FontSize = 13,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!TextBlock.TextProperty] = new Binding("Glifo"),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "body" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!TextBlock.TextProperty] = new Binding("Rotulo"),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "meta" },
                                Margin = new Thickness(6, 0, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Foreground = Recurso("AccentS300") as IBrush,
                                [!Visual.IsVisibleProperty] = new Binding("TemDestaque"),
                                [!TextBlock.TextProperty] = new Binding("Destaque"),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 3,
                                Classes = { "icone" },
                                FontSize = 9,
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = Recurso("TextFaint") as IBrush,
                                [!Visual.IsVisibleProperty] = new Binding("TemLista"),
                                [!TextBlock.TextProperty] = new Binding("GlifoDaLista"),
                            },
                        },
                    },
                },
                new ItemsControl
                {
                    Margin = new Thickness(22, 0, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("Expandido"),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Subitens"),
                    ItemTemplate = new FuncDataTemplate<SubitemDaCortina>((_, _) => ConstruirSubitem()),
                },
            },
        };

    /// <summary>
    /// Every binding here has no source, so it resolves against the SubitemDaCortina the button is
    /// templated for.
    /// </summary>
    private static Control ConstruirSubitem()
    {
        // The method is static and ignores the templated object, since everything comes through
        // bindings. The extra "subitem" class lets styles tell subitems apart from top-level
        // menuItem buttons.
        var button = new Button();
        button.Classes.Add("menuItem");
        button.Classes.Add("subitem");
        button.Bind(InputElement.IsEnabledProperty, new Binding("Habilitado"));
        button.Bind(ToolTip.TipProperty, new Binding("Dica"));
        button.Bind(Button.CommandProperty, new Binding("ClicarCommand"));

        // Trimming keeps a long subitem label on one line inside the indented list.
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        button.Content = label;

        return button;
    }

    /// <summary>Uma transferência em curso: o título, a porcentagem, a barra e o aviso de rede lenta.</summary>
    private Control ConstruirTransferencia(TransferItem item)
    {
        // The bottom margin of 8 separates consecutive transfers, because the Active ItemsControl
        // sets no spacing of its own.
        var panel = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The star column takes the leftover width, so a long title trims with an ellipsis while
        // the percent text keeps its full width.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };

        // This is column 0, the star column, which holds the short title.
        var status = new TextBlock();
        Grid.SetColumn(status, 0);
        status.Classes.Add("meta");
        status.Foreground = Recurso("TextSecondary") as IBrush;
        status.Bind(TextBlock.TextProperty, new Binding("TituloCurto"));
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(status);

        // The left margin of 6 keeps the percent text off the trimmed title.
        var percent = new TextBlock();
        Grid.SetColumn(percent, 1);
        percent.Classes.Add("meta");
        percent.Margin = new Thickness(6, 0, 0, 0);
        percent.Foreground = Recurso("AccentS300") as IBrush;
        percent.Bind(TextBlock.TextProperty, new Binding("PercentLabel"));
        header.Children.Add(percent);

        panel.Children.Add(header);

        // Progress is a percentage from 0 to 100, not a fraction.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100
        };
        progress.Classes.Add("fina");
        // Percent must stay within the 0 to 100 range set above for the bar to fill correctly.
        progress.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        panel.Children.Add(progress);

        // O aviso de rede lenta desta carga, com o botão que o fecha.
        panel.Children.Add(new Grid
        {
            Margin = new Thickness(0, 3, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            [!Visual.IsVisibleProperty] = new Binding("TemAvisoDeRedeLenta"),
            Children =
            {
                new TextBlock
                {
                    // The warning wraps in the star column, and the close button keeps its Auto
                    // width on the right. Both the button's content and its command come from the
                    // transfer item.
                    Classes = { "meta" },
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Recurso("Warning") as IBrush,
                    [!TextBlock.TextProperty] = new Binding("AvisoDeRedeLenta"),
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "icon" },
                    [!Button.ContentProperty] = new Binding("FecharDoAvisoDeRedeLenta"),
                    [!Button.CommandProperty] = new Binding("FecharAvisoDeRedeLentaCommand"),
                },
            },
        });

        return panel;
    }

    /// <summary>
    /// Spacing is set at Template priority, which outranks style setters but not local values, so
    /// rows sit flush. The ItemsControl's -6 side margins let each row reach past the column.
    /// </summary>
    private static Panel ConstruirPainelRecentes()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
        return panel;
    }

    /// <summary>Um recente: clicar abre; o botão direito traz Abrir, Mostrar na pasta e Copiar caminho.</summary>
    private Button ConstruirRecente(TransferItem item)
    {
        var botao = new Button();
        botao.Classes.Add("recente");
        // The "semArquivo" class is applied while CanOpen is false, so styles can mark recents
        // whose file cannot be opened.
        botao.BindClass("semArquivo", new Binding("!CanOpen"), null!);
        botao.Bind(ToolTip.TipProperty, new Binding("DicaDaCortina"));
        botao.Bind(AutomationProperties.NameProperty, new Binding("TituloDaCortina"));
        // The button's DataContext is the TransferItem, so the command is taken from the
        // DataContext of the nearest ItemsControl ancestor, which is the window's view model.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.AbrirRecenteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the TransferItem itself as the command parameter.
        botao.Bind(Button.CommandParameterProperty, new Binding());

        var menu = new ContextMenu();
        botao.ContextMenu = menu;
        // Each recent row gets its own menu. The Opening handler runs every time the menu is about
        // to show.
        menu.Opening += AoAbrirMenuDoRecente;

        // The menu items are created without headers here.
        var itemAbrir = new MenuItem();
        menu.Items.Add(itemAbrir);
        itemAbrir.Click += AoAbrirRecente;

        var itemMostrar = new MenuItem();
        menu.Items.Add(itemMostrar);
        itemMostrar.Click += AoMostrarRecente;

        // The separator divides Abrir and Mostrar from Copiar caminho.
        menu.Items.Add(new Separator());

        var itemCopiar = new MenuItem();
        menu.Items.Add(itemCopiar);
        itemCopiar.Click += AoCopiarCaminho;

        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        botao.Content = grade;

        // A fixed width of 14 keeps titles aligned across rows even when glyph widths differ.
        var icone = new TextBlock
        {
            FontSize = 12,
            Width = 14,
            Margin = new Thickness(0, 0, 8, 0)
        };
        grade.Children.Add(icone);
        Grid.SetColumn(icone, 0);
        icone.Classes.Add("icone");
        icone.Bind(TextBlock.ForegroundProperty, new Binding("CorDoTituloDaCortina"));
        icone.Bind(TextBlock.TextProperty, new Binding("GlifoDaCortina"));

        var meta = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grade.Children.Add(meta);
        Grid.SetColumn(meta, 1);
        meta.Classes.Add("meta");
        // The glyph and the title share CorDoTituloDaCortina, so both change colour together.
        meta.Bind(TextBlock.ForegroundProperty, new Binding("CorDoTituloDaCortina"));
        meta.Bind(TextBlock.TextProperty, new Binding("TituloCurto"));
        meta.TextTrimming = TextTrimming.CharacterEllipsis;

        return botao;
    }
}
