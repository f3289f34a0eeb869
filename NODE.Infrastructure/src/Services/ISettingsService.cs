using NODE.Infrastructure.Helpers;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Interface for settings service that manages application settings and user identification.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Gets a list of all VST3 plugin locations based on DAW installations
        /// </summary>
        /// <returns>List of VST3 plugin directory paths</returns>
        List<string> GetVST3PluginLocations();
        
        /// <summary>
        /// Gets a list of all DAW installations on the system
        /// </summary>
        /// <returns>List of DAW installation paths</returns>
        List<AppInstallInfo> GetInstalledDaws();

        /// <summary>
        /// Loads user preferences from the database
        /// </summary>
        /// <returns>User preferences as Settings object</returns>
        Settings LoadPreferences();

        /// <summary>
        /// Logs out the current user by removing login information and refresh token
        /// </summary>
        void Logout();

        /// <summary>
        /// Saves user preferences to the database
        /// </summary>
        /// <param name="settings">User preferences to save</param>
        void SavePreferences(Settings settings);
        
        /// <summary>
        /// Sets the serial number of the connected garroTia device
        /// </summary>
        /// <param name="serialNumber">Device serial number</param>
        void SetGarrotiaSerialNumber(string serialNumber);

        /// <summary>
        /// Updates the settings changed event
        /// </summary>
        void UpdateSettingsChanged();

        /// <summary>
        /// Stores user online status
        /// </summary>
        bool Online { get; set; }

        /// <summary>
        /// Gets the unique identifier of the user.
        /// </summary>
        Guid UserId { get; set; }

        /// <summary>
        /// Event that is triggered when the settings are updated.
        /// </summary>
        event EventHandler<Settings> SettingsChanged;
        /// <summary>
        /// This has the same name and EventHandler&lt;bool&gt; signature as
        /// ICloudSyncService.CloudStatusChanged, so handlers can be shared between them. A class
        /// that implements both interfaces with one event member raises both from a single
        /// invocation. To keep them separate, it needs explicit interface implementations.
        /// </summary>
        event EventHandler<bool> CloudStatusChanged;
    }
}
