namespace Obvevo.Core.Clipboard;

/// <summary>O que a área de transferência tinha NA HORA da leitura, com o motivo do nulo trocado por NOME.</summary>
/// <remarks>Fora do estado Texto, <c>Texto</c> fica nulo — nunca texto vazio forjado.</remarks>
public readonly record struct LeituraDaArea(EstadoDaLeitura Estado, String? Texto = null)
{
    /// <summary>Área com texto; texto vazio conta como área vazia.</summary>
    public static LeituraDaArea DeTexto(String texto) => texto.Length > 0
        ? new(EstadoDaLeitura.Texto, texto)
        : new(EstadoDaLeitura.Vazia);

    public static LeituraDaArea Vazia => new(EstadoDaLeitura.Vazia);

    public static LeituraDaArea NaoSuportada => new(EstadoDaLeitura.NaoSuportada);

    public static LeituraDaArea Oculta => new(EstadoDaLeitura.Oculta);

    public static LeituraDaArea Indisponivel => new(EstadoDaLeitura.Indisponivel);
}
