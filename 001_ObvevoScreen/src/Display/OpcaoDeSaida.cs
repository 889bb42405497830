namespace Obvevo.Screen.Display;

/// <summary>Uma saída do PC na lista de escolha de um tablet: se é a que vale agora e o rótulo dela.</summary>
public sealed record OpcaoDeSaida(SaidaDeVideo Saida, bool Escolhida, string Rotulo);
