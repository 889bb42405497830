namespace Obvevo.App.ViewModels;

/// <summary>What the icon in the top bar is warning about.</summary>
public enum TipoDeAviso
{
    Pausado,
    Ocupado,
    Adaptador,
}

/// <summary>The phone's answer to an invitation.</summary>
public enum ResultadoDoConvite
{
    /// <summary>
    /// Only Aceito is an acceptance; the four other members are all ways the invitation failed.
    /// </summary>
    Aceito,
    Recusado,
    Ocupado,
    Desatualizado,
    SemResposta,
}
