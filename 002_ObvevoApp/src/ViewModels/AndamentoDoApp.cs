namespace Obvevo.App.ViewModels;

/// <summary>
/// A foto do que está em andamento no app numa hora: o que um reinício derrubaria.
/// <paramref name="Monitor"/> é o nome do aparelho que usa o PC como monitor, ou null.
/// </summary>
public sealed record AndamentoDoApp(
    bool Transferencias,
    bool Espelho,
    string? Monitor,
    bool PedidoDeMonitor,
    bool Arrasto,
    bool AlguemEsperando,
    bool JanelaDoApp)
{
    public static AndamentoDoApp Nada { get; } = new(false, false, null, false, false, false, false);

    public bool MonitorNoAr => Monitor != null;

    /// <summary>Algo em andamento além da sessão do monitor.</summary>
    public bool AlemDoMonitor =>
        Transferencias || Espelho || PedidoDeMonitor || Arrasto || AlguemEsperando || JanelaDoApp;

    public bool Livre => !MonitorNoAr && !AlemDoMonitor;

    /// <summary>O que está em andamento, em palavras para o diagnóstico.</summary>
    public string Resumo()
    {
        List<string> partes = [];
        if (Transferencias) partes.Add("transferência");
        if (Espelho) partes.Add("espelho");
        if (Monitor != null) partes.Add($"monitor do {Monitor}");
        if (PedidoDeMonitor) partes.Add("pedido de monitor");
        if (Arrasto) partes.Add("arrasto");
        if (AlguemEsperando) partes.Add("alguém esperando resposta");
        if (JanelaDoApp) partes.Add("janela do app");
        return partes.Count == 0 ? "nada em andamento" : string.Join(", ", partes);
    }
}
