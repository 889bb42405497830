using System.Collections.ObjectModel;
using System.Diagnostics;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>O que o iPad oferece: o cabo e os iPads lembrados.</summary>
public sealed partial class ScreenViewModel
{
	/// <summary>Pagina da loja com o app de dispositivos da Apple.</summary>
	public const string PaginaDoDispositivosApple = "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K";

	/// <summary>
	/// The default comes from ScreenHost and can be set from outside.
	/// </summary>
	public bool X64Nativo { get; set; } = ScreenHost.PcX64Nativo;

	/// <summary>Os iPads deste PC que o cabo já viu.</summary>
	public ObservableCollection<CaboLembrado> CabosLembrados { get; } = [];
	public Func<bool>? TemIPadPareado { get; set; }
	public Func<string, bool>? EhParIos { get; set; }
	public Func<IReadOnlyList<CaboLembrado>>? Cabos { get; set; }
	public Action<string>? EsquecerCabo { get; set; }

	/// <summary>
	/// With no delegate, no iPad counts as paired.
	/// </summary>
	private bool IPadPareado => TemIPadPareado?.Invoke() ?? false;

	/// <summary>O que dizer do cabo agora.</summary>
	public string EstadoDoCabo => _cabo.Estado switch
	{
		EstadoDoCaboDoIPad.AparelhoLigado => ScreenTextos.T("iPad ligado no cabo"),
		EstadoDoCaboDoIPad.Conectado => ScreenTextos.T("iPad conectado pelo cabo"),
		_ => string.Empty,
	};
	public bool TemEstadoDoCabo => EstadoDoCabo.Length > 0;
	/// <summary>
	/// Shown when usbmux is up, the cable reports SemServicoDaApple, and an iPad is paired.
	/// </summary>
	public bool MostrarSemServicoDaApple => _cabo.UsbmuxNoAr && _cabo.Estado == EstadoDoCaboDoIPad.SemServicoDaApple && IPadPareado;
	public bool MostrarCaboSoNoX64 => !X64Nativo && IPadPareado;
	public bool TemCabosLembrados => CabosLembrados.Count > 0;
	public bool MostrarCabo => TemEstadoDoCabo || MostrarSemServicoDaApple || MostrarCaboSoNoX64 || TemCabosLembrados;

	/// <summary>O cabo na tela; até a conexão ser montada a tela segue mostrando o <see cref="NullCaboDoIPad"/>.</summary>
	private ICaboDoIPad _cabo = NullCaboDoIPad.Instance;

	/// <summary>Liga a tela na conexão de cabo.</summary>
	public void LigarCabo(ICaboDoIPad cabo)
	{
		// The old cable is unsubscribed first, so it cannot refresh the screen after being
		// replaced.
		_cabo.Mudou -= AoMudarOCabo;
		_cabo = cabo;
		cabo.Mudou += AoMudarOCabo;
		AtualizarCabo();
	}

	/// <summary>
	/// The update is posted through _naUi because the cable raises Mudou from its own code.
	/// </summary>
	private void AoMudarOCabo() => _naUi(AtualizarCabo);

	private void AtualizarCabo()
	{
		IReadOnlyList<CaboLembrado> cabos = Cabos?.Invoke() ?? [];
		if (!cabos.SequenceEqual(CabosLembrados))
		{
			CabosLembrados.Clear();
			foreach (CaboLembrado cabo in cabos)
			{
				CabosLembrados.Add(cabo);
			}
		}
		OnPropertyChanged(nameof(EstadoDoCabo));
		OnPropertyChanged(nameof(TemEstadoDoCabo));
		OnPropertyChanged(nameof(MostrarSemServicoDaApple));
		OnPropertyChanged(nameof(MostrarCaboSoNoX64));
		OnPropertyChanged(nameof(TemCabosLembrados));
		OnPropertyChanged(nameof(MostrarCabo));
	}

	[RelayCommand]
	private void AbrirMicrosoftStore()
	{
		try
		{
			Process.Start(new ProcessStartInfo(PaginaDoDispositivosApple) { UseShellExecute = true });
		}
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			Diagnostico.Escrever("screen: não abriu a Microsoft Store: " + e.Message);
		}
	}

	/// <summary>Some um iPad da lista sem esquecer os demais.</summary>
	[RelayCommand]
	private void EsquecerEsteCabo(CaboLembrado? cabo)
	{
		if (cabo is null)
		{
			return;
		}
		Diagnostico.Escrever($"screen: esquecer o cabo de {cabo.DisplayName} ({cabo.DeviceId})");
		EsquecerCabo?.Invoke(cabo.DeviceId);
		// The list is read again from Cabos, so the other iPads stay as they are.
		AtualizarCabo();
	}
}
