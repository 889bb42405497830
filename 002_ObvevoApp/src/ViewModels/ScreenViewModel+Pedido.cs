using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>Os botões da pop-up do consentimento (Permitir, Recusar, Só agora…).</summary>
public sealed partial class ScreenViewModel
{
	public bool TemConsentimentoMonitor => ConsentimentoMonitor.Length > 0;

	public bool TemPedidoDeConsentimento
	{
		get
		{
			// Taken under the lock because the timer and the cancellation clear _pedido outside
			// the UI.
			using (_trava.EnterScope())
			{
				return _pedido is not null;
			}
		}
	}

	/// <summary>Permitir e o aceite normal: streama como sempre, sem guardar decisao nenhuma.</summary>
	[RelayCommand]
	private void Permitir() =>
		ResponderAtual(new(ConsentAnswer.Allow, EscolhaDoCabo.SoAgora), "Permitir");

	[RelayCommand]
	private void Recusar() => ResponderAtual(Recusa, "Recusar");

	/// <summary>
	/// Só no cabo: aceita e guarda que este iPad pode usar o cabo direto de agora em diante, para a
	/// tela nunca mais voltar a perguntar a ele.
	/// </summary>
	[RelayCommand]
	private void SempreNesteTablet() =>
		ResponderAtual(new(ConsentAnswer.Allow, EscolhaDoCabo.Sempre), "Sempre neste tablet");

	/// <summary>Só no cabo: aceita o pedido só desta vez.</summary>
	[RelayCommand]
	private void SoAgora() =>
		ResponderAtual(new(ConsentAnswer.Allow, EscolhaDoCabo.SoAgora), "Só agora");

	[RelayCommand]
	private void AgoraNao() =>
		ResponderAtual(new(ConsentAnswer.Decline, EscolhaDoCabo.AgoraNao), "Agora não");

	public void Dispose()
	{
		// The tick stops first, then an open request is refused so its caller is not left waiting,
		// and finally the cable is released.
		_relogio?.Dispose();
		ResponderAtual(Recusa, "app fechando");
		_cabo.Mudou -= AoMudarOCabo;
	}

	/// <summary>Um pedido de consentimento aberto na tela.</summary>
	private sealed class PedidoDeConsentimento
	{
		public PedidoDeConsentimento(PeerInfo peer, ScreenMode modo, string? serial, DateTimeOffset vence)
		{
			Peer = peer;
			Modo = modo;
			Serial = serial;
			Vence = vence;
			// RunContinuationsAsynchronously keeps the awaiting code from running inside
			// Responder.
			Resposta = new TaskCompletionSource<RespostaDoCabo>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		/// <summary>
		/// Settable because Renomear replaces it. It is read and written under _trava.
		/// </summary>
		public PeerInfo Peer { get; set; }

		public ScreenMode Modo { get; }

		public string? Serial { get; }

		public DateTimeOffset Vence { get; }

		public TaskCompletionSource<RespostaDoCabo> Resposta { get; }

		public ITimer? Prazo { get; set; }

		public CancellationTokenRegistration Cancelamento { get; set; }

		public bool Respondido { get; set; }
	}
}
