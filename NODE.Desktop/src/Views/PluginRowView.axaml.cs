/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace NODE.Desktop.Views;

public partial class PluginRowView : UserControl
{
    public PluginRowView()
    {
        InitializeComponent();
    }
}
