/*
 * Runs the one-second clock shown while a consent request is open or the session is paused.
 * AtualizarRelogio creates or disposes the timer to match those states and ticks once at once.
 * Each tick, marshalled to the UI, refreshes the consent countdown and, when paused, the status
 * line.
 */
using Obvevo.Core.Screen.Api;

namespace Obvevo.App.ViewModels;

/// <summary>O relogio do pedido aberto e da pausa.</summary>
public sealed partial class ScreenViewModel
{
	private void AtualizarRelogio()
	{
		bool conta = TemPedidoDeConsentimento || Fase is ScreenPhase.Paused;
		if (conta && _relogio is null)
		{
			_relogio = _tempo.CreateTimer(static estado =>
			{
				var viewModel = (ScreenViewModel)estado!;
				viewModel._naUi(viewModel.Tique);
			}, state: this, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
		}
		else if (!conta && _relogio is not null)
		{
			_relogio.Dispose();
			_relogio = null;
		}
		Tique();
	}

	private void Tique()
	{
		PedidoDeConsentimento? pedido;
		using (_trava.EnterScope())
		{
			pedido = _pedido;
		}
		if (pedido is not null)
		{
			int restam = (int)Math.Ceiling((pedido.Vence - _tempo.GetUtcNow()).TotalSeconds);
			ConsentimentoPrazo = ScreenTextos.F("Sem resposta em %s s, o pedido é recusado.", Math.Max(0, restam));
		}
		if (Fase is ScreenPhase.Paused)
		{
			AtualizarLinha();
		}
	}
}
