using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// <summary>Um aparelho pareado que arrasta com este computador: liga e desliga o arrasto com ele.</summary>
public sealed class ArrastoAparelho : ObservableObject
{
    private ArrastoAjustes _ajustes;

    public ArrastoAparelho(string deviceId, string displayName, ArrastoAjustes ajustes)
    {
        DeviceId = deviceId;
        DisplayName = displayName;
        _ajustes = ajustes;
    }

    public string DeviceId { get; }
    public string DisplayName { get; }

    /// <summary>
    /// Holds no state of its own: each read asks ajustes. Setting the current value writes nothing
    /// and raises no change.
    /// </summary>
    public bool Ligado
    {
        get => _ajustes.Ligado(DeviceId);
        set
        {
            if (value == Ligado) return;
            _ajustes.DefinirLigado(DeviceId, value);
            OnPropertyChanged();
        }
    }
}
