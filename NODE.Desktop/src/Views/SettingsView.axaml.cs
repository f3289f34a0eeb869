/*
 * Avalonia settings view whose click handler saves preferences through its bound view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using NODE.Desktop.ViewModels;

namespace NODE.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
    
    private void Clicked(object? sender, RoutedEventArgs e)
    {
        // Skips saving when DataContext is null or another type.
        if (DataContext is SettingsViewModel vm)
        {
            vm.SavePreferences();
        }
    }
}
