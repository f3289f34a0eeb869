using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Keeps the plugin and profile that belong to the device the DAW has selected.
/// </summary>
public interface IPluginProfileService
{
    Profile? GetCurrentProfile();
    Plugin? GetCurrentPlugin();
    BackgroundImage? GetCurrentBackgroundImage();
    Task<bool> SetCurrentPlugin(DeviceInfo deviceInfo);
    void SetProfileInCache(Profile profile);
    void InvalidateInCache(DeviceInfo deviceInfo, Profile profile);
    Task<BackgroundImage?> GetBackgroundImageAsync(uint id);
    bool PluginIsDAWNative(Plugin plugin);
    bool PluginHasEnforcedStructure(Plugin plugin);
    Task SaveProfileAndParametersInDatabase(Plugin plugin, Profile profile, bool updateParameterValuesFromParameterMapping);
}
