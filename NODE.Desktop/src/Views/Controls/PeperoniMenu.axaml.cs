/*
 * Code-behind for a user control whose layout comes wholly from its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;

namespace NODE.Desktop.Views.Controls;

public partial class PeperoniMenu : UserControl
{
    public PeperoniMenu()
    {
        InitializeComponent();
    }
}
