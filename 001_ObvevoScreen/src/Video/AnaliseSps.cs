namespace Obvevo.Screen.Video;

/// <summary>Resultado da análise do SPS: restrições de bitstream da VUI,
/// perfil, nível e se a cor já está marcada como BT.709.</summary>
public sealed record AnaliseSps(
    bool RestricaoPresente, int? Reorder, int? Dpb, int MaxRef,
    bool NaoTratavel, int Perfil, int Nivel, bool Cor709);
