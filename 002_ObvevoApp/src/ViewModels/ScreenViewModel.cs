using System.Collections.ObjectModel;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Obvevo.App.ViewModels;

/// <summary>Estado e acoes da tela Tablet.</summary>
public sealed partial class ScreenViewModel : ObservableObject, IScreenUi, IScreenPreferencias, IDisposable
{
	/// <summary>
	/// O quanto o celular ou tablet pode demorar para responder ao convite. Fechar o dialogo do
	/// outro lado nao chama o cancelamento daqui, entao sem este prazo o botao ficaria travado
	/// para sempre.
	/// </summary>
	public static readonly TimeSpan PrazoDoConvite = TimeSpan.FromSeconds(70);

	/// <summary>
	/// Se a pessoa nao responder o pedido, ele se recusa sozinho: o outro lado terminaria sem resposta
	/// de qualquer jeito, e um dialogo que fica esperando para sempre e pior do que um "recusado".
	/// </summary>
	public static readonly TimeSpan PrazoDoConsentimento = TimeSpan.FromSeconds(60);

	/// <summary>
	/// Every refusal uses this one value: a duplicate request, the 60 s deadline, the tablet giving
	/// up, the window closing, the Recusar button and Dispose. Its cable choice is left at the
	/// default.
	/// </summary>
	private static readonly RespostaDoCabo Recusa = new(ConsentAnswer.Decline, default);

	private readonly ScreenAjustes _ajustes;
	private readonly ISaidasDeVideo _saidas;
	private readonly Func<IReadOnlyList<ScreenTabletItem>> _tablets;
	private readonly Func<bool> _licencaValida;
	private readonly Action<Action> _naUi;

	/// <summary>
	/// As contas da tela (os minutos de vencimento, o modo de cada tablet) passam por aqui. Em
	/// producao o tempo de verdade do Windows; os testes pedem um relogio falso, para o relogio do
	/// proprio computador de quem roda o projeto nao entrar no que se testa.
	/// </summary>
	private readonly TimeProvider _tempo;

	/// <summary>Os pedidos de PC20 esperando resposta e o convite deste PC esperando o que o outro fez.</summary>
	private readonly Lock _trava = new();

	/// <summary>Tablets cujo pedido de estender caiu no espelho por falta de outro monitor.</summary>
	private readonly HashSet<string> _adaptadorPendente = new(StringComparer.Ordinal);

	/// <summary>Tablets que ja viram o aviso do adaptador.</summary>
	private readonly HashSet<string> _adaptadorMostrado = new(StringComparer.Ordinal);

	/// <summary>Convite que este PC mandou e ainda nao foi respondido (uma por vez, como o proprio Connect).</summary>
	private ScreenTabletItem? _convidado;

	/// <summary>Conta os segundos do pedido aberto e da pausa.</summary>
	private ITimer? _relogio;

	/// <summary>
	/// The one consent request on screen. It is read and replaced only under _trava, because the
	/// deadline timer and the cancellation callback clear it from outside the UI.
	/// </summary>
	private PedidoDeConsentimento? _pedido;

	/// <summary>
	/// It is written and read through Volatile, so a reader on another thread sees either the old
	/// record or the new one, never half of one.
	/// </summary>
	private MonitorLembrado? _monitorDoVddVisto;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(EstaLivre), nameof(EmUso), nameof(Pausado),
		nameof(AguardandoConsentimento), nameof(PodeTrazerJanelas), nameof(PodeConvidar))]
	public partial ScreenPhase Fase { get; set; } = new ScreenPhase.Idle();

	[ObservableProperty]
	public partial string LinhaDeEstado { get; set; } = ScreenTextos.T("Usar o tablet como monitor");

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TemMensagem))]
	public partial string Mensagem { get; set; } = string.Empty;

	[ObservableProperty]
	public partial bool LicencaAcabou { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(PodeConvidar))]
	public partial bool Convidando { get; set; }

	public ObservableCollection<ScreenTabletItem> Tablets { get; } = [];

	/// <summary>As outras telas que o PC tem, para o convite trazer uma e nao cair sempre na principal.</summary>
	public ObservableCollection<ScreenMonitorItem> Monitores { get; } = [];

	/// <summary>
	/// As opcoes do seletor: os outros monitores e, antes de o Windows mostrar o VDD, o monitor
	/// virtual, que ainda nao tem uma tomada no Windows.
	/// </summary>
	public ObservableCollection<ScreenMonitorItem> OpcoesDeMonitor { get; } = [];

	/// <summary>
	/// O item unico do monitor virtual no seletor. Ficar sempre o mesmo item mantem a selecao
	/// nele sem o seletor reconstruir.
	/// </summary>
	private readonly ScreenMonitorItem _itemDoMonitorVirtual = ScreenMonitorItem.DoMonitorVirtualSolto();

	/// <summary>
	/// The outputs seen by the last Atualizar. MonitorVirtualPronto and AtualizarOpcoesDeMonitor
	/// read this list and do not ask Windows again.
	/// </summary>
	private IReadOnlyList<SaidaDeVideo> _saidasVistas = [];

	public ScreenViewModel(
		ScreenAjustes ajustes,
		ISaidasDeVideo saidas,
		Func<IReadOnlyList<ScreenTabletItem>> tablets,
		Func<bool> licencaValida,
		Action<Action> naUi,
		TimeProvider? tempo = null)
	{
		_ajustes = ajustes;
		_saidas = saidas;
		_tablets = tablets;
		_licencaValida = licencaValida;
		_naUi = naUi;
		// When tempo is null, the system clock is used. Only tests pass their own clock.
		_tempo = tempo ?? TimeProvider.System;
		// This fills the lists before the first binding. MonitorVirtual is still null at this
		// point, so the virtual monitor starts out as not ready.
		Atualizar();
	}

	/// <summary>"Nome do tablet" na frase do botao, em singular e plural.</summary>
	public ScreenRotulos R { get; } = new();

	/// <summary>Espera o celular ou o tablet do outro lado responder ao convite.</summary>
	public Func<string, ScreenMode, CancellationToken, Task<ResultadoDoConvite>>? Convidar { get; set; }

	/// <summary>Desconecta o tablet no ar.</summary>
	public Action? Desconectar { get; set; }

	/// <summary>Avisa a conexao no ar de que o tablet em foco mudou de modo enquanto streama.</summary>
	public Action<string>? ModoMudou { get; set; }

	/// <summary>Passa o toque para o host no ar.</summary>
	public Action<bool>? ToqueMudou { get; set; }

	/// <summary>Diagnostico da tela: grava um arquivo e devolve o caminho, ou <see langword="null"/> se falhou.</summary>
	public Func<Task<string?>>? GerarDiagnostico { get; set; }

	/// <summary>A janela deve mostrar o dialogo de consentimento.</summary>
	public event Action? ConsentimentoPedido;

	/// <summary>O dialogo de consentimento acabou seja como for (responder ou encerrar).</summary>
	public event Action? ConsentimentoEncerrado;

	/// <summary>Um aviso para a janela mostrar.</summary>
	public event Action<ScreenAviso>? AvisoPedido;

	/// <summary>O usuario pediu para preparar o monitor.</summary>
	public event Action? PrepararPedido;

	/// <summary>Pediu para abrir os ajustes do monitor.</summary>
	public event Action? AjustesPedidos;

	public bool TemMensagem => Mensagem.Length > 0;

	/// <summary>
	/// Failed counts as free, so the user can invite again straight after a failure.
	/// </summary>
	public bool EstaLivre => Fase is ScreenPhase.Idle or ScreenPhase.Failed;

	public bool EmUso => Fase is ScreenPhase.Preparing or ScreenPhase.Streaming or ScreenPhase.Paused or ScreenPhase.Locked;

	public bool Pausado => Fase is ScreenPhase.Paused;

	public bool AguardandoConsentimento => Fase is ScreenPhase.AwaitingConsent;

	public ScreenSessionInfo? Sessao
	{
		get
		{
			return Fase switch
			{
				ScreenPhase.AwaitingConsent p => p.Info,
				ScreenPhase.Preparing p => p.Info,
				ScreenPhase.Streaming p => p.Info,
				ScreenPhase.Paused p => p.Info,
				ScreenPhase.Locked p => p.Info,
				_ => null,
			};
		}
	}

	/// <summary>Frase do botao do app: "Nome do tablet" com um tablet, ou "Adicionar tablet" sem nenhum.</summary>
	public bool NenhumTablet => Tablets.Count == 0;

	public bool UmTablet => Tablets.Count == 1;

	public bool VariosTablets => Tablets.Count > 1;

	/// <summary>Convite so enquanto livre, sem outro convite em curso e com algum tablet.</summary>
	public bool PodeConvidar => EstaLivre && !Convidando && Tablets.Count > 0;

	/// <summary>Nome do tablet, para a frase da janela: com mais de um a janela pede para escolher.</summary>
	public string NomeDoTablet => Tablets.Count == 1 ? Tablets[0].DisplayName : string.Empty;

	/// <summary>Se ha outra tela alem da principal, para mudar o botao entre ligar e trocar.</summary>
	public bool TemOutroMonitor => Monitores.Count > 0;

	public bool VariosMonitores => OpcoesDeMonitor.Count > 1;

	/// <summary>O monitor virtual, com o nome que o Windows usa.</summary>
	internal MonitorLembrado MonitorDoVdd => Volatile.Read(in _monitorDoVddVisto) ?? new MonitorLembrado(string.Empty, "VDD by MTT");

	/// <summary>Quando o monitor virtual aparece numa <see cref="Atualizar"/>, guarda o nome do GDI dele.</summary>
	internal void ViuOMonitorDoVdd(SaidaDeVideo vdd)
	{
		if (vdd.DoVdd)
		{
			Volatile.Write(ref _monitorDoVddVisto, new MonitorLembrado(vdd.GdiName, vdd.Nome));
		}
	}

	/// <summary>Tablet da sessao em curso.</summary>
	private string? TabletEmFoco => Sessao?.DeviceId;

	/// <summary>Modo do tablet em foco: o guardado, ou o da sessao.</summary>
	public EscolhaDeModo ModoAtual =>
		_ajustes.ModoDe(TabletEmFoco) ??
		ModoDaSessao ??
		EscolhaDeModo.OutroMonitor;

	/// <summary>
	/// Any mode other than Expand or Mirror gives null, and ModoAtual then falls back to
	/// OutroMonitor.
	/// </summary>
	private EscolhaDeModo? ModoDaSessao => Sessao?.Mode switch
	{
		ScreenMode.Extend => EscolhaDeModo.OutroMonitor,
		ScreenMode.Mirror => EscolhaDeModo.Espelhar,
		_ => null,
	};

	public bool ModoEspelhar
	{
		get => ModoAtual == EscolhaDeModo.Espelhar;

		// Radio buttons also write false to the option being left. Only a true value picks a mode.
		set
		{
			if (value)
			{
				EscolherModo(EscolhaDeModo.Espelhar);
			}
		}
	}

	public bool ModoOutroMonitor
	{
		get => ModoAtual == EscolhaDeModo.OutroMonitor;

		set
		{
			if (value)
			{
				EscolherModo(EscolhaDeModo.OutroMonitor);
			}
		}
	}

	/// <summary>A frase do adaptador so aparece quando ela explica algo: outro monitor escolhido mas ausente.</summary>
	public bool MostrarFraseDoAdaptador => ModoOutroMonitor && MostrarSemOutroMonitor;

	public bool MostrarSemOutroMonitor => !TemOutroMonitor && !MonitorVirtualPronto;

	public bool TemOutroMonitorOuPronto => TemOutroMonitor || MonitorVirtualPronto;

	/// <summary>O monitor do seletor.</summary>
	public ScreenMonitorItem? MonitorEscolhido
	{
		get
		{
			// With the virtual monitor ready and pinned, the choice is the loose virtual item,
			// even before Windows shows it.
			if (MonitorVirtualPronto)
			{
				return OpcoesDeMonitor.FirstOrDefault(m => m.MonitorVirtualSolto);
			}
			// Otherwise the saved monitor is matched among the other outputs. The result is null
			// when none of them fits.
			SaidaDeVideo? saida = ResolucaoDoMonitor.Escolher([.. Monitores.Select(m => m.Saida)], _ajustes.Monitor);
			return saida is null ? null : Monitores.FirstOrDefault(m => m.Saida == saida);
		}

		set
		{
			// A binding that echoes back the current value would otherwise save the monitor again
			// and notify the live connection again.
			if (value is null || value == MonitorEscolhido)
			{
				return;
			}
			// The loose virtual item has no Windows output yet, so the last seen VDD name is saved
			// instead.
			_ajustes.Monitor = value.MonitorVirtualSolto ? MonitorDoVdd : new MonitorLembrado(value.Saida.GdiName, value.Saida.Nome);
			OnPropertyChanged(nameof(MonitorEscolhido));
			OnPropertyChanged(nameof(NomeDoOutroMonitor));
			OnPropertyChanged(nameof(EstadoDoOutroMonitor));
			// MonitorVirtualPronto depends on _ajustes.Monitor, so the ready flags must be
			// recomputed.
			NotificarPronto();
			// A change of monitor only affects the stream when the tablet extends the screen.
			// Mirroring does not use it.
			if (ModoOutroMonitor)
			{
				AvisarTrocaNoAr();
			}
		}
	}

	/// <summary>Nome do monitor escolhido.</summary>
	public string NomeDoOutroMonitor => MonitorEscolhido?.Rotulo ?? string.Empty;

	public string EstadoDoOutroMonitor => MonitorVirtualPronto
		? ScreenTextos.T("Monitor virtual pronto. Ele aparece quando o tablet estender a tela.")
		: MonitorEscolhido is { } m
			? ScreenTextos.F("Encontrado: %s", m.Rotulo)
			: ScreenTextos.T("Nenhum outro monitor neste PC");

	public bool PodeTrazerJanelas => TemOutroMonitor && Fase is not ScreenPhase.Streaming;

	public bool ToqueLigado
	{
		get => _ajustes.ToqueLigado;

		set
		{
			// When the value is unchanged, the host is not told again.
			if (value == _ajustes.ToqueLigado)
			{
				return;
			}
			_ajustes.ToqueLigado = value;
			OnPropertyChanged(nameof(ToqueLigado));
			ToqueMudou?.Invoke(value);
		}
	}

	partial void OnFaseChanged(ScreenPhase value)
	{
		// Sessao is computed from Fase, so it must be notified here by hand.
		OnPropertyChanged(nameof(Sessao));
	}

	partial void OnMensagemChanged(string value)
	{
		// In Idle and Failed the status line shows Mensagem, so it follows every change to it.
		AtualizarLinha();
	}
}
