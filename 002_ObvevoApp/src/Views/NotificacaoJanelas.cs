using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Obvevo.App.Views;

// Quem mostra janelas na tela: para cada aviso na fila, uma janelinha
// NotificacaoWindow no canto inferior direito da área de trabalho,
// empilhadas de baixo para cima sem sobreposição.
public sealed class NotificacaoJanelas
{
    // Margem até a borda e espaço entre avisos, em pixels lógicos;
    // multiplicados pela escala do monitor na hora de empilhar.
    private const double Margem = 12;
    private const double Espaco = 8;

    private readonly NotificacoesNaTela _pilha;
    /// <summary>
    /// Compared by reference, so notices with equal contents still get separate windows.
    /// </summary>
    private readonly Dictionary<NotificacaoNaTela, NotificacaoWindow> _janelas = new(ReferenceEqualityComparer.Instance);

    // As que já receberam posição. Enquanto a fila está pausada, estas
    // não se mexem.
    private readonly HashSet<NotificacaoWindow> _postas = new(ReferenceEqualityComparer.Instance);

    private NotificacaoJanelas(NotificacoesNaTela pilha)
    {
        _pilha = pilha;
    }

    public static NotificacaoJanelas Ligar(NotificacoesNaTela pilha)
    {
        var notificacoes = new NotificacaoJanelas(pilha);

        pilha.Aberta += notificacoes.Abrir;
        pilha.Fechada += notificacoes.Fechar;
        pilha.Retomada += notificacoes.Empilhar;
        ScreenNoticeWindow.CantoMudou += notificacoes.Empilhar;

        // Enquanto o aviso do Explorador está no canto, a fila segura.
        AvisoDoExplorador.NoCanto += aberto =>
        {
            if (aberto)
            {
                pilha.Segurar();
            }
            else
            {
                pilha.Soltar();
            }
        };

        return notificacoes;
    }

    private void Abrir(NotificacaoNaTela notificacao)
    {
        var janela = new NotificacaoWindow(notificacao, _pilha);

        _janelas[notificacao] = janela;

        // Fechou por qualquer caminho (clique, botão Fechar):
        // avisa a fila e reempilha as restantes.
        janela.Closed += (_, _) =>
        {
            _postas.Remove(janela);

            // False when Fechar already removed it, so only a close started by the window itself
            // is reported to the queue.
            if (_janelas.Remove(notificacao))
            {
                _pilha.Dispensar(notificacao);
            }

            Empilhar();
        };

        // O tamanho final só se conhece depois da medida: reempilha
        // quando muda e logo depois de abrir.
        janela.SizeChanged += (_, _) => Empilhar();
        // At Loaded priority, ClientSize already holds the measured height.
        janela.Opened += (_, _) => Dispatcher.UIThread.Post(Empilhar, DispatcherPriority.Loaded);

        janela.Show();
    }

    private void Fechar(NotificacaoNaTela notificacao)
    {
        if (_janelas.Remove(notificacao, out var janela))
        {
            _postas.Remove(janela);
            janela.Close();
        }

        Empilhar();
    }

    // Da mais nova para a mais antiga, de baixo para cima, acima do
    // aviso de tela que estiver no canto.
    private void Empilhar()
    {
        // The last notice in NaTela takes the bottom slot.
        var janelas = _pilha.NaTela
            .Reverse()
            .Select(n => _janelas.TryGetValue(n, out var janela) ? janela : null)
            .OfType<NotificacaoWindow>()
            .ToList();

        if (janelas.Count == 0 || janelas[0].Screens.Primary is not { } monitor)
        {
            return;
        }

        var area = monitor.WorkingArea;
        var escala = monitor.Scaling;
        int margem = (int)Math.Round(Margem * escala);
        int espaco = (int)Math.Round(Espaco * escala);
        int cantoFixo = ScreenNoticeWindow.AlturaNoCanto(escala);
        // At scale 1.5: margin 18, spacing 12; with a 100-pixel screen notice, the first card ends
        // at Bottom − 130.
        int y = area.Bottom - margem - (cantoFixo > 0 ? cantoFixo + espaco : 0);

        foreach (var janela in janelas)
        {
            // Rounded up so no slot is shorter than its card; 360 at 1.25 gives 450.
            int largura = (int)Math.Ceiling(janela.ClientSize.Width * escala);
            int altura = (int)Math.Ceiling(janela.ClientSize.Height * escala);

            // Add succeeds only the first time, so a new card is placed even while paused; cards
            // already placed stay put but still reserve their height.
            if (!_postas.Add(janela) && _pilha.Pausada)
            {
                y -= altura + espaco;
                continue;
            }

            // Position is the top-left corner, hence y minus the height.
            janela.Position = new PixelPoint(area.Right - largura - margem, y - altura);
            y -= altura + espaco;
        }
    }
}
