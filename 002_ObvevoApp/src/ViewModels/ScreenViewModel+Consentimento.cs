/*
 * Holds the consent dialog's bindable text and flags; AbrirPedido fills them on the UI thread and
 * Renomear can rewrite the title.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// <summary>O que a pop-up do consentimento mostra.</summary>
public sealed partial class ScreenViewModel
{
	[ObservableProperty]
	public partial string ConsentimentoTitulo { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ConsentimentoCorpo { get; set; } = string.Empty;

	/// <summary>
	/// Setting this also notifies TemConsentimentoMonitor, which hides the monitor line when the
	/// text is empty.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemConsentimentoMonitor))]
	public partial string ConsentimentoMonitor { get; set; } = string.Empty;

	/// <summary>DeviceId do dono do pedido.</summary>
	[ObservableProperty]
	public partial string ConsentimentoDeviceId { get; set; } = string.Empty;

	[ObservableProperty]
	public partial string ConsentimentoPrazo { get; set; } = string.Empty;

	[ObservableProperty]
	public partial bool ConsentimentoEspelho { get; set; }

	[ObservableProperty]
	public partial bool ConsentimentoDoCabo { get; set; }

}
