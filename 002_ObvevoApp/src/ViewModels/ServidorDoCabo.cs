using Obvevo.Core.Transport;

namespace Obvevo.App.ViewModels;

/// <summary>
/// O servidor de controle visto pelo cabo do iPad, separado do
/// <see cref="MotorDoScreen"/> para que os testes o troquem por uma dublê.
/// </summary>
internal sealed class ServidorDoCabo : IServidorDoCabo
{
    /// <summary>
    /// The wrapper holds no subscribers of its own; add and remove go straight to the server, so
    /// the same delegate unsubscribes.
    /// </summary>
    private readonly ControlServer _servidor;

    public ServidorDoCabo(ControlServer servidor) => _servidor = servidor;

    public int StartLoopbackListener() => _servidor.StartLoopbackListener();

    /// <summary>
    /// Forwarded as is, so the hint arrives on whatever thread the server raises it.
    /// </summary>
    public event Action<string> ScreenCableHintReceived
    {
        add => _servidor.ScreenCableHintReceived += value;
        remove => _servidor.ScreenCableHintReceived -= value;
    }

    public event Action<int> LoopbackSemSessao
    {
        add => _servidor.LoopbackSemSessao += value;
        remove => _servidor.LoopbackSemSessao -= value;
    }
}
