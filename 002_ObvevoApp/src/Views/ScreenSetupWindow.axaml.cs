/*
 * Window that closes on its BotaoPronto button and, while open, calls Atualizar on its
 * ScreenViewModel data context every two seconds.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using Obvevo.App.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Obvevo.App.Views;

public partial class ScreenSetupWindow : Window
{
    public ScreenSetupWindow()
    {
        InitializeComponent();

        this.FindControl<Button>("BotaoPronto").Click += (_, _) => Close();

        var releitura = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // A missing data context, or one that is not a ScreenViewModel, makes each tick do
        // nothing.
        releitura.Tick += (_, _) => (DataContext as ScreenViewModel)?.Atualizar();
        Opened += (_, _) => releitura.Start();
        Closed += (_, _) => releitura.Stop();
    }
}
