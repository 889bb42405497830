/*
 * Wraps one DiscoveredDevice for the UI. The constructor copies the device's identity into
 * read-only fields: name, id, fingerprint, role and a platform glyph. Pairing and the live link
 * are two separate observable flags. CanPair, StatusLabel and PairedBrush are computed from those
 * flags, so each flag's change hook raises notifications for the computed values that read it.
 */
using Obvevo.Core.Discovery;
using Obvevo.Core.Protocol;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// One discovered device, ready for the UI. Paired and connected are independent:
/// pairing is stored trust, connection is the live link.
public sealed partial class DeviceItem : ObservableObject
{
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _endpoint = string.Empty;
    [ObservableProperty] private bool _isPaired;
    [ObservableProperty] private bool _isLinked;

    public DeviceItem(DiscoveredDevice descoberto)
    {
        DisplayName = descoberto.Record.DisplayName;
        Endpoint = $"{descoberto.PreferredAddress}:{descoberto.Port}";
        DeviceId = descoberto.Record.DeviceId;
        // Lowercase hex, two characters per fingerprint byte.
        FingerprintHex = Convert.ToHexStringLower(descoberto.Record.Fingerprint);
        Host = descoberto.PreferredAddress?.ToString() ?? string.Empty;
        Port = descoberto.Port;
        Fingerprint = descoberto.Record.Fingerprint;
        // Only devices advertising the Host role can ever satisfy CanPair.
        IsHost = descoberto.Record.Role == ServiceRole.Host;
        // ChromeOs shares the Android glyph, and any other platform falls back to the question
        // mark.
        Glyph = descoberto.Record.Platform switch
        {
            DevicePlatform.Linux => "🖥",
            DevicePlatform.Windows => "🪟",
            DevicePlatform.Android => "📱",
            DevicePlatform.ChromeOs => "📱",
            _ => "❔",
        };
    }

    /// The fingerprint discovery advertised — the identity the pairing record keys on.
    public byte[] Fingerprint { get; } = Array.Empty<byte>();

    public string DeviceId { get; }

    public string FingerprintHex { get; }

    public string Glyph { get; }
    public string Host { get; set; }

    public int Port { get; set; }

    public bool IsHost { get; }

    public bool CanPair => IsHost && !IsPaired;

    /// <summary>
    /// The first 8 hex characters, which are the first 4 fingerprint bytes. It needs a fingerprint
    /// of at least 4 bytes for the range to succeed.
    /// </summary>
    public string ShortFingerprint => FingerprintHex[..8];

    /// <summary>
    /// Linked takes precedence over paired, so a linked device reads "pareado · conectado" whatever
    /// IsPaired says.
    /// </summary>
    public string StatusLabel => AppTextos.T(IsLinked ? "pareado · conectado" : IsPaired ? "pareado" : "não pareado");

    /// The paired dot is statechanging, so it's a semantic green; the rest recede.
    public IBrush PairedBrush => IsLinked
        ? Nocturne.Semantic.PositiveBrush
        : IsPaired ? Nocturne.Text.SecondaryBrush : Nocturne.Text.FaintBrush;

    /// <summary>
    /// The computed properties have no backing fields, so the toolkit raises nothing for them on
    /// its own. This hook covers the three that read IsPaired.
    /// </summary>
    partial void OnIsPairedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(PairedBrush));
        OnPropertyChanged(nameof(CanPair));
    }

    /// <summary>
    /// CanPair does not read IsLinked, so only the label and brush are refreshed here.
    /// </summary>
    partial void OnIsLinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(PairedBrush));
    }

}
