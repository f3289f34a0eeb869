/*
 * Avalonia user control whose constructor just builds the visual tree from its markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NODE.Desktop.Views;

public partial class OptionDialog : UserControl
{
    public OptionDialog()
    {
        // Must run before any code touches controls declared in the markup.
        InitializeComponent();
    }
}
