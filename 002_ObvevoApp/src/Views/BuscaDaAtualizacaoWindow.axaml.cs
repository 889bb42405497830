using Avalonia.Controls;
using Obvevo.App.ViewModels;

namespace Obvevo.App.Views;

/// <summary>
/// A busca de atualização pedida pela bandeja: "procurando…" e depois o que ela achou. Fecha
/// quando o modelo pede; ao fechar, o resultado que ainda chegar não mexe mais nela.
/// </summary>
public partial class BuscaDaAtualizacaoWindow : Window
{
    /// <summary>Só para o designer.</summary>
    public BuscaDaAtualizacaoWindow() => InitializeComponent();

    public BuscaDaAtualizacaoWindow(BuscaPelaBandeja busca)
    {
        InitializeComponent();
        DataContext = busca;

        busca.FecharPedido += Close;
        Closed += (_, _) =>
        {
            busca.FecharPedido -= Close;
            busca.Fechou();
        };
    }
}
