/*
 * Mirrors the phone's notifications on screen. LigarNotificacoes builds NotificacoesNaTela from
 * the on/off setting, a trust-store lookup, the Windows acceptance check, the clock and UI-thread
 * posting. It then forwards the server's "mirrored" and "removed" events to that object.
 * MostrarNotificacoes stores the switch and tells the display when it changes.
 */
using Obvevo.Core;
using Avalonia.Threading;

namespace Obvevo.App.ViewModels;

/// <summary>
/// As notificações do celular na tela: o servidor avisa cada notificação
/// espelhada e cada remoção, e <see cref="NotificacoesNaTela"/> mostra e apaga.
/// </summary>
public partial class MainViewModel
{
    public NotificacoesNaTela Notificacoes { get; private set; } = null!;

    public bool MostrarNotificacoes
    {
        get => Settings.MostrarNotificacoes;
        set
        {
            if (value != Settings.MostrarNotificacoes)
            {
                Settings.MostrarNotificacoes = value;
                Diagnostico.Escrever("notificações do celular " + (value ? "ligadas" : "desligadas"));
                // The setting is stored before the display is told, so the getter passed in
                // LigarNotificacoes already returns the new value when the display asks.
                Notificacoes.InterruptorMudou(value);
                OnPropertyChanged(nameof(MostrarNotificacoes));
            }
        }
    }

    private void LigarNotificacoes()
    {
        Notificacoes = new NotificacoesNaTela(
            () => Settings.MostrarNotificacoes,
            id => _confianca.FindByDeviceId(id) is not null,
            AvisosDoWindows.PorQueNaoAceita,
            TimeProvider.System,
            acao => Dispatcher.UIThread.Post(acao),
            Diagnostico.Escrever);
        // Each server event is posted to the UI thread, so the on-screen notifications are only
        // changed there, whatever thread raised the event.
        _servidor.NotificationMirrored += (deviceId, aparelho, notificacao) =>
            Dispatcher.UIThread.Post(() => Notificacoes.Receber(deviceId, aparelho, notificacao));
        _servidor.NotificationRemoved += (deviceId, key) =>
            Dispatcher.UIThread.Post(() => Notificacoes.Remover(deviceId, key));
    }
}
