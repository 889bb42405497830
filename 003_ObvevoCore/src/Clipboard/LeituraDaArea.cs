namespace Obvevo.Core.Clipboard;

/// <summary>O que a área de transferência tinha NA HORA da leitura, com o motivo do nulo trocado por NOME.</summary>
/// <remarks>Fora do estado Texto, <c>Texto</c> fica nulo — nunca texto vazio forjado.</remarks>
public record struct LeituraDaArea(EstadoDaLeitura Estado, String? Texto = null)
{
    /// <summary>Texto marcado como privado pela origem (gerenciador de senhas).</summary>
    public bool Sensivel { get; set; }

    /// <summary>O PNG, no estado Imagem.</summary>
    public byte[]? Imagem { get; init; }

    /// <summary>Os caminhos, no estado Arquivos.</summary>
    public IReadOnlyList<string>? Arquivos { get; init; }

    public static LeituraDaArea DeArquivos(IReadOnlyList<string> caminhos) => new(EstadoDaLeitura.Arquivos) { Arquivos = caminhos };

    public static LeituraDaArea DeImagem(byte[] png) => new(EstadoDaLeitura.Imagem) { Imagem = png };

    /// <summary>Área com texto; texto vazio conta como área vazia.</summary>
    public static LeituraDaArea DeTexto(String texto) => texto.Length > 0
        ? new(EstadoDaLeitura.Texto, texto)
        : new(EstadoDaLeitura.Vazia);

    public static LeituraDaArea Vazia => new(EstadoDaLeitura.Vazia);

    public static LeituraDaArea NaoSuportada => new(EstadoDaLeitura.NaoSuportada);

    public static LeituraDaArea Oculta => new(EstadoDaLeitura.Oculta);

    public static LeituraDaArea Indisponivel => new(EstadoDaLeitura.Indisponivel);
}
