// =====================================================================
// Transport/TransportEvents.cs — eventos publicados por el coordinador
// hacia las capas superiores (host IPC, UI).
// =====================================================================
using Obvevo.Core.Identity;
using Obvevo.Core.Transfers;

namespace Obvevo.Core.Transport;

/// <summary>Se recibió texto del portapapeles de un peer.</summary>
public sealed record ClipboardReceivedEvent(
    string DeviceId,
    string PeerName,
    string Text,
    bool Truncated,
    bool Manual = false,
    bool Sensitive = false)
{
    /// <summary>Delegado opcional que decide (true/false), con un motivo opcional, cuando el modo
    /// manual está activo.</summary>
    internal Action<bool, string?>? Responder { get; init; }

    /// <summary>
    /// Outside manual mode this call does nothing, so callers can call it for every event without
    /// checking Manual first.
    /// </summary>
    public void Confirmar(bool ok, string? motivo = null)
    {
        // Only code in this assembly can set Responder; when it was never set, the decision is
        // silently dropped.
        if (Manual) Responder?.Invoke(ok, motivo);
    }
}

/// <summary>
/// Permiso pendiente para copiar el texto del portapapeles de un peer. <see cref="Respond"/> acepta
/// la petición con un texto y <see cref="Decline"/> la rechaza con un motivo opcional.
/// </summary>
public sealed class PendingClipboardRequest
{
    private readonly Action<string?> _respond;
    private readonly Action<string?> _decline;

    /// <summary>
    /// The delegates are stored without null checks, so a null delegate fails only when Respond or
    /// Decline is called, not here.
    /// </summary>
    public PendingClipboardRequest(string deviceId, string peerName, Action<string?> responder, Action<string?> recusar)
    {
        _respond = responder;
        _decline = recusar;
        DeviceId = deviceId;
        PeerName = peerName;
    }

    public string DeviceId { get; }
    public string PeerName { get; }
    public void Respond(string texto) => _respond(texto);
    public void Decline(string? motivo) => _decline(motivo);
}

/// <summary>Progreso de recepción de una transferencia (→ notificación UI).</summary>
public sealed record TransferProgressEvent(
    string TransferId,
    string PeerName,
    long BytesReceived,
    long TotalBytes,
    string CurrentFile);

/// <summary>Una transferencia terminó; incluye los recibos de los archivos.</summary>
public sealed record TransferFinishedEvent(
    string TransferId,
    string PeerName,
    IReadOnlyList<FileReceipt> Receipts);

/// <summary>Error de una invitación de pantalla.</summary>
public sealed class ScreenInviteException(ScreenInviteFailure failure, string? deviceId)
    : Exception($"convite de tela recusado: {failure}")
{
    public ScreenInviteFailure Failure { get; } = failure;
    public string? DeviceId { get; } = deviceId;
}

/// <summary>Um aparelho acabou de parear e já está no repositório de confiança.</summary>
public sealed record PairedEvent(TrustedPeer Peer);
