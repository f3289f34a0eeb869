/*
 * Coordinates the connected device with the DAW, mapping and plugin-scanning services. The
 * constructor subscribes to events from the device communication service, DAW context, plugin
 * scanner and settings service, then applies stored preferences. StartAsync opens the device
 * stream and runs initialisation and the package listener until both end. Each received packet is
 * parsed and dispatched by header: handshakes drive the handshake state and firmware version,
 * while events and image requests go to the mapping service. Status changes are re-raised as this
 * class's events, and DAW error messages are held until an ErrorMessageHandler subscriber exists.
 */
using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.DeviceCommunication;
using NODE.Data;
using Microsoft.EntityFrameworkCore;

namespace NODE.Infrastructure.Services
{
    public class MainLoopService
    {
        private readonly ILoggerService _logger;
        private readonly IDeviceCommunicationService _deviceCommunicationService;
        private readonly IMappingService _mappingService;
        private readonly DawServiceFactory _dawServiceFactory;
        private readonly IDawContext _dawContext;
        private readonly PluginScannerService _pluginScannerService;
        private readonly ISettingsService _settingsService;
        private readonly ISqliteNodeDatabaseService _nodeDatabaseService;
        private EventHandler<(string message, string details)> _errorMessageHandler;
        /// <summary>
        /// Messages queued while nobody was subscribed are replayed to the first handler added,
        /// before it joins the delegate, and are then cleared. Later subscribers see only new
        /// messages.
        /// </summary>
        public event EventHandler<(string message, string details)> ErrorMessageHandler
        {
            add
            {
                if (_waitingErrorMessages.Count > 0)
                {
                    foreach (var message in _waitingErrorMessages)
                        value.Invoke(this, message);
                    _waitingErrorMessages.Clear();
                }
                _errorMessageHandler += value;
            }
            remove { _errorMessageHandler -= value; }
        }
        private readonly string _loggerPrefix = "MAINLOOP";

        public event EventHandler DeviceStatusUpdated;
        public event EventHandler DeviceDisconnected;
        public event EventHandler DawStatusUpdated;
        public event EventHandler CloudServiceStatusUpdated;
        /// <summary>
        /// Filled by HandleErrorMessage only while no error handler is subscribed.
        /// </summary>
        private List<(string message, string details)> _waitingErrorMessages = new List<(string message, string details)>();
        /// <summary>
        /// Guards the one-time firmware version record for each connection. OnDeviceDisconnected
        /// resets it, so the next handshake response is recorded again.
        /// </summary>
        public bool firmwareVersionSet = false;

        public MainLoopService(ILoggerService loggerService, IDeviceCommunicationService deviceCommunicationService, IMappingService mappingService,
            DawServiceFactory dawServiceFactory, IDawContext dawContext, PluginScannerService pluginScannerService, ISettingsService settingsService, ISqliteNodeDatabaseService nodeDatabaseService)
        {
            _logger = loggerService;
            _deviceCommunicationService = deviceCommunicationService;
            _mappingService = mappingService;
            _dawServiceFactory = dawServiceFactory;
            _dawContext = dawContext;
            // DAW context and plugin scanner events are relayed as this service's own status
            // events or as text pages on the device.
            _dawContext.ActivityFromDaw += (sender, args) => DawStatusUpdated?.Invoke(sender, args);
            _dawContext.ErrorMessageHandler += (sender, args) => HandleErrorMessage(args.errorHeader, args.errorMessage);
            _pluginScannerService = pluginScannerService;
            _pluginScannerService.CloudActivity += (sender, args) => CloudServiceStatusUpdated?.Invoke(sender, args);
            _pluginScannerService.InitialScanningStarted += (sender, args) => _deviceCommunicationService.SendTextPageAsync("Scanning for plugins", new LEDStates());
            _pluginScannerService.InitialScanningDone += InitialScanningDone;
            _pluginScannerService.PluginScanTextUpdated += (sender, args) => SendScanningMessageToDevice(args);

            _deviceCommunicationService.DevicePackageReceived += OnDevicePackageReceived;
            _deviceCommunicationService.DeviceDisconnected += OnDeviceDisconnected;
            _settingsService = settingsService;
            _settingsService.SettingsChanged += OnSettingsChanged;
            // At startup the DAW service and LED intensity come from stored preferences. Later
            // changes arrive through OnSettingsChanged.
            _dawContext.SetDawService(_dawServiceFactory.GetService(_settingsService.LoadPreferences().PreferedDAW));
            _mappingService.SetLEDIntensity(_settingsService.LoadPreferences().LedIntensity);
            _nodeDatabaseService = nodeDatabaseService;
        }


        public async Task StartAsync()
        {
            try
            {
                HidStreamWrapper hidStream = await _deviceCommunicationService.GetConnectedDeviceStreamAsync();
                // Device initialisation and the package listener run at the same time on one
                // connection, and the DAW connect message goes out before waiting on either of
                // them.
                Task initTask = _deviceCommunicationService.IntializeDeviceAsync(hidStream);
                Task deviceListenerTask = _deviceCommunicationService.ListenForDevicePackageAsync();

                _dawContext.SendDawConnectMessage();

                // Completes only when both tasks finish. Reaching the stopped log below, whether
                // by return or by a caught exception, means the main loop has ended.
                await Task.WhenAll(initTask, deviceListenerTask);
            }
            catch (Exception ex)
            {
                // Setup failures are logged at Info level without being rethrown, and the method
                // then falls through to the stopped message.
                _logger.Log($"Error during device setup: {ex.Message}", _loggerPrefix);
            }

            _logger.Log($"Main device loop stopped - device disconnected", _loggerPrefix);
        }

        /// <summary>
        /// Async void event handler: the caller cannot catch an exception thrown after an await
        /// here, so the packet's handling catches and logs it.
        /// </summary>
        private async void OnDevicePackageReceived(object? sender, DevicePackageReceivedEventArgs e)
        {

            // Packets that fail to parse are dropped without raising DeviceStatusUpdated.
            var package = UsbPkg.Parse(e.Data, PackageConstans.PAYLOAD_SIZE);
            if (package == null) return;

            try
            {
                switch (package.Header)
                {
                    case PackageType.HANDSHAKE:
                        var handshake = (PkgHandshake)package.Payload;
                        // A REQUEST from the device is answered by setting the handshake state to
                        // RESPONSE. A RESPONSE carries the firmware version.
                        if (handshake.State == HandshakeState.REQUEST)
                        {
                            _deviceCommunicationService.SetHandshakeState(HandshakeState.RESPONSE);
                        }
                        else if (handshake.State == HandshakeState.RESPONSE)
                        {
                            await SetFirmwareVersionFromHandshakePackage(handshake);
                        }
                        break;
                    case PackageType.EVENTS:
                        var eventPkg = (PkgEvents)package.Payload;
                        await _mappingService.HandleDeviceEventsAsync(eventPkg);
                        break;
                    case PackageType.IMAGE_REQUEST:
                        var pkgImage = (PkgImageRequest)package.Payload;
                        await _mappingService.HandleBackgroundImageRequestAsync(pkgImage);
                        break;
                    case PackageType.DEVICE_INFO:
                        var deviceInfo = (PkgDeviceInfo)package.Payload;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error handling device package: {ex.Message}", _loggerPrefix);
            }
            // At the end, outside the switch block
            DeviceStatusUpdated?.Invoke(this, EventArgs.Empty);
        }

        public Profile GetSelectedProfileAndDeviceValues()
        {
            return _mappingService.GetCurrentProfile();
        }

        public async Task SetDeviceInBootModeAsync()
        {
            await _deviceCommunicationService.SetDeviceInBootModeAsync();
        }

        private async void OnSettingsChanged(object? sender, Settings settings)
        {
            // The DAW service is replaced only when the preferred DAW differs from the current
            // one. LED intensity and tuning granularity are reapplied on every settings change.
            if (settings.PreferedDAW != _dawContext.GetCurrentDaw())
            {
                _dawContext.SetDawService(_dawServiceFactory.GetService(settings.PreferedDAW));
            }
            _mappingService.SetLEDIntensity(settings.LedIntensity);
            _mappingService.SetFineTuningGranularity(settings.TuningGranularity);
        }

        private void OnDeviceDisconnected(object? sender, EventArgs e)
        {
            firmwareVersionSet = false;
            DeviceDisconnected?.Invoke(this, EventArgs.Empty);
        }


        private void SendScanningMessageToDevice(string message)
        {
            // Scan progress is shown on the device only during the initial scan and only while no
            // profile is loaded.
            if (_pluginScannerService.IsInitialScanningRunning() && _mappingService.GetCurrentProfile() == null)
                _deviceCommunicationService.SendTextPageAsync(message, new LEDStates());
        }

        private void InitialScanningDone(
            object? sender,
            EventArgs e)
        {
            // If the initial scan ends with no profile and no DAW connected, the device prompts
            // for a DAW and the connect message is sent again.
            if (_mappingService.GetCurrentProfile() == null && !_dawContext.DawIsConnected())
            {
                _deviceCommunicationService.SendTextPageAsync("Open DAW to start working", new LEDStates());
                _dawContext.SendDawConnectMessage();
            }
        }

        private async Task SetFirmwareVersionFromHandshakePackage(PkgHandshake pkgHandshake)
        {
            if (!firmwareVersionSet)
            {
                // Set before the await, so a RESPONSE handled after this point skips the block
                // even while the database write is still running.
                firmwareVersionSet = true;
                // // Extract version components from handshake package
                var majorVersion = pkgHandshake.Major;
                var minorVersion = pkgHandshake.Minor;
                var patchVersion = pkgHandshake.Patch;
                // For example, Major 1, Minor 4 and Patch 0 give "1.4.0".
                var semver = $"{majorVersion}.{minorVersion}.{patchVersion}";

                _logger.Log(
                    $"Firmware version: {semver}", _loggerPrefix);

                await _nodeDatabaseService.UpdateAppVersionAsync(new AppVersionInfo
                {
                    Version = semver,
                    Name = "Garrotia"
                });
            }
        }

        private void HandleErrorMessage(string message, string details)
        {
            // With a subscriber the message goes out at once. Otherwise it waits in
            // _waitingErrorMessages until the add accessor replays it.
            if (_errorMessageHandler != null)
            {
                _errorMessageHandler?.Invoke(this, (message, details));
            }
            else
            {
                _waitingErrorMessages.Add((message, details));
            }
        }
    }
}
