/*
 * Resolves the Plugin and Profile for the device described by a DeviceInfo and holds them, with
 * the plugin's background image, as the current selection that the getters return.
 * SetCurrentPlugin is the entry point: it copies the scanner's version and vendor into the
 * DeviceInfo, then calls GetPluginWithProfile, which tries the plugin cache, then the database by
 * name, vendor, version and format, then by parameter count, and then the profile cache or
 * database for the default profile. When that yields no plugin, SetCurrentPlugin retries the
 * database or creates a default plugin and builds a placeholder profile in memory.
 * GetPluginWithProfile writes _currentPlugin and _currentPluginProfile as it goes, and
 * SetCurrentPlugin reads the profile it left there. SaveProfileAndParametersInDatabase persists a
 * profile's mapped parameters and the profile itself as the plugin's local default.
 */
using NODE.Core.Enums;
using NODE.Core.Models;
using System.Diagnostics;
using NODE.Infrastructure.Factories;
using NODE.Infrastructure.Interfaces;

namespace NODE.Infrastructure.Services;

public class PluginProfileService : IPluginProfileService
{
    private readonly ILoggerService _logger;
    private readonly ISqliteNodeDatabaseService _profilesDatabaseService;
    private readonly PluginCacheService _pluginCacheService;
    private readonly ProfileCacheService _profileCacheService;
    private readonly PluginScannerService _pluginScannerService;
    private readonly IDawContext _dawContext;
    private readonly PluginCreationStrategyFactory _pluginCreationStrategyFactory;

    /// <summary>
    /// Current selection. SetCurrentPlugin replaces these, and GetPluginWithProfile also writes the
    /// plugin and profile while it resolves them.
    /// </summary>
    private Plugin? _currentPlugin;
    private Profile? _currentPluginProfile;
    private BackgroundImage? _currentBackgroundImage;
    private readonly string _loggerPrefix = "PROFILE";

    public PluginProfileService(
        ILoggerService loggerService,
        ISqliteNodeDatabaseService profilesDatabaseService,
        PluginCacheService pluginCacheService,
        ProfileCacheService profileCacheService,
        PluginScannerService pluginScannerService,
        IDawContext dawContext,
        PluginCreationStrategyFactory pluginCreationStrategyFactory)
    {
        _logger = loggerService;
        _profilesDatabaseService = profilesDatabaseService;
        _pluginCacheService = pluginCacheService;
        _profileCacheService = profileCacheService;
        _pluginScannerService = pluginScannerService;
        _dawContext = dawContext;
        _pluginCreationStrategyFactory = pluginCreationStrategyFactory;
    }

    public Profile? GetCurrentProfile()
    {
        return _currentPluginProfile;
    }

    public Plugin? GetCurrentPlugin()
    {
        return _currentPlugin;
    }

    public BackgroundImage? GetCurrentBackgroundImage()
    {
        return _currentBackgroundImage;
    }

    /// <summary>
    /// Returns true only when both the plugin and its profile came from the caches. Every database,
    /// fallback or failure path returns false.
    /// </summary>
    public async Task<bool> SetCurrentPlugin(DeviceInfo deviceInfo)
    {
        // The scanned version and vendor overwrite the caller's DeviceInfo before any lookup, so
        // the cache key, the database queries and a created default plugin all use them.
        PluginInfo? pluginInfo = await _pluginScannerService.TryGetPluginInfo(deviceInfo);
        
        if (pluginInfo is not null)
        {
            deviceInfo.Version = pluginInfo.Version;
            deviceInfo.Vendor = pluginInfo.Vendor;
        }

        // The tuple holds the plugin (null when not found or when it has no default profile),
        // whether to continue (false for a null DeviceInfo or an unfound UNKNOWN format), and
        // whether both parts came from cache.
        var (plugin, shouldReturnProfile, loadedFromCache) = await GetPluginWithProfile(deviceInfo);
        _currentPlugin = plugin;
        
        if (!shouldReturnProfile)
        {
            // _currentPlugin is now null, but the profile and background image from the previous
            // call are left in place.
            return false;
        }
        
        // Create default plugin if it doesn't exist
        if (_currentPlugin is null)
        {
            // GetPluginWithProfile also returns null for a plugin that exists but lacks a default
            // profile, so this exact lookup can still find a stored plugin before a new one is
            // created.
            _currentPlugin = await _profilesDatabaseService.GetPluginAsync(deviceInfo.Name, deviceInfo.Vendor, deviceInfo.Version, deviceInfo.Format);

            if (_currentPlugin is null)
            {
                _logger.Log("Could not find plugin: " + deviceInfo.Name + " - Creating default profile", _loggerPrefix);
                // The result may not be stored in the database: CreateDefaultPlugin skips saving
                // when the vendor or the configured path is empty.
                _currentPlugin = await CreateDefaultPlugin(deviceInfo);
            }
            
            // Ableton-internal plugins get an in-memory "N-Default" profile with no pages, which
            // the creation strategy fills in. Other formats get a single empty placeholder page
            // until a rescan finds them.
            if(PluginIsDAWNative(_currentPlugin))
            {
                // Reloads by Id so the plugin carries its parameters. A null result ends the call
                // with false and leaves _currentPlugin null.
                _currentPlugin = await _profilesDatabaseService.GetPluginWithParametersAsync(_currentPlugin.Id);
                
                if (_currentPlugin is null)
                {
                    _logger.LogError("Could not find plugin after creating default", _loggerPrefix);
                    return false;
                }
                else
                {
                    _currentPluginProfile = new Profile
                    {
                        Name = "N-Default",
                        Plugin = _currentPlugin,
                        ProfilePages = new List<ProfilePage>(),
                        trackIndex = deviceInfo.TrackIndex,
                        pluginIndex = deviceInfo.PluginIndex
                    };
        
                    // Attaching the profile to the plugin lets the plugin cached below carry it.
                    _currentPlugin.Profiles = new List<Profile> { _currentPluginProfile };
                    var strategy = _pluginCreationStrategyFactory.GetStrategy(deviceInfo);
                    strategy.InitializeProfile(_currentPluginProfile, _currentPlugin);
                }
            }
            else
            {
                // Requests a rescan of just this plugin by name. The placeholder profile below has
                // no mappings, so nothing is controllable until the plugin has been scanned.
                _pluginScannerService.RescanSinglePlugin(deviceInfo.Name);
                
                _currentPluginProfile = new Profile
                {
                    Name = "Not-Scanned",
                    Plugin = _currentPlugin,
                    ProfilePages = new List<ProfilePage>
                    {
                        new ProfilePage
                        {
                            PageName = "Not yet scanned",
                            ParameterMappings = new List<ParameterMapping>()
                        }
                    },
                    trackIndex = deviceInfo.TrackIndex,
                    pluginIndex = deviceInfo.PluginIndex
                };

                _currentPlugin.Profiles = new List<Profile> { _currentPluginProfile };
            }
        }
        else
        {
            // Try to get profile with id from database only if it's from database, not from cache and not default
            if (_currentPluginProfile.Id != 0 && !loadedFromCache)
            {
                _currentPluginProfile = await _profilesDatabaseService.GetDefaultProfileWithParametersForPlugin(_currentPlugin.Id);

                if (_currentPluginProfile is null)
                {
                    throw new Exception("Could not find default profile");
                }
            }
            
            
            // Add bypass parameter for DAW native plugins if it doesn't exist
            if(PluginIsDAWNative(_currentPlugin))
            {
                // Searches every mapping on every page for a bypass parameter. Only when none
                // exists is the plugin's first bypass parameter appended to the first page, with
                // DeviceIndex -1. The change stays in memory; nothing here saves it.
                if (_currentPluginProfile.ProfilePages is not null && _currentPluginProfile.ProfilePages.Count > 0)
                {
                    var bypassParameter = _currentPluginProfile.ProfilePages
                        .SelectMany(p => p.ParameterMappings)
                        .FirstOrDefault(pm => pm.Parameter.Bypass);
                    
                    if(bypassParameter is null)
                    {
                        var pluginBypassParameter = _currentPlugin.Parameters.FirstOrDefault(p => p.Bypass);
                        if(pluginBypassParameter is not null)
                        {
                            var bypassParameterMapping = new ParameterMapping()
                            {
                                Parameter = pluginBypassParameter,
                                DeviceIndex = -1
                            };

                            var page = _currentPluginProfile.ProfilePages.FirstOrDefault();
                            page?.ParameterMappings.Add(bypassParameterMapping);
                        }
                    }
                }
            }
        }

        // Every path that reaches this point caches the plugin, including created defaults and
        // placeholders, so the next call with the same key starts from the cache.
        _pluginCacheService.SetPluginInCache(_currentPlugin, deviceInfo);
        _currentBackgroundImage = await GetBackgroundImageAsync(_currentPlugin.BackgroundImageId);

        return loadedFromCache;
    }

    /// <summary>
    /// Looks up in this order: plugin cache, database by exact identity, database by name,
    /// parameter count, format and current DAW. Example: a VST3 found nowhere returns (null, true,
    /// false), so the caller creates a default plugin. An UNKNOWN format returns (null, false,
    /// false) and the caller stops. Other known formats return the same tuple as VST3, without the
    /// warning.
    /// </summary>
    private async Task<(Plugin?, bool, bool)> GetPluginWithProfile(DeviceInfo deviceInfo)
    {
        var stopwatch = Stopwatch.StartNew();

        if (deviceInfo is null)
        {
            return (null, false, false);
        }
        // Ends true only if the plugin and its profile were both served from the caches.
        bool existedInCache = false;

        var plugin = _pluginCacheService.GetPluginFromCache(deviceInfo);

        if (plugin is null)
        {
            _logger.Log($"Looking for plugin in database: {deviceInfo.Name} - {deviceInfo.Vendor} - {deviceInfo.Version}", _loggerPrefix);
            plugin = await _profilesDatabaseService.GetPluginAsync
                (
                   deviceInfo.Name,
                   deviceInfo.Vendor,
                   deviceInfo.Version,
                   deviceInfo.Format
                );

            if (plugin is null)
            {
                // Second lookup for when the vendor or version does not match a stored record.
                plugin = await _profilesDatabaseService.GetPluginByParameterCountAsync(deviceInfo.Name, deviceInfo.NumParameters, deviceInfo.Format, _dawContext.GetCurrentDaw());

                if (plugin is null)
                {
                    if (deviceInfo.Format == PluginFormat.VST3 || deviceInfo.Format == PluginFormat.AU)
                    {
                        _logger.LogWarning("Could not find plugin, it might not be scanned yet: " + deviceInfo.Name, _loggerPrefix);
                        return (null, true, false);
                    }
                    else if (deviceInfo.Format != PluginFormat.UNKNOWN)
                    {
                        return (plugin, true, false);
                    }
                    else if (deviceInfo.Format == PluginFormat.UNKNOWN)
                    {
                        _logger.LogWarning("Could not find plugin with format UNKNOWN: " + deviceInfo.Name, _loggerPrefix);
                        return (null, false, false);
                    }
                }
            }
        }
        else
        {
            existedInCache = true;
        }

        // Parameters are always reloaded from the database, even for a cached plugin, and are
        // written onto that cached object.
        plugin.Parameters = await _profilesDatabaseService.GetParametersFromPlugin(plugin.Id);
        _currentPlugin = plugin;
        
        // get current plugin profile
        var profileToGet = plugin.Profiles.Where(p => p.IsDefault).FirstOrDefault();

        if (profileToGet is null)
        {
            _logger.LogWarning("Could not find default profile for plugin: " + plugin.Name, _loggerPrefix);
            return (null, true, false);
        }

        var profile = _profileCacheService.GetProfileFromCache(profileToGet.Id, deviceInfo.TrackIndex, deviceInfo.PluginIndex);

        if (profile is null)
        {
            // A cached plugin with an uncached profile counts as not loaded from cache.
            existedInCache = false;
            // Loaded by plugin Id, not by profileToGet.Id.
            profile = await _profilesDatabaseService.GetDefaultProfileWithParametersForPlugin(plugin.Id);

            if (profile is null)
            {
                _logger.LogWarning("Could not find profile for plugin: " + plugin.Name, _loggerPrefix);
                return (null, true, false);
            }
        }

        _currentPluginProfile = profile;
        _logger.Log($"Found plugin {plugin.Format.ToString()}: {plugin.Name} - {plugin.Vendor} - {plugin.Version} in {stopwatch.ElapsedMilliseconds}ms", _loggerPrefix);
        return (_currentPlugin, true, existedInCache);
    }

    /// <summary>
    /// Builds a plugin from the device's name, vendor and version, and the strategy chosen for the
    /// device configures it. The plugin is saved only when the vendor is non-empty and the strategy
    /// set a Path. If the database already holds it, only its Id is copied back. Otherwise the
    /// plugin is returned without a database Id assigned here.
    /// </summary>
    private async Task<Plugin> CreateDefaultPlugin(DeviceInfo deviceInfo)
    {
        var plugin = new Plugin
        {
            Name = deviceInfo.Name,
            Vendor = deviceInfo.Vendor,
            Version = deviceInfo.Version
        };
        
        var strategy = _pluginCreationStrategyFactory.GetStrategy(deviceInfo);
        strategy.ConfigurePlugin(plugin, deviceInfo);
        
        if(deviceInfo.Vendor != "")
        {
            if (!string.IsNullOrEmpty(plugin.Path))
            {
                // pluginCreated is false when a matching plugin already existed, and pluginId then
                // identifies that record.
                var (pluginCreated, pluginId) = await _profilesDatabaseService.CreatePluginIfItDoesntExistAsync(plugin);

                if (pluginCreated)
                {
                    // Get and update enforced paramters in case of VST3 / DAW NATIVE with new enforced parameters (IE. Track name, Color etc.)
                    var enforcedParameters = await strategy.GetEnforcedParameters(deviceInfo);
                    // When there are enforced parameters from the strategy, they replace the
                    // plugin's parameters. An update failure is rethrown with only the original
                    // message; the inner exception is not attached.
                    if (enforcedParameters.Any())
                    {
                        plugin.Parameters = enforcedParameters;

                        try
                        {
                            await _profilesDatabaseService.UpdatePluginAsync(plugin);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error updating plugin with enforced parameters: " + ex.Message);
                        }
                    }
                    
                    // A sync status record is created only for newly created plugins.
                    var pluginSyncStatus = new PluginSyncStatus { PluginId = plugin.Id };
                    await _profilesDatabaseService.CreatePluginSyncStatusAsync(pluginSyncStatus);
                    _logger.Log($"Created default plugin: {plugin.Name} - {plugin.Vendor} - {plugin.Version}", _loggerPrefix);
                }
                else
                {
                    plugin.Id = pluginId;
                }
            }
        }

        return plugin;
    }
    
    public void SetProfileInCache(Profile profile)
    {
        _profileCacheService.SetProfileInCache(profile);
    }

    /// <summary>
    /// Removes the plugin entry and this track and slot's profile entry, so the next
    /// SetCurrentPlugin for them reads from the database.
    /// </summary>
    public void InvalidateInCache(DeviceInfo deviceInfo, Profile profile)
    {
        _pluginCacheService.InvalidatePluginInCache(deviceInfo);
        _profileCacheService.InvalidateProfileInCache(profile.Id, deviceInfo.TrackIndex, deviceInfo.PluginIndex);
    }

    public async Task<BackgroundImage?> GetBackgroundImageAsync(uint id)
    {
        return await _profilesDatabaseService.GetBackgroundImageAsync(id);
    }

    /// <summary>
    /// Only ABLETON_INTERNAL counts as DAW-native here.
    /// </summary>
    public bool PluginIsDAWNative(Plugin plugin)
    {
        return plugin.Format == PluginFormat.ABLETON_INTERNAL;
    }

    public bool PluginHasEnforcedStructure(Plugin plugin)
    {
        if (_pluginCreationStrategyFactory is null)
        {
            return false;
        }
        
        return _pluginCreationStrategyFactory.HasEnforcedStructure(plugin);
    }
    
    /// <summary>
    /// Collects the parameter of every mapping that has one, in page order. A parameter used by two
    /// mappings is added twice. When the flag is set, each mapping's Steps are copied onto its
    /// parameter. Any exception is logged and swallowed, so callers cannot tell whether the save
    /// happened.
    /// </summary>
    public async Task SaveProfileAndParametersInDatabase(Plugin plugin, Profile profile, bool updateParameterValuesFromParameterMapping)
    {
        try
        {
            var parameterMappings = new List<ParameterMapping>();
            var parameters = new List<Parameter>();

            foreach (var page in profile.ProfilePages)
            {
                foreach (var parameterMapping in page.ParameterMappings)
                {
                    if (parameterMapping.Parameter is not null)
                    {
                        parameterMappings.Add(parameterMapping);
                        var parameter = parameterMapping.Parameter;

                        if (updateParameterValuesFromParameterMapping)
                        {
                            parameter.Steps = parameterMapping.Steps;
                        }

                        parameters.Add(parameter);
                    }
                }
            }

            // With no mapped parameters, the plugin record is left untouched, but the profile
            // below is still saved.
            if (parameters.Count > 0)
            {
                // Validate
                foreach (var parameter in parameters)
                {
                    if (parameter.Orientation is null)
                    {
                        parameter.Orientation = "Normal";
                    }

                    if (parameter.Unit is null)
                    {
                        parameter.Unit = "";
                    }

                    if (parameter.DefaultValue is null)
                    {
                        parameter.DefaultValue = "0.0";
                    }
                    
                    if (parameter.ValueStrings is null)
                    {
                        parameter.ValueStrings = new List<string>();
                    }

                    // For Ableton-internal plugins, the parameter named "Device On" is marked as a
                    // discrete bypass parameter.
                    if (plugin.Format == PluginFormat.ABLETON_INTERNAL && parameter.Name == "Device On")
                    {
                        parameter.Bypass = true;
                        parameter.Discrete = true;
                    }

                    parameter.UniqueId = "N/A";
                }

                // Save parameters / update
                plugin.Parameters = parameters;
                // plugin.Parameters holds only the mapped parameters at this point, not the
                // plugin's full parameter list.
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
            }

            // Save profile to database
            profile.Name = "Default";
            profile.IsDefault = true;
            profile.ProfileType = ProfileType.Local;
            
            await _profilesDatabaseService.CreateOrUpdateProfileAsync(profile);
        }
        catch (Exception e)
        {
            _logger.LogError("Error saving profile and parameters in database: " + e.Message, _loggerPrefix);
        }
    }

}
