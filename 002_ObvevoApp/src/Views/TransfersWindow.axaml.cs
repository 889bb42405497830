/*
 * Lets files be dragged onto the window to send them. The constructor registers four drag-and-drop
 * handlers. Entering shows an overlay whose text depends on the view model's CanSend, hovering
 * sets the Copy or None effect, and leaving or dropping hides the overlay. A drop passes local
 * file paths to SendFiles.
 */
using Obvevo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Linq;

namespace Obvevo.App.Views;

public partial class TransfersWindow : Window
{
    public TransfersWindow()
    {
        InitializeComponent();
        // Arrastar arquivos do Windows para a janela e enviar pro celular.
        AddHandler(DragDrop.DragEnterEvent, AoEntrarArrastando, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, AoArrastarPorCima, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, AoSairArrastando, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, AoSoltar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private MainViewModel? Modelo => DataContext as MainViewModel;

    private void AoEntrarArrastando(object? a, DragEventArgs evento)
    {
        if (!evento.DataTransfer.Contains(DataFormat.File)) return;
        // Mostra o "soltar para enviar" (ou avisa se não há celular conectado).
        bool pode = Modelo?.CanSend == true;
        // Falls back to fresh labels when DataContext is not a MainViewModel.
        AppRotulos rotulos = Modelo?.R ?? new();
        RealceTexto.Text = pode ? rotulos.SoltarParaEnviar : rotulos.NenhumAparelhoConectado;
        Realce.IsVisible = true;
    }

    private void AoArrastarPorCima(object? a, DragEventArgs evento)
    {
        bool pode = evento.DataTransfer.Contains(DataFormat.File) && Modelo?.CanSend == true;
        // None makes the system refuse the drop when there is no file or sending is not possible.
        evento.DragEffects = pode ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void AoSairArrastando(object? a, DragEventArgs evento)
    {
        Realce.IsVisible = false;
    }

    private void AoSoltar(object? a, DragEventArgs evento)
    {
        Realce.IsVisible = false;
        var modelo = Modelo;
        if (modelo == null) return;

        var arquivos = evento.DataTransfer.TryGetFiles();
        if (arquivos == null) return;

        // Folders and items without a local path are skipped, so the list may be empty.
        var caminhos = arquivos
            .OfType<IStorageFile>()
            .Select(j => j.TryGetLocalPath())
            .Where(caminho => !string.IsNullOrEmpty(caminho))
            .Select(caminho => caminho!)
            .ToList();

        modelo.SendFiles(caminhos);
    }
}
