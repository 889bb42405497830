using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>
/// A tela que o tablet pediu para lembrar, guardada de forma que sobreviva
/// a reconexões e reindexações dos DISPLAYs.
/// </summary>
/// <remarks>Posição ou transporte nunca entram na chave: trocar de cabo tem de ficar na mesma tela.</remarks>
public sealed record SaidaLembrada(string? Chave, string? Edid, string? Gdi, string? Nome)
{
    /// <summary>
    /// Keeps the EDID key and GDI name alongside the key, so a later match can fall back when the
    /// full key no longer matches.
    /// </summary>
    public static SaidaLembrada De(SaidaDeVideo s) =>
        new(s.Chave, s.Edid?.Chave, s.GdiName, s.Nome);

    /// <summary>Quão bem a saída casa com a lembrada: 3 pela chave, 2 pelo EDID, 1 pelo GDI; 0 quando nada casa.</summary>
    public int Afinidade(SaidaDeVideo s)
    {
        if (s.Chave == Chave) return 3;
        // The null check stops two outputs without EDID from matching each other through null
        // equals null.
        if (Edid is not null && s.Edid?.Chave == Edid) return 2;
        // A GDI match counts only when the remembered key was itself GDI based. A remembered
        // instance or EDID key never falls back to the DISPLAY number, which changes on
        // reindexing.
        if (Chave?.StartsWith("gdi:", StringComparison.Ordinal) == true
            && string.Equals(s.GdiName, Gdi, StringComparison.OrdinalIgnoreCase)) return 1;
        return 0;
    }
}

/// <summary>A tela que um tablet pediu para lembrar: o modo e em que saída.</summary>
public sealed record EscolhaDoTablet(ScreenMode Modo, SaidaLembrada Saida);
