/*
 * Shows a window that hides itself whenever it loses activation. A click on its zone opens the
 * file chooser, and files dropped anywhere on it are sent. It can also place itself in the
 * bottom-right corner of the screen's working area. The click, drag-over and drop handlers all
 * read the MainViewModel from DataContext. CanSend gates the click and the drag feedback, while
 * the drop handler only needs a MainViewModel before passing local file paths to SendFiles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Obvevo.App.ViewModels;
using System.Linq;

namespace Obvevo.App.Views;

public partial class CurtainWindow : Window
{
    public CurtainWindow()
    {
        InitializeComponent();

        // Independente de estado: cortina só esconde (nunca fecha).
        Deactivated += (_, _) => Hide();

        // Drag & drop de arquivos na janela (qualquer ponto) → envia.
        AddHandler(DragDrop.DragOverEvent, AoArrastarPorCima, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Using both Direct and Bubble routing catches drops on the window itself and on any child
        // whose event bubbles up.
        AddHandler(DragDrop.DropEvent, AoSoltar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void AoClicarNaZona(object? remetente, PointerPressedEventArgs evento)
    {
        if (DataContext is not MainViewModel modelo) return;
        if (!modelo.CanSend) return;
        // Marking the press as handled stops parent handlers from also reacting to it.
        evento.Handled = true;
        modelo.ChooseFilesCommand.Execute(null);
    }

    private void AoArrastarPorCima(object? remetente, DragEventArgs evento)
    {
        bool aceita = evento.DataTransfer.Contains(DataFormat.File)
            && DataContext is MainViewModel modelo
            && modelo.CanSend;
        // Copy shows the accept cursor. None refuses the drop when the data has no files or
        // sending is blocked.
        evento.DragEffects = aceita ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void AoSoltar(object? remetente, DragEventArgs evento)
    {
        if (DataContext is not MainViewModel modelo) return;
        var itens = evento.DataTransfer.TryGetFiles();
        if (itens is null) return;

        // Only storage files with a non-empty local path are kept, so folders and non-local items
        // drop out and the list may be empty.
        var caminhos = itens.OfType<IStorageFile>()
            .Select(a => a.TryGetLocalPath())
            .Where(caminho => !string.IsNullOrEmpty(caminho))
            .Select(caminho => caminho!)
            .ToList();

        modelo.SendFiles(caminhos);
    }

    // ------------------------------------------------------------------
    // Posicionar próximo à bandeja (canto inferior direito).
    // ------------------------------------------------------------------

    /// <summary>Mostra a cortina perto da bandeja do sistema (canto inferior direito).</summary>
    public void MostrarPertoDaBandeja()
    {
        Show();
        // Posting at Loaded priority lets the window's layout finish after Show, so Bounds holds
        // its real size.
        Dispatcher.UIThread.Post(() =>
        {
            var tela = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All[0];
            var area = tela.WorkingArea;          // área útil em pixels físicos
            double escala = tela.Scaling;
            // Bounds is in device-independent units, and multiplying by Scaling converts it to the
            // physical pixels of WorkingArea. For example, a width of 300 at scale 1.5 gives 450
            // px and an 18 px margin, so X is the area's right edge minus 468.
            int largura = (int)(Bounds.Width * escala);
            int altura = (int)(Bounds.Height * escala);
            int margem = (int)(12 * escala);

            Position = new PixelPoint(
                area.X + area.Width - largura - margem,
                area.Y + area.Height - altura - margem);

            // Activating gives the window focus, so a later loss of focus raises Deactivated and
            // hides it.
            Activate();
        }, DispatcherPriority.Loaded);
    }
}
