/*
 * Runs the main window with the same click-to-choose and drag-and-drop-to-send behaviour against
 * the MainViewModel in DataContext. CanSend gates the click and the drag feedback, and dropped
 * files are reduced to their local paths before SendFiles is called.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Obvevo.App.ViewModels;
using System.Linq;

namespace Obvevo.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // With handledEventsToo set, the window still sees drag events that a child control has
        // already marked handled.
        AddHandler(DragDrop.DragOverEvent, AoArrastarPorCima, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DropEvent, AoSoltar, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void AoClicarNaZona(object? remetente, PointerPressedEventArgs evento)
    {
        if (DataContext is not MainViewModel modelo) return;
        if (!modelo.CanSend) return;

        // Marking the press as handled keeps it from reaching outer handlers once the chooser
        // opens.
        evento.Handled = true;
        modelo.ChooseFilesCommand.Execute(null);
    }

    private void AoArrastarPorCima(object? remetente, DragEventArgs evento)
    {
        bool aceita = evento.DataTransfer.Contains(DataFormat.File)
            && DataContext is MainViewModel modelo
            && modelo.CanSend;
        // Copy accepts the drag, and None shows the refusal cursor.
        evento.DragEffects = aceita ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void AoSoltar(object? remetente, DragEventArgs evento)
    {
        if (DataContext is not MainViewModel modelo) return;
        var itens = evento.DataTransfer.TryGetFiles();
        if (itens is null) return;

        // Entries that are not files or have no local path are skipped, so SendFiles may receive
        // an empty list.
        var caminhos = itens.OfType<IStorageFile>()
            .Select(a => a.TryGetLocalPath())
            .Where(caminho => !string.IsNullOrEmpty(caminho))
            .Select(caminho => caminho!)
            .ToList();

        modelo.SendFiles(caminhos);
    }
}
