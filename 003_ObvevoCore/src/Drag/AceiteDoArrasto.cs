using Obvevo.Core.Protocol;

namespace Obvevo.Core.Drag;

/// <summary>
/// As regras aplicadas antes de aceitar arquivo de um arrasto, escritas sem disco para
/// virarem teste.
/// </summary>
public static class AceiteDoArrasto
{
    /// <summary>Quanto tempo uma oferta de arrasto vale — o mesmo do protocolo.</summary>
    public static TimeSpan JanelaDaOferta => DragProtocol.OfferWindow;

    /// <summary>Por que o início de um arrasto não vai andar, ou null se vai.</summary>
    public static DragRefuseReason? DoInicio(bool ligado, bool licenciado, bool ocupado)
    {
        // Order sets precedence: when disabled and busy at once, the reason is Disabled.
        if (!ligado) return DragRefuseReason.Disabled;
        if (!licenciado) return DragRefuseReason.License;
        if (ocupado) return DragRefuseReason.Busy;
        return null;
    }

    /// <summary>
    /// O arquivo entra sem pergunta se o dragId está numa oferta aberta e não foi
    /// recusado, se está ligado e licenciado, se a quantidade cabe no que a oferta
    /// anunciou e se o aparelho de onde vem é o mesmo que fez a oferta.
    /// </summary>
    public static bool SemPergunta(
        string? purpose, string? dragId, string? deDeviceId, int arquivos,
        IReadOnlyDictionary<string, Lancamento> lancamentos,
        IReadOnlySet<string> recusados,
        bool licenciado, bool ligado, TimeSpan agora)
    {
        if (purpose != "drag" || dragId is null) return false;
        // Only 1 to 10 files are accepted; 0 or 11 always asks.
        if (arquivos is < 1 or > DragProtocol.MaxCount) return false;
        if (!licenciado || !ligado) return false;
        if (recusados.Contains(dragId)) return false;
        if (!lancamentos.TryGetValue(dragId, out Lancamento? l)) return false;
        // The sender must be the device that made the offer; a null sender never matches a stored
        // id.
        if (l.DeviceId != deDeviceId || arquivos > l.Quantos) return false;
        TimeSpan passou = agora - l.Em;
        // Offer at 10s and now 9s gives negative elapsed and is refused; elapsed equal to the
        // window is also refused.
        return passou >= TimeSpan.Zero && passou < JanelaDaOferta;
    }

    /// <param name="Quantos">Quantos arquivos ela disse que mandaria — o limite da
    /// quantidade que pode aparecer depois.</param>
    public sealed record Lancamento(string DeviceId, TimeSpan Em, int Quantos = 1);
}
