using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NODE.Desktop.Views;

public class OptionDialog : UserControl
{
    public OptionDialog()
    {
        InitializeComponent();
    }
    
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.7.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
