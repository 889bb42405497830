/*
 * Turns one discovered device into a bindable row. The constructor copies name, id, fingerprint,
 * address and port from the announcement record and picks a glyph from the platform. IsPaired and
 * IsLinked are the only inputs the UI can change later, and their change hooks re-raise the
 * labels, brush and CanPair that are derived from them.
 */
using Avalonia.Media;
using Obvevo.Core.Discovery;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

public sealed partial class DeviceItem : ObservableObject
{
    // Record cru do anúncio: dá o nome, o papel e o fingerprint.
    public DeviceItem(DiscoveredDevice descoberto)
    {
        DisplayName = descoberto.Record.DisplayName;
        // If PreferredAddress is null, Endpoint becomes ":port" (for example ":5000"), while Host
        // below falls back to an empty string.
        Endpoint = $"{descoberto.PreferredAddress}:{descoberto.Port}";
        DeviceId = descoberto.Record.DeviceId;
        FingerprintHex = Convert.ToHexStringLower(descoberto.Record.Fingerprint);
        Host = descoberto.PreferredAddress?.ToString() ?? string.Empty;
        Port = descoberto.Port;
        Fingerprint = descoberto.Record.Fingerprint;
        // Only the Host role gives true, so CanPair is false for every other role.
        IsHost = descoberto.Record.Role == Core.Protocol.ServiceRole.Host;
        // Android and Ios share the phone glyph. Any platform value not listed gets the question
        // mark.
        Glyph = descoberto.Record.Platform switch
        {
            Core.Protocol.DevicePlatform.Desktop => "🖥",
            Core.Protocol.DevicePlatform.Windows => "🪟",
            Core.Protocol.DevicePlatform.Android => "📱",
            Core.Protocol.DevicePlatform.Ios => "📱",
            _ => "❔",
        };
    }

    public string DisplayName { get; }
    public string DeviceId { get; }
    public string FingerprintHex { get; }

    /// Fingerprint bruto do anúncio. O que o humano compara é <c>ShortFingerprint</c>.
    public byte[] Fingerprint { get; } = Array.Empty<byte>();

    public string Glyph { get; }

    /// Endereço e porta descobertos, usados para conectar ao dispositivo.
    public string Host { get; set; }

    public int Port { get; set; }

    public bool IsHost { get; }

    /// <summary>
    /// IsHost is fixed at construction, so only a change to IsPaired can change this value.
    /// </summary>
    public bool CanPair => IsHost && !IsPaired;

    /// Os 8 primeiros dígitos do fingerprint — o que o humano compara com o outro lado.
    public string ShortFingerprint => FingerprintHex[..8];

    /// <summary>
    /// IsLinked wins over IsPaired, so a linked row shows "pareado · conectado" whatever IsPaired
    /// holds.
    /// </summary>
    public string StatusLabel => IsLinked ? "pareado · conectado" : (IsPaired ? "pareado" : "não pareado");

    public IBrush PairedBrush => IsLinked
        ? Nocturne.Semantic.PositiveBrush
        : (IsPaired ? Nocturne.Text.SecondaryBrush : Nocturne.Text.FaintBrush);

    [ObservableProperty]
    private bool _isPaired;

    [ObservableProperty]
    private bool _isLinked;

    [ObservableProperty]
    private string _endpoint = string.Empty;

    partial void OnIsPairedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(PairedBrush));
        OnPropertyChanged(nameof(CanPair));
    }

    /// <summary>
    /// CanPair is not raised here because it does not read IsLinked.
    /// </summary>
    partial void OnIsLinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(PairedBrush));
    }
}
