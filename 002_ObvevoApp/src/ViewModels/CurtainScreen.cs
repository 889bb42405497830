namespace Obvevo.App.ViewModels;

/// <summary>The screens the side panel can show.</summary>
public enum CurtainScreen
{
    /// <summary>
    /// Devices is the first member, so a default CurtainScreen value is the devices list.
    /// </summary>
    Devices,
    Pairing,
    Offer,
    PairingOut,
    PairingIn,
    SendTo,
    MirrorTo,
    License,
}
