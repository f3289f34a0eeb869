using Avalonia.Controls;

namespace NODE.Desktop.Views;

/// <summary>
/// The live mirror of the Garrotia on the Frontpage, from GarrotiaKnobControl and
/// GarrotiaButtonControl.
/// </summary>
public partial class GarrotiaView : UserControl
{
    public GarrotiaView()
    {
        InitializeComponent();
    }
}
