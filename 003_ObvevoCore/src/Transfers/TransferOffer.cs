using System.Collections.Generic;

namespace Obvevo.Core.Transfers;

/// <summary>
/// The offer the sender advertises: one file or several — a <c>file_xfer_offer</c>
/// with a <c>files</c> array.
/// </summary>
/// <param name="TransferId">The offer’s id.</param>
/// <param name="PeerName">The sender’s device name, shown to the recipient.</param>
/// <param name="Files">The files offered; a single-file offer is just a list of one.</param>
/// <param name="TotalBytes">The sum of the sizes.</param>
/// <param name="Purpose">Optional <c>file_xfer_offer.purpose</c> hint.</param>
/// <param name="FromDeviceId">Optional sending device id.</param>
/// <param name="DragId">Optional drag/batch id.</param>
public sealed record TransferOffer(
    string TransferId,
    string PeerName,
    IReadOnlyList<OfferedFile> Files,
    long TotalBytes,
    string? Purpose = null,
    string? FromDeviceId = null,
    string? DragId = null);
