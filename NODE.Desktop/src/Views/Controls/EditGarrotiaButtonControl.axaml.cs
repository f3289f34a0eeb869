using Avalonia.Controls;

namespace NODE.Desktop.Views.Controls;

public partial class EditGarrotiaButtonControl : UserControl
{
    public EditGarrotiaButtonControl()
    {
        // The button counterpart of EditGarrotiaKnobControl; its DataContext is a
        // GarrotiaButtonViewModel.
        this.InitializeComponent();
    }
}
