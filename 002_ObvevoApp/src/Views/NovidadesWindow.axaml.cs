/*
 * Shows a window bound to the given model; one button closes it and a link opens the model's
 * address in the system browser, logging any launch failure instead of throwing.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Obvevo.App.ViewModels;
using Obvevo.Core;
namespace Obvevo.App.Views;

public partial class NovidadesWindow : Window
{
    /// <summary>Só para o designer.</summary>
    public NovidadesWindow() => InitializeComponent();

    public NovidadesWindow(NovidadesDaJanela modelo)
    {
        InitializeComponent();
        DataContext = modelo;

        BotaoEntendi.Click += (_, _) => Close();
        LinkVerTodas.Click += (_, _) => AbrirNoNavegador(modelo.Endereco);
    }

    // Abre o endereço no navegador padrão do sistema.
    private static void AbrirNoNavegador(string endereco)
    {
        try
        {
            // UseShellExecute lets the operating system pick the handler for an address; without
            // it .NET would try to run the string as an executable.
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
        }
        catch (Exception erro)
        {
            Diagnostico.Escrever($"novidades: não abriu o site: {erro.Message}");
        }
    }
}
