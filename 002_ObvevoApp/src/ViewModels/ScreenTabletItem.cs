namespace Obvevo.App.ViewModels;

/// <summary>Um aparelho que pode virar monitor: o id dele e o nome que o
/// tablet se deu, para a lista não mostrar um id que ninguém lembra.</summary>
public sealed record ScreenTabletItem(string DeviceId, string DisplayName);
