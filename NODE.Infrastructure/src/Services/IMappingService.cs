using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Contract linking hardware controls to the music software in both directions. Device events
    /// and image requests come in from the hardware. MapHardwareToDawAsync takes the raw control
    /// value as a ushort, so it holds 0 to 65535. DAW feedback goes the other way through
    /// ProcessFeedbackAsync. ProfileDataChanged carries the plugin and profile together as a tuple,
    /// so a handler always gets a matching pair. ParameterMappingChanged reports a single mapping.
    /// UpdatePluginData redraws the background only when backgroundShouldUpdate is true, which
    /// avoids re-sending the image when the background has not changed. LED intensity and fine
    /// tuning granularity are set synchronously.
    /// </summary>
    public interface IMappingService
    {
        /// <summary>
        /// Handles a device event and calls the corresponding method by the EventType
        /// </summary>
        /// <param name="pkgEvents">The device event</param>
        Task HandleDeviceEventsAsync(PkgEvents pkgEvents);
        
        /// <summary>
        /// Retrieves the image from the image storage service and sends it to the device.
        /// </summary>
        /// <param name="pkgImageRequest">The image request package</param>
        Task HandleBackgroundImageRequestAsync(PkgImageRequest pkgImageRequest);

        /// <summary>
        /// Maps a hardware control (sensor, selector, button) input to a DAW control and sends it to the DAW.
        /// </summary>
        /// <param name="hardwareControlId">The hardware control id</param>
        /// <param name="value">The value of the control</param>
        Task MapHardwareToDawAsync(int hardwareControlId, ushort value);

        /// <summary>
        /// Sends a DAW command to the DAW context
        /// </summary>
        /// <param name="commandType">The type of the DAW command</param>
        Task SendDawCommandAsync(DawCommandType commandType);

        /// <summary>
        /// Processes DAW feedback and sends it to the device.
        /// </summary>
        /// <param name="feedbackMessage">The feedback message from the DAW</param>
        Task ProcessFeedbackAsync(FeedbackMessage feedbackMessage);

        /// <summary>
        /// Updates the mapping for a profile
        /// </summary>
        /// <param name="profile">The profile to update mappings for</param>
        Task UpdateMappingForProfileAsync(Profile profile);

        /// <summary>
        /// Retrieves the current profile
        /// </summary>
        /// <returns>The current profile</returns>
        Profile GetCurrentProfile();

        /// <summary>
        /// Event that is triggered when the profile data changes
        /// </summary>
        event EventHandler<(Plugin plugin, Profile profile)> ProfileDataChanged;

        /// <summary>
        /// Event that is triggered when a parameter mapping changes
        /// </summary>
        event EventHandler<IParameterMapping> ParameterMappingChanged;

        /// <summary>
        /// Updates a plugin with the provided data
        /// </summary>
        /// <param name="plugin">The plugin</param>
        /// <param name="backgroundShouldUpdate">Defines whether the background image should be updated</param>
        Task UpdatePluginData(Plugin plugin, bool backgroundShouldUpdate);

        /// <summary>
        /// Updates a profile with the provided data
        /// </summary>
        /// <param name="profile">The profile</param>
        Task UpdateProfileData(Profile profile);

        /// <summary>
        /// Sets the LED intensity for the device
        /// </summary>
        void SetLEDIntensity(LEDIntensity intensity);
        
        /// <summary>
        /// Sets the fine tuning granularity for the device
        /// </summary>
        void SetFineTuningGranularity(FineTuningGranularity granularity);
    }
}
