using Avalonia.Controls;
using Avalonia.Interactivity;
using NODE.Desktop.ViewModels;

namespace NODE.Desktop.Views;

/// <summary>
/// The Plugins tab. The view model has no change hooks for search, toggles and sort options, so
/// each of them calls FilterChanged here.
/// </summary>
public partial class PluginsView : UserControl
{
    public PluginsView()
    {
        InitializeComponent();
    }

    private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        (DataContext as PluginsViewModel)?.FilterChanged();
    }

    private void FilterToggle_Click(object? sender, RoutedEventArgs e)
    {
        (DataContext as PluginsViewModel)?.FilterChanged();
    }

    private void SortOption_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        (DataContext as PluginsViewModel)?.FilterChanged();
    }
}
