namespace Obvevo.Screen.Video;

/// <summary>Como terminou uma tentativa de duplicar a saída.</summary>
public enum ResultadoDaTentativa
{
    Ok,
    Falha,
    /// <summary>Acesso negado: área segura (UAC, tela de bloqueio) ou sessão desconectada.</summary>
    AreaSegura,
}
