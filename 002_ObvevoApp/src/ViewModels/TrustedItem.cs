/*
 * Shows a paired TrustedPeer in the trusted list, with its platform, the pairing date in local
 * time as dd/MM/yyyy, and the first 16 hex digits of its fingerprint.
 */
using Obvevo.Core.Identity;

namespace Obvevo.App.ViewModels;

/// Um dispositivo já pareado, na lista de confiáveis.
public sealed class TrustedItem
{
    private readonly TrustedPeer _par;

    public TrustedItem(TrustedPeer par)
    {
        _par = par;
        Peer = _par;
    }

    public TrustedPeer Peer { get; }

    public string DisplayName => _par.DisplayName;

    public string Subtitle => $"{_par.Platform} · pareado em {_par.PairedAt.LocalDateTime:dd/MM/yyyy}";

    public string ShortFingerprint => _par.FingerprintHex[..16];
}
