using System;
using System.Diagnostics;
using Avalonia.Controls;
using Obvevo.App.ViewModels;
using Obvevo.Core;

namespace Obvevo.App.Views;

/// <summary>
/// A janela "Atualização do Obvevo": as novidades da versão nova e as três ações. Fecha quando o
/// modelo pede; ao fechar, o modelo deixa de contar com ela.
/// </summary>
public partial class AtualizacaoWindow : Window
{
    /// <summary>Só para o designer.</summary>
    public AtualizacaoWindow() => InitializeComponent();

    public AtualizacaoWindow(AtualizacaoDaJanela modelo)
    {
        InitializeComponent();
        Modelo = modelo;
        DataContext = modelo;

        modelo.FecharPedido += Close;
        LinkVerTodas.Click += (_, _) => AbrirNoNavegador(modelo.Endereco);
        // Enquanto baixa, fechar espera como "Depois" e o pular.
        Closing += (_, evento) =>
        {
            if (evento is { IsProgrammatic: false, CloseReason: WindowCloseReason.WindowClosing } && modelo.Baixando)
                evento.Cancel = true;
        };
        Closed += (_, _) =>
        {
            modelo.FecharPedido -= Close;
            modelo.Dispose();
        };
    }

    /// <summary>O modelo da janela; o app avisa por ele quando o instalador não abriu.</summary>
    public AtualizacaoDaJanela? Modelo { get; }

    private static void AbrirNoNavegador(string endereco)
    {
        try
        {
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
        }
        catch (Exception erro)
        {
            Diagnostico.Escrever($"atualização: não abriu o site: {erro.Message}");
        }
    }
}
