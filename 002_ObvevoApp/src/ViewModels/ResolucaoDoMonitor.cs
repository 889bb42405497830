using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// O monitor principal e o outro — a regra para qual a transmissão vai e para onde as janelas vão.
public static class ResolucaoDoMonitor
{
    /// O monitor principal: o do Windows; sem ele, o primeiro da lista.
    public static SaidaDeVideo Principal(IReadOnlyList<SaidaDeVideo> saidas) =>
        saidas.FirstOrDefault(s => s.Principal) ?? saidas.FirstOrDefault()!;

    /// Todo outro monitor que sobra, em ordem de posição. Vale para qualquer número de monitores.
    public static IReadOnlyList<SaidaDeVideo> Outros(IReadOnlyList<SaidaDeVideo> saidas)
    {
        // With an empty list, principal is null and the result is empty. Ties in X fall to Y and
        // then to the GDI name, so the order is stable: X -1920 comes before X 1920.
        var principal = Principal(saidas);
        return saidas
            .Where(s => !ReferenceEquals(s, principal) && !s.Principal)
            .OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y).ThenBy(s => s.GdiName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static SaidaDeVideo? OutroMonitor(IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado) =>
        Escolher(Outros(saidas), lembrado);

    public static SaidaDeVideo? Escolher(IReadOnlyList<SaidaDeVideo> outros, MonitorLembrado? lembrado)
    {
        // A null here makes Resolver mirror the principal monitor.
        if (outros.Count == 0)
            return null;

        // Na primeira vez (nunca escolheu) o primeiro em posição; depois, o da última escolha.
        if (lembrado is null)
            return outros[0];

        // Primeiro o mesmo GDI e o mesmo nome; depois só o GDI; depois só o nome.
        return outros.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
            ?? outros.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase))
            ?? outros.FirstOrDefault(s => string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
            ?? outros[0];
    }

    /// A transmissão do pedido: sem escolha, vale o modo do pedido (TabletScreen transmite o outro
    /// monitor; MirrorMonitor, o principal); sem outro monitor, espelha o principal e marca o aviso.
    public static AlvoDoMonitor Resolver(ScreenMode pedido, EscolhaDeModo? escolha, IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado)
    {
        // An explicit choice wins over the request. Any request other than TabletScreen defaults
        // to the principal monitor.
        var modo = escolha ?? (pedido == ScreenMode.TabletScreen ? EscolhaDeModo.OutroMonitor : EscolhaDeModo.Principal);
        var principal = Principal(saidas);

        if (modo == EscolhaDeModo.Principal)
            return new AlvoDoMonitor(ScreenMode.MirrorMonitor, principal);

        var outro = OutroMonitor(saidas, lembrado);
        return outro is not null
            ? new AlvoDoMonitor(ScreenMode.TabletScreen, outro)
            : new AlvoDoMonitor(ScreenMode.MirrorMonitor, principal, SemVirtualParaOutroMonitor: true);
    }

    /// Para onde vai uma janela que estava no monitor de origem, mantendo a mesma posição relativa
    /// e sem sair do monitor de destino.
    public static PixelRect Reposicionar(PixelRect janela, PixelRect origem, PixelRect destino)
    {
        // A janela não fica maior que o monitor de destino; sem esse limite, o teto do clamp
        // ficaria abaixo do piso.
        var largura = Math.Min(janela.Width, destino.Width);
        var altura = Math.Min(janela.Height, destino.Height);
        // Example: origin (0,0,1920,1080), destination (1920,0,1280,800), window
        // (1700,100,400,300). x is 3620, clamped to 2800 (1920+1280-400). y stays 100, and the
        // size stays 400x300.
        var x = destino.X + (janela.X - origem.X);
        var y = destino.Y + (janela.Y - origem.Y);

        // Math.Clamp throws when the ceiling is below the floor, which the Min limits above rule
        // out.
        var xContido = Math.Clamp(x, destino.X, destino.X + destino.Width - largura);
        var yContido = Math.Clamp(y, destino.Y, destino.Y + destino.Height - altura);
        return new PixelRect(xContido, yContido, largura, altura);
    }
}
