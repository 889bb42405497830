using Obvevo.Core.Screen.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>Screen preferences kept per device.</summary>
public interface IScreenPreferencias
{
    /// <summary>
    /// Takes the mode the device asked for, together with its id, and yields a monitor target.
    /// </summary>
    AlvoDoMonitor Resolver(string deviceId, ScreenMode pedido);

    bool ToqueLigado { get; }
}
