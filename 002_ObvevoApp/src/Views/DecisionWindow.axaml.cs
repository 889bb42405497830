/*
 * Avalonia window whose constructor loads its layout and controls from the paired markup.
 */
using Avalonia.Controls;

namespace Obvevo.App.Views;

public partial class DecisionWindow : Window
{
    public DecisionWindow()
    {
        InitializeComponent();
    }
}
