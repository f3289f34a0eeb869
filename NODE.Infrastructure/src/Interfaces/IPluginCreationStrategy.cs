using NODE.Core.Models;

namespace NODE.Infrastructure.Interfaces
{
    /// <summary>
    /// Strategy interface for manufacturer-specific plugin creation
    /// </summary>
    public interface IPluginCreationStrategy
    {
        /// <summary>
        /// Determines if this strategy applies to the given device
        /// </summary>
        bool AppliesTo(DeviceInfo deviceInfo);

        /// <summary>
        /// Configures a plugin with device-specific settings
        /// </summary>
        void ConfigurePlugin(Plugin plugin, DeviceInfo deviceInfo);

        /// <summary>
        /// Gets enforced parameters that cannot be changed by the user
        /// </summary>
        Task<List<Parameter>> GetEnforcedParameters(DeviceInfo deviceInfo);

        /// <summary>
        /// Initialize a profile with device-specific structure
        /// </summary>
        void InitializeProfile(Profile profile, Plugin plugin);

        /// <summary>
        /// Determines if plugin has fixed structure that cannot be modified
        /// </summary>
        bool HasEnforcedStructure(DeviceInfo deviceInfo);
    }
}
