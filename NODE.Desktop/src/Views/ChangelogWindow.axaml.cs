/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NODE.Desktop.Views
{
    public partial class ChangelogWindow : UserControl
    {
        public ChangelogWindow()
        {
            InitializeComponent();
        }
    }
}
