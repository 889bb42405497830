using Obvevo.Core.Screen.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>Acesso da interface às preferências da sessão.</summary>
public interface IScreenPreferencias
{
    /// <summary>
    /// Decide a saída de monitor para o pedido deste dispositivo.
    /// </summary>
    AlvoDoMonitor Resolver(string deviceId, ScreenMode pedido);

    /// <summary>
    /// Read-only here: this interface gives no way to change ToqueLigado.
    /// </summary>
    bool ToqueLigado { get; }

}
