namespace Obvevo.Screen.Display;

/// <summary>
/// O que se lê do EDID de um monitor: fabricante (PNP de 3 letras), produto, série, nome,
/// tamanho (em cm no cabeçalho, em mm no primeiro descritor de temporização), ano e a resolução
/// nativa. Quando vem só do QueryDisplayConfig, leva só fabricante, produto e nome.
/// </summary>
public sealed record EdidInfo(
    string Fabricante,
    ushort Produto,
    uint Serial,
    string? SerialTexto,
    string? Nome,
    int LarguraCm,
    int AlturaCm,
    int? AnoDeFabricacao,
    int? LarguraMm,
    int? AlturaMm,
    bool ChecksumOk,
    int NativoLargura,
    int NativoAltura)
{
    /// <summary>
    /// A identidade do aparelho: fabricante, produto e série (a de texto quando há). Null sem
    /// fabricante, que não identifica nada.
    /// </summary>
    public string? Chave => string.IsNullOrEmpty(Fabricante) ? null
        : $"{Fabricante}-{Produto:X4}-{SerialTexto ?? Serial.ToString("X8")}";
}
