namespace Obvevo.App.ViewModels;

/// Um destino possível para envio de arquivos.
public sealed record SendTargetItem(string DeviceId, string DisplayName);
