/*
 * Exposes Open and Exit as relay commands for bindings. Both act on the current classic desktop
 * lifetime and do nothing when the app runs under another lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using NODE.Desktop.ViewModels;

namespace NODE.Desktop;

public class ApplicationViewModel : ViewModelBase
{
    public ApplicationViewModel()
    {
        OpenAppCommand = new RelayCommand(OpenApp);
        ExitAppCommand = new RelayCommand(ExitApp);
    }

    public IRelayCommand OpenAppCommand { get; }
    public IRelayCommand ExitAppCommand { get; }

    /// <summary>
    /// Shows and focuses the existing main window; it does not create one.
    /// </summary>
    public void OpenApp()
    {
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            desktop.MainWindow.Show();
            desktop.MainWindow.Activate();
        }
    }

    public void ExitApp()
    {
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            desktop.Shutdown();
        }
    }
}
