namespace Obvevo.App.ViewModels;

/// <summary>De onde veio o convite — o que muda é só uma frase na tela.</summary>
public enum TipoDeAviso
{
    Pausado,
    Ocupado,
    Adaptador,
}

public enum ResultadoDoConvite
{
    Aceito,
    Recusado,
    Ocupado,
    Desatualizado,
    SemResposta,
}

/// <summary>Tom da cortina de bloqueio.</summary>
public enum TomDaCortina
{
    /// <summary>
    /// As the first member, Apagado is the default value of TomDaCortina.
    /// </summary>
    Apagado,
    Neutro,
    Acento,
    Positivo,
    Aviso,
    Negativo,
}
