/*
 * Adapts the usbmux iPad cable to the motor's ICaboDoMotor interface. Every member, including
 * adding and removing handlers on the Mudou event, forwards straight to the wrapped instance, so
 * all state and lifetime live there.
 */
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Usbmux;

namespace Obvevo.App.ViewModels;

/// <summary>
/// O cabo do iPad por usbmux costurado ao motor: só repassa, sem lógica própria.
/// </summary>
internal sealed class CaboUsbmuxDoMotor : ICaboDoMotor
{
    private readonly CaboDoIPadUsbmux _cabo;

    public CaboUsbmuxDoMotor(CaboDoIPadUsbmux cabo) => _cabo = cabo;

    /// <summary>
    /// Its signature fits the delegate that MotorDoScreen.CriarCabo reads from pecas.Cabo. It
    /// passes the paired-iOS check and the log sink through, with null as the third argument.
    /// </summary>
    public static ICaboDoMotor Criar(Func<bool> temParIos, Action<string> log)
        => new CaboUsbmuxDoMotor(new CaboDoIPadUsbmux(temParIos, log, null));

    public bool UsbmuxNoAr => _cabo.UsbmuxNoAr;

    public EstadoDoCaboDoIPad Estado => _cabo.Estado;

    public event Action? Mudou
    {
        add => _cabo.Mudou += value;
        remove => _cabo.Mudou -= value;
    }

    public IUsbScreenLinks Ligacoes => _cabo.Ligacoes;

    public void IgnorarAteDesligar(string udid) => _cabo.IgnorarAteDesligar(udid);

    public void Iniciar(int portaDoLoopback) => _cabo.Iniciar(portaDoLoopback);

    public void AoCableHint(string deviceId) => _cabo.AoCableHint(deviceId);

    public void AoSessaoFalhar(int portaRemota) => _cabo.AoSessaoFalhar(portaRemota);

    public ValueTask DisposeAsync() => _cabo.DisposeAsync();
}
