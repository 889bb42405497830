using System;

namespace Obvevo.App.Compartilhar;

/// <summary>
/// Um pacote de identidade já registrado para este usuário: o nome completo, a versão
/// e a pasta externa para onde ele aponta (null se o Windows não disse).
/// </summary>
public sealed record PacoteRegistrado(string NomeCompleto, Version Versao, string? PastaExterna);
