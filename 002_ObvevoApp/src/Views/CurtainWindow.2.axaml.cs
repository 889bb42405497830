using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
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
    private Grid Miolo = null!;
    private ScrollViewer Rolagem = null!;

    /// <summary>
    /// Builds the layout in code and registers Rolagem and Miolo so they can be found by name.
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
        iconeAtualizar.BindClass("girando", new Binding("Atualizando"), null);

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
                        [!TextBlock.ForegroundProperty] = new Binding("CorDoDispositivo"),
                        [!TextBlock.TextProperty] = new Binding("IconeDoDispositivo"),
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
                            [!TextBlock.TextProperty] = new Binding("NomeDoDispositivo"),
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
                                    [!Shape.FillProperty] = new Binding("CorDoEstado"),
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "meta" },
                                    [!TextBlock.TextProperty] = new Binding("TextoDoEstado"),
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
                    [!ToolTip.TipProperty] = new Binding("Textos.Atualizar"),
                    [!AutomationProperties.NameProperty] = new Binding("Textos.Atualizar"),
                    [!Button.CommandProperty] = new Binding("AtualizarCommand"),
                    Content = iconeAtualizar,
                },
                new Button
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "icon" },
                    [!ToolTip.TipProperty] = new Binding("Textos.Configuracoes"),
                    [!AutomationProperties.NameProperty] = new Binding("Textos.Configuracoes"),
                    [!Button.CommandProperty] = new Binding("AbrirConfiguracoesCommand"),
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
            [!Visual.IsVisibleProperty] = new Binding("MostrarAviso"),
            [!ToolTip.TipProperty] = new Binding("Textos.AbrirAviso"),
            [!Button.CommandProperty] = new Binding("AbrirAvisoCommand"),
            Content = new Border
            {
                CornerRadius = Recurso("RadiusMd") as CornerRadius? ?? default,
                Padding = new Thickness(11, 8),
                [!Border.BackgroundProperty] = new Binding("FundoDoAviso"),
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
                            [!TextBlock.ForegroundProperty] = new Binding("CorDoIconeDoAviso"),
                            [!TextBlock.TextProperty] = new Binding("IconeDoAviso"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "meta" },
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 2,
                            Foreground = Recurso("TextSecondary") as IBrush,
                            [!TextBlock.TextProperty] = new Binding("TextoDoAviso"),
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
            [!AutomationProperties.NameProperty] = new Binding("Textos.EnviarArquivos"),
            [!Visual.IsVisibleProperty] = new Binding("PodeEnviar"),
            [!Button.CommandProperty] = new Binding("EnviarArquivosCommand"),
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
                        [!TextBlock.TextProperty] = new Binding("Textos.EnviarArquivos"),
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
            [!Visual.IsVisibleProperty] = new Binding("!PodeEnviar"),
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
                        [!TextBlock.TextProperty] = new Binding("Textos.EnvioIndisponivel"),
                    },
                    new TextBlock
                    {
                        Classes = { "faint" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("Textos.EnvioIndisponivelDica"),
                    },
                },
            },
        };

        // Transferências em curso e recentes.
        var transferencias = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("TemTransferencias"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "sectionLabel" },
                    [!TextBlock.TextProperty] = new Binding("Textos.Transferencias"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Transferencias"),
                    ItemTemplate = new FuncDataTemplate<TransferItem>((item, _) => ConstruirTransferencia(item)),
                },
            },
        };

        var recentes = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("TemRecentes"),
            Children =
            {
                new TextBlock
                {
                    Classes = { "sectionLabel" },
                    [!TextBlock.TextProperty] = new Binding("Textos.Recentes"),
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Recentes"),
                    Margin = new Thickness(-6, 0, -6, 0),
                    ItemsPanel = new FuncTemplate<Panel?>(ConstruirPainelRecentes),
                    ItemTemplate = new FuncDataTemplate<TransferItem>((item, _) => ConstruirRecente(item)),
                },
            },
        };

        // Ações rápidas.
        var pareamento = new StackPanel
        {
            Spacing = 5.6,
            [!Visual.IsVisibleProperty] = new Binding("MostrarPareamento"),
            Children =
            {
                Item("ItemParear"),
                new TextBlock
                {
                    Classes = { "meta" },
                    Margin = new Thickness(8, 0, 8, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Recurso("Warning") as IBrush,
                    [!Visual.IsVisibleProperty] = new Binding("TemAvisoDePareamento"),
                    [!TextBlock.TextProperty] = new Binding("AvisoDePareamento"),
                },
                ItemOpcional("ItemDesparear"),
            },
        };

        var conexao = new StackPanel
        {
            Spacing = 5.6,
            [!Visual.IsVisibleProperty] = new Binding("MostrarConexao"),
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
                            [!Shape.FillProperty] = new Binding("CorDaConexao"),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            Classes = { "body" },
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 2,
                            [!TextBlock.TextProperty] = new Binding("Conexao.Descricao"),
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 5.6,
                    [!Visual.IsVisibleProperty] = new Binding("Conexao.Ativa"),
                    Children =
                    {
                        Item("ItemReconectar"),
                        Item("ItemTrocarRede"),
                        new TextBlock
                        {
                            Classes = { "meta" },
                            Margin = new Thickness(30, 0, 8, 0),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.ForegroundProperty] = new Binding("CorDoDetalheDaConexao"),
                            [!Visual.IsVisibleProperty] = new Binding("TemDetalheDaConexao"),
                            [!TextBlock.TextProperty] = new Binding("DetalheDaConexao"),
                        },
                        ItemOpcional("ItemRede"),
                        Item("ItemDesconectar"),
                        Item("ItemEsquecer"),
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
                Item("ItemEspelhar"),
                Item("ItemCapturar"),
                Item("ItemAreaDeTransferencia"),
                Item("ItemNotificacoes"),
                Item("ItemArquivos"),
                ItemOpcional("ItemExtra"),
                pareamento,
                conexao,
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
                Item("ItemAbrirJanela"),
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
    /// Looks in the window's resources first, then the application's, and returns null when neither
    /// has the key.
    /// </summary>
    private object? Recurso(string chave) =>
        this.FindResource(chave) ?? Application.Current?.FindResource(chave);

    private static ContentControl Item(string caminho) =>
        new()
        {
            [!ContentControl.ContentProperty] = new Binding(caminho),
        };

    /// <summary>
    /// Also hides the item when its Visivel property is false, so the bound object must expose
    /// Visivel.
    /// </summary>
    private static ContentControl ItemOpcional(string caminho) =>
        new()
        {
            [!ContentControl.ContentProperty] = new Binding(caminho),
            [!Visual.IsVisibleProperty] = new Binding(caminho + ".Visivel"),
        };
}
