/*
 * Code-behind for an Avalonia user control that loads its XAML layout and declares a nullable
 * view-model field.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using NODE.Desktop.Theme;
using NODE.Desktop.ViewModels;

namespace NODE.Desktop.Views.Controls;

public partial class GarrotiaKnobControl : UserControl
{
    private GarrotiaKnobViewModel? _viewModel;

    public GarrotiaKnobControl()
    {
        InitializeComponent();
    }

}
