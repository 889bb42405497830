/*
 * Builds the button used for each recent item and handles the right-click behaviour around it. The
 * window swallows right-button presses and releases, so that a right click only opens a context
 * menu. Each button binds its look, tooltip, accessible name and command to the item it shows. Its
 * context menu wires open, show and copy actions. The copy action reads
 * `_caminhoUltimaTransferencia`, a field shared with the rest of the window.
 */
using System;
using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obvevo.App.Views;

public partial class CurtainWindow : Window
{
    // ==================================================
    // MENU DE CONTEXTO DO BOTÃO RECENTE
    // ==================================================

    // BOTÃO DIREITO = APENAS ABRIR MENU
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only the right-button state of this press is checked; other buttons pass through
        // untouched.
        var ponto = e.GetCurrentPoint(this);

        // Marking the event handled before the base call hides right presses from later handlers
        // that skip handled events.
        if (ponto.Properties.IsRightButtonPressed)
            e.Handled = true;

        base.OnPointerPressed(e);
    }

    // EVITA CLIQUE DIREITO FORA
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        var ponto = e.GetCurrentPoint(this);

        // At release `IsRightButtonPressed` is already false, so the kind of update is what
        // identifies a right-button release.
        if (ponto.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonReleased)
            e.Handled = true;

        base.OnPointerReleased(e);
    }

    private async void AoCopiarCaminho(object? sender, RoutedEventArgs e)
    {
        // With no recorded path, the recent button status is refreshed as false and nothing is
        // copied.
        if (string.IsNullOrEmpty(_caminhoUltimaTransferencia))
        {
            AtualizarStatusBtnRecente(false);
            return;
        }

        // The clipboard is reached through the `TopLevel`, which is null while the window is not
        // in a visual tree.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
            return;

        try
        {
            // Any exception from this call is swallowed by the empty catch, including one from a
            // null clipboard.
            await topLevel.Clipboard!.SetTextAsync(_caminhoUltimaTransferencia);
        }
        catch
        {
            // Falha silenciosa em ambientes sem área de transferência.
        }
    }

    // ==================================================
    // MODELO DO BOTÃO RECENTE
    // ==================================================

    private Button CriarBotaoRecente()
    {
        var botao = new Button();
        botao.Classes.Add("recente");
        // The leading "!" negates `PossuiArquivo`, so the "semArquivo" class is on only while the
        // item has no file.
        botao.BindClass("semArquivo", new Binding("!PossuiArquivo"), null!);
        botao.Bind(ToolTip.TipProperty, new Binding("Dica"));
        botao.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
        // The command is taken from the `DataContext` of the nearest `ItemsControl`, not from the
        // item, so every button shares one `AbrirRecenteCommand`.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.AbrirRecenteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the whole item as the command parameter.
        botao.Bind(Button.CommandParameterProperty, new Binding());

        // No `Header` is set on these menu items here; the `Opening` handler runs before every
        // display.
        var menu = new ContextMenu();
        botao.ContextMenu = menu;
        menu.Opening += AoAbrirMenuDoRecente;

        var itemAbrir = new MenuItem();
        menu.Items.Add(itemAbrir);
        itemAbrir.Click += AoAbrirRecente;

        var itemMostrar = new MenuItem();
        menu.Items.Add(itemMostrar);
        itemMostrar.Click += AoMostrarRecente;

        menu.Items.Add(new Separator());

        var itemCopiar = new MenuItem();
        menu.Items.Add(itemCopiar);
        itemCopiar.Click += AoCopiarCaminho;

        // The `Auto` column takes the icon's 14 px width plus its 8 px right margin, and the star
        // column gets the rest.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        botao.Content = grade;

        var icone = new TextBlock
        {
            FontSize = 12,
            Width = 14,
            Margin = new Thickness(0, 0, 8, 0)
        };
        grade.Children.Add(icone);
        Grid.SetColumn(icone, 0);
        icone.Classes.Add("icone");
        icone.Bind(TextBlock.ForegroundProperty, new Binding("CorIcone"));
        icone.Bind(TextBlock.TextProperty, new Binding("Icone"));

        var meta = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grade.Children.Add(meta);
        Grid.SetColumn(meta, 1);
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.ForegroundProperty, new Binding("CorTexto"));
        meta.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        // A title wider than the star column is cut with an ellipsis.
        meta.TextTrimming = TextTrimming.CharacterEllipsis;

        return botao;
    }
}
