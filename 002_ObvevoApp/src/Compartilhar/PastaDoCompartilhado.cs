using System;
using System.IO;
using Obvevo.Core.Clipboard;

namespace Obvevo.App.Compartilhar;

/// <summary>
/// Onde ficam as cópias do que o Compartilhar do Windows entregou sem caminho no
/// disco. A limpeza é a mesma da pasta do avulso: só sai o que passou da validade.
/// </summary>
public static class PastaDoCompartilhado
{
    public static string RaizPadrao => Path.Combine(Path.GetTempPath(), "Obvevo-compartilhado");

    /// <summary>Remove as pastas mais velhas que <see cref="PastaDoAvulso.Validade"/>.</summary>
    public static void Limpar(string? raiz, DateTime agora) => PastaDoAvulso.Limpar(raiz ?? RaizPadrao, agora);
}
