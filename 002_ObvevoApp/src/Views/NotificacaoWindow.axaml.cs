using Obvevo.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System;
using System.Runtime.InteropServices;

namespace Obvevo.App.Views;

// Uma notificação: janela sem moldura, sempre no topo, que aparece sem
// ativar e fica fora da barra de tarefas. Fundo transparente: só o
// cartão desenhado dentro se vê.
public partial class NotificacaoWindow : Window
{
    private bool _fechando;

    public NotificacaoWindow()
    {
        InitializeComponent();
    }

    public NotificacaoWindow(NotificacaoNaTela notificacao, NotificacoesNaTela pilha)
    {
        InitializeComponent();
        DataContext = notificacao;

        // Windows: estilos extras para que a janela não seja ativada.
        if (OperatingSystem.IsWindows())
        {
            // Only Windows gets the extra styles; elsewhere ShowActivated="False" alone applies.
            Win32Properties.AddWindowStylesCallback(this, (estilo, estendido) => Win32DoArrasto.QueNaoAtiva(estilo, estendido));
        }

        this.FindControl<Button>("BotaoFechar")!.Content = ScreenTextos.T("Fechar");
        this.FindControl<Button>("BotaoFechar")!.Click += (_, _) => Fechar();
        this.FindControl<Border>("Cartao")!.PointerPressed += (_, _) => Fechar();

        // Com o cursor em cima, a fila pausa; ao sair, retoma.
        PointerEntered += (_, _) => pilha.Pausar(notificacao);
        PointerExited += (_, _) => pilha.Retomar(notificacao);

        // Fechada por fora (pela fila), não tenta fechar de novo.
        Closed += (_, _) =>
        {
            // Also set when the queue closes the window, so a later click does not call Close
            // again.
            _fechando = true;
        };
    }

    private void Fechar()
    {
        // Both the button and the card call this; Close runs at most once.
        if (_fechando)
        {
            return;
        }

        _fechando = true;
        Close();
    }
}
