/*
 * Builds parts of the window's UI in code, with content taken from bindings to each control's
 * DataContext rather than from fixed values. One method makes a submenu button, one makes a
 * progress row with a status line, a percent label, a bar and an AvisoDeRedeLentaPanel, and one
 * makes a stack panel with no spacing between items. Each call returns new controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Obvevo.App.Views;

public partial class CurtainWindow : Window
{
    private Control BuildSubmenuButton()
    {
        var button = new Button();
        button.Classes.Add("menuItem");
        button.Classes.Add("subitem");
        // These bindings name no source, so they read IsEnabled, ToolTip, Command and Title from
        // whatever object the button's DataContext holds.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        button.Bind(Button.CommandProperty, new Binding("Command"));

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        button.Content = label;

        return button;
    }

    private Control BuildProgressRow()
    {
        var panel = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The star column takes the width left over and the Auto column fits the percent text, so
        // a long status is trimmed with an ellipsis while the percent stays whole.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };

        var status = new TextBlock();
        Grid.SetColumn(status, 0);
        status.Classes.Add("meta");
        // If the resource is missing or is not a brush, the cast yields null and no brush is set
        // here.
        status.Foreground = this.FindResource("TextSecondary") as IBrush;
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(status);

        var percent = new TextBlock();
        Grid.SetColumn(percent, 1);
        percent.Classes.Add("meta");
        percent.Margin = new Thickness(6, 0, 0, 0);
        percent.Foreground = this.FindResource("AccentS300") as IBrush;
        percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        header.Children.Add(percent);

        panel.Children.Add(header);

        // Progress must be on a 0 to 100 scale, so a value of 45 fills 45 percent of the bar.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100
        };
        progress.Classes.Add("fina");
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        panel.Children.Add(progress);

        panel.Children.Add(new AvisoDeRedeLentaPanel
        {
            Margin = new Thickness(0, 3, 0, 0)
        });

        return panel;
    }

    private static Panel BuildItemsPanel()
    {
        var panel = new StackPanel();
        // Spacing is set at Template priority, so a local value set later still overrides it.
        panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
        return panel;
    }
}
