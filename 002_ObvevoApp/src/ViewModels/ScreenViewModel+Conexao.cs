/*
 * Handles incoming screen requests (PC20) and applies the host's events to the view model.
 * AbrirPedido keeps at most one pending PedidoDeConsentimento in _pedido, guarded by _trava. It
 * arms a one-shot timeout and a cancellation callback, and both lead into Responder. It then fills
 * the dialog properties on the UI thread through _naUi. Responder completes the request's
 * TaskCompletionSource once, clears _pedido and closes the dialog. Host events enter through
 * AoEventoDoHost, and phases are moved to the UI by Publish and applied by AplicarFase. Resolver
 * and Atualizar re-read the video outputs to decide and show which monitor an extend request lands
 * on.
 */
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// <summary>Consentimento do PC20 e o rastro do monitor que a conexao recebeu em cada momento.</summary>
public sealed partial class ScreenViewModel
{
	/// <summary>
	/// The network path passes no serial, so the dialog gets the non-cable title and only the
	/// ConsentAnswer part of the reply reaches the caller.
	/// </summary>
	public async Task<ConsentAnswer> AskConsentAsync(PeerInfo peer, ScreenMode mode, CancellationToken ct)
	{
		RespostaDoCabo resultado = await AbrirPedido(peer, mode, serial: null, ct).ConfigureAwait(false);
		return resultado.Resposta;
	}

	/// <summary>
	/// The cable path: a non-null serial sets ConsentimentoDoCabo and the cable title, and the
	/// caller gets the whole RespostaDoCabo, including the Escolha picked with Sempre, Só agora or
	/// Agora não.
	/// </summary>
	public Task<RespostaDoCabo> AskCableConsentAsync(PeerInfo peer, ScreenMode mode, string serial, CancellationToken ct)
	{
		return AbrirPedido(peer, mode, serial, ct);
	}

	private Task<RespostaDoCabo> AbrirPedido(PeerInfo peer, ScreenMode mode, string? serial, CancellationToken ct)
	{
		PedidoDeConsentimento pedido;
		IReadOnlyList<SaidaDeVideo> saidas;
		string? saidaEscolhida;
		// The test and the assignment of _pedido sit in one locked block, so two concurrent
		// requests cannot both become the open one.
		using (_trava.EnterScope())
		{
			if (_pedido is not null)
			{
				// Um pedido por vez na tela: o mais novo e recusado enquanto outro espera resposta.
				Diagnostico.Escrever($"screen: PC20 de {peer.DisplayName} recusado, já há um na tela");
				return Task.FromResult(Recusa);
			}
			// Vence comes from the same TimeProvider that drives the timer, so the countdown shown
			// by Tique and the actual expiry agree.
			pedido = new PedidoDeConsentimento(peer, mode, serial, _tempo.GetUtcNow() + PrazoDoConsentimento);
			_pedido = pedido;
		}

		// The timer is one-shot (period InfiniteTimeSpan) and is armed outside the lock. The
		// static lambda gets the view model and request through the state tuple, and Responder
		// ignores it if the request was already answered.
		pedido.Prazo = _tempo.CreateTimer(
			static estado =>
			{
				var (viewModel, atual) = ((ScreenViewModel, PedidoDeConsentimento))estado!;
				viewModel.Responder(atual, Recusa, "prazo de 60 s");
			},
			state: (this, pedido),
			PrazoDoConsentimento,
			Timeout.InfiniteTimeSpan);
		// If ct is already cancelled, Register runs the callback at once, so the request can be
		// declined before the UI block below runs.
		pedido.Cancelamento = ct.Register(static estado =>
		{
			var (viewModel, atual) = ((ScreenViewModel, PedidoDeConsentimento))estado!;
			viewModel.Responder(atual, Recusa, "o tablet desistiu");
		}, (this, pedido));

		saidas = _saidas.Listar();
		// Only Extend shows a monitor line. It shows the VDD's name when the VDD is ready and
		// would take the remembered choice, otherwise the other monitor resolved from the
		// settings. A null result leaves ConsentimentoMonitor empty, which hides it through
		// TemConsentimentoMonitor.
		saidaEscolhida = mode == ScreenMode.Extend
			? _vddPronto && ResolucaoDoMonitor.PrendeOMonitorVirtual(saidas, _ajustes.Monitor) ? MonitorDoVdd.Nome : ResolucaoDoMonitor.OutroMonitor(saidas, _ajustes.Monitor)?.Nome
			: null;
		string monitor = saidaEscolhida is null ? string.Empty : ScreenTextos.F("Monitor: %s", saidaEscolhida);

		// The name is read under the lock because Renomear can replace Peer while the dialog is
		// being filled.
		_naUi(() =>
		{
			string nome;
			using (_trava.EnterScope())
			{
				nome = pedido.Peer.DisplayName;
			}
			ConsentimentoEspelho = mode == ScreenMode.Mirror;
			ConsentimentoDoCabo = serial is not null;
			ConsentimentoTitulo = TituloDoConsentimento(mode, nome, serial is not null);
			ConsentimentoCorpo = ScreenTextos.T(mode == ScreenMode.Mirror
				? "Ele vai mostrar tudo o que aparece na tela do PC e, com o toque ligado, poderá mover o cursor e clicar em qualquer lugar."
				: "Ele vai mostrar o que estiver nesse monitor e, com o toque ligado, poderá mover o cursor e clicar.");
			ConsentimentoMonitor = monitor;
			ConsentimentoDeviceId = peer.DeviceId;
			AtualizarRelogio();
			OnPropertyChanged(nameof(TemPedidoDeConsentimento));
			// The timer, cancellation or a button may have answered before this UI block ran; in
			// that case the dialog is not raised.
			if (!pedido.Respondido)
			{
				ConsentimentoPedido?.Invoke();
			}
		});

		Diagnostico.Escrever($"screen: PC20 para {peer.DisplayName} ({peer.DeviceId}), modo {mode}{(serial is null ? string.Empty : ", pelo cabo, serial " + serial)}");
		// The task completes in Responder; the TaskCompletionSource was created with
		// RunContinuationsAsynchronously, so the awaiting caller does not resume inside Responder.
		return pedido.Resposta.Task;
	}

	/// <summary>
	/// A cable request always gets the cable title, whatever the mode.
	/// </summary>
	private static string TituloDoConsentimento(ScreenMode modo, string nome, bool doCabo)
	{
		return doCabo
			? ScreenTextos.F("%s ligado no cabo. Usar este tablet como monitor?", nome)
			: modo == ScreenMode.Mirror
				? ScreenTextos.F("%s quer espelhar a tela principal deste PC", nome)
				: ScreenTextos.F("%s quer ser monitor deste PC", nome);
	}

	/// <summary>
	/// O dono mudou o nome do tablet (<c>TabletInfo</c>, pelo broadcast de presenca): o que
	/// esta na tela passa a dizer o nome novo.
	/// </summary>
	public void Renomear(string deviceId, string nome)
	{
		PedidoDeConsentimento? pedido = null;
		using (_trava.EnterScope())
		{
			// Only an unanswered request from the same device whose name really differs is
			// renamed; the record `with` makes a new PeerInfo rather than editing the old one.
			if (_pedido is { Respondido: false } atual && atual.Peer.DeviceId == deviceId && atual.Peer.DisplayName != nome)
			{
				atual.Peer = atual.Peer with { DisplayName = nome };
				pedido = atual;
			}
		}

		if (pedido is not null)
		{
			// The title is rebuilt from the request's own mode and cable flag, so a cable request
			// keeps the cable wording.
			ConsentimentoTitulo = TituloDoConsentimento(pedido.Modo, nome, pedido.Serial is not null);
			Diagnostico.Escrever($"screen: o PC20 aberto de {deviceId} agora é de {nome}");
		}

		// The pending invite is read once into a local. UsarTabletAsync reads _convidado again
		// after its await, so the result message also uses the new name. The "Chamando" text is
		// rewritten only while the invite is still in flight.
		ScreenTabletItem? convidado = _convidado;
		if (convidado is not null && convidado.DeviceId == deviceId && convidado.DisplayName != nome)
		{
			_convidado = convidado with { DisplayName = nome };
			if (Convidando)
			{
				Mensagem = ScreenTextos.F("Chamando %s…", nome);
			}
		}
	}

	/// <summary>A janela de consentimento fechou: o pedido morre como recusa.</summary>
	public void JanelaDeConsentimentoFechada() => ResponderAtual(Recusa, "janela fechada");

	/// <summary>
	/// This only takes a snapshot of the open request; Responder checks again under the lock
	/// whether it was answered.
	/// </summary>
	private void ResponderAtual(RespostaDoCabo resposta, string como)
	{
		PedidoDeConsentimento? atual;
		using (_trava.EnterScope())
		{
			atual = _pedido;
		}
		if (atual is not null)
		{
			Responder(atual, resposta, como);
		}
	}

	/// <summary>
	/// The timer, the cancellation, window close, the buttons and Dispose can all race here.
	/// Flipping Respondido under the lock lets the first one win and makes the others return.
	/// _pedido is cleared only if it still points to this request.
	/// </summary>
	private void Responder(PedidoDeConsentimento pedido, RespostaDoCabo resposta, string como)
	{
		using (_trava.EnterScope())
		{
			if (pedido.Respondido)
			{
				return;
			}
			pedido.Respondido = true;
			if (ReferenceEquals(_pedido, pedido))
			{
				_pedido = null;
			}
		}

		// The timer and the registration are disposed outside the lock. Cancelamento is default
		// when the token fired during Register, and disposing that does nothing.
		pedido.Prazo?.Dispose();
		pedido.Cancelamento.Dispose();
		// The Escolha is logged only for cable requests, where it carries meaning.
		Diagnostico.Escrever($"screen: PC20 de {pedido.Peer.DisplayName}: {resposta.Resposta}{(pedido.Serial is null ? string.Empty : $" {resposta.Escolha}")} ({como})");
		pedido.Resposta.TrySetResult(resposta);

		// On the UI thread: TemPedidoDeConsentimento turns false, AtualizarRelogio may stop the
		// clock, and ConsentimentoEncerrado lets the window close the dialog.
		_naUi(() =>
		{
			OnPropertyChanged(nameof(TemPedidoDeConsentimento));
			AtualizarRelogio();
			ConsentimentoEncerrado?.Invoke();
		});
	}

	public void Publish(ScreenPhase phase)
	{
		_naUi(() => AplicarFase(phase));
	}

	/// <summary>
	/// Phase changes and busy refusals are marshalled to the UI through _naUi; Audit and Log only
	/// go to the diagnostic log.
	/// </summary>
	public void AoEventoDoHost(ScreenEvent evento)
	{
		switch (evento)
		{
			case ScreenEvent.Phase fase:
				Publish(fase.Value);
				break;
			case ScreenEvent.RefusedBusy ocupado:
				_naUi(() => AvisoPedido?.Invoke(new ScreenAviso(
					TipoDeAviso.Ocupado,
					ScreenTextos.F("O PC já está usando %s como monitor", ocupado.ActiveName),
					ScreenTextos.F("%s está ocupado agora", ocupado.DisplayName),
					null)));
				break;
			case ScreenEvent.Audit audit:
				Diagnostico.Escrever("screen: " + audit.Text);
				break;
			case ScreenEvent.Log log:
				Diagnostico.Escrever("screen: " + log.Text);
				break;
			// The logged duration is rounded to whole seconds. A plausible width and height are
			// stored as TamanhoDoTablet, which CriarMonitorVirtualAsync later passes to
			// InstalarAsync.
			case ScreenEvent.Summary resumo:
				Diagnostico.Escrever($"screen: resumo {resumo.Value.Info.DisplayName} {resumo.Value.Width}x{resumo.Value.Height} {resumo.Value.Fps} qps, {resumo.Value.DurationSeconds:0} s, {resumo.Value.EndReason}");
				// O tamanho que o tablet usou esta no resumo; guarda-se para criar o monitor virtual.
				TamanhoDoTablet tablet = new(resumo.Value.Width, resumo.Value.Height);
				if (tablet.Plausivel)
				{
					_ajustes.TamanhoDoTablet = tablet;
				}
				break;
		}
	}

	private void AplicarFase(ScreenPhase fase)
	{
		// ExtendUnavailable does not change Fase: it only shows the adapter warning and returns.
		// The device id falls back to the current session, then to empty.
		if (fase is ScreenPhase.Failed { Failure: ScreenFailure.ExtendUnavailable falhaDoAdaptador })
		{
			MostrarAvisoDoAdaptador(falhaDoAdaptador.DeviceId ?? Sessao?.DeviceId ?? string.Empty);
			return;
		}

		// These are taken before Fase changes, so the code can tell at the end whether the
		// session's device or mode changed and refresh the mode bindings only then.
		string? dispositivoAntes = Sessao?.DeviceId;
		ScreenMode? modoAntes = Sessao?.Mode;

		Fase = fase;
		if (fase is ScreenPhase.Preparing or ScreenPhase.Streaming)
		{
			// The message is cleared once a session starts, so an old invite or error message does
			// not later override the Idle or Failed text in TextoDaFase.
			Mensagem = string.Empty;
		}

		// O pedido de estender que caiu no espelho por falta de outro monitor ganha o aviso do adaptador.
		if (fase is ScreenPhase.Streaming { Info.Mode: ScreenMode.Mirror } stream)
		{
			bool pedido;
			using (_trava.EnterScope())
			{
				// Remove is true only if Resolver had marked this device as having no other
				// monitor. The warning is tied to that request and is used up here.
				pedido = _adaptadorPendente.Remove(stream.Info.DeviceId);
			}
			if (pedido)
			{
				MostrarAvisoDoAdaptador(stream.Info.DeviceId);
			}
		}

		if (fase is ScreenPhase.Paused { Reason: ScreenPauseReason.Paused })
		{
			AvisoPedido?.Invoke(new ScreenAviso(
				TipoDeAviso.Pausado,
				ScreenTextos.T("Monitor do tablet pausado"),
				ScreenTextos.T("O tablet pode voltar em até 60 s sem pedir de novo."),
				ScreenTextos.T("Encerrar agora")));
		}

		if (fase is ScreenPhase.Failed { Failure: ScreenFailure.Busy ocupado })
		{
			AvisoPedido?.Invoke(new ScreenAviso(
				TipoDeAviso.Ocupado,
				ScreenTextos.F("O PC já está usando %s como monitor", ocupado.DisplayName),
				string.Empty,
				null));
		}

		if (fase is ScreenPhase.Failed { Failure: ScreenFailure.Internal interna })
		{
			Diagnostico.Escrever("screen: falha interna: " + interna.Text);
		}

		// NotificarModo is needed because ModoAtual falls back to the session's mode when no
		// choice is saved.
		if (dispositivoAntes != Sessao?.DeviceId || modoAntes != Sessao?.Mode)
		{
			NotificarModo();
		}
		AtualizarRelogio();
		AtualizarLinha();
	}

	/// <summary>Um aviso de adaptador por tablet.</summary>
	private void MostrarAvisoDoAdaptador(string deviceId)
	{
		using (_trava.EnterScope())
		{
			// HashSet.Add returns false for a device already warned, so each tablet sees the
			// adapter warning once per view model.
			if (!_adaptadorMostrado.Add(deviceId))
			{
				return;
			}
		}
		AvisoPedido?.Invoke(new ScreenAviso(
			TipoDeAviso.Adaptador,
			ScreenTextos.T("O tablet está espelhando a tela principal"),
			ScreenTextos.T("Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC."),
			ScreenTextos.T("Preparar o monitor…")));
	}

	private void AtualizarLinha()
	{
		LinhaDeEstado = TextoDaFase(Fase, Mensagem, Tablets.Count, _tempo.GetUtcNow());
	}

	/// <summary>
	/// In Idle and Failed a non-empty message wins over the phase text. For Paused the seconds left
	/// are rounded up and clamped at zero: Until 12.3 s ahead shows 13, and a past Until shows 0.
	/// </summary>
	public static string TextoDaFase(ScreenPhase fase, string mensagem, int tablets, DateTimeOffset agora)
	{
		return fase switch
		{
			ScreenPhase.Idle => mensagem.Length > 0 ? mensagem : tablets == 0 ? ScreenTextos.T("Nenhum tablet conectado") : ScreenTextos.T("Usar o tablet como monitor"),
			ScreenPhase.AwaitingConsent p => ScreenTextos.F("%s está esperando a sua resposta", p.Info.DisplayName),
			ScreenPhase.Preparing => ScreenTextos.T("Preparando o monitor…"),
			ScreenPhase.Streaming p => LinhaDaSessao(p.Info),
			ScreenPhase.Paused p => ScreenTextos.F("Monitor pausado. O tablet pode voltar em até %s s", Math.Max(0, (int)Math.Ceiling((p.Until - agora).TotalSeconds))),
			ScreenPhase.Locked p => ScreenTextos.F("Monitor: %s · PC bloqueado", p.Info.DisplayName),
			ScreenPhase.Failed p => mensagem.Length > 0 ? mensagem : TextoDaFalha(p.Failure),
			_ => ScreenTextos.T("Usar o tablet como monitor"),
		};
	}

	public static string LinhaDaSessao(ScreenSessionInfo info)
	{
		return info.Transport == ScreenTransportKind.Usb
			? ScreenTextos.F("Monitor: %s pelo cabo", info.DisplayName)
			: ScreenTextos.F("Monitor: %s pelo Wi-Fi", info.DisplayName);
	}

	public static string TextoDaFalha(ScreenFailure falha)
	{
		return falha switch
		{
			ScreenFailure.Busy b => ScreenTextos.F("O PC já está usando %s como monitor", b.DisplayName),
			ScreenFailure.TabletOutdated => ScreenTextos.T("Atualize o Obvevo no tablet para usar o monitor"),
			ScreenFailure.ExtendUnavailable => ScreenTextos.T("O monitor estendido não está disponível neste PC. O espelho continua disponível."),
			_ => ScreenTextos.T("O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes."),
		};
	}

	/// <summary>
	/// A saved mode for the device (ModoDe) takes part alongside the requested one. If there is no
	/// other monitor but the VDD is ready to take the choice, Extend goes to it with no output.
	/// Otherwise the device is marked in _adaptadorPendente, so a Mirror stream later triggers the
	/// adapter warning.
	/// </summary>
	public AlvoDoMonitor Resolver(string deviceId, ScreenMode pedido)
	{
		IReadOnlyList<SaidaDeVideo> saidas = _saidas.Listar();
		AlvoDoMonitor alvo = ResolucaoDoMonitor.Resolver(pedido, _ajustes.ModoDe(deviceId), saidas, _ajustes.Monitor);
		// Sem outro monitor, mas com o monitor virtual pronto para prender: sai Extend nele.
		if (alvo.SemOutroMonitor && _vddPronto && ResolucaoDoMonitor.PrendeOMonitorVirtual(saidas, _ajustes.Monitor))
		{
			Diagnostico.Escrever($"screen: {deviceId} pediu {pedido}, sai Extend no monitor virtual, que volta no começo do estender");
			return new(ScreenMode.Extend, null, false);
		}
		if (alvo.SemOutroMonitor)
		{
			using (_trava.EnterScope())
			{
				_adaptadorPendente.Add(deviceId);
			}
		}
		Diagnostico.Escrever($"screen: {deviceId} pediu {pedido}, sai {alvo.Modo} em {alvo.Saida?.GdiName ?? "nenhuma saída"}{(alvo.SemOutroMonitor ? " (sem outro monitor: espelho, sem BYE)" : string.Empty)}");
		return alvo;
	}

	/// <summary>
	/// The collections are rebuilt only when their contents differ, which keeps bindings and
	/// selection stable. _saidasVistas and Monitores must be filled before AtualizarMonitorVirtual,
	/// because MonitorVirtualPronto and AtualizarOpcoesDeMonitor read them.
	/// </summary>
	public void Atualizar()
	{
		IReadOnlyList<ScreenTabletItem> tablets = _tablets();
		if (!tablets.SequenceEqual(Tablets))
		{
			Tablets.Clear();
			foreach (ScreenTabletItem tablet in tablets)
			{
				Tablets.Add(tablet);
			}
		}

		_saidasVistas = _saidas.Listar();
		SaidaDeVideo? vdd = _saidasVistas.FirstOrDefault(s => s.DoVdd);
		if (vdd is not null)
		{
			ViuOMonitorDoVdd(vdd);
		}
		IReadOnlyList<SaidaDeVideo> outros = ResolucaoDoMonitor.Outros(_saidasVistas);
		if (!outros.SequenceEqual(Monitores.Select(m => m.Saida)))
		{
			Monitores.Clear();
			foreach (SaidaDeVideo saida in outros)
			{
				Monitores.Add(new ScreenMonitorItem(saida));
			}
		}

		OnPropertyChanged(nameof(NenhumTablet));
		OnPropertyChanged(nameof(UmTablet));
		OnPropertyChanged(nameof(VariosTablets));
		OnPropertyChanged(nameof(NomeDoTablet));
		OnPropertyChanged(nameof(PodeConvidar));
		OnPropertyChanged(nameof(TemOutroMonitor));
		OnPropertyChanged(nameof(VariosMonitores));
		OnPropertyChanged(nameof(MonitorEscolhido));
		OnPropertyChanged(nameof(NomeDoOutroMonitor));
		OnPropertyChanged(nameof(EstadoDoOutroMonitor));
		OnPropertyChanged(nameof(MostrarFraseDoAdaptador));
		OnPropertyChanged(nameof(PodeTrazerJanelas));
		AtualizarMonitorVirtual();
		AtualizarCabo();
		AtualizarLinha();
	}

}
