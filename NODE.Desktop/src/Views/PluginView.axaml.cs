using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views.Controls;

namespace NODE.Desktop.Views;

/// <summary>
/// A plugin card on the Plugins tab, shown by PluginRowView for a PluginViewModel.
/// </summary>
public partial class PluginView : UserControl
{
    public PluginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The screenshot is loaded when a card gets its plugin, so only shown cards load images.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        (DataContext as PluginViewModel)?.LoadImageAsync();
    }

    private void Card_Tapped(object? sender, TappedEventArgs e)
    {
        // A tap on the menu opens the menu, not the profile.
        if (e.Source is Visual source && source.FindAncestorOfType<FalafelMenu>(includeSelf: true) != null)
            return;

        if (DataContext is PluginViewModel plugin && this.FindAncestorOfType<PluginRowView>()?.DataContext is PluginRowViewModel row)
        {
            row.SelectPlugin(plugin);
        }
    }

    private void Menu_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control)
        {
            FlyoutBase.ShowAttachedFlyout(control);
        }
        e.Handled = true;
    }
}
