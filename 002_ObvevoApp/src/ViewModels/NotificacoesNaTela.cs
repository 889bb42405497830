using CommunityToolkit.Mvvm.ComponentModel;
using Obvevo.Core.Protocol;

namespace Obvevo.App.ViewModels;

/// <summary>
/// A notificação que o aparelho mandou como ela está mostrada na tela. O tempo que lhe
/// resta anda por aqui, e não pela mensagem: ela sai do protocolo numa cápsula nova a
/// cada abertura e leva o relógio com ela, e o cronômetro que a faz sumir não pode se
/// perder por causa disso.
/// </summary>
public sealed partial class NotificacaoNaTela : ObservableObject
{
    /// <summary>O nome do app que a mandou.</summary>
    [ObservableProperty]
    private string _nomeDoApp = string.Empty;

    [ObservableProperty]
    private string _titulo = string.Empty;

    [ObservableProperty]
    private string _corpo = string.Empty;

    /// <summary>De qual aparelho ela é.</summary>
    [ObservableProperty]
    private string _doAparelho = string.Empty;

    /// <summary>
    /// DeviceId and Key are fixed here and form the identity used by E. Trocar only replaces the
    /// shown text.
    /// </summary>
    internal NotificacaoNaTela(string deviceId, string aparelho, NotificationMirror notificacao)
    {
        DeviceId = deviceId;
        Key = notificacao.Key;
        Trocar(aparelho, notificacao);
    }

    public string DeviceId { get; }
    public string Key { get; }

    internal void Trocar(string aparelho, NotificationMirror notificacao)
    {
        NomeDoApp = notificacao.NomeDoApp;
        // Title and body are shown trimmed.
        Titulo = notificacao.Title.Trim();
        Corpo = notificacao.Body.Trim();
        DoAparelho = AppTextos.F("de %s", aparelho);
    }

    /// <summary>Se a mensagem dela é esta, do aparelho que a trouxe.</summary>
    internal bool E(string deviceId, string key) =>
        string.Equals(DeviceId, deviceId, StringComparison.Ordinal)
        && string.Equals(Key, key, StringComparison.Ordinal);

    /// <summary>O tempo que resta até ela sumir, contado desde que <see cref="Desde"/> armou isso.</summary>
    internal TimeSpan Restante { get; set; }

    /// <summary>De quando <see cref="Restante"/> está contado, na leitura do relógio de <see cref="NotificacoesNaTela"/>.</summary>
    internal long Desde { get; set; }

    /// <summary>Se o mouse está sobre ela.</summary>
    internal bool SobOMouse { get; set; }

    /// <summary>O cronômetro que dispensa esta notificação quando esgotar o que lhe resta.</summary>
    internal System.Threading.ITimer? Relogio { get; set; }

    /// <summary>Qual dos cronômetros que já passaram por aqui é o de agora.</summary>
    internal int Geracao { get; set; }
}

/// <summary>
/// As notificações do aparelho na tela do PC, três no máximo, e as que esperam a vez
/// numa fila.
/// </summary>
public sealed class NotificacoesNaTela
{
    /// <summary>Quantas notificações ficam na tela ao mesmo tempo.</summary>
    public const int TetoNaTela = 3;

    /// <summary>Quantas esperam na fila, fora as de cima.</summary>
    public const int TetoDaFila = 10;

    /// <summary>Por quanto tempo dura uma notificação na tela, se a ela não se encostar.</summary>
    public static readonly TimeSpan Duracao = TimeSpan.FromSeconds(8);

    /// <summary>O tanto de vida que voltar a contar dá a ela quando parou numa resposta.</summary>
    public static readonly TimeSpan MinimoAoRetomar = TimeSpan.FromSeconds(2);

    private readonly Func<bool> _ligado;
    private readonly Func<string, bool> _aindaPareado;
    private readonly Func<string?> _silencioDoWindows;
    private readonly TimeProvider _tempo;
    /// <summary>
    /// Timer callbacks are handed to _postar, so Expirou runs where _postar sends it, not on the
    /// timer's thread.
    /// </summary>
    private readonly Action<Action> _postar;
    private readonly Action<string>? _log;

    /// <summary>
    /// How many cards are under the mouse. Anything above zero pauses every timer.
    /// </summary>
    private int _sobOMouse;
    /// <summary>
    /// Segurar calls not yet matched by Soltar.
    /// </summary>
    private int _seguras;
    private readonly List<NotificacaoNaTela> _naTela = [];
    private readonly List<NotificacaoNaTela> _naFila = [];

    public NotificacoesNaTela(Func<bool> ligado, Func<string, bool> aindaPareado,
        Func<string?> silencioDoWindows, TimeProvider tempo, Action<Action> postar, Action<string>? log = null)
    {
        _ligado = ligado;
        _aindaPareado = aindaPareado;
        _silencioDoWindows = silencioDoWindows;
        _tempo = tempo;
        _postar = postar;
        _log = log;
    }

    /// <summary>As que a janela tiver de mostrar agora, na ordem das vagas.</summary>
    public IReadOnlyList<NotificacaoNaTela> NaTela => _naTela;

    /// <summary>As que esperam a vaga de uma delas, na ordem em que chegaram.</summary>
    public IReadOnlyList<NotificacaoNaTela> NaFila => _naFila;

    /// <summary>Se o mouse está sobre alguma, e por isso nenhuma deve sumir.</summary>
    public bool Pausada => _sobOMouse > 0;

    /// <summary>Se alguém segurou a entrada de novas na tela.</summary>
    public bool Segurada => _seguras > 0;

    /// <summary>A hora de ir pintando o que chegar, sem segurar nada.</summary>
    private bool PodeAbrir => !Pausada && !Segurada;

    /// <summary>Quando uma entra na tela.</summary>
    public event Action<NotificacaoNaTela>? Aberta;

    /// <summary>Quando uma sai da tela.</summary>
    public event Action<NotificacaoNaTela>? Fechada;

    /// <summary>Quando os cronômetros voltam a contar depois de uma pausa.</summary>
    public event Action? Retomada;

    /// <summary>Entrega uma notificação que chegou do aparelho dela.</summary>
    public void Receber(string deviceId, string aparelho, NotificationMirror notificacao)
    {
        // Pairing and the switch are checked first. Updates to a card already shown or queued go
        // through before the Windows silence check, so only new cards are blocked by it.
        if (!_aindaPareado(deviceId))
        {
            _log?.Invoke($"notificação de {aparelho} descartada: o aparelho não está mais pareado");
            return;
        }
        if (!_ligado())
        {
            _log?.Invoke($"notificação de {aparelho} descartada: desligada nos Ajustes do PC");
            return;
        }

        NotificacaoNaTela? jaNaTela = Achar(_naTela, deviceId, notificacao.Key);
        if (jaNaTela is not null)
        {
            jaNaTela.Trocar(aparelho, notificacao);
            // An update restarts the full Duracao. While paused, only Restante changes, and Seguir
            // arms the timer on resume.
            jaNaTela.Restante = Duracao;
            if (!Pausada)
            {
                Armar(jaNaTela);
            }
            _log?.Invoke($"notificação de {aparelho} atualizada no lugar");
            return;
        }

        NotificacaoNaTela? jaNaFila = Achar(_naFila, deviceId, notificacao.Key);
        if (jaNaFila is not null)
        {
            // A queued update keeps its place in line.
            jaNaFila.Trocar(aparelho, notificacao);
            _log?.Invoke($"notificação de {aparelho} atualizada na fila");
            return;
        }

        string? bloqueio = _silencioDoWindows();
        if (bloqueio is not null)
        {
            _log?.Invoke($"notificação de {aparelho} descartada: o Windows não aceita avisos agora ({bloqueio})");
            return;
        }

        NotificacaoNaTela nova = new(deviceId, aparelho, notificacao);
        // A new card goes on screen only while fewer than TetoNaTela are shown and nothing pauses
        // or holds. Otherwise it is queued, even with a free slot.
        if (_naTela.Count < TetoNaTela && PodeAbrir)
        {
            Mostrar(nova);
            _log?.Invoke($"notificação de {aparelho} na tela");
            return;
        }

        // The queue holds TetoDaFila cards. The 11th arrival drops the one at index 0.
        if (_naFila.Count >= TetoDaFila)
        {
            _naFila.RemoveAt(0);
            _log?.Invoke("fila das notificações cheia: a mais antiga dela foi descartada");
        }
        _naFila.Add(nova);
        _log?.Invoke($"notificação de {aparelho} na fila ({_naFila.Count})");
    }

    /// <summary>Apaga uma notificação do aparelho, a dela na tela ou a da espera.</summary>
    public void Remover(string deviceId, string key)
    {
        NotificacaoNaTela? naTela = Achar(_naTela, deviceId, key);
        if (naTela is not null)
        {
            // Read before Tirar, which lowers _sobOMouse if the removed card was under the mouse.
            bool estavaPausada = Pausada;
            Tirar(naTela);
            AbrirVaga(estavaPausada);
            return;
        }

        NotificacaoNaTela? naFila = Achar(_naFila, deviceId, key);
        if (naFila is not null)
        {
            // Leaving the queue frees no slot on screen, so nothing is promoted.
            _naFila.Remove(naFila);
        }
    }

    /// <summary>Fecha uma que está na tela, pelo clique ou pelo cronômetro.</summary>
    public void Dispensar(NotificacaoNaTela notificacao)
    {
        // A card already gone, for example one clicked after its timer fired, is ignored.
        if (!_naTela.Contains(notificacao))
        {
            return;
        }
        bool estavaPausada = Pausada;
        Tirar(notificacao);
        AbrirVaga(estavaPausada);
    }

    /// <summary>Desligar o interruptor tira todas, as da tela e as da fila.</summary>
    public void InterruptorMudou(bool ligado)
    {
        if (!ligado)
        {
            FecharTodas();
        }
    }

    public void FecharTodas()
    {
        // The queue is emptied first, so nothing gets promoted into the slots being cleared.
        _naFila.Clear();
        // A copy, because Tirar removes from _naTela during the loop.
        foreach (NotificacaoNaTela naTela in _naTela.ToArray())
        {
            Tirar(naTela);
        }
    }

    /// <summary>Esquecer leva todas consigo, as da na tela e as na espera.</summary>
    public void EsquecerAparelho(string deviceId)
    {
        _naFila.RemoveAll(n => n.DeviceId == deviceId);
        bool estavaPausada = Pausada;
        // FindAll returns a new list, so Tirar can remove from _naTela safely while looping.
        foreach (NotificacaoNaTela? naTela in _naTela.FindAll(n => n.DeviceId == deviceId))
        {
            Tirar(naTela);
        }
        AbrirVaga(estavaPausada);
    }

    public void Pausar(NotificacaoNaTela notificacao)
    {
        // Each card counts once. Only the first card under the mouse stops every timer; later ones
        // just add to the count.
        if (notificacao.SobOMouse || !_naTela.Contains(notificacao))
        {
            return;
        }
        notificacao.SobOMouse = true;
        if (_sobOMouse++ > 0)
        {
            return;
        }
        foreach (NotificacaoNaTela naTela in _naTela)
        {
            Parar(naTela);
        }
    }

    public void Retomar(NotificacaoNaTela notificacao)
    {
        if (!notificacao.SobOMouse || !_naTela.Contains(notificacao))
        {
            return;
        }
        notificacao.SobOMouse = false;
        // The last card the mouse leaves resumes every timer.
        if (--_sobOMouse == 0)
        {
            Seguir();
        }
    }

    public void Segurar() => _seguras++;

    /// <summary>
    /// A Soltar with no matching Segurar is ignored. The last release promotes the queue; timers
    /// were never stopped by holding.
    /// </summary>
    public void Soltar()
    {
        if (_seguras == 0)
        {
            return;
        }
        if (--_seguras == 0)
        {
            Promover();
        }
    }

    // ---------------------------------------------------- o que mexe na janela

    private void Mostrar(NotificacaoNaTela notificacao)
    {
        _naTela.Add(notificacao);
        notificacao.Restante = Duracao;
        Armar(notificacao);
        Aberta?.Invoke(notificacao);
    }

    private void Tirar(NotificacaoNaTela notificacao)
    {
        _naTela.Remove(notificacao);
        Desarmar(notificacao);
        if (notificacao.SobOMouse)
        {
            notificacao.SobOMouse = false;
            _sobOMouse--;
        }
        Fechada?.Invoke(notificacao);
    }

    /// <summary>
    /// If removing the hovered card ended the pause, Seguir resumes the timers and then promotes.
    /// Otherwise it only promotes.
    /// </summary>
    private void AbrirVaga(bool estavaPausada)
    {
        if (estavaPausada && !Pausada)
        {
            Seguir();
            return;
        }
        Promover();
    }

    private void Seguir()
    {
        foreach (NotificacaoNaTela notificacao in _naTela)
        {
            // Each card resumes with at least MinimoAoRetomar. A card left with 0.5 s comes back
            // with 2 s.
            if (notificacao.Restante < MinimoAoRetomar)
            {
                notificacao.Restante = MinimoAoRetomar;
            }
            Armar(notificacao);
        }
        Promover();
        Retomada?.Invoke();
    }

    private void Promover()
    {
        if (!PodeAbrir)
        {
            return;
        }
        while (_naTela.Count < TetoNaTela && _naFila.Count > 0)
        {
            // Silence is checked for each promotion. Once Windows refuses, the whole queue is
            // dropped.
            string? bloqueio = _silencioDoWindows();
            if (bloqueio is not null)
            {
                _log?.Invoke($"{_naFila.Count} notificações da fila descartadas: o Windows não aceita avisos agora ({bloqueio})");
                _naFila.Clear();
                return;
            }
            NotificacaoNaTela primeira = _naFila[0];
            _naFila.RemoveAt(0);
            Mostrar(primeira);
        }
    }

    // ---------------------------------------------------- o cronômetro de cada uma

    private void Parar(NotificacaoNaTela notificacao)
    {
        // A card with no timer keeps its Restante.
        if (notificacao.Relogio is null)
        {
            return;
        }
        // Time left is Restante minus the time since Desde, kept within zero and Duracao. A card
        // armed with 8 s and hovered after 5 s keeps 3 s.
        TimeSpan restante = notificacao.Restante - _tempo.GetElapsedTime(notificacao.Desde);
        notificacao.Restante = restante < TimeSpan.Zero
            ? TimeSpan.Zero
            : restante > Duracao ? Duracao : restante;
        Desarmar(notificacao);
    }

    private void Armar(NotificacaoNaTela notificacao)
    {
        Desarmar(notificacao);
        // Read after Desarmar has raised it. A callback from an older timer that was already
        // posted carries a stale number and is ignored by Expirou.
        int geracao = notificacao.Geracao;
        notificacao.Desde = _tempo.GetTimestamp();
        notificacao.Relogio = _tempo.CreateTimer(_ => _postar(() => Expirou(notificacao, geracao)),
            null, notificacao.Restante, Timeout.InfiniteTimeSpan);
    }

    private static void Desarmar(NotificacaoNaTela notificacao)
    {
        // The number rises even when there is no timer, so callbacks already posted stop counting.
        notificacao.Geracao++;
        notificacao.Relogio?.Dispose();
        notificacao.Relogio = null;
    }

    private void Expirou(NotificacaoNaTela notificacao, int geracao)
    {
        if (notificacao.Geracao != geracao)
        {
            return;
        }
        Dispensar(notificacao);
    }

    private static NotificacaoNaTela? Achar(List<NotificacaoNaTela> lista, string deviceId, string key) =>
        lista.Find(n => n.E(deviceId, key));
}
