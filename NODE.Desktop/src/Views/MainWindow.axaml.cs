/*
 * Code-behind for the main window that passes pointer and tab events to the MainWindowViewModel
 * held in DataContext. After load it hands the view model a notification manager bound to this
 * window; help presses fill a flyout with text chosen by the selected tab.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Notifications;
using NODE.Desktop.ViewModels;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using NODE.Desktop.Helpers;

namespace NODE.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();

        // This runs at load rather than in the constructor; if DataContext is not a
        // MainWindowViewModel by then, no notification manager is set.
        this.Loaded += (sender, e) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.SetNotificationManager(new WindowNotificationManager(this));
            }
        };
    }
    
    public void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selected PluginsViewModel is told it was selected; other tab items are ignored.
        if (sender is TabControl { SelectedItem: PluginsViewModel vm })
        {
            vm.TabSelected();
        }
    }

    private void CloudEllipse_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (this.DataContext is MainWindowViewModel vm)
        {
            if (vm.CloudCommDefault) vm.OpenLoginWindow();
        }
    }

    private void HelpButton_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is Control { } control && DataContext is MainWindowViewModel vm)
        {
            int tabIndex = vm.SelectedTabIndex;
            string text = "";
            // For example, index 2 shows the plugins help; any index outside 0–3 leaves the flyout
            // text empty.
            text = tabIndex switch
            {
                0 => HelpText.FrontPageWindowHelpText,
                1 => HelpText.ProfilesHelpText,
                2 => HelpText.PluginsHelpText,
                3 => HelpText.SettingsHelpText,
                _ => text
            };
            HelpTextBlock.Text = text;
            FlyoutBase.ShowAttachedFlyout(control);
        }
        
        // Marked handled even when no flyout is shown.
        e.Handled = true;
    }
}
