using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Screen.Api;

/// <summary>
/// O que o host de screen pede à interface: mostrar a fase e perguntar ao dono do PC (o PC20).
/// </summary>
public interface IScreenUi
{
    void Publish(ScreenPhase phase);

    Task<ConsentAnswer> AskConsentAsync(PeerInfo peer, ScreenMode mode, CancellationToken ct);

    /// <summary>O PC20 do cabo, com os três botões; a escolha diz como lembrar o cabo.</summary>
    Task<RespostaDoCabo> AskCableConsentAsync(PeerInfo peer, ScreenMode mode, string serial, CancellationToken ct);
}
