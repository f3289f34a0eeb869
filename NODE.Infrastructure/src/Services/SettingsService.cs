/*
 * Persists Settings to settings.json in the working directory, creating the folder and a default
 * file on construction. Each save raises SettingsChanged with the object just written, while the
 * other notifiers reload from disk first. Callers change settings by loading, modifying and
 * saving, because every load returns a new instance. Online and CloudStatusChanged track
 * connection state, which is kept in memory and never written to the file.
 */
using System.Text.Json;
using Microsoft.Win32;
using NODE.Data;
using NODE.Infrastructure.Helpers;

namespace NODE.Infrastructure.Services;

public class SettingsService : ISettingsService
{
    private readonly string preferencesFilePath;



    /// <summary>
    /// CloudStatusChanged fires on every assignment, even an unchanged one. SettingsChanged fires
    /// only on a real change, with settings reloaded from disk.
    /// </summary>
    public virtual bool Online
    {
        get => _online;
        set
        {
            if (_online != value)
            {
                _online = value;
                SettingsChanged?.Invoke(this,LoadPreferences());
            }
            CloudStatusChanged?.Invoke(this,value);
        }
    }

    public Guid UserId { get; set; }
    public event EventHandler<Settings>? SettingsChanged;
    public event EventHandler<bool>? CloudStatusChanged;

    private bool _online = false;

    public SettingsService()
    {
        var workingDirectory = DataLocationHelpers.GetWorkingDirectory();
        if (!Directory.Exists(workingDirectory))
        {
            Directory.CreateDirectory(workingDirectory);
        }

        preferencesFilePath = Path.Combine(workingDirectory, "settings.json");
        // An existing file is left untouched. No event handlers can be attached yet during
        // construction.
        if (!File.Exists(preferencesFilePath))
        {
            var settings = new Settings();
            SavePreferences(settings);
        }
    }

    /// <summary>
    /// A missing file or a JSON literal null yields defaults. Malformed JSON makes Deserialize
    /// throw.
    /// </summary>
    public Settings LoadPreferences()
    {
        if (File.Exists(preferencesFilePath))
        {
            var json = File.ReadAllText(preferencesFilePath);
            var settings = JsonSerializer.Deserialize(json,
                SettingsContext.Default.Settings); // Use the generated context

            if (settings != null)
                return settings;
        }

        return new Settings();
    }

    public void SavePreferences(Settings settings)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(settings, options);
        File.WriteAllText(preferencesFilePath, json);
        OnSettingsChanged(settings);
    }

    public List<string> GetVST3PluginLocations()
    {
        // Because the list comes from a fresh load, the added default path is returned but not
        // saved.
        var pluginFolders = LoadPreferences().PluginFolders;
        var defaultPath = AppDataHelper.GetDefaultVST3PluginsDirectory();
        if (!pluginFolders.Contains(defaultPath))
            pluginFolders.Add(defaultPath);
        return pluginFolders;
    }
    
    protected virtual void OnSettingsChanged(Settings settings)
    {
        SettingsChanged?.Invoke(this, settings);
    }
    
    public void UpdateSettingsChanged()
    {
        SettingsChanged?.Invoke(this, LoadPreferences());
    }
    
    
    
    public void SetGarrotiaSerialNumber(string? serialNumber)
    {
        var prefs = LoadPreferences();
        // Null is stored as empty, which means no serial is set.
        prefs.GarrotiaSerialNumber = serialNumber ?? string.Empty;
        SavePreferences(prefs);
        // Handlers get SettingsChanged twice: once from SavePreferences with prefs, then again
        // with a disk reload.
        UpdateSettingsChanged();
    }
    public void Logout()
    {
        Online = false;
        UserId = Guid.Empty;
        // Re-saving unchanged preferences raises SettingsChanged, after the Online setter has
        // already notified.
        SavePreferences(LoadPreferences());
    }

/// <summary>
/// Checks Cubase, Nuendo and Ableton in that order and skips null or uninstalled results. Any
/// exception is wrapped in InvalidOperationException.
/// </summary>
public List<AppInstallInfo> GetInstalledDaws()
    {
        try
        {
            var ret = new List<AppInstallInfo>();
        
            var cubase = AppLocator.CheckCubase();
            if (cubase!=null && cubase.IsInstalled)
                ret.Add(cubase);
        
            var nuendo = AppLocator.CheckNuendo();
            if (nuendo!=null && nuendo.IsInstalled)
                ret.Add(nuendo);
        
            var ableton = AppLocator.CheckAbleton();
            if (ableton!=null && ableton.IsInstalled)
                ret.Add(ableton);

            return ret;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Error while checking installed DAWs", ex);
        }
    }

}
