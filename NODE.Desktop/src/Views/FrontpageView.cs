/*
 * Code-behind for a user control whose layout is defined entirely in its markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace NODE.Desktop.Views
{
    public partial class FrontpageView : UserControl
    {
        public FrontpageView()
        {
            // Loads the markup; named child controls are unavailable until this call returns.
            InitializeComponent();
        }
    }
}
