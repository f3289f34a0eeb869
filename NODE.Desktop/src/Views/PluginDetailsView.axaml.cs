/*
 * Avalonia user control whose content is loaded from its paired XAML markup.
 */
using Avalonia.Controls;

namespace NODE.Desktop.Views
{
    public partial class PluginDetailsView : UserControl
    {
        public PluginDetailsView()
        {
            // Builds the child controls declared in the XAML.
            InitializeComponent();
        }
    }
}
