using System;
using Obvevo.App.ViewModels;
using Obvevo.Core;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Diagnostics;

namespace Obvevo.App.Views;

/// <summary>
/// Janela de "sobre": nome, versão e detalhes do ambiente, mais os links do programa
/// (site, roteiro de instalação, termos, privacidade e relatório de terceiros).
/// </summary>
public partial class SobreWindow : Window
{
    /// <summary>
    /// Construtor sem argumentos, usado pelo carregador de XAML e pelo designer.
    /// </summary>
    public SobreWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ponto de entrada em runtime: recebe o view-model já carregado (versão/ambiente) e liga
    /// os botões em rotas que abrem o destino no navegador. Exceção: o botão "fechar" — esse
    /// fecha a própria janela.
    /// </summary>
    public SobreWindow(SobreDaJanela modelo)
    {
        // Must run first: it assigns the named buttons, so hooking Click before it would hit null
        // fields.
        InitializeComponent();
        DataContext = modelo;

        LinkDoSite.Click += (_, _) => Abrir(SobreDaJanela.EnderecoDoSite);
        // Unlike the fixed links, this address is read from the model on every click, not once at
        // construction.
        BotaoComoInstalar.Click += (_, _) => Abrir(modelo.EnderecoDeComoInstalar);
        BotaoTermos.Click += (_, _) => Abrir(SobreDaJanela.EnderecoTermos);
        BotaoPrivacidade.Click += (_, _) => Abrir(SobreDaJanela.EnderecoPrivacidade);
        // Sem relatório de terceiros o caminho é nulo e nada é aberto.
        BotaoTerceiros.Click += (_, _) =>
        {
            if (modelo.CaminhoDeTerceiros is { } endereco) Abrir(endereco);
        };
        // Enter and Escape also land here, since the XAML marks this button as both default and
        // cancel.
        BotaoFechar.Click += (_, _) => Close();
    }

    /// <summary>
    /// Errors never reach the caller; a failed click only leaves a log line.
    /// </summary>
    private static void Abrir(string endereco)
    {
        try
        {
            // UseShellExecute: o Windows escolhe o navegador padrão para a URL.
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Sem programa associado ou link inválido: loga e segue —
            // "sobre" jamais derruba o app por causa de um link.
            Diagnostico.Escrever($"sobre: não abriu {endereco}: {ex.Message}");
        }
    }
}
