using NODE.Core.Models;
using NODE.Infrastructure.Interfaces;
using NODE.Infrastructure.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NODE.Infrastructure.Strategies;

/// <summary>
/// Fallback strategy: AppliesTo always returns true, so the factory must try it only after more
/// specific strategies.
/// </summary>
public class DefaultPluginCreationStrategy : IPluginCreationStrategy
{
    /// <summary>
    /// Determines whether the specified device information is applicable.
    /// </summary>
    /// <param name="deviceInfo">The device information to evaluate. Must not be null.</param>
    /// <returns>true if the device information is applicable; otherwise, false.</returns>
    public bool AppliesTo(DeviceInfo deviceInfo) => true;

    /// <summary>
    /// Configures the specified plugin using the provided device information by setting predefined default values.
    /// </summary>
    /// <param name="plugin">The plugin instance to configure. Must not be null.</param>
    /// <param name="deviceInfo">The device information used to configure the plugin. This parameter is currently ignored by the default
    /// implementation.</param>
    public void ConfigurePlugin(Plugin plugin, DeviceInfo deviceInfo)
    {
        // Background 2 and these colors set apart third-party plugins from the DAW's own rack
        // devices, which use background 3.
        plugin.BackgroundImageId = 2;
        // Packed RGB: 33023 is 0x0080FF and 16744448 is 0xFF8000.
        plugin.PrimaryColor = 33023;
        plugin.SecondaryColor = 16744448;
    }

    /// <summary>
    /// Retrieves a list of enforced parameters for the specified device asynchronously.
    /// </summary>
    /// <remarks>The default implementation always returns an empty list.</remarks>
    /// <param name="deviceInfo">The device information used to determine which parameters are enforced.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of enforced parameters. The
    /// list is empty if no parameters are enforced.</returns>
    public Task<List<Parameter>> GetEnforcedParameters(DeviceInfo deviceInfo)
    {
        // A new list each call, so callers can change it without affecting later calls.
        return Task.FromResult(new List<Parameter>());
    }

    /// <summary>
    /// Determines whether the specified device information defines an enforced structure.
    /// </summary>
    /// <param name="deviceInfo">The device information to evaluate for enforced structure.</param>
    /// <returns>true if the device information has an enforced structure; otherwise, false.</returns>
    public bool HasEnforcedStructure(DeviceInfo deviceInfo)
    {
        // Never enforced, so the parameters of these plugins come from scanning.
        return false;
    }

    /// <summary>
    /// Adds no pages at all, so the profile's page list is left unchanged, even if it is null.
    /// </summary>
    public void InitializeProfile(Profile profile, Plugin plugin)
    {
        
    }
}
