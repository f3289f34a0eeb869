/*
 * Backs the Settings tab: each control edits a property or the folder list, and SavePreferences
 * writes the page's fields back through ISettingsService. The constructor builds the commands and
 * fills the properties from the stored settings with _loading set. It then shows the current cloud
 * state and subscribes to cloud and settings changes, which it posts to the UI thread. Saving
 * reloads the stored settings and overwrites only the page's own fields, so other fields, such as
 * the serial number, keep their stored value. Folder edits also update the plugin scanner, and
 * file dialogs drive the log and error bundle exports.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NODE.Core.Enums;
using NODE.Helpers;
using NODE.Infrastructure.Helpers;
using NODE.Infrastructure.Services;
using NODE.Services;

namespace NODE.Desktop.ViewModels;

/// <summary>
/// The Settings tab. Every change is written to settings.json at once through ISettingsService,
/// whose SettingsChanged passes it on to the device and the DAW.
/// </summary>
public partial class SettingsViewModel : TabViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IConfigurationFileCreatorService _configurationFileCreatorService;
    private readonly PluginScannerService _pluginScannerService;
    private readonly FileDialogService _fileDialogService;
    private readonly ILoggerService _logger;
    private readonly ISqliteNodeDatabaseService _databaseService;
    private readonly string _loggerPrefix = "SETTINGSVM";

    /// <summary>
    /// Set while the properties are filled from the saved settings, so filling them saves nothing.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Held as a field because only its display text is bound; SelectDaw sets both, and
    /// SavePreferences stores the field.
    /// </summary>
    private DAW _preferedDaw;

    [ObservableProperty] private bool runOnStartup;
    [ObservableProperty] private bool keepInTray;
    [ObservableProperty] private bool useCloudServices;

    [ObservableProperty] private bool isCloudConnected;
    [ObservableProperty] private bool isCloudDisconnected = true;
    [ObservableProperty] private string cloudStatusText = "";
    [ObservableProperty] private string cloudButtonText = "";

    [ObservableProperty] private string garrotiaSerialNumber = "";
    [ObservableProperty] private LEDIntensity ledIntensity;

    [ObservableProperty] private string selectedDawText = "";
    [ObservableProperty] private string abletonUserLibraryPath = "";

    /// <summary>
    /// An observable collection, so the list updates on Add and Remove; SavePreferences copies it
    /// with ToList.
    /// </summary>
    public ObservableCollection<string> PluginFolders { get; } = new();
    [ObservableProperty] private string? selectedPluginFolder;

    public IRelayCommand CloudLoginCommand { get; }
    public IRelayCommand SelectAbletonCommand { get; }
    public IRelayCommand SelectCubaseCommand { get; }
    public IRelayCommand SetAbletonUserLibraryCommand { get; }
    public IRelayCommand AddPluginFolderCommand { get; }
    public IRelayCommand RemovePluginFolderCommand { get; }
    public IRelayCommand ShowChangelogCommand { get; }
    public IRelayCommand SaveLogFileCommand { get; }
    public IRelayCommand SaveErrorBundleCommand { get; }
    public IRelayCommand RecreateAbletonConfigCommand { get; }

    /// <summary>
    /// The main window opens the login overlay on this.
    /// </summary>
    public event EventHandler? ShowLoginWindowEvent;

    /// <summary>
    /// The main window opens the changelog overlay on this.
    /// </summary>
    public event EventHandler? ShowChangelogEvent;

    public SettingsViewModel(ISettingsService settingsService, IConfigurationFileCreatorService configurationFileCreatorService,
        PluginScannerService pluginScannerService, FileDialogService fileDialogService, ILoggerService logger,
        ISqliteNodeDatabaseService databaseService)
    {
        Title = "Settings";
        _settingsService = settingsService;
        _configurationFileCreatorService = configurationFileCreatorService;
        _pluginScannerService = pluginScannerService;
        _fileDialogService = fileDialogService;
        _logger = logger;
        _databaseService = databaseService;

        // The async commands await dialogs, file work or the database. With the toolkit's
        // defaults, a command cannot start again while its previous run is still going.
        CloudLoginCommand = new AsyncRelayCommand(CloudLogin);
        SelectAbletonCommand = new RelayCommand(() => SelectDaw(DAW.ABLETONLIVE));
        SelectCubaseCommand = new RelayCommand(() => SelectDaw(DAW.CUBASE));
        SetAbletonUserLibraryCommand = new AsyncRelayCommand(SetAbletonUserLibrary);
        AddPluginFolderCommand = new AsyncRelayCommand(AddPluginFolder);
        RemovePluginFolderCommand = new RelayCommand(RemovePluginFolder);
        ShowChangelogCommand = new RelayCommand(() => ShowChangelogEvent?.Invoke(this, EventArgs.Empty));
        SaveLogFileCommand = new AsyncRelayCommand(SaveLogFile);
        SaveErrorBundleCommand = new AsyncRelayCommand(SaveErrorBundle);
        RecreateAbletonConfigCommand = new AsyncRelayCommand(RecreateAbletonConfig);

        // The properties are filled before the subscriptions below. UpdateCloudStatus sets the
        // cloud fields from the service's current Online value instead of waiting for the first
        // CloudStatusChanged.
        LoadFromSettings();
        UpdateCloudStatus(_settingsService.Online);

        // The updates are queued onto the UI thread with Post instead of being set directly from
        // the event's thread.
        _settingsService.CloudStatusChanged += (s, online) => Dispatcher.UIThread.Post(() => UpdateCloudStatus(online));
        // The serial number arrives from the device through the settings.
        _settingsService.SettingsChanged += (s, settings) =>
            Dispatcher.UIThread.Post(() => GarrotiaSerialNumber = settings.GarrotiaSerialNumber);
    }

    private void LoadFromSettings()
    {
        // Setting LedIntensity below fires OnLedIntensityChanged, which calls SavePreferences; the
        // flag makes that call return at once, so loading writes nothing back.
        _loading = true;
        var settings = _settingsService.LoadPreferences();
        RunOnStartup = settings.AutoStart;
        KeepInTray = settings.KeepInTray;
        UseCloudServices = settings.UseWebAPIProfiler;
        GarrotiaSerialNumber = settings.GarrotiaSerialNumber;
        LedIntensity = settings.LedIntensity;
        _preferedDaw = settings.PreferedDAW;
        SelectedDawText = GetDawText(_preferedDaw);
        AbletonUserLibraryPath = settings.AbletonUserFolderLocation;
        // Cleared first so that a repeated load does not duplicate folders.
        PluginFolders.Clear();
        foreach (var folder in settings.PluginFolders)
            PluginFolders.Add(folder);
        _loading = false;
    }

    /// <summary>
    /// Writes the page's values to settings.json. Run on startup is also registered with the
    /// operating system when it changed (Windows and macOS).
    /// </summary>
    public void SavePreferences()
    {
        if (_loading)
            return;

        // Starts from the stored settings instead of a new object, so fields this page does not
        // edit keep their stored values.
        var settings = _settingsService.LoadPreferences();
        // Compared before the value is overwritten, so the operating system is called only when
        // run on startup was toggled.
        if (settings.AutoStart != RunOnStartup)
        {
            SetAutoStart(RunOnStartup);
        }

        settings.AutoStart = RunOnStartup;
        settings.KeepInTray = KeepInTray;
        settings.UseWebAPIProfiler = UseCloudServices;
        settings.LedIntensity = LedIntensity;
        settings.PreferedDAW = _preferedDaw;
        settings.AbletonUserFolderLocation = AbletonUserLibraryPath;
        // ToList takes a copy, so later edits to the collection do not touch the saved object.
        settings.PluginFolders = PluginFolders.ToList();
        _settingsService.SavePreferences(settings);
    }

    /// <summary>
    /// LedIntensity is the only property with a change hook here; the other toggles are stored when
    /// SavePreferences is next called.
    /// </summary>
    partial void OnLedIntensityChanged(LEDIntensity value)
    {
        SavePreferences();
    }

    private void SetAutoStart(bool enable)
    {
        // On platforms other than Windows and macOS neither branch runs, the error stays empty,
        // and only the stored flag changes.
        string error = "";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            error = enable ? WindowsStartupManager.EnableAutoStart() : WindowsStartupManager.DisableAutoStart();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            error = enable ? MacOSStartupManager.EnableAutoStart() : MacOSStartupManager.DisableAutoStart();
        }

        // An empty string counts as success; any other text is logged, and the saved flag still
        // follows the page.
        if (!string.IsNullOrEmpty(error))
        {
            _logger.LogError("Could not change run on startup: " + error, _loggerPrefix);
        }
    }

    private void UpdateCloudStatus(bool online)
    {
        IsCloudConnected = online;
        IsCloudDisconnected = !online;
        CloudStatusText = online ? "Connected to Tallavik Cloud" : "Not connected to Tallavik Cloud";
        CloudButtonText = online ? "Sign out" : "Sign in";
    }

    private async Task CloudLogin()
    {
        // Online decides what the button does, matching the Sign in and Sign out text set by
        // UpdateCloudStatus. The page updates when CloudStatusChanged reports the new state.
        if (_settingsService.Online)
        {
            _settingsService.Logout();
            // The stored token goes too, so the next start stays signed out.
            await _databaseService.ClearToken();
        }
        else
        {
            ShowLoginWindowEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SelectDaw(DAW daw)
    {
        // The field is set before SavePreferences, which reads it.
        _preferedDaw = daw;
        SelectedDawText = GetDawText(daw);
        SavePreferences();
    }

    private static string GetDawText(DAW daw)
    {
        // Any value other than these two shows "No DAW selected".
        return daw switch
        {
            DAW.ABLETONLIVE => "Selected DAW: Ableton Live",
            DAW.CUBASE => "Selected DAW: Cubase / Nuendo",
            _ => "No DAW selected",
        };
    }

    private async Task SetAbletonUserLibrary()
    {
        try
        {
            var folder = await _fileDialogService.ShowOpenFolderDialogAsync();
            // A null or empty result is treated as a cancelled dialog and changes nothing.
            if (string.IsNullOrEmpty(folder))
                return;

            // The configuration files are changed first; if that throws, the path and the settings
            // stay as they were and only the error is logged.
            await _configurationFileCreatorService.ChangeAbletonUserLibraryPathsAndResetStatus(folder);
            AbletonUserLibraryPath = folder;
            SavePreferences();
        }
        catch (Exception e)
        {
            _logger.LogError("Could not set the Ableton user library: " + e.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// The scanner looks in a new folder from its next pass on.
    /// </summary>
    private async Task AddPluginFolder()
    {
        try
        {
            var folder = await _fileDialogService.ShowOpenFolderDialogAsync();
            // A folder that is already listed is ignored, so it is neither stored nor handed to
            // the scanner twice.
            if (string.IsNullOrEmpty(folder) || PluginFolders.Contains(folder))
                return;

            PluginFolders.Add(folder);
            SavePreferences();
            _pluginScannerService.SetPluginLocation(folder);
            _pluginScannerService.TriggerScanCheck();
        }
        catch (Exception e)
        {
            _logger.LogError("Could not add plugin folder: " + e.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// The scanner leaves a removed folder out from its next pass on.
    /// </summary>
    private void RemovePluginFolder()
    {
        if (SelectedPluginFolder == null)
            return;

        // Copied to a local because the property is cleared below, and the scanner still needs the
        // path.
        var folder = SelectedPluginFolder;
        PluginFolders.Remove(folder);
        SelectedPluginFolder = null;
        SavePreferences();
        _pluginScannerService.RemovePluginLocation(folder);
        _pluginScannerService.TriggerScanCheck();
    }

    private async Task SaveLogFile()
    {
        try
        {
            var path = await _fileDialogService.ShowSaveFileDialogAsync("Save log file", "NODE.log");
            if (string.IsNullOrEmpty(path))
                return;

            // overwrite is true because the save dialog has already settled on the target file.
            File.Copy(AppDataHelper.GetLogFile(), path, overwrite: true);
        }
        catch (Exception e)
        {
            _logger.LogError("Could not save log file: " + e.Message, _loggerPrefix);
        }
    }

    /// <summary>
    /// Zips the log files of this and earlier runs with settings.json, for support.
    /// </summary>
    private async Task SaveErrorBundle()
    {
        try
        {
            // The suggested name carries the local time as yyyy-MM-dd-HH-mm-ss, so successive
            // bundles get different names.
            var path = await _fileDialogService.ShowSaveFileDialogAsync("Save error bundle", $"NODE-error-bundle-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.zip");
            if (string.IsNullOrEmpty(path))
                return;

            var workingDirectory = DataLocationHelpers.GetWorkingDirectory();
            // GetFiles with no search option looks only in the top directory, picking up every log
            // whose name starts with NODE.
            var files = Directory.GetFiles(workingDirectory, "NODE*.log").ToList();
            var settingsFile = Path.Combine(workingDirectory, "settings.json");
            if (File.Exists(settingsFile))
                files.Add(settingsFile);

            // ZipFile.Open in Create mode fails on an existing file, so a file the user chose to
            // replace is deleted first.
            if (File.Exists(path))
                File.Delete(path);

            // Disposing the archive at the end of the method is what finishes writing the zip.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                // Entries use bare file names, so the bundle is flat.
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Could not save error bundle: " + e.Message, _loggerPrefix);
        }
    }

    private async Task RecreateAbletonConfig()
    {
        // Both Ableton file types are recreated in turn; the remote scripts start only after the
        // APPC files finish.
        await _configurationFileCreatorService.RecreateAllFilesOfType(ConfigurationFileType.AbletonLiveAPPC);
        await _configurationFileCreatorService.RecreateAllFilesOfType(ConfigurationFileType.AbletonRemoteScriptsFile);
    }
}
