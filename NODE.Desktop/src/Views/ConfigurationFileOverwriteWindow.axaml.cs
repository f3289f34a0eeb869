/*
 * Avalonia user control that only loads its XAML-declared layout on construction.
 */
using Avalonia.Controls;

namespace NODE.Desktop.Views;

public partial class ConfigurationFileOverwriteWindow : UserControl
{
    public ConfigurationFileOverwriteWindow()
    {
        InitializeComponent();
    }
}
