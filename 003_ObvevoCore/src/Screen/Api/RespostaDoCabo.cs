namespace Obvevo.Core.Screen.Api;

/// <summary>A resposta do PC20 e, no cabo, o que fazer com ele daqui em diante.</summary>
public sealed record RespostaDoCabo(ConsentAnswer Resposta, EscolhaDoCabo Escolha);
