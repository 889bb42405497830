namespace Obvevo.App.ViewModels;

/// <summary>Dispositivo conectado de novo por USB — disparo do toast.</summary>
public sealed record CaboLembrado(string DeviceId, string DisplayName);
