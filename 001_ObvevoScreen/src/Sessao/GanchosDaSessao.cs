using System;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>O que o <b>dono</b> da sessão quer saber sobre ela — e o que ela
/// pede que ele faça.
/// <para>São callbacks, e só isso. Todos têm um padrão que não faz nada.</para></summary>
public sealed class GanchosDaSessao
{
    /// <summary>Chamado quando a sessão recebe o hello do telefone.</summary>
    public Action<Sessao, ScreenHelloPayload> RecebeuHello { get; init; }
        = static (_, _) => { };

    /// <summary>Chamado quando o estado da sessão muda.</summary>
    public Action<Sessao> MudouEstado { get; init; } = static _ => { };

    /// <summary>Pede ao dono que acorde o telefone.</summary>
    public Action PedirParaAcordar { get; init; } = static () => { };

    /// <summary>Quando a sessão acaba. Carrega o motivo e o resumo de
    /// fechamento da sessão.</summary>
    public Action<Sessao, MotivoDeFim, ScreenSessionSummary> Terminou { get; init; }
        = static (_, _, _) => { };
}
