namespace Obvevo.Core.Clipboard;

/// <summary>O que a área contém, ao ponto de interessar: as saídas de uma leitura.</summary>
public enum EstadoDaLeitura
{
    /// <summary>Texto que passou nas travas.</summary>
    Texto,

    /// <summary>Área vazia.</summary>
    Vazia,

    /// <summary>Tipo sem suporte: só pastas ou formato não reconhecido.</summary>
    NaoSuportada,

    /// <summary>Marcada como sensível (senha) — nunca sobe.</summary>
    Oculta,

    /// <summary>A leitura falhou por contenção (área ocupada por outro app) ou motivo inesperado.</summary>
    Indisponivel,

    /// <summary>Arquivos copiados no explorador.</summary>
    Arquivos,

    /// <summary>Imagem.</summary>
    Imagem,
}

/// <summary>
/// Como terminou o envio avulso de arquivos depois do aceite.
/// </summary>
public enum DesfechoDoAvulso
{
    Entregue,
    /// <summary>
    /// Kept apart from Entregue: the sending ended, but no confirmation came back.
    /// </summary>
    SemConfirmacao,
    Recusado,
    NaoSaiu,
}
