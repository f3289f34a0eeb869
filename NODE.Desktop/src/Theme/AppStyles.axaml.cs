/*
 * Loads the matching XAML styles into this Styles object when it is constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace NODE.Desktop.Theme;

public partial class AppStyles : Styles
{
    public AppStyles()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
