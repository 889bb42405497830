using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Input;

/// <summary>
/// Os toques do aparelho viram mouse no PC: a posição normalizada do evento cai no
/// monitor da sessão e vai para a escala da área de trabalho virtual; o botão
/// apertado é lembrado para ser solto no fim, em qualquer caso.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InjetorDeToque : IInputInjector
{
    private readonly DestinoSendInput _destino;
    private readonly Lock _trava = new();
    private byte _apertado = ScreenInputButton.None;
    private bool _avisouRecusa;

    public InjetorDeToque(DestinoSendInput destino) => _destino = destino;

    /// <summary>O que deu errado na injeção, para o registro da sessão.</summary>
    public event Action<string>? Diagnostico;

    public void Inject(in ScreenInput input, in InjectTarget target)
    {
        var e = input.Event;
        var (x, y) = NaAreaVirtual(e.X, e.Y, target);
        using (_trava.EnterScope())
        {
            switch (e.Action)
            {
                case ScreenInputAction.Move:
                case ScreenInputAction.Drag:
                    Conferir(_destino.Mover(x, y));
                    break;
                case ScreenInputAction.Down:
                    Conferir(_destino.Mover(x, y));
                    // A second down without an up first lets go of the earlier button.
                    Soltar();
                    _apertado = e.Button == ScreenInputButton.None ? ScreenInputButton.Left : e.Button;
                    Conferir(_destino.Botao(_apertado, apertado: true));
                    break;
                case ScreenInputAction.Up:
                    Conferir(_destino.Mover(x, y));
                    Soltar();
                    break;
                case ScreenInputAction.Cancel:
                case ScreenInputAction.ReleaseAll:
                    Soltar();
                    break;
                case ScreenInputAction.Scroll:
                    Conferir(_destino.Mover(x, y));
                    Conferir(_destino.Rodar(e.Dx, e.Dy));
                    break;
                case ScreenInputAction.ScrollEnd:
                    break;
                default:
                    Diagnostico?.Invoke($"ação de entrada desconhecida: {e.Action}");
                    break;
            }
        }
    }

    public void ReleaseAll()
    {
        using (_trava.EnterScope()) Soltar();
    }

    /// <summary>
    /// O ponto do monitor (0 a 65535 de borda a borda) em pixels, e dali na escala do
    /// SendInput sobre a área de trabalho virtual.
    /// </summary>
    private static (int X, int Y) NaAreaVirtual(ushort x, ushort y, in InjectTarget alvo)
    {
        var m = alvo.Monitor;
        var v = alvo.VirtualDesktop;
        var px = m.X + x * (long)Math.Max(0, m.Width - 1) / ushort.MaxValue;
        var py = m.Y + y * (long)Math.Max(0, m.Height - 1) / ushort.MaxValue;
        return ((int)((px - v.X) * ushort.MaxValue / Math.Max(1, v.Width - 1)),
                (int)((py - v.Y) * ushort.MaxValue / Math.Max(1, v.Height - 1)));
    }

    private void Soltar()
    {
        if (_apertado == ScreenInputButton.None) return;
        Conferir(_destino.Botao(_apertado, apertado: false));
        _apertado = ScreenInputButton.None;
    }

    /// <summary>
    /// O Windows recusa a injeção numa janela de administrador ou na área segura: avisa uma
    /// vez por sequência de recusas.
    /// </summary>
    private void Conferir(bool certo)
    {
        if (certo)
        {
            _avisouRecusa = false;
            return;
        }
        if (_avisouRecusa) return;
        _avisouRecusa = true;
        Diagnostico?.Invoke($"o Windows recusou o SendInput (erro {Marshal.GetLastPInvokeError()})");
    }
}
