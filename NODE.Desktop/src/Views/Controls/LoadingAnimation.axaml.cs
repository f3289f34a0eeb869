/*
 * Code-behind that builds this user control solely from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NODE.Desktop.Views.Controls;

public partial class LoadingAnimation : UserControl
{
    public LoadingAnimation()
    {
        InitializeComponent();
    }
}
