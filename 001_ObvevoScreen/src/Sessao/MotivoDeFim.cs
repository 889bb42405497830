using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// Por que uma sessão de tela terminou. Cada motivo traz um rótulo curto para
/// o log (<see cref="Texto"/>) e o prazo de tolerância antes de acusar a queda
/// (<see cref="PrazoDaCortesia"/>).
///
/// <para>
/// Duas famílias. <b>DO PC</b> (<see cref="ByeRecebido"/>): o pc mandou um bye
/// com um código. <b>BROTOU NO ELO</b>: o fio caiu sem o pc dizer o motivo, ou o
/// primeiro papel do pc é ilegível, ou a leitura falhou, ou o link parou de
/// receber tráfego no meio da sessão.
/// </para>
/// </summary>
public abstract record MotivoDeFim
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, so Texto and
    /// PrazoDaCortesia cover a closed set. A new case needs its own arm in Texto, or it logs its
    /// type name and waits PrazoDeQueda.
    /// </summary>
    private MotivoDeFim()
    {
    }

    /// <summary>Prazo de tolerância para a queda brotada no elo.</summary>
    public static readonly TimeSpan PrazoDeQueda = TimeSpan.FromSeconds(20);

    /// <summary>Prazo de tolerância quando o pc pausou a tela.</summary>
    public static readonly TimeSpan PrazoDePausa = TimeSpan.FromSeconds(60);

    /// <summary>Rótulo legível para o log.</summary>
    /// Motivo sem rótulo nomeado usa o nome do próprio tipo.
    public string Texto => this switch
    {
        ByeRecebido d => $"bye {d.Codigo:d}",
        Eof => "eof",
        SemTrafego => "sem-trafego",
        ErroLeitura d => $"erro-leitura {d.Detalhe}",
        Protocolo d => $"erro-protocolo {d.Detalhe}",
        SemHello => "sem-hello",
        HelloInvalido d => $"hello-invalido {d.Detalhe}",
        Recusada d => $"recusada {(byte)d.Codigo}",
        Substituida => "substituida",
        Desconectada => "desconectada",
        Reconectar => "reconectar",
        PausaDoPc => "pausa-do-pc",
        Encerramento => "encerramento",
        FalhaNoPreparo d => $"falha-preparo {d.Detalhe}",
        FalhaNaCaptura d => $"falha-captura {d.Detalhe}",
        _ => GetType().Name,
    };

    /// <summary>
    /// Prazo de tolerância desse motivo — <see cref="PrazoDePausa"/> para o bye de
    /// código 9 e para <see cref="PausaDoPc"/>; NULL para o bye de código 0,
    /// <see cref="Desconectada"/>, <see cref="Encerramento"/>,
    /// <see cref="FalhaNoPreparo"/> e <see cref="FalhaNaCaptura"/>; e
    /// <see cref="PrazoDeQueda"/> para todos os outros.
    /// </summary>
    public TimeSpan? PrazoDaCortesia => this switch
    {
        ByeRecebido { Codigo: (byte)ScreenByeCode.Paused } or PausaDoPc => PrazoDePausa,
        ByeRecebido { Codigo: (byte)ScreenByeCode.Normal } or Desconectada or Encerramento => null,
        FalhaNoPreparo or FalhaNaCaptura => null,
        _ => PrazoDeQueda,
    };

    /// <summary>
    /// Codigo 9 waits PrazoDePausa (60 s), 0 reports at once (null), and any other code waits
    /// PrazoDeQueda (20 s). The label prints the decimal value, e.g. "bye 9".
    /// </summary>
    public sealed record ByeRecebido(byte Codigo) : MotivoDeFim;
    public sealed record Eof : MotivoDeFim;
    public sealed record SemTrafego : MotivoDeFim;
    /// <summary>
    /// A null Detalhe interpolates as empty, leaving "erro-leitura " with a trailing space.
    /// </summary>
    public sealed record ErroLeitura(string Detalhe) : MotivoDeFim;
    public sealed record Protocolo(string Detalhe) : MotivoDeFim;
    public sealed record SemHello : MotivoDeFim;
    public sealed record HelloInvalido(string Detalhe) : MotivoDeFim;
    /// <summary>
    /// The label casts the code to byte, so it logs the number, not the enum name. The wait is
    /// always PrazoDeQueda.
    /// </summary>
    public sealed record Recusada(ScreenByeCode Codigo) : MotivoDeFim;
    public sealed record Substituida : MotivoDeFim;
    public sealed record Desconectada : MotivoDeFim;
    public sealed record Reconectar : MotivoDeFim;
    public sealed record PausaDoPc : MotivoDeFim;
    public sealed record Encerramento : MotivoDeFim;
    /// <summary>
    /// Both failure cases get a null wait, so they are reported immediately.
    /// </summary>
    public sealed record FalhaNoPreparo(string Detalhe) : MotivoDeFim;
    public sealed record FalhaNaCaptura(string Detalhe) : MotivoDeFim;
}
