/*
 * Code-behind for an Avalonia user control that loads its XAML layout and subscribes to pointer
 * presses on itself.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NODE.Desktop.Views.Controls;

public partial class GarrotiaButtonControl : UserControl
{
    public GarrotiaButtonControl()
    {
        InitializeComponent();
        PointerPressed += OnPointerPressed;
    }

    private void OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
    }
}
