using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;

namespace Obvevo.Mirror;

public enum ControlKey { Back, Home, Recents, Notifications, Enter, Backspace, Tab }

/// <summary>
/// Controle remoto, do lado do PC: pede ao aparelho para virar a base que recebe toques pelo
/// canal de dados e manda esses toques já normalizados (0..1).
/// </summary>
public sealed class RemoteControl
{
    private readonly ControlServer _servidor;
    private readonly string _deviceId;
    private readonly string _mirrorId;
    private readonly Lock _trava = new();
    private readonly Queue<DateTime> _recentes = new();

    public RemoteControl(ControlServer servidor, string deviceId, string mirrorId)
    {
        _servidor = servidor;
        _deviceId = deviceId;
        _mirrorId = mirrorId;
        ControlId = Guid.NewGuid().ToString();
    }

    public string ControlId { get; }
    public bool IsActive { get; private set; }

    public event Action<bool, string?>? Answered;
    public event Action<string?>? Stopped;

    public bool Request() =>
        _servidor.Send(_deviceId, "control.request", new
        {
            controlId = ControlId,
            mirrorId = _mirrorId,
        });

    public void Handle(Envelope envelope)
    {
        // Envelopes for another control session are ignored, including "control.*" messages that
        // MirrorSession forwards for every control id.
        if (envelope.Field("controlId") != ControlId) return;

        switch (envelope.Type)
        {
            case "control.response":
                IsActive = envelope.Flag("accept") == true;
                // The refusal text is produced only when the request was refused. On acceptance
                // the reason is null.
                Answered?.Invoke(IsActive, IsActive ? null : Recusa(envelope.Field("reason")));
                break;
            case "control.stop":
                IsActive = false;
                Stopped?.Invoke(Parada(envelope.Field("reason")));
                break;
        }
    }

    public void Tap(double x, double y, int duracaoMs = 60)
        => Mandar(new object[] { new { type = "tap", point = Ponto(x, y), duration = Limitar(duracaoMs, 1, 5000) } });

    public void Swipe(IReadOnlyList<(double x, double y)> caminho, int duracaoMs)
    {
        if (caminho.Count < 2) return;

        // Do mouse do PC chegam centenas de pontos por segundo; o gesto vai com no máximo 64.
        var pontos = Reamostrar(caminho, 64);
        Mandar(new object[]
        {
            new
            {
                type = "swipe",
                points = pontos.Select(p => Ponto(p.x, p.y)).ToArray(),
                duration = Limitar(duracaoMs, 1, 10000),
            },
        });
    }

    public void Key(ControlKey tecla) => Mandar(new object[] { new { type = "key", action = Nome(tecla) } });

    public void Text(string texto)
    {
        if (texto.Length == 0) return;
        // O texto vai com no máximo 4096 caracteres.
        Mandar(new object[] { new { type = "text", value = texto[..Math.Min(texto.Length, 4096)] } });
    }

    /// <param name="motivo">"user", "mirror_ended" ou "disconnected".</param>
    public void Stop(string motivo = "user")
    {
        // Stop sends a message only once, and only while active. It is a no-op after a device-side
        // "control.stop".
        if (!IsActive) return;
        IsActive = false;
        _servidor.Send(_deviceId, "control.stop", new { controlId = ControlId, reason = motivo });
    }

    private void Mandar(object[] eventos)
    {
        if (!IsActive || eventos.Length == 0) return;

        // Acima do teto por segundo o lote inteiro é descartado, em vez de deixar o aparelho
        // cortar o canal.
        if (!Cabe(eventos.Length)) return;

        _servidor.Send(_deviceId, "control.input", new
        {
            controlId = ControlId,
            events = eventos[..Math.Min(eventos.Length, PorMensagem)],
        });
    }

    private bool Cabe(int quantos)
    {
        var agora = DateTime.UtcNow;
        lock (_trava)
        {
            while (_recentes.Count > 0 && agora - _recentes.Peek() > TimeSpan.FromSeconds(1)) _recentes.Dequeue();
            // This is a sliding one-second window capped at 120 events. A batch that would cross
            // the cap is refused whole, and nothing is counted for it.
            if (_recentes.Count + quantos > TetoPorSegundo) return false;
            for (var i = 0; i < quantos; i++) _recentes.Enqueue(agora);
            return true;
        }
    }

    private static int Limitar(int valor, int minimo, int maximo) => Math.Clamp(valor, minimo, maximo);

    private static List<(double x, double y)> Reamostrar(IReadOnlyList<(double x, double y)> caminho, int teto)
    {
        // Short paths are sent as they are, copied into a new list.
        if (caminho.Count <= teto) return caminho.ToList();

        var saida = new List<(double x, double y)>(teto);
        for (var i = 0; i < teto; i++)
        {
            // The samples are spread evenly and keep both ends. For example, 200 points with teto
            // 64 gives i=0→0, i=1→3, …, i=63→199.
            var ponto = (int)Math.Round((double)i * (caminho.Count - 1) / (teto - 1));
            saida.Add(caminho[ponto]);
        }
        return saida;
    }

    private const int TetoPorSegundo = 120;
    private const int PorMensagem = 32;

    private static object Ponto(double x, double y) => new { X = Limitar(x), Y = Limitar(y) };
    private static double Limitar(double valor) => Math.Clamp(valor, 0, 1);

    private static string Nome(ControlKey tecla) => tecla switch
    {
        ControlKey.Back => "back",
        ControlKey.Home => "home",
        ControlKey.Recents => "recents",
        ControlKey.Notifications => "notifications",
        ControlKey.Enter => "enter",
        ControlKey.Tab => "tab",
        _ => "backspace",
    };

    private static string Recusa(string? razao) => razao switch
    {
        "service_disabled" => "Ligue o Obvevo em Configurações › Acessibilidade no aparelho.",
        "no_mirror" => "Sem espelhamento não há controle.",
        "not_local" => "O controle só funciona na mesma rede local.",
        "unsupported" => "Este aparelho não sabe ser controlado.",
        _ => "O aparelho recusou o controle.",
    };

    private static string? Parada(string? razao) => razao switch
    {
        "user" => null,
        "mirror_ended" => null,
        "service_disabled" => "O serviço de acessibilidade foi desligado no aparelho.",
        "rate_limited" => "Eventos demais, rápido demais — o aparelho cortou o controle.",
        "disconnected" => "A conexão caiu.",
        _ => "O controle terminou.",
    };
}
