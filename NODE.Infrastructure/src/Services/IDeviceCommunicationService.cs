using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.DeviceCommunication;


namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Contract for talking to the hardware over HID. The calls build on each other:
    /// GetConnectedDeviceStreamAsync opens the stream, and IntializeDeviceAsync must then be given
    /// that same wrapper. IsInitialized reports true only once both the host and the HID stream are
    /// set, so callers should check it before sending pages or updates. Sending a page clears the
    /// dial before drawing, so a partial update should use SendParameterUpdateAsync or
    /// SendParameterUpdatesAsync rather than a full page. With forceRefresh true, the plugin
    /// configuration is rebuilt even when it already exists. For SendClearPageWithTextAsync, a
    /// backgroundImageId of 0 removes the background image instead of naming one. That id is a uint
    /// there, while image requests take an int, so convert with care at the boundary. Received
    /// packages and disconnects arrive through events, so subscribe before
    /// ListenForDevicePackageAsync starts.
    /// </summary>
    public interface IDeviceCommunicationService
    {
        /// <summary>
        /// Event that is triggered when a device package is received.
        /// Subscribers can use this event to handle the data.
        /// </summary>
        event EventHandler<DevicePackageReceivedEventArgs> DevicePackageReceived;

        /// <summary>
        /// Event that is triggered when the device is disconnected.
        /// </summary>
        event EventHandler DeviceDisconnected;

        /// <summary>
        /// Opens the HidStream connection to the device
        /// </summary>
        Task<HidStreamWrapper> GetConnectedDeviceStreamAsync();

        /// <summary>
        /// Initializes the device using the given HidStream
        /// </summary>
        Task IntializeDeviceAsync(HidStreamWrapper hidStream);

        /// <summary>
        /// Sets the device to boot mode
        /// </summary>
        Task SetDeviceInBootModeAsync();

        /// <summary>
        /// Checks if there is a connection to the device
        /// </summary>
        /// <returns>True if Host and HidStream is not null</returns>
        bool IsInitialized();

        /// <summary>
        /// Listens for incoming device packages and processes them
        /// </summary>
        Task ListenForDevicePackageAsync();

        /// <summary>
        /// Changes the handshake state to the specified state.
        /// </summary>
        /// <param name="state">New HandshakeState</param>
        void SetHandshakeState(HandshakeState state);

        /// <summary>
        /// Sends a parameter update to the device
        /// </summary>
        /// <param name="parameterMapping">The parameter Mapping</param>
        /// <param name="plugin">The plugin</param>
        /// <param name="profile">The profile</param>
        /// <param name="ledStates">The LED state</param>
        /// <param name="infoSelectorStates">The InfoSelector state</param>
        Task SendParameterUpdateAsync(IParameterMapping parameterMapping, Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates);

        /// <summary>
        /// Sends a list of parameter mappings to the device
        /// </summary>
        /// <param name="parameterMappings">Parameter Mappings</param>
        /// <param name="plugin">The plugin</param>
        /// <param name="profile">The profile</param>
        /// <param name="ledStates">The LED state</param>
        /// <param name="infoSelectorStates">The InfoSelector state</param>
        Task SendParameterUpdatesAsync(List<IParameterMapping> parameterMappings, Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates);

        /// <summary>
        /// Sends the current plugin and profile (page) to the dial, clears the dial first
        /// </summary>
        /// <param name="plugin">The plugin</param>
        /// <param name="profile">The profile</param>
        /// <param name="ledStates">The LED state</param>
        /// <param name="infoSelectorStates">The InfoSelector state</param>
        /// <param name="forceRefresh">Indicates whether to recreate the plugin configuration even if it already exists</param>
        Task SendPageAsync(Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates, IDawContext dawContext, bool forceRefresh = false);

        /// <summary>
        /// Sends a clear page with a text message in the middle
        /// </summary>
        /// <param name="text">The text to send</param>
        /// <param name="backgroundImageId">The ID of the background image, 0 clears the background image</param>
        Task SendClearPageWithTextAsync(string text, LEDStates ledStates, InfoSelectorStates infoSelectorStates, IDawContext dawContext, uint backgroundImageId = 0);

        /// <summary>
        /// Sends a text page with the specified text
        /// </summary>
        /// <param name="text">The text to send</param>
        Task SendTextPageAsync(string text, LEDStates ledStates);

        /// <summary>
        /// Sends a request for a background image to the device
        /// </summary>
        /// <param name="imageId">The ID of the requested image</param>
        Task SendBackgroundImageRequestAsync(int imageId);

        /// <summary>
        /// Sends a background image to the device
        /// </summary>
        Task SendBackgroundImageAsync(BackgroundImage image);
    }
}
