/*
 * Coordinates the desktop main window. The constructor subscribes to events from the tab view
 * models, the settings service and the background services, and turns each event into a change to
 * bound properties. Most handlers are posted onto the UI thread with Dispatcher.UIThread.Post, so
 * the properties change there. OnStartupAsync records the app version, restores a cloud sign-in
 * and starts four fire-and-forget loops. Each status light is shown through three bool flags that
 * small helpers set together. The login, changelog and configuration-file overlays share one
 * dimming layer toggled by ShowOverlay, and notifications raised before SetNotificationManager is
 * called are queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Models;
using NODE.Infrastructure.Helpers;
using NODE.Infrastructure.Services;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// The main window: the four tabs, the header and footer, the status lights for cloud, device
/// and DAW, and the login, changelog and configuration-file overlays. OnStartupAsync starts the
/// background loops.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Chooses which of a light's three flags is true; the enum is private, so the view sees only
    /// the bool flags.
    /// </summary>
    private enum LightState { Default, Active, Inactive }

    private readonly ISettingsService _settingsService;
    private readonly ILoggerService _logger;
    private readonly IWebAuthenticationService _authenticationService;
    private readonly MainLoopService _mainLoopService;
    private readonly PluginScannerService _pluginScannerService;
    private readonly ICloudSyncService _cloudSyncService;
    private readonly IConfigurationFileCreatorService _configurationFileCreatorService;
    private readonly AppVersionInfoService _appVersionInfoService;
    private readonly IMappingService _mappingService;
    private readonly FrontpageViewModel _frontpageViewModel;
    private readonly ProfilesViewModel _profilesViewModel;
    private readonly PluginsViewModel _pluginsViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    /// <summary>
    /// Tag passed with every log line written by this view model.
    /// </summary>
    private readonly string _loggerPrefix = "MAINWINDOW";

    /// <summary>
    /// Stays null until the window calls SetNotificationManager; while it is null, ShowNotification
    /// queues instead of showing.
    /// </summary>
    private WindowNotificationManager? _notificationManager;
    /// <summary>
    /// Notifications raised before the window has loaded wait here.
    /// </summary>
    private readonly List<Notification> _pendingNotifications = new();

    /// <summary>
    /// The order of the list fixes the tab indexes. OpenProfile looks up the Profiles tab's index
    /// instead of assuming it.
    /// </summary>
    public ObservableCollection<TabViewModelBase> Tabs { get; }

    [ObservableProperty] private int selectedTabIndex = 0;

    [ObservableProperty] private string headerTitle = "N.O.D.E";
    [ObservableProperty] private IBrush headerTitleBrush = Brushes.White;
    [ObservableProperty] private string headerSubtitle = "";
    [ObservableProperty] private string footerLeftText = "";
    [ObservableProperty] private string footerRightText = "";

    /// <summary>
    /// Set by UpdateCloudStatus: true only when cloud use is on and no one is signed in.
    /// </summary>
    [ObservableProperty] private bool isLoginButtonVisible = false;
    [ObservableProperty] private string cloudCommToolTip = "";
    [ObservableProperty] private bool cloudCommActive = false;
    /// <summary>
    /// Each light starts in its Default state: Active false, Default true, Inactive false. Once a
    /// helper has run, exactly one of the three flags is true.
    /// </summary>
    [ObservableProperty] private bool cloudCommDefault = true;
    [ObservableProperty] private bool cloudCommInactive = false;
    [ObservableProperty] private bool deviceCommActive = false;
    [ObservableProperty] private bool deviceCommDefault = true;
    [ObservableProperty] private bool deviceCommInactive = false;
    [ObservableProperty] private bool dawCommActive = false;
    [ObservableProperty] private bool dawCommDefault = true;
    [ObservableProperty] private bool dawCommInactive = false;

    /// <summary>
    /// ShowOverlay sets this to 0.75 while an overlay is open and to 0 otherwise, always together
    /// with IsOverlayVisible.
    /// </summary>
    [ObservableProperty] private float overlayOpacity = 0.0f;
    [ObservableProperty] private bool isOverlayVisible = false;

    /// <summary>
    /// True while OnStartupAsync runs; its finally block clears it even when startup throws.
    /// </summary>
    [ObservableProperty] private bool isLoading = false;
    [ObservableProperty] private string loadingText = "";

    public LoginWindowViewModel LoginViewModel { get; }
    public ChangelogViewModel ChangelogViewModel { get; }

    /// <summary>
    /// Replaced each time the creator reports files it left alone; starts empty and hidden.
    /// </summary>
    [ObservableProperty] private ConfigurationFileOverwriteViewModel configurationFileOverwriteViewModel;

    public IRelayCommand OpenLoginWindowCommand { get; }

    public MainWindowViewModel(ISettingsService settingsService, ILoggerService logger, IWebAuthenticationService authenticationService,
        MainLoopService mainLoopService, PluginScannerService pluginScannerService, ICloudSyncService cloudSyncService,
        IConfigurationFileCreatorService configurationFileCreatorService, AppVersionInfoService appVersionInfoService,
        IMappingService mappingService, FrontpageViewModel frontpageViewModel, ProfilesViewModel profilesViewModel,
        PluginsViewModel pluginsViewModel, SettingsViewModel settingsViewModel, LoginWindowViewModel loginViewModel,
        ChangelogViewModel changelogViewModel)
    {
        _settingsService = settingsService;
        _logger = logger;
        _authenticationService = authenticationService;
        _mainLoopService = mainLoopService;
        _pluginScannerService = pluginScannerService;
        _cloudSyncService = cloudSyncService;
        _configurationFileCreatorService = configurationFileCreatorService;
        _appVersionInfoService = appVersionInfoService;
        _mappingService = mappingService;
        _frontpageViewModel = frontpageViewModel;
        _profilesViewModel = profilesViewModel;
        _pluginsViewModel = pluginsViewModel;
        _settingsViewModel = settingsViewModel;
        LoginViewModel = loginViewModel;
        ChangelogViewModel = changelogViewModel;
        // Gives the binding a non-null dialog with no files before the creator reports anything.
        ConfigurationFileOverwriteViewModel = new ConfigurationFileOverwriteViewModel(Array.Empty<string>());

        // The order here sets the tab indexes used by SelectedTabIndex.
        Tabs = new ObservableCollection<TabViewModelBase>
        {
            _frontpageViewModel,
            _profilesViewModel,
            _pluginsViewModel,
            _settingsViewModel,
        };

        OpenLoginWindowCommand = new RelayCommand(OpenLoginWindow);
        // The subtitle is "v" followed by whatever AppDataHelper.GetAppVersion returns.
        HeaderSubtitle = "v" + AppDataHelper.GetAppVersion();

        // Overlays
        LoginViewModel.CloseWindowEvent += (s, loggedIn) =>
        {
            // A sign-in or registration raises this without hiding the overlay itself.
            LoginViewModel.ShowLoginWindow(false);
            // The dimming layer is then removed and the cloud light recomputed, since the close
            // may follow a sign-in that changed Online.
            ShowOverlay(false);
            UpdateCloudStatus();
        };
        ChangelogViewModel.CloseWindowEvent += (s, e) =>
        {
            // The dimming layer goes first; the preference update below does not depend on it.
            ShowOverlay(false);
            // Seen: it shows again only for a new version.
            var settings = _settingsService.LoadPreferences();
            // Preferences are saved only when the flag was set. Closing a changelog opened from
            // Settings after it was already seen writes nothing.
            if (settings.ShowChangelog)
            {
                settings.ShowChangelog = false;
                _settingsService.SavePreferences(settings);
            }
        };
        _settingsViewModel.ShowLoginWindowEvent += (s, e) => OpenLoginWindow();
        _settingsViewModel.ShowChangelogEvent += (s, e) => OpenChangelogWindow();
        // Posted to the UI thread because the handler replaces a bound view model and opens the
        // overlay; the list of files is fetched again inside the handler.
        _configurationFileCreatorService.ConfigurationFileCouldNotBeCreatedEvent += (s, e) =>
            Dispatcher.UIThread.Post(async () => await OpenConfigurationFileOverwriteWindow());
        // No Dispatcher call is needed here, because ShowNotification does its own posting.
        _configurationFileCreatorService.UnauthorizedAccessExceptionEvent += (s, path) =>
            ShowNotification("Configuration files", $"N.O.D.E has no access to {path}", NotificationType.Error);

        // Profiles tab: opened with a profile from the Frontpage or from a plugin card
        _frontpageViewModel.EditProfileEvent += (s, profile) => Dispatcher.UIThread.Post(async () => await OpenProfile(profile));
        // Follows the same path as the Frontpage's Edit Profile: switch to the Profiles tab, then
        // load the profile there.
        _pluginsViewModel.PluginSelectedEvent += (s, profile) => Dispatcher.UIThread.Post(async () => await OpenProfile(profile));
        _pluginsViewModel.PluginDataUpdatedEvent += (s, data) =>
        {
            // The mapping service is updated on the thread that raised the event; only the
            // Frontpage refresh is posted to the UI thread.
            _mappingService.UpdatePluginData(data.plugin, data.pluginUpdated);
            Dispatcher.UIThread.Post(() => _frontpageViewModel.UpdatePluginData(data.plugin));
        };
        // Passes the new default profile straight to the mapping service, with no UI-thread post.
        _profilesViewModel.DefaultProfileChangedEvent += (s, profile) => _mappingService.UpdateProfileData(profile);
        // This is an async void handler; ReportProfile catches its own exceptions, so none escape
        // the event.
        _profilesViewModel.ReportProfileEvent += async (s, profile) => await ReportProfile(profile);
        _profilesViewModel.ShowInfoMessage += (s, message) =>
            ShowNotification(message.Item1, message.Item2, NotificationType.Information);

        // Status lights and footer
        _mainLoopService.DeviceStatusUpdated += (s, e) => Dispatcher.UIThread.Post(() => SetDeviceConnected(true));
        // Any device status update turns the device light Active, and a disconnect turns it
        // Inactive; both changes also tell the Frontpage.
        _mainLoopService.DeviceDisconnected += (s, e) => Dispatcher.UIThread.Post(() => SetDeviceConnected(false));
        // In this class the DAW light is only ever set to Active; no handler here sets it back to
        // Default or Inactive.
        _mainLoopService.DawStatusUpdated += (s, e) => Dispatcher.UIThread.Post(() => SetDawLight(LightState.Active));
        _mainLoopService.CloudServiceStatusUpdated += (s, e) => Dispatcher.UIThread.Post(UpdateCloudStatus);
        // ShowNotification posts itself, so the error tuple's message and details are passed
        // through directly.
        _mainLoopService.ErrorMessageHandler += (s, error) => ShowNotification(error.message, error.details, NotificationType.Error);
        // Three sources can change the cloud state: the main loop, the sync service and saved
        // settings. Each one recomputes the whole status through UpdateCloudStatus.
        _cloudSyncService.CloudStatusChanged += (s, online) => Dispatcher.UIThread.Post(UpdateCloudStatus);
        _settingsService.SettingsChanged += (s, settings) => Dispatcher.UIThread.Post(UpdateCloudStatus);
        // Each scanner progress message replaces the left footer text.
        _pluginScannerService.PluginScanTextUpdated += (s, text) => Dispatcher.UIThread.Post(() => FooterLeftText = text);

        // Before any device event arrives, the Frontpage is told the device is absent and the
        // cloud light gets its first real state.
        _frontpageViewModel.DeviceConnected(false);
        UpdateCloudStatus();
    }

    /// <summary>
    /// Called once by App when the main window is built. Stores the app version, signs in with the
    /// stored token, starts the device loop, the plugin scanner, cloud sync and the configuration
    /// file creator, and shows the changelog when it has not been seen for this version.
    /// </summary>
    public async Task OnStartupAsync()
    {
        // The loading state is shown for the whole startup and cleared in finally.
        IsLoading = true;
        LoadingText = "Starting";
        try
        {
            // The stored version is read before SetAppVersion overwrites it; the comparison below
            // needs that earlier value.
            var appVersion = AppDataHelper.GetAppVersion();
            var storedVersion = await _appVersionInfoService.GetAppVersion();
            await _appVersionInfoService.SetAppVersion(appVersion);

            var settings = _settingsService.LoadPreferences();
            // A version change turns ShowChangelog on, and preferences are written only when the
            // flag was off.
            if (storedVersion != appVersion && !settings.ShowChangelog)
            {
                settings.ShowChangelog = true;
                _settingsService.SavePreferences(settings);
            }

            // A sign-in is attempted only when cloud use is on. A failed refresh leaves UserId and
            // Online untouched.
            if (settings.UseWebAPIProfiler && await _authenticationService.RefreshTokenAsync())
            {
                var loginInfo = await _authenticationService.GetLoginInfo();
                // UserId must parse as a Guid; otherwise the app stays signed out even though the
                // token was refreshed.
                if (loginInfo != null && Guid.TryParse(loginInfo.UserId, out var userId))
                {
                    _settingsService.UserId = userId;
                    _settingsService.Online = true;
                }
            }

            // These tasks are discarded, so an exception inside a loop never reaches this
            // try/catch.
            _ = Task.Run(RunDeviceLoopAsync);
            _ = Task.Run(_pluginScannerService.StartScannerLoop);
            _ = Task.Run(_cloudSyncService.StartCloudSyncLoop);
            _ = Task.Run(_configurationFileCreatorService.StartConfigurationFileCreatorLoop);

            // This reads the local settings copy, so a version change noticed above opens the
            // changelog during this startup.
            if (settings.ShowChangelog)
            {
                OpenChangelogWindow();
            }
        }
        catch (Exception e)
        {
            // A failure here skips every later step, including any loop not yet started and the
            // changelog.
            _logger.LogError("Error during startup: " + e.Message, _loggerPrefix);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// StartAsync returns when the device is gone; it is started again to wait for the next one.
    /// </summary>
    private async Task RunDeviceLoopAsync()
    {
        // Never returns; the loop runs on a pool thread for as long as the process lives.
        while (true)
        {
            await _mainLoopService.StartAsync();
            // A one-second pause between attempts keeps a StartAsync that returns at once from
            // spinning.
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Called by the window once its notification host exists; the queued notifications are shown
    /// in the order they were raised.
    /// </summary>
    public void SetNotificationManager(WindowNotificationManager notificationManager)
    {
        _notificationManager = notificationManager;
        foreach (var notification in _pendingNotifications)
        {
            _notificationManager.Show(notification);
        }
        _pendingNotifications.Clear();
    }

    /// <summary>
    /// Posting first means the queue and the manager are only touched on the UI thread, so this can
    /// be called from any thread.
    /// </summary>
    private void ShowNotification(string title, string message, NotificationType type)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var notification = new Notification(title, message, type);
            // Checked inside the posted action, so a manager set after the call but before the
            // action runs is still used.
            if (_notificationManager == null)
            {
                _pendingNotifications.Add(notification);
            }
            else
            {
                _notificationManager.Show(notification);
            }
        });
    }

    public void OpenLoginWindow()
    {
        LoginViewModel.ShowLoginWindow(true);
        ShowOverlay(true);
    }

    public void OpenChangelogWindow()
    {
        ChangelogViewModel.Show(true);
        ShowOverlay(true);
    }

    private async Task OpenConfigurationFileOverwriteWindow()
    {
        try
        {
            // The creator is asked again for the current list; an empty list opens nothing.
            var fileNames = await _configurationFileCreatorService.GetConfigurationFilesThatNeedsToBeOverwritten();
            if (fileNames.Count == 0)
                return;

            // A new dialog with its own handlers is built each time and replaces the previous one
            // in the bound property.
            var viewModel = new ConfigurationFileOverwriteViewModel(fileNames);
            viewModel.OverwriteEvent += async (s, selected) =>
            {
                try
                {
                    // Overwrite failures are written to the log only; no notification is shown.
                    await _configurationFileCreatorService.OverwriteConfigurationFiles(selected);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error overwriting configuration files: " + e.Message, _loggerPrefix);
                }
            };
            // Closing the dialog removes the shared dimming layer.
            viewModel.CloseWindowEvent += (s, e) => ShowOverlay(false);
            ConfigurationFileOverwriteViewModel = viewModel;
            viewModel.Show(true);
            ShowOverlay(true);
        }
        catch (Exception e)
        {
            _logger.LogError("Error reading configuration files to overwrite: " + e.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// One dimming layer serves all overlays: either 0.75 opacity and visible, or 0 and hidden.
    /// </summary>
    private void ShowOverlay(bool show)
    {
        OverlayOpacity = show ? 0.75f : 0.0f;
        IsOverlayVisible = show;
    }

    private async Task OpenProfile(Profile profile)
    {
        // The tab switches before loading, so the Profiles tab is shown even when loading throws
        // and the error is only logged.
        SelectedTabIndex = Tabs.IndexOf(_profilesViewModel);
        try
        {
            await _profilesViewModel.SetFromProfile(profile);
        }
        catch (Exception e)
        {
            _logger.LogError("Error opening profile: " + e.Message, _loggerPrefix);
        }
    }

    private async Task ReportProfile(Profile profile)
    {
        try
        {
            // A true result from the sync service shows Success and false shows Warning; an
            // exception is only logged.
            var reported = await _cloudSyncService.ReportProfile(profile);
            ShowNotification("Report profile", reported ? "Thank you, the profile was reported" : "The profile could not be reported",
                reported ? NotificationType.Success : NotificationType.Warning);
        }
        catch (Exception e)
        {
            _logger.LogError("Error reporting profile: " + e.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Keeps the device light and the Frontpage's connected state changing together.
    /// </summary>
    private void SetDeviceConnected(bool connected)
    {
        SetDeviceLight(connected ? LightState.Active : LightState.Inactive);
        _frontpageViewModel.DeviceConnected(connected);
    }

    /// <summary>
    /// Active when signed in, Default (click to sign in) when cloud services are on but no one is
    /// signed in, Inactive when cloud services are turned off.
    /// </summary>
    private void UpdateCloudStatus()
    {
        // Being signed in takes priority over the preference: for example, Online true with cloud
        // use off still shows Active.
        bool online = _settingsService.Online;
        bool useCloud = _settingsService.LoadPreferences().UseWebAPIProfiler;

        if (online)
        {
            SetCloudLight(LightState.Active);
            CloudCommToolTip = "Connected to Tallavik Cloud";
            FooterRightText = "Signed in to Tallavik Cloud";
        }
        else if (useCloud)
        {
            SetCloudLight(LightState.Default);
            CloudCommToolTip = "Not signed in to Tallavik Cloud. Click to sign in";
            FooterRightText = "Not signed in";
        }
        else
        {
            SetCloudLight(LightState.Inactive);
            CloudCommToolTip = "Tallavik Cloud services are turned off";
            FooterRightText = "Cloud services off";
        }
        // For example, cloud use on and not signed in shows the button; being signed in, or having
        // cloud use off, hides it.
        IsLoginButtonVisible = !online && useCloud;
    }

    /// <summary>
    /// For any state exactly one flag ends true; the three light helpers differ only in which light
    /// they set.
    /// </summary>
    private void SetCloudLight(LightState state)
    {
        CloudCommActive = state == LightState.Active;
        CloudCommDefault = state == LightState.Default;
        CloudCommInactive = state == LightState.Inactive;
    }

    private void SetDeviceLight(LightState state)
    {
        DeviceCommActive = state == LightState.Active;
        DeviceCommDefault = state == LightState.Default;
        DeviceCommInactive = state == LightState.Inactive;
    }

    private void SetDawLight(LightState state)
    {
        DawCommActive = state == LightState.Active;
        DawCommDefault = state == LightState.Default;
        DawCommInactive = state == LightState.Inactive;
    }
}
