/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NODE.Desktop.Views.Controls;

public partial class DataEllipse : UserControl
{
    public DataEllipse()
    {
        InitializeComponent();
    }
}
