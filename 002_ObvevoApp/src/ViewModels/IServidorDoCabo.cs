using System;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Superfície que o app usa do canal de cabo.
/// </summary>
internal interface IServidorDoCabo
{
    int StartLoopbackListener();
    event Action<string> ScreenCableHintReceived;
    /// <summary>
    /// Carries an int, unlike the string hint event above it.
    /// </summary>
    event Action<int> LoopbackSemSessao;
}
