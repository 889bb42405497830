/*
 * Holds the virtual-monitor state and the flags that show or enable the create, remove and adjust
 * buttons. AtualizarMonitorVirtual re-reads the driver state and readiness, rebuilds the selector
 * options and raises notifications. Setting MonitorVirtual triggers it, as do Atualizar and the
 * end of creation. While TrabalhandoNoMonitorVirtual is set the buttons are disabled, and each
 * change of it goes out through TrabalhoNoMonitorVirtualMudou.
 */
using Obvevo.Screen.MonitorVirtual;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// <summary>O monitor virtual na tela.</summary>
public sealed partial class ScreenViewModel
{
	/// <summary>
	/// With 500 ms waits in EsperarMonitorNovoAsync, 30 tries last about 15 s; with the 100 ms
	/// waits elsewhere, about 3 s.
	/// </summary>
	public const int TentativasDoMonitorNovo = 30;
	public static readonly TimeSpan IntervaloDoMonitorNovo = TimeSpan.FromMilliseconds(500);
	private IMonitorVirtual? _monitorVirtual;
	private EstadoDoMonitorVirtual _estadoDoMonitorVirtual;
	private bool _vddPronto;
	private TamanhoDoTablet? _modoVistoNoVdd;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PodeCriarMonitorVirtual), nameof(PodeRemoverMonitorVirtual), nameof(PodeAjustarMonitorVirtual))]
	public partial bool TrabalhandoNoMonitorVirtual { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemMensagemDoMonitorVirtual))]
	public partial string MensagemDoMonitorVirtual { get; set; } = string.Empty;

	/// <summary>
	/// O modo que o iPad pediu e a lista do driver do monitor virtual nao tem; a tela oferece
	/// ajusta-lo (<c>AjustarVddAoTabletCommand</c>).
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(MostrarAjustarMonitorVirtual), nameof(PodeAjustarMonitorVirtual))]
	public partial TamanhoDoTablet? ModoQueFaltaNoVdd { get; set; }

	public IMonitorVirtual? MonitorVirtual
	{
		get => _monitorVirtual;
		set
		{
			_monitorVirtual = value;
			AtualizarMonitorVirtual();
		}
	}

	public bool TemMensagemDoMonitorVirtual => MensagemDoMonitorVirtual.Length > 0;

	public bool OfereceMonitorVirtual => OfertaDoMonitorVirtual.PodeOferecer(MonitorVirtual?.PodeCriarNestePc ?? false, TemOutroMonitorOuPronto);

	/// <summary>
	/// Readiness uses the outputs seen in the last Atualizar, and the remembered choice must
	/// resolve to the VDD.
	/// </summary>
	public bool MonitorVirtualPronto => _vddPronto && ResolucaoDoMonitor.PrendeOMonitorVirtual(_saidasVistas, _ajustes.Monitor);

	/// <summary>
	/// Returns false without a modes interface; otherwise it hands the primary back, if needed,
	/// before the session is released.
	/// </summary>
	internal Task<bool> DevolverAPrincipalAntesDeSoltarAsync(CancellationToken ct)
	{
		if (ModosDoMonitor is not { } modos)
		{
			return Task.FromResult(false);
		}
		return DevolverAPrincipalAsync(modos, ct);
	}

	internal void AtualizarNaUi()
	{
		_naUi(Atualizar);
	}

	public event Action<bool>? TrabalhoNoMonitorVirtualMudou;

	public bool MostrarCriarMonitorVirtual => MostrarFraseDoAdaptador && OfereceMonitorVirtual;

	public bool PodeCriarMonitorVirtual => OfereceMonitorVirtual && !TrabalhandoNoMonitorVirtual;

	/// <summary>
	/// The remove button is offered only for Obvevo's own VDD or its leftovers, never for one the
	/// user installed.
	/// </summary>
	public bool MostrarRemoverMonitorVirtual => _estadoDoMonitorVirtual is EstadoDoMonitorVirtual.DoObvevo or EstadoDoMonitorVirtual.SobraDoObvevo;

	public bool PodeRemoverMonitorVirtual => MostrarRemoverMonitorVirtual && !TrabalhandoNoMonitorVirtual;

	/// <summary>Os modos dos monitores deste PC, para trocar o modo do monitor virtual e devolver a principal.</summary>
	public IModosDoMonitor? ModosDoMonitor { get; set; }

	public bool MostrarAjustarMonitorVirtual => ModoQueFaltaNoVdd is not null && MonitorVirtual is not null
		&& _estadoDoMonitorVirtual is not (EstadoDoMonitorVirtual.DaPessoa or EstadoDoMonitorVirtual.DaPessoaSemDriver);

	public bool PodeAjustarMonitorVirtual => MostrarAjustarMonitorVirtual && !TrabalhandoNoMonitorVirtual;

	private void AtualizarMonitorVirtual()
	{
		// Without an IMonitorVirtual the state falls to default and the VDD counts as not ready.
		_estadoDoMonitorVirtual = _monitorVirtual?.LerEstado() ?? default;
		_vddPronto = _monitorVirtual?.ProntoParaPrender() ?? false;
		AtualizarOpcoesDeMonitor();
		NotificarPronto();
		OnPropertyChanged(nameof(MonitorVirtual));
		OnPropertyChanged(nameof(OfereceMonitorVirtual));
		OnPropertyChanged(nameof(MostrarCriarMonitorVirtual));
		OnPropertyChanged(nameof(PodeCriarMonitorVirtual));
		OnPropertyChanged(nameof(MostrarRemoverMonitorVirtual));
		OnPropertyChanged(nameof(PodeRemoverMonitorVirtual));
		OnPropertyChanged(nameof(MostrarAjustarMonitorVirtual));
		OnPropertyChanged(nameof(PodeAjustarMonitorVirtual));
	}

	/// <summary>Os outros monitores e, com o monitor virtual pronto mas ainda fora do Windows, o item dele.</summary>
	private void AtualizarOpcoesDeMonitor()
	{
		List<ScreenMonitorItem> opcoes = Monitores.ToList();
		// The placeholder item is added only while the VDD is ready but Windows lists no VDD
		// output; reusing one instance keeps the selection on it.
		if (_vddPronto && !_saidasVistas.Any(s => s.DoVdd))
		{
			opcoes.Add(_itemDoMonitorVirtual);
		}
		if (!opcoes.SequenceEqual(OpcoesDeMonitor))
		{
			OpcoesDeMonitor.Clear();
			foreach (ScreenMonitorItem opcao in opcoes)
			{
				OpcoesDeMonitor.Add(opcao);
			}
		}
		OnPropertyChanged(nameof(VariosMonitores));
	}

	partial void OnTrabalhandoNoMonitorVirtualChanged(bool value)
	{
		TrabalhoNoMonitorVirtualMudou?.Invoke(value);
	}
}
