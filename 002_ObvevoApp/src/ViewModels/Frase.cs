namespace Obvevo.App.ViewModels;

/// <summary>Uma frase do app, com o id dela e a versão em inglês.</summary>
/// <param name="Id">O id da frase; vazio quando ela ainda não ganhou um.</param>
public sealed record Frase(string Id, string Pt, string En);
