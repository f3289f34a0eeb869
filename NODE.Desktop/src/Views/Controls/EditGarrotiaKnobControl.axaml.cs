using Avalonia.Controls;

namespace NODE.Desktop.Views.Controls;

public partial class EditGarrotiaKnobControl : UserControl
{
    public EditGarrotiaKnobControl()
    {
        // Loads the paired markup, whose compiled bindings expect a GarrotiaKnobViewModel DataContext.
        this.InitializeComponent();
    }
}
