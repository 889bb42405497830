/*
 * Code-behind for a user control whose layout is defined in XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvevo.App.Views;

public class ScreenPanel : UserControl
{
    /// <summary>
    /// Loads the matching XAML markup into this instance when it is constructed.
    /// </summary>
    public ScreenPanel() => AvaloniaXamlLoader.Load(this);
}
