/*
 * Code-behind for a user control that only loads its paired markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace NODE.Desktop.Views.Controls;

public partial class SelectArrowControl : UserControl
{
    public SelectArrowControl()
    {
        InitializeComponent();
    }
}
