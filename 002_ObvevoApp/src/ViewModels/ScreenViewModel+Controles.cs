/*
 * Implements the Tablet screen's commands: inviting a tablet, disconnecting, picking mirror or
 * another monitor, moving windows, and creating, adjusting or removing the VDD. Mode choices are
 * saved in _ajustes and, during a live session, forwarded through ModoMudou. Virtual-monitor
 * commands share TrabalhandoNoMonitorVirtual, so only one runs at a time, and each resets it in
 * finally. They poll the video outputs until Windows reflects the change.
 * AjustarMonitorVirtualAsync, called for a connection, first hands the primary back to a real
 * monitor. It then picks the VDD output and lets TrocaDeModoDoVdd decide whether to switch its
 * mode, recording what was set in ModoPostoNoVdd.
 */
using System.Diagnostics;
using Obvevo.Core;
using Obvevo.Core.Identity;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>Os botoes e comandos da tela Tablet.</summary>
public sealed partial class ScreenViewModel
{
	/// <summary>Convida o tablet a virar monitor deste PC.</summary>
	[RelayCommand]
	private async Task UsarTabletAsync(ScreenTabletItem? tablet)
	{
		// With no argument the only tablet is used; with several tablets and none passed, the
		// command does nothing.
		tablet ??= Tablets.Count == 1 ? Tablets[0] : null;
		if (tablet is null || !EstaLivre || Convidando)
		{
			return;
		}
		// LicencaAcabou is set here and cleared later by LicencaMudou when the licence becomes
		// valid again.
		if (!_licencaValida())
		{
			LicencaAcabou = true;
			Mensagem = ScreenTextos.T("A licença do Obvevo acabou");
			return;
		}

		LicencaAcabou = false;
		if (Convidar is null)
		{
			Mensagem = ScreenTextos.T("O monitor não está disponível nesta versão do app.");
			return;
		}

		// The target is resolved before the invite, so the sent mode can differ from Extend.
		// Resolver may also mark the device for the adapter warning.
		AlvoDoMonitor alvo = Resolver(tablet.DeviceId, ScreenMode.Extend);
		// _convidado is set before the await so Renomear can update the label while the invite
		// waits.
		_convidado = tablet;
		Convidando = true;
		Mensagem = ScreenTextos.F("Chamando %s…", tablet.DisplayName);
		ResultadoDoConvite resultado;
		try
		{
			// The 70 s deadline runs on _tempo. Only cancellation, I/O and invalid-operation
			// errors become SemResposta; others propagate, but Convidando is still reset in
			// finally.
			using var prazo = new CancellationTokenSource(PrazoDoConvite, _tempo);
			resultado = await Convidar(tablet.DeviceId, alvo.Modo, prazo.Token);
		}
		catch (Exception e) when (e is OperationCanceledException or IOException or InvalidOperationException)
		{
			Diagnostico.Escrever($"screen: convite a {tablet.DisplayName} falhou: {e.Message}");
			resultado = ResultadoDoConvite.SemResposta;
		}
		finally
		{
			Convidando = false;
		}
		// _convidado is read after the await, so a rename during the wait shows in the result
		// message.
		string rotulo = _convidado?.DisplayName ?? tablet.DisplayName;
		_convidado = null;
		// Aceito keeps the "Chamando" text; AplicarFase clears it once the phase reaches Preparing
		// or Streaming.
		Mensagem = resultado switch
		{
			ResultadoDoConvite.Aceito => Mensagem,
			ResultadoDoConvite.Recusado => ScreenTextos.F("%s recusou o convite", rotulo),
			ResultadoDoConvite.Ocupado => ScreenTextos.F("%s está ocupado agora", rotulo),
			ResultadoDoConvite.Desatualizado => ScreenTextos.T("Atualize o Obvevo no tablet para usar o monitor"),
			_ => ScreenTextos.T("Não foi possível chamar o tablet. Abra o Obvevo nele e tente de novo."),
		};
	}

	[RelayCommand]
	private void DesconectarMonitor()
	{
		Diagnostico.Escrever("screen: Desconectar o monitor");
		if (Desconectar is null)
		{
			Mensagem = ScreenTextos.T("O monitor não está disponível nesta versão do app.");
		}
		else
		{
			Desconectar();
		}
	}

	/// <summary>Traz as janelas do outro monitor para a principal.</summary>
	[RelayCommand]
	private void TrazerJanelas()
	{
		// Both a primary and another monitor are required; the return value is the number of
		// windows moved.
		IReadOnlyList<SaidaDeVideo> saidas = _saidas.Listar();
		SaidaDeVideo? principal = ResolucaoDoMonitor.Principal(saidas);
		SaidaDeVideo? outro = ResolucaoDoMonitor.OutroMonitor(saidas, _ajustes.Monitor);
		if (principal is null || outro is null)
		{
			return;
		}
		int n = _saidas.TrazerJanelas(outro, principal);
		Diagnostico.Escrever($"screen: {n} janela(s) de {outro.GdiName} para {principal.GdiName}");
	}

	[RelayCommand]
	private void UsarEspelho()
	{
		EscolherModo(EscolhaDeModo.Espelhar);
	}

	[RelayCommand]
	private void UsarOutroMonitor()
	{
		EscolherModo(EscolhaDeModo.OutroMonitor);
	}

	[RelayCommand]
	private void EscolherMonitor(ScreenMonitorItem? monitor)
	{
		if (monitor is null)
		{
			return;
		}
		MonitorEscolhido = monitor;
		// Picking a monitor while in mirror also switches the focused tablet to other-monitor
		// mode.
		if (!ModoOutroMonitor)
		{
			EscolherModo(EscolhaDeModo.OutroMonitor);
		}
	}

	private void EscolherModo(EscolhaDeModo modo)
	{
		// The call returns early only when the mode is the same and was saved explicitly; a mode
		// that only came from the session default is still saved.
		if (ModoAtual == modo && _ajustes.ModoDe(TabletEmFoco) is not null)
		{
			return;
		}
		_ajustes.DefinirModo(TabletEmFoco, modo);
		NotificarModo();
		AvisarTrocaNoAr();
	}

	/// <summary>A troca de modo com o tablet no ar e avisada a conexao.</summary>
	private void AvisarTrocaNoAr()
	{
		string? tablet = TabletEmFoco;
		if (tablet is not null && EmUso)
		{
			ModoMudou?.Invoke(tablet);
		}
	}

	private void NotificarPronto()
	{
		OnPropertyChanged(nameof(MonitorVirtualPronto));
		OnPropertyChanged(nameof(MostrarSemOutroMonitor));
		OnPropertyChanged(nameof(TemOutroMonitorOuPronto));
		OnPropertyChanged(nameof(MostrarFraseDoAdaptador));
		OnPropertyChanged(nameof(MonitorEscolhido));
		OnPropertyChanged(nameof(NomeDoOutroMonitor));
		OnPropertyChanged(nameof(EstadoDoOutroMonitor));
	}

	private void NotificarModo()
	{
		OnPropertyChanged(nameof(ModoAtual));
		OnPropertyChanged(nameof(ModoEspelhar));
		OnPropertyChanged(nameof(ModoOutroMonitor));
		OnPropertyChanged(nameof(MostrarFraseDoAdaptador));
		OnPropertyChanged(nameof(MostrarCriarMonitorVirtual));
	}

	[RelayCommand]
	private async Task CriarMonitorVirtualAsync()
	{
		// The property is read once so the whole command works on the same instance.
		IMonitorVirtual? mv = MonitorVirtual;
		if (mv is null || TrabalhandoNoMonitorVirtual)
		{
			return;
		}
		TrabalhandoNoMonitorVirtual = true;
		MensagemDoMonitorVirtual = ScreenTextos.T("Criando o monitor virtual…");
		try
		{
			// Output names are taken before any change, compared case-insensitively, so
			// EsperarMonitorNovoAsync can tell which output is new.
			var antes = new HashSet<string>(_saidas.Listar().Select(s => s.GdiName), StringComparer.OrdinalIgnoreCase);
			EstadoDoMonitorVirtual antesDoDriver = mv.LerEstado();
			// The helper installs only when none of the three known states applies; Obvevo's
			// existing VDD counts as Pronto without reinstalling.
			SaidaDoAjudante saida = antesDoDriver switch
			{
				EstadoDoMonitorVirtual.DoObvevo => SaidaDoAjudante.Pronto,
				EstadoDoMonitorVirtual.DaPessoa => SaidaDoAjudante.VddDaPessoa,
				EstadoDoMonitorVirtual.DaPessoaSemDriver => SaidaDoAjudante.VddDaPessoaSemDriver,
				_ => await mv.InstalarAsync(_ajustes.TamanhoDoTablet, CancellationToken.None),
			};
			Diagnostico.Escrever($"screen: criar monitor virtual (estava {antesDoDriver}): {saida}");

			// VddDaPessoa continues, because that driver may only have its monitor switched off.
			if (saida is not (SaidaDoAjudante.Pronto or SaidaDoAjudante.VddDaPessoa))
			{
				MensagemDoMonitorVirtual = ScreenTextos.T(TextoDaCriacao(saida));
				return;
			}

			// The SetDisplayConfig result is only logged; success is judged by whether the VDD
			// output appears.
			int estendido = mv.Estender();
			Diagnostico.Escrever($"screen: Windows em Estender (SetDisplayConfig = {estendido})");

			SaidaDeVideo? vdd = await EsperarMonitorNovoAsync(antes);
			if (vdd is null)
			{
				MensagemDoMonitorVirtual = ScreenTextos.T(saida == SaidaDoAjudante.VddDaPessoa
					? "Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos."
					: "O monitor virtual foi criado, mas o Windows não o ligou. Abra Organizar monitores… e escolha Estender estas telas.");
				return;
			}

			Diagnostico.Escrever($"screen: monitor virtual {vdd.GdiName} ({vdd.Nome}) escolhido para o tablet");
			// The new output becomes the remembered monitor, and Atualizar rebuilds the lists
			// before the mode is set.
			_ajustes.Monitor = new(vdd.GdiName, vdd.Nome);
			Atualizar();
			// EscolherModo already notifies and forwards the change; otherwise NotificarModo alone
			// refreshes the bindings that depend on the new monitor.
			if (ModoAtual != EscolhaDeModo.OutroMonitor)
			{
				EscolherModo(EscolhaDeModo.OutroMonitor);
			}
			else
			{
				NotificarModo();
			}
			MensagemDoMonitorVirtual = ScreenTextos.T("Monitor virtual criado: o tablet já pode estender a tela.");
		}
		finally
		{
			// This runs on every exit, including early returns, so the buttons re-enable and the
			// driver state is re-read.
			TrabalhandoNoMonitorVirtual = false;
			AtualizarMonitorVirtual();
		}
	}

	/// <summary>
	/// The primary is handed back at most once per call, before outputs are checked. A live VDD
	/// among the other outputs wins at once. Tries 0 to 30 with 500 ms waits give about 15 s. At
	/// the end it falls back to an output without Modelo that was absent before, then to any output
	/// without Modelo, else null.
	/// </summary>
	private async Task<SaidaDeVideo?> EsperarMonitorNovoAsync(IReadOnlySet<string> antes)
	{
		bool devolveu = false;
		for (int tentativa = 0; ; tentativa++)
		{
			if (!devolveu && ModosDoMonitor is { } p && ResolucaoDoMonitor.PrincipalDeVerdade(_saidas.Listar()) is not null)
			{
				devolveu = true;
				await DevolverAPrincipalAsync(p, CancellationToken.None);
			}
			IReadOnlyList<SaidaDeVideo> outros = ResolucaoDoMonitor.Outros(_saidas.Listar());
			if (outros.FirstOrDefault(s => s.DoVdd) is { } aoVivo)
			{
				return aoVivo;
			}
			if (tentativa >= TentativasDoMonitorNovo)
			{
				var novos = outros.Where(s => s.Modelo is null).ToList();
				return novos.FirstOrDefault(s => !antes.Contains(s.GdiName)) ?? novos.FirstOrDefault();
			}
			await Task.Delay(IntervaloDoMonitorNovo, _tempo);
		}
	}

	[RelayCommand]
	private async Task RemoverMonitorVirtualAsync()
	{
		IMonitorVirtual? mv = MonitorVirtual;
		if (mv is null || TrabalhandoNoMonitorVirtual)
		{
			return;
		}
		TrabalhandoNoMonitorVirtual = true;
		MensagemDoMonitorVirtual = ScreenTextos.T("Removendo o monitor virtual…");
		try
		{
			// The helper's result only chooses the message; Atualizar in finally re-reads the
			// outputs and the driver state.
			SaidaDoAjudante saida = await mv.RemoverAsync(CancellationToken.None);
			Diagnostico.Escrever($"screen: remover monitor virtual: {saida}");
			MensagemDoMonitorVirtual = ScreenTextos.T(TextoDaRemocao(saida));
		}
		finally
		{
			TrabalhandoNoMonitorVirtual = false;
			Atualizar();
		}
	}

	/// <summary>Ajusta o modo do monitor virtual ao tamanho que o tablet pediu na conexao.</summary>
	public async Task AjustarMonitorVirtualAsync(TrustedPeer par, MonitorSpec spec, CancellationToken ct, string? vddDoTablet = null)
	{
		// Without the modes interface nothing can be read or switched, so the connection goes
		// ahead unchanged.
		if (ModosDoMonitor is not { } modos)
		{
			return;
		}
		// The primary is handed back before listing, so the outputs read next already reflect it.
		await DevolverAPrincipalAsync(modos, ct).ConfigureAwait(false);
		IReadOnlyList<SaidaDeVideo> saidas = _saidas.Listar();
		// The GDI name sent for this tablet is preferred, matched case-insensitively and only if
		// it is a VDD output. Otherwise the configured other monitor is used. Any non-VDD result
		// stops here.
		SaidaDeVideo? vdd = vddDoTablet is null
			? null
			: ResolucaoDoMonitor.Outros(saidas).FirstOrDefault(s => s.DoVdd && string.Equals(s.GdiName, vddDoTablet, StringComparison.OrdinalIgnoreCase));
		vdd ??= ResolucaoDoMonitor.OutroMonitor(saidas, _ajustes.Monitor);
		if (vdd is null || !vdd.DoVdd)
		{
			return;
		}
		TamanhoDoTablet modoNovo = new(spec.Width, spec.Height);
		// An implausible requested size or an unreadable current mode leaves the VDD as it is.
		if (!modoNovo.Plausivel || modos.Atual(vdd.GdiName) is not var (larguraAntes, alturaAntes))
		{
			return;
		}
		// The current mode is remembered before any switch, so LembrarModoDoVddComoDoApp has
		// something to fall back on later.
		GuardarModoVistoNoVdd(new TamanhoDoTablet(larguraAntes, alturaAntes));
		bool doIos = string.Equals(par.Platform, "ios", StringComparison.OrdinalIgnoreCase);
		DecisaoDoModo decisao = TrocaDeModoDoVdd.Decidir((larguraAntes, alturaAntes), modoNovo, modos.Lista(vdd.GdiName), _ajustes.ModoPostoNoVdd, modos.PadraoDoVdd(), doIos);
		Diagnostico.Escrever($"screen: monitor virtual {vdd.GdiName} em {larguraAntes}x{alturaAntes}, fluxo {modoNovo} de {par.DisplayName}: {decisao}");
		if (doIos)
		{
			// Only iOS peers set or clear the missing mode. It goes through _naUi because after
			// ConfigureAwait(false) this code may not be on the UI thread.
			_naUi(() => ModoQueFaltaNoVdd = decisao is DecisaoDoModo.FaltaNaLista falta ? falta.Modo : null);
		}
		if (decisao is not DecisaoDoModo.Trocar trocar)
		{
			return;
		}
		// A non-zero return is a DISP_CHANGE error code; nothing is recorded then.
		int retorno = modos.Trocar(vdd.GdiName, trocar.Modo);
		if (retorno != 0)
		{
			Diagnostico.Escrever($"screen: o Windows não trocou o modo do monitor virtual para {trocar.Modo} (DISP_CHANGE {retorno})");
			return;
		}
		// The applied mode is recorded, then the outputs are polled until the VDD bounds match, up
		// to 30 × 100 ms.
		_ajustes.ModoPostoNoVdd = trocar.Modo;
		GuardarModoVistoNoVdd(trocar.Modo);
		await EsperarTamanhoAsync(vdd.GdiName, trocar.Modo, ct).ConfigureAwait(false);
	}

	private void GuardarModoVistoNoVdd(TamanhoDoTablet modo)
	{
		using (_trava.EnterScope())
		{
			_modoVistoNoVdd = modo;
		}
	}

	private TamanhoDoTablet? ModoVistoNoVdd
	{
		get
		{
			using (_trava.EnterScope())
			{
				return _modoVistoNoVdd;
			}
		}
	}

	/// <summary>
	/// The primary is not handed back when the modes interface is missing or when the VDD was not
	/// installed by Obvevo.
	/// </summary>
	public bool DevolveAPrincipal => ModosDoMonitor is not null && _estadoDoMonitorVirtual is not EstadoDoMonitorVirtual.DaPessoa and not EstadoDoMonitorVirtual.DaPessoaSemDriver;

	/// <summary>Devolve a principal ao monitor de verdade quando o monitor virtual a tomou.</summary>
	private async Task<bool> DevolverAPrincipalAsync(IModosDoMonitor modos, CancellationToken ct)
	{
		if (!DevolveAPrincipal)
		{
			return false;
		}
		IReadOnlyList<SaidaDeVideo> saidas = _saidas.Listar();
		SaidaDeVideo? antiga = ResolucaoDoMonitor.PrincipalDeVerdade(saidas);
		if (antiga is null)
		{
			return false;
		}
		SaidaDeVideo? vdd = ResolucaoDoMonitor.Principal(saidas);
		// A zero return means success; the log reports the current primary as the VDD that held
		// it.
		int erro = modos.TornarPrincipal(antiga.GdiName);
		Diagnostico.Escrever($"screen: o monitor virtual {vdd!.GdiName} estava na principal do Windows, com {antiga.Nome} ({antiga.GdiName}) ao lado: a principal volta a {antiga.GdiName} ({(erro == 0 ? "feito" : $"erro {erro}")})");
		if (erro != 0)
		{
			return false;
		}
		await EsperarPrincipalAsync(antiga.GdiName, ct).ConfigureAwait(false);
		return true;
	}

	private async Task EsperarPrincipalAsync(string gdiName, CancellationToken ct)
	{
		// O Windows leva instantes para publicar a nova principal.
		for (int tentativa = 0; tentativa < TentativasDoMonitorNovo; tentativa++)
		{
			SaidaDeVideo? principal = ResolucaoDoMonitor.Principal(_saidas.Listar());
			if (principal is not null && string.Equals(principal.GdiName, gdiName, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			await Task.Delay(TimeSpan.FromMilliseconds(100), _tempo, ct).ConfigureAwait(false);
		}
		// Thirty tries at 100 ms give the 3 s in the message; a timeout is only logged, and the
		// caller goes on.
		Diagnostico.Escrever($"screen: {gdiName} não apareceu na principal em 3 s");
	}

	/// <summary>Espera a troca de modo aparecer nas saidas de video.</summary>
	private async Task EsperarTamanhoAsync(string gdiName, TamanhoDoTablet modo, CancellationToken ct)
	{
		for (int tentativa = 0; tentativa < TentativasDoMonitorNovo; tentativa++)
		{
			SaidaDeVideo? saida = _saidas.Listar().FirstOrDefault(s => string.Equals(s.GdiName, gdiName, StringComparison.OrdinalIgnoreCase));
			// The output's bounds must match the requested width and height exactly.
			if (saida is not null && new TamanhoDoTablet(saida.Bounds.Width, saida.Bounds.Height) == modo)
			{
				return;
			}
			await Task.Delay(TimeSpan.FromMilliseconds(100), _tempo, ct).ConfigureAwait(false);
		}
		Diagnostico.Escrever($"screen: {gdiName} não apareceu em {modo} em 3 s");
	}

	/// <summary>Coloca no monitor virtual o modo que o iPad pediu e a lista do driver nao tem.</summary>
	[RelayCommand]
	private async Task AjustarVddAoTabletAsync()
	{
		// The command needs a missing mode recorded by AjustarMonitorVirtualAsync and no other
		// virtual-monitor work in progress.
		if (MonitorVirtual is not { } mv || ModoQueFaltaNoVdd is not { } modo || TrabalhandoNoMonitorVirtual)
		{
			return;
		}
		EstadoDoMonitorVirtual atual = mv.LerEstado();
		// A user's own VDD is never reconfigured, and the flag is not set on this path.
		if (atual is EstadoDoMonitorVirtual.DaPessoa or EstadoDoMonitorVirtual.DaPessoaSemDriver)
		{
			Diagnostico.Escrever($"screen: ajustar o monitor virtual a {modo}: o VDD deste PC não é do Obvevo ({atual})");
			MensagemDoMonitorVirtual = ScreenTextos.T("O monitor virtual deste PC não foi instalado pelo Obvevo, e o Obvevo não mexe na configuração dele.");
			return;
		}
		TrabalhandoNoMonitorVirtual = true;
		MensagemDoMonitorVirtual = ScreenTextos.T("Ajustando o monitor virtual…");
		try
		{
			var antes = new HashSet<string>(_saidas.Listar().Select(s => s.GdiName), StringComparer.OrdinalIgnoreCase);
			SaidaDoAjudante saida = await mv.ReconfigurarAsync(modo, CancellationToken.None);
			Diagnostico.Escrever($"screen: ajustar o monitor virtual a {modo} (estava {atual}): {saida}");
			// After ProntoReiniciar, the current VDD mode is stored as the app's own, and the
			// offer to adjust is withdrawn.
			if (saida == SaidaDoAjudante.ProntoReiniciar)
			{
				// O ajuste so termina no reinicio; guarda-se o modo em vigor no monitor virtual.
				LembrarModoDoVddComoDoApp(ResolucaoDoMonitor.Outros(_saidas.Listar()).FirstOrDefault(s => s.DoVdd));
				ModoQueFaltaNoVdd = null;
				MensagemDoMonitorVirtual = ScreenTextos.T("Reinicie o PC para terminar de ajustar o monitor virtual.");
				return;
			}
			if (saida is not SaidaDoAjudante.Pronto)
			{
				MensagemDoMonitorVirtual = ScreenTextos.T(TextoDoAjuste(saida));
				return;
			}
			ModoQueFaltaNoVdd = null;
			// mv.Estender() runs while building the log text, so the switch to extend happens on
			// this line.
			Diagnostico.Escrever($"screen: Windows em Estender (SetDisplayConfig = {mv.Estender()})");
			SaidaDeVideo? vdd = await EsperarMonitorNovoAsync(antes);
			if (vdd is null)
			{
				MensagemDoMonitorVirtual = ScreenTextos.T("O monitor virtual foi criado, mas o Windows não o ligou. Abra Organizar monitores… e escolha Estender estas telas.");
				return;
			}
			_ajustes.Monitor = new(vdd.GdiName, vdd.Nome);
			// A false result means the driver has not reloaded its list yet, so the restart
			// message is shown.
			bool pronto = await PorOModoDoIPadAsync(vdd, modo);
			MensagemDoMonitorVirtual = ScreenTextos.T(pronto ? "Monitor virtual ajustado a este iPad." : "Reinicie o PC para terminar de ajustar o monitor virtual.");
		}
		finally
		{
			TrabalhandoNoMonitorVirtual = false;
			Atualizar();
		}
	}

	/// <summary>
	/// Poe no monitor virtual o modo do iPad. Sai <see langword="false"/> quando o driver ainda nao
	/// releu a configuracao: ai o modo so sobe no reinicio.
	/// </summary>
	private async Task<bool> PorOModoDoIPadAsync(SaidaDeVideo vdd, TamanhoDoTablet modo)
	{
		// Without the modes interface the mode cannot be checked, so it is recorded as applied.
		if (ModosDoMonitor is not { } modos)
		{
			_ajustes.ModoPostoNoVdd = modo;
			return true;
		}
		// Espera a lista do driver ter o modo do iPad antes de trocar.
		for (int tentativa = 0; !modos.Lista(vdd.GdiName).Contains(modo); tentativa++)
		{
			// After 30 × 100 ms without the iPad mode in the driver's list, the current mode is
			// remembered and the method reports that a restart is needed.
			if (tentativa >= TentativasDoMonitorNovo)
			{
				Diagnostico.Escrever($"screen: a lista de {vdd.GdiName} ainda não tem {modo}: o driver não releu a configuração, fica para o reinício do PC");
				LembrarModoDoVddComoDoApp(vdd);
				return false;
			}
			await Task.Delay(TimeSpan.FromMilliseconds(100), _tempo);
		}
		// An unreadable or portrait current mode (width below height) returns true without
		// recording anything.
		if (modos.Atual(vdd.GdiName) is not var (largura, altura) || largura < altura)
		{
			return true;
		}
		if (new TamanhoDoTablet(largura, altura) == modo)
		{
			_ajustes.ModoPostoNoVdd = modo;
			return true;
		}
		// A failed switch records the current mode instead and still returns true.
		int retorno = modos.Trocar(vdd.GdiName, modo);
		if (retorno != 0)
		{
			Diagnostico.Escrever($"screen: o Windows não trocou o modo do monitor virtual para {modo} (DISP_CHANGE {retorno})");
			_ajustes.ModoPostoNoVdd = new TamanhoDoTablet(largura, altura);
			return true;
		}
		_ajustes.ModoPostoNoVdd = modo;
		await EsperarTamanhoAsync(vdd.GdiName, modo, CancellationToken.None);
		return true;
	}

	/// <summary>
	/// Guarda como posto pelo app o modo em vigor no monitor virtual agora, ou o ultimo visto nele,
	/// quando esta deitado.
	/// </summary>
	private void LembrarModoDoVddComoDoApp(SaidaDeVideo? vdd)
	{
		// The current mode is used only for a real VDD output whose mode can be read, otherwise
		// the last mode seen. A portrait result such as 1080x1920, or no value at all, is not
		// stored.
		TamanhoDoTablet? modo = vdd is not null && vdd.DoVdd && ModosDoMonitor?.Atual(vdd.GdiName) is var (larguraAntes, alturaAntes)
			? new TamanhoDoTablet(larguraAntes, alturaAntes)
			: null;
		modo ??= ModoVistoNoVdd;
		if (modo is not { } escolhido || escolhido.Largura < escolhido.Altura)
		{
			return;
		}
		_ajustes.ModoPostoNoVdd = escolhido;
	}

	/// <summary>
	/// Maps the helper result to the creation message; any result not listed falls to the generic
	/// text suggesting a dummy plug.
	/// </summary>
	public static string TextoDaCriacao(SaidaDoAjudante saida)
	{
		return saida switch
		{
			SaidaDoAjudante.Pronto => ScreenTextos.T("Monitor virtual criado: o tablet já pode estender a tela."),
			SaidaDoAjudante.ProntoReiniciar => ScreenTextos.T("Reinicie o PC para terminar de criar o monitor virtual."),
			SaidaDoAjudante.VddDaPessoa => ScreenTextos.T("Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos."),
			SaidaDoAjudante.VddDaPessoaSemDriver => ScreenTextos.T("Este PC tem uma instalação do Virtual Display Driver que não terminou (o dispositivo ficou sem driver), e o Obvevo não mexe no que não instalou. Peça a quem cuida do PC para removê-la no Gerenciador de Dispositivos — o diagnóstico diz qual é — e tente de novo, ou ligue um adaptador HDMI “fantasma” (dummy plug)."),
			SaidaDoAjudante.AssinaturaRecusada => ScreenTextos.T("O Windows deste PC não aceitou o driver do monitor virtual. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade."),
			SaidaDoAjudante.PermissaoRecusada => ScreenTextos.T("O monitor virtual não foi criado porque a permissão foi recusada. Tente de novo e responda Sim (e Instalar, se o Windows perguntar)."),
			SaidaDoAjudante.InstalacaoBloqueada => ScreenTextos.T("As regras deste PC não deixam instalar drivers. Peça a quem cuida do PC, ou ligue um adaptador HDMI “fantasma” (dummy plug)."),
			SaidaDoAjudante.PacoteAusente or SaidaDoAjudante.PacoteAlterado => ScreenTextos.T("Os arquivos do monitor virtual estão faltando ou danificados. Reinstale o Obvevo e tente de novo."),
			_ => ScreenTextos.T("Não foi possível criar o monitor virtual; o diagnóstico tem os detalhes. Para estender sem ele, ligue um adaptador HDMI “fantasma” (dummy plug)."),
		};
	}

	public static string TextoDoAjuste(SaidaDoAjudante saida)
	{
		return saida switch
		{
			SaidaDoAjudante.Pronto => ScreenTextos.T("Monitor virtual ajustado a este iPad."),
			SaidaDoAjudante.ProntoReiniciar => ScreenTextos.T("Reinicie o PC para terminar de ajustar o monitor virtual."),
			SaidaDoAjudante.VddDaPessoa => ScreenTextos.T("O monitor virtual deste PC não foi instalado pelo Obvevo, e o Obvevo não mexe na configuração dele."),
			SaidaDoAjudante.PermissaoRecusada => ScreenTextos.T("O monitor virtual ficou como estava: a permissão foi recusada."),
			SaidaDoAjudante.AssinaturaRecusada => ScreenTextos.T("O Windows deste PC não aceitou o driver do monitor virtual. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade."),
			SaidaDoAjudante.InstalacaoBloqueada => ScreenTextos.T("As regras deste PC não deixam instalar drivers. Peça a quem cuida do PC, ou ligue um adaptador HDMI “fantasma” (dummy plug)."),
			SaidaDoAjudante.PacoteAusente or SaidaDoAjudante.PacoteAlterado => ScreenTextos.T("Os arquivos do monitor virtual estão faltando ou danificados. Reinstale o Obvevo e tente de novo."),
			SaidaDoAjudante.VddDaPessoaSemDriver => ScreenTextos.T("Este PC tem uma instalação do Virtual Display Driver que não terminou (o dispositivo ficou sem driver), e o Obvevo não mexe no que não instalou. Peça a quem cuida do PC para removê-la no Gerenciador de Dispositivos — o diagnóstico diz qual é — e tente de novo, ou ligue um adaptador HDMI “fantasma” (dummy plug)."),
			_ => ScreenTextos.T("Não foi possível ajustar o monitor virtual; o diagnóstico tem os detalhes."),
		};
	}

	public static string TextoDaRemocao(SaidaDoAjudante saida)
	{
		return saida switch
		{
			SaidaDoAjudante.Pronto or SaidaDoAjudante.NadaARemover => ScreenTextos.T("Monitor virtual removido."),
			SaidaDoAjudante.ProntoReiniciar => ScreenTextos.T("Monitor virtual removido. Reinicie o PC para terminar."),
			SaidaDoAjudante.PermissaoRecusada => ScreenTextos.T("O monitor virtual continua: a permissão foi recusada."),
			_ => ScreenTextos.T("Não foi possível remover o monitor virtual; o diagnóstico tem os detalhes."),
		};
	}

	/// <summary>Abre as configuracoes de tela do Windows (<c>ms-settings:display</c>).</summary>
	[RelayCommand]
	private void OrganizarMonitores()
	{
		try
		{
			// UseShellExecute hands the URI scheme to the shell. Only Win32 and invalid-operation
			// errors are caught, and they are logged.
			Process.Start(new ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
		}
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			Diagnostico.Escrever("screen: não abriu ms-settings:display: " + e.Message);
		}
	}

	[RelayCommand]
	private void Preparar()
	{
		// The lists are refreshed before PrepararPedido so handlers see current monitors.
		Atualizar();
		PrepararPedido?.Invoke();
	}

	[RelayCommand]
	private void AbrirAjustes()
	{
		AjustesPedidos?.Invoke();
	}

	[RelayCommand]
	private async Task GerarDiagnosticoAsync()
	{
		if (GerarDiagnostico is null)
		{
			Mensagem = ScreenTextos.T("O diagnóstico do monitor ainda não está disponível nesta versão do app.");
			return;
		}
		// A null path means the file was not written, and the generic error text is shown.
		string? arquivo = await GerarDiagnostico();
		Mensagem = arquivo is null
			? ScreenTextos.T("O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes.")
			: ScreenTextos.F("Diagnóstico gravado em %s", arquivo);
	}

	public void LicencaMudou(bool valida)
	{
		// Only the change to valid is handled. The message is cleared only if it is still the
		// licence text, compared in the translated form.
		if (valida && LicencaAcabou)
		{
			LicencaAcabou = false;
			if (Mensagem == ScreenTextos.T("A licença do Obvevo acabou"))
			{
				Mensagem = string.Empty;
			}
		}
	}
}
