using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvevo.App.Views;

public partial class ScreenSettingsPanel : UserControl
{
    /// <summary>
    /// Loads the markup; compiled bindings expect a ScreenViewModel data context.
    /// </summary>
    public ScreenSettingsPanel()
        => InitializeComponent();
}
