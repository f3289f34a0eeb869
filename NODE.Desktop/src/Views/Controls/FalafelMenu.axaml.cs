/*
 * Backs a user control whose constructor just loads its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NODE.Desktop.Views.Controls;

public partial class FalafelMenu : UserControl
{
    public FalafelMenu()
    {
        this.InitializeComponent();
    }
}
