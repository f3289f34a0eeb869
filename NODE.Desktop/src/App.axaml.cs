/*
 * Boots the desktop app. A second instance shows only AlreadyRunningWindow. Otherwise it resolves
 * services from Program.ServiceProvider, builds the main window bound to MainWindowViewModel,
 * starts the view model's startup work and adds a tray icon. The mainWindowIsShowing field is
 * shared by the close handler and ShowMainWindow. The close handler hides the window, instead of
 * closing it, when KeepInTray is set. ShowMainWindow, used by the tray click and the Open item,
 * shows the window again. Exit disposes the plugin scanner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using NODE.Desktop.ViewModels;
using NODE.Desktop.Views;
using NODE.Infrastructure.Services;
using NODE.Services;
using System;
using System.Security.Principal;

namespace NODE.Desktop;

public partial class App : Application
{
    private ISettingsService _settingsService;
    private MainWindowViewModel _mainWindowViewModel;
    private PluginScannerService _pluginScannerService;
    private CloudSyncService _cloudSyncService;
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A second start shows only AlreadyRunningWindow and exits when it is closed.
            if (Program.IsAlreadyRunning)
            {
                desktop.MainWindow = new AlreadyRunningWindow();
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // These must be resolved before SetupMainWindow, because the window's DataContext is
            // _mainWindowViewModel and its Closing handler reads _settingsService.
            _settingsService = Program.ServiceProvider.GetRequiredService<ISettingsService>();
            _mainWindowViewModel = Program.ServiceProvider.GetRequiredService<MainWindowViewModel>();
            _pluginScannerService = Program.ServiceProvider.GetRequiredService<PluginScannerService>();

            var preferences = _settingsService.LoadPreferences();

            SetupMainWindow(desktop);
            // The lifetime shows MainWindow itself at startup, so the flag starts true and
            // ShowMainWindow only activates the window until it is hidden.
            mainWindowIsShowing = true;
            _mainWindowViewModel.OnStartupAsync();
            SetupTrayIcon(desktop);

            desktop.Exit += OnExit;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void SetupMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (desktop.MainWindow == null)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = _mainWindowViewModel
            };
            desktop.MainWindow.Closing += (sender, e) =>
            {

                // Only a user close of the window is intercepted; other close reasons, such as
                // shutdown from the Exit item, let the window close normally.
                if (e.CloseReason == WindowCloseReason.WindowClosing)
                {
                    var window = sender as Window;
                    if (window != null && window.IsVisible)
                    {
                        if (_settingsService != null)
                        {
                            // Preferences are reloaded on each close, so a changed KeepInTray
                            // setting applies without a restart.
                            var preferences = _settingsService.LoadPreferences();
                            if (preferences.KeepInTray)
                            {
                                window.Hide();
                                mainWindowIsShowing = false;
                                // Cancelling keeps the window object alive, so a later Show can
                                // reuse it with its view model state.
                                e.Cancel = true; // Prevent the window from closing
                            }
                        }
                    }
                }
            };
        }
    }
    private void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (desktop.MainWindow == null)
        {
            SetupMainWindow(desktop);
        }
        // Show is called only after a hide to tray; Activate runs either way to bring the window
        // to the front.
        if (!mainWindowIsShowing)
        {
            desktop.MainWindow.Show();
            mainWindowIsShowing = true;
        }
        desktop.MainWindow.Activate();
    }

    private void SetupTrayIcon(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The theme is read once here, and the tray icon variant is chosen from it.
        var themeVariant = Avalonia.Application.Current.ActualThemeVariant;
        Bitmap icon;
        if (themeVariant == ThemeVariant.Dark)
        {
            icon = new Bitmap(AssetLoader.Open(new Uri("avares://NODE/Assets/icon-dark.ico")));
        }
        else
        {
            icon = new Bitmap(AssetLoader.Open(new Uri("avares://NODE/Assets/icon.ico")));
        }

        var trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(icon),
            ToolTipText = "N.O.D.E"
        };

        trayIcon.Clicked += (sender, e) => { ShowMainWindow(desktop); };

        // Create the context menu for the tray icon
        trayIcon.Menu = new NativeMenu();
        var openItem = new NativeMenuItem("Open");
        openItem.Click += (sender, e) => { ShowMainWindow(desktop); };
        trayIcon.Menu.Items.Add(openItem);
        var exitItem = new NativeMenuItem("Exit");
        // Shutdown raises the Exit event, so OnExit runs and disposes the plugin scanner.
        exitItem.Click += (sender, e) => { desktop.Shutdown(); };
        trayIcon.Menu.Items.Add(exitItem);

        // Registered with the application, which removes the icon on exit.
        TrayIcon.SetIcons(this, new TrayIcons { trayIcon });
    }

    private void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        _pluginScannerService?.Dispose();
    }

    /// <summary>
    /// Written by the Closing handler and ShowMainWindow; true while the main window is visible.
    /// </summary>
    bool mainWindowIsShowing = false;
}
