using System;
using System.Collections.Generic;
using System.Diagnostics;
using Obvevo.App.ViewModels;
using Obvevo.Mirror;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Obvevo.App.Views;

/// <summary>
/// Janela do dispositivo espelhado e do seu controle.
///
/// É aqui que a conversão de coordenadas acontece: o quadro é exibido preservando a proporção e o que
/// sobra vira faixa preta, de modo que um toque pode cair fora dele. Toque fora da área útil é ignorado
/// em vez de virar um ponto inventado.
/// </summary>
public partial class MirrorWindow : Window
{
    /// <summary>Distância, em decimal do lado, abaixo da qual um arrasto vira um toque simples.</summary>
    private const double Parado = 0.01;

    /// <summary>Pontos coletados por gesto, no limite para não gerar um arrasto longo demais.</summary>
    private const int PontosPorGesto = 64;

    private readonly List<(double X, double Y)> _caminho = new();
    private readonly Stopwatch _desde = new();

    public MirrorWindow()
    {
        InitializeComponent();

        Video.PointerPressed += AoApertar;
        Video.PointerMoved += AoMover;
        Video.PointerReleased += AoSoltar;
        Video.PointerWheelChanged += AoGirarRoda;

        // Tunnel routing lets the window see keys and text before the focused control consumes
        // them.
        AddHandler(InputElement.KeyDownEvent, AoTeclar, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(InputElement.TextInputEvent, AoDigitar, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private MirrorViewModel? Modelo => DataContext as MirrorViewModel;

    private RemoteControl? Controle =>
        Modelo is { IsControlling: true } modelo ? modelo.Control : null;

    private void AoApertar(object? origem, PointerPressedEventArgs evento)
    {
        // Focus goes to the image so that keys and text reach the window even when control is off.
        Video.Focus();

        if (Controle is null)
        {
            return;
        }

        var inicio = Normalizar(evento.GetPosition(Video));
        if (inicio is null)
        {
            return;
        }

        _caminho.Clear();
        _caminho.Add(inicio.Value);
        _desde.Restart();
    }

    private void AoMover(object? origem, PointerEventArgs evento)
    {
        // An empty path means the press landed on a bar or the control was off. Such a gesture
        // stays ignored until the next valid press.
        if (Controle is null || _caminho.Count == 0)
        {
            return;
        }

        var ponto = evento.GetCurrentPoint(Video);
        // Moves are only recorded while the left button is held.
        if (!ponto.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Points after the 64th are dropped, but the release point is still added. A long drag
        // therefore jumps from the last kept point to where the pointer was released.
        if (_caminho.Count >= PontosPorGesto)
        {
            return;
        }

        var atual = Normalizar(evento.GetPosition(Video));
        if (atual is not null)
        {
            _caminho.Add(atual.Value);
        }
    }

    private void AoSoltar(object? origem, PointerReleasedEventArgs evento)
    {
        // Reading the property once keeps the same instance for the check and for the call.
        var controle = Controle;
        if (controle is null || _caminho.Count == 0)
        {
            return;
        }

        var fim = Normalizar(evento.GetPosition(Video));
        if (fim is not null)
        {
            _caminho.Add(fim.Value);
        }

        // This floor of 1 keeps a zero duration from ever being sent. The cap below limits taps to
        // 5 s and swipes to 10 s.
        var duracao = Math.Max(1, (int)_desde.ElapsedMilliseconds);
        var inicio = _caminho[0];
        var final = _caminho[^1];

        // A release with a single point, or one that ends within 1% of the side from where it
        // started, becomes a tap held for the press duration. Intermediate points do not count
        // here, so a circle that returns to its start is also treated as a tap.
        if (_caminho.Count < 2 || Distancia(inicio, final) < Parado)
        {
            controle.Tap(inicio.X, inicio.Y, Math.Min(duracao, 5000));
        }
        else
        {
            controle.Swipe(_caminho.ToArray(), Math.Min(duracao, 10000));
        }

        // The path is cleared so that a later move without a fresh valid press does not extend an
        // old gesture.
        _caminho.Clear();
        _desde.Reset();
    }

    private void AoGirarRoda(object? origem, PointerWheelEventArgs evento)
    {
        var controle = Controle;
        if (controle is null)
        {
            return;
        }

        var ponto = Normalizar(evento.GetPosition(Video));
        if (ponto is null)
        {
            return;
        }

        // A roda do mouse tem a sensibilidade errada para rolar uma lista (um clique leva a margem toda);
        // um passo pequeno por clique dá o equivalente a um arrasto de dedo.
        var passo = Math.Clamp(evento.Delta.Y * 0.12, -0.4, 0.4);
        // Tiny deltas, below 0.005 of the side, are dropped instead of sending a swipe of almost
        // zero length.
        if (Math.Abs(passo) < 0.005)
        {
            return;
        }

        // The end point is clamped to 0..1, so scrolling near an edge yields a shorter swipe.
        controle.Swipe(
        [
            ponto.Value,
            new(ponto.Value.X, Math.Clamp(ponto.Value.Y + passo, 0, 1)),
        ], 120);
    }

    private void AoTeclar(object? origem, KeyEventArgs evento)
    {
        var controle = Controle;
        if (controle is null)
        {
            return;
        }

        switch (evento.Key)
        {
            case Key.Enter:
                controle.Key(ControlKey.Enter);
                break;
            case Key.Back:
                controle.Key(ControlKey.Backspace);
                break;
            case Key.Tab:
                controle.Key(ControlKey.Tab);
                break;
            case Key.Escape:
                controle.Key(ControlKey.Back);
                break;
            case Key.Home:
                controle.Key(ControlKey.Home);
                break;
            // These keys, like any other unmapped key, stay unhandled so they keep their normal
            // routing.
            case Key.LineFeed:
            case Key.Clear:
                return;
            default:
                return;
        }

        evento.Handled = true;
    }

    private void AoDigitar(object? origem, TextInputEventArgs evento)
    {
        var controle = Controle;
        if (controle is null || string.IsNullOrEmpty(evento.Text))
        {
            return;
        }

        controle.Text(evento.Text!);
        evento.Handled = true;
    }

    /// <summary>
    /// Converte o ponto da janela em coordenada normalizada do quadro, ou nada se o ponto cair na faixa
    /// preta que o `Uniform` deixa sobrando. A área útil é recalculada aqui, não guardada, porque
    /// ela depende do redimensionamento da janela e de um tamanho que a fonte pode ter acabado de mudar.
    /// </summary>
    private (double X, double Y)? Normalizar(Point ponto)
    {
        // Both the aspect ratio and the control size must be positive, otherwise the division
        // below would give infinity or NaN. A frame that has no known ratio yet rejects every
        // touch.
        if (Modelo is not { Aspect: > 0 } modelo)
        {
            return null;
        }

        var largura = Video.Bounds.Width;
        var altura = Video.Bounds.Height;
        if (largura <= 0 || altura <= 0)
        {
            return null;
        }

        // Cabe no controle preservando a proporção: um lado limita e ocupa tudo, no outro sobra faixa.
        var exibida = largura / altura > modelo.Aspect
            ? new Size(altura * modelo.Aspect, altura)
            : new Size(largura, largura / modelo.Aspect);

        var origemX = (largura - exibida.Width) / 2;
        var origemY = (altura - exibida.Height) / 2;

        var x = (ponto.X - origemX) / exibida.Width;
        var y = (ponto.Y - origemY) / exibida.Height;

        // Points on the bars fall outside 0..1. Example: a 400x800 control showing a 0.45 frame
        // gives 360x800, so origemX is 20, and x = 10 maps to -0.028, which is dropped.
        if (x is < 0 or > 1 || y is < 0 or > 1)
        {
            return null;
        }

        return (x, y);
    }

    private static double Distancia((double X, double Y) de, (double X, double Y) para)
    {
        var dx = para.X - de.X;
        var dy = para.Y - de.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
