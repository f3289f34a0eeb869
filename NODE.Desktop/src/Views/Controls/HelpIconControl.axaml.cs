/*
 * Code-behind for a user control that only loads its paired markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace NODE.Desktop.Views.Controls;

public partial class HelpIconControl : UserControl
{
    public HelpIconControl()
    {
        InitializeComponent();
    }
}
