using Avalonia.Controls;
using Obvevo.App.ViewModels;

namespace Obvevo.App.Views;

/// <summary>
/// O pedido de um tablet para ser monitor deste PC. Os botões respondem pelo modelo, que fecha a
/// janela; fechá-la à mão é recusar.
/// </summary>
public partial class ScreenConsentWindow : Window
{
    public ScreenConsentWindow()
    {
        InitializeComponent();

        // Only a close by the user answers; the model closes the window itself once answered.
        Closing += (_, evento) =>
        {
            if (evento.CloseReason == WindowCloseReason.WindowClosing && !evento.IsProgrammatic)
                (DataContext as ScreenViewModel)?.JanelaDeConsentimentoFechada();
        };
    }
}
