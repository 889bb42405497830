/*
 * Avalonia window code-behind whose constructor only loads the XAML-defined layout.
 */
using Avalonia.Controls;

namespace Obvevo.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
