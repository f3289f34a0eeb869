using Avalonia.Controls;

namespace NODE.Desktop.Views.Controls;

public partial class EditGarrotiaKnobControlReversed : UserControl
{
    public EditGarrotiaKnobControlReversed()
    {
        // Loads markup identical to EditGarrotiaKnobControl; its bindings also need a GarrotiaKnobViewModel.
        this.InitializeComponent();
    }
}
