namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Cabo do iPad ausente: o processo que não tem o usbmux. Nunca liga, nunca muda e não tem
/// aparelho a ignorar.
/// </summary>
public sealed class NullCaboDoIPad : ICaboDoIPad
{
    public static ICaboDoIPad Instance { get; } = new NullCaboDoIPad();

    public bool UsbmuxNoAr => false;

    public EstadoDoCaboDoIPad Estado => EstadoDoCaboDoIPad.SemAparelho;

    /// <summary>
    /// Nothing ever changes, so handlers are not kept.
    /// </summary>
    public event Action Mudou { add { } remove { } }

    public void IgnorarAteDesligar(string udid)
    {
    }
}
