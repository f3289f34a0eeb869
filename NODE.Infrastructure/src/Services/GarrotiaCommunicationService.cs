using System.Net.Sockets;
using System.Text;
using HidSharp;
using Microsoft.Extensions.Configuration;
using NODE.Core.Entities;
using NODE.Core.Entities.Communication;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure.DeviceCommunication;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Talks to the Garrotia over USB HID (VID 0x3847, PID 0x0100) with HidSharp, or, when the
    /// GarrotiaDeviceAddress configuration value (appsettings.json, or the environment variable
    /// NODE_GarrotiaDeviceAddress) holds "host:port", to a stand-in device over TCP. Every frame
    /// is a PackageType byte plus a 32-byte payload built by UsbPkg.
    ///
    /// What the host sends:
    /// - HANDSHAKE: INIT when the link opens, the state set through SetHandshakeState, DFU for boot
    ///   mode.
    /// - A page: PAGE_SETUP (clears the dial; KnobState has bit i set for each mapped knob i), then
    ///   the plugin configuration (TYPE with knob and button behaviours and knob steps, ENC_CONF1 for
    ///   knobs 0-7 and ENC_CONF2 for knobs 8-11) when it differs from the last one sent or a
    ///   refresh is forced, then IMAGE_REQUEST naming the background image (0 = none), LED_STATE,
    ///   TEXT with the page name (or the track or preset name while an info selector is on), and
    ///   one POSI per mapped control.
    /// - A text page: PAGE_SETUP with no knobs, IMAGE_REQUEST, LED_STATE and TEXT.
    /// - Parameter updates: one POSI per mapping and LED_STATE.
    /// - A background image: IMAGE_START with the number of 1 KiB chunks, then the image bytes in
    ///   IMAGE_DATA frames of 32 bytes, the last one zero padded.
    /// POSI carries the control index (knobs 0-11, buttons 12-23), the value as a fraction of the
    /// parameter's range and the parameter's short name. LED_STATE carries the LED values followed
    /// by the left and right info selector states.
    /// </summary>
    public class GarrotiaCommunicationService : IDeviceCommunicationService
    {
        private const int DeviceSearchIntervalMs = 1000;
        private const int ImageChunkSize = 1024;
        private const int PositionNameMaxBytes = PackageConstans.PAYLOAD_SIZE - 8;
        private const int NumberOfControls = GarrotiaDeviceInfo.NumberOfKnobs + GarrotiaDeviceInfo.NumberOfSoftButtons;

        private readonly ILoggerService _logger;
        private readonly ISettingsService _settingsService;
        private readonly IConfiguration _configuration;
        private readonly string _loggerPrefix = "DEVICE";
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        private HidDevice? _hidDevice;
        private TcpClient? _tcpClient;
        private HidStreamWrapper? _hidStream;
        /// <summary>
        /// The configuration frames last sent, so an unchanged configuration is not sent again.
        /// Cleared when the link opens and on every handshake, since the device then starts blank.
        /// </summary>
        private byte[]? _lastConfiguration;

        public event EventHandler<DevicePackageReceivedEventArgs> DevicePackageReceived;
        public event EventHandler DeviceDisconnected;

        public GarrotiaCommunicationService(ILoggerService loggerService, ISettingsService settingsService, IConfiguration configuration)
        {
            _logger = loggerService;
            _settingsService = settingsService;
            _configuration = configuration;
        }

        /// <summary>
        /// Waits until a device can be opened, checking once a second.
        /// </summary>
        public async Task<HidStreamWrapper> GetConnectedDeviceStreamAsync()
        {
            _logger.Log("Waiting for Garrotia device", _loggerPrefix);
            while (true)
            {
                string? address = _configuration["GarrotiaDeviceAddress"];
                try
                {
                    HidStreamWrapper? stream = string.IsNullOrWhiteSpace(address)
                        ? OpenHidDevice()
                        : await ConnectStandInDeviceAsync(address.Trim());
                    if (stream != null)
                    {
                        return stream;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"No device yet: {ex.Message}", _loggerPrefix);
                }

                await Task.Delay(DeviceSearchIntervalMs);
            }
        }

        private HidStreamWrapper? OpenHidDevice()
        {
            foreach (HidDevice device in DeviceList.Local.GetHidDevices(GarrotiaDeviceInfo.VendorId, GarrotiaDeviceInfo.ProductId))
            {
                if (!device.TryOpen(out HidStream hidStream))
                {
                    continue;
                }

                hidStream.ReadTimeout = Timeout.Infinite;
                _hidDevice = device;
                _logger.Log($"Garrotia connected: {device.DevicePath}", _loggerPrefix);

                try
                {
                    _settingsService.SetGarrotiaSerialNumber(device.GetSerialNumber());
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Could not read the device serial number: {ex.Message}", _loggerPrefix);
                }

                return new HidStreamWrapper(hidStream, device.GetMaxInputReportLength(), device.GetMaxOutputReportLength());
            }

            return null;
        }

        private async Task<HidStreamWrapper?> ConnectStandInDeviceAsync(string address)
        {
            int separator = address.LastIndexOf(':');
            string host = address[..separator];
            int port = int.Parse(address[(separator + 1)..]);

            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(host, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                return null;
            }

            _tcpClient = client;
            _logger.Log($"Connected to stand-in device at {address}", _loggerPrefix);
            return new HidStreamWrapper(client.GetStream());
        }

        public async Task IntializeDeviceAsync(HidStreamWrapper hidStream)
        {
            _hidStream = hidStream;
            _lastConfiguration = null;
            await SendPackagesAsync(new[] { BuildHandshakePackage(HandshakeState.INIT) });
        }

        public async Task SetDeviceInBootModeAsync()
        {
            _logger.Log("Setting device in boot mode", _loggerPrefix);
            await SendPackagesAsync(new[] { BuildHandshakePackage(HandshakeState.DFU) });
        }

        public bool IsInitialized()
        {
            return (_hidDevice != null || _tcpClient != null) && _hidStream != null;
        }

        /// <summary>
        /// Raises DevicePackageReceived for every frame until the link breaks, then closes it and
        /// raises DeviceDisconnected.
        /// </summary>
        public async Task ListenForDevicePackageAsync()
        {
            HidStreamWrapper? stream = _hidStream;
            if (stream == null)
            {
                return;
            }

            try
            {
                while (true)
                {
                    byte[] frame = await stream.ReadFrameAsync();
                    DevicePackageReceived?.Invoke(this, new DevicePackageReceivedEventArgs(frame));
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"Device link closed: {ex.Message}", _loggerPrefix);
            }

            CloseConnection(stream);
            DeviceDisconnected?.Invoke(this, EventArgs.Empty);
        }

        private void CloseConnection(HidStreamWrapper stream)
        {
            _hidStream = null;
            _hidDevice = null;
            _tcpClient?.Dispose();
            _tcpClient = null;
            _lastConfiguration = null;
            stream.Dispose();
        }

        public void SetHandshakeState(HandshakeState state)
        {
            _lastConfiguration = null;
            _ = SendPackagesAsync(new[] { BuildHandshakePackage(state) });
        }

        public Task SendParameterUpdateAsync(IParameterMapping parameterMapping, Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates)
        {
            return SendParameterUpdatesAsync(new List<IParameterMapping> { parameterMapping }, plugin, profile, ledStates, infoSelectorStates);
        }

        public async Task SendParameterUpdatesAsync(List<IParameterMapping> parameterMappings, Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates)
        {
            if (!IsInitialized())
            {
                return;
            }

            List<IParameterMapping> mappingsOnDevice = parameterMappings.Where(IsOnDevice).ToList();
            List<UsbPkg> packages = mappingsOnDevice.Select(BuildPositionPackage).ToList();
            packages.Add(BuildLedStatePackage(ledStates, infoSelectorStates));
            await SendPackagesAsync(packages);
            mappingsOnDevice.ForEach(m => m.DeviceValueDirty = false);
        }

        public async Task SendPageAsync(Plugin plugin, Profile profile, LEDStates ledStates, InfoSelectorStates infoSelectorStates, IDawContext dawContext, bool forceRefresh = false)
        {
            if (!IsInitialized() || plugin == null || profile?.ProfilePages == null)
            {
                return;
            }

            ProfilePage? page = profile.ProfilePages.FirstOrDefault(p => p.PageIndex == profile.currentPageIndex);
            if (page == null)
            {
                return;
            }

            List<IParameterMapping> mappingsOnDevice = page.ParameterMappings.Cast<IParameterMapping>().Where(IsOnDevice).ToList();

            ushort knobState = 0;
            foreach (IParameterMapping mapping in mappingsOnDevice.Where(m => m.DeviceIndex < GarrotiaDeviceInfo.NumberOfKnobs))
            {
                knobState |= (ushort)(1 << mapping.DeviceIndex);
            }

            List<UsbPkg> packages = new List<UsbPkg> { UsbPkg.Build(PackageType.PAGE_SETUP, new PkgPageSetup { KnobState = knobState }) };

            List<UsbPkg> configuration = BuildConfigurationPackages(mappingsOnDevice);
            byte[] configurationBytes = configuration.SelectMany(p => p.ToBytes(PackageConstans.PAYLOAD_SIZE)).ToArray();
            if (forceRefresh || _lastConfiguration == null || !_lastConfiguration.SequenceEqual(configurationBytes))
            {
                packages.AddRange(configuration);
                _lastConfiguration = configurationBytes;
            }

            packages.Add(BuildImageRequestPackage(plugin.BackgroundImageId));
            packages.Add(BuildLedStatePackage(ledStates, infoSelectorStates));
            packages.Add(BuildTextPackage(GetInfoSelectorText(infoSelectorStates, dawContext) ?? page.PageName));
            packages.AddRange(mappingsOnDevice.Select(BuildPositionPackage));

            await SendPackagesAsync(packages);
            mappingsOnDevice.ForEach(m => m.DeviceValueDirty = false);
        }

        public async Task SendClearPageWithTextAsync(string text, LEDStates ledStates, InfoSelectorStates infoSelectorStates, IDawContext dawContext, uint backgroundImageId = 0)
        {
            if (!IsInitialized())
            {
                return;
            }

            await SendPackagesAsync(new[]
            {
                UsbPkg.Build(PackageType.PAGE_SETUP, new PkgPageSetup()),
                BuildImageRequestPackage(backgroundImageId),
                BuildLedStatePackage(ledStates, infoSelectorStates),
                BuildTextPackage(GetInfoSelectorText(infoSelectorStates, dawContext) ?? text)
            });
        }

        public async Task SendTextPageAsync(string text, LEDStates ledStates)
        {
            if (!IsInitialized())
            {
                return;
            }

            await SendPackagesAsync(new[]
            {
                UsbPkg.Build(PackageType.PAGE_SETUP, new PkgPageSetup()),
                BuildImageRequestPackage(0),
                BuildLedStatePackage(ledStates, new InfoSelectorStates { LeftState = InfoSelector.Off, RightState = InfoSelector.Off }),
                BuildTextPackage(text)
            });
        }

        public async Task SendBackgroundImageRequestAsync(int imageId)
        {
            if (!IsInitialized() || imageId < 0)
            {
                return;
            }

            await SendPackagesAsync(new[] { BuildImageRequestPackage((uint)imageId) });
        }

        /// <summary>
        /// Sent one chunk at a time, so other frames can go out between chunks of a large image.
        /// </summary>
        public async Task SendBackgroundImageAsync(BackgroundImage image)
        {
            if (!IsInitialized() || image?.ImageData == null)
            {
                return;
            }

            byte[] data = image.ImageData;
            int chunks = (data.Length + ImageChunkSize - 1) / ImageChunkSize;
            if (chunks > byte.MaxValue)
            {
                _logger.LogError($"Background image {image.Id} is too large for the device ({data.Length} bytes)", _loggerPrefix);
                return;
            }

            _logger.LogDebug($"Sending background image {image.Id} ({data.Length} bytes)", _loggerPrefix);
            await SendPackagesAsync(new[] { UsbPkg.Build(PackageType.IMAGE_START, new PkgImageStart { Chunks = (byte)chunks }) });

            for (int chunkStart = 0; chunkStart < data.Length; chunkStart += ImageChunkSize)
            {
                List<UsbPkg> packages = new List<UsbPkg>();
                int chunkEnd = Math.Min(chunkStart + ImageChunkSize, data.Length);
                for (int offset = chunkStart; offset < chunkEnd; offset += PackageConstans.PAYLOAD_SIZE)
                {
                    packages.Add(UsbPkg.Build(PackageType.IMAGE_DATA, new PkgImageData { Bytes = data[offset..Math.Min(offset + PackageConstans.PAYLOAD_SIZE, chunkEnd)] }));
                }
                await SendPackagesAsync(packages);
            }
        }

        /// <summary>
        /// Writes the frames in order while holding the write lock, so frames of different callers
        /// never interleave. A failed write is logged; the reader notices a lost device.
        /// </summary>
        private async Task SendPackagesAsync(IEnumerable<UsbPkg> packages)
        {
            HidStreamWrapper? stream = _hidStream;
            if (stream == null)
            {
                return;
            }

            await _writeLock.WaitAsync();
            try
            {
                foreach (UsbPkg package in packages)
                {
                    await stream.WriteFrameAsync(package.ToBytes(PackageConstans.PAYLOAD_SIZE));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to send to device: {ex.Message}", _loggerPrefix);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private static bool IsOnDevice(IParameterMapping parameterMapping)
        {
            return parameterMapping.DeviceIndex >= 0 && parameterMapping.DeviceIndex < NumberOfControls;
        }

        private List<UsbPkg> BuildConfigurationPackages(List<IParameterMapping> mappingsOnDevice)
        {
            PkgType pkgType = new PkgType();
            foreach (IParameterMapping mapping in mappingsOnDevice)
            {
                if (mapping.DeviceIndex < GarrotiaDeviceInfo.NumberOfKnobs)
                {
                    pkgType.SetKnobBehaviorTypeAtIndex(mapping.DeviceIndex, mapping.ControlBehaviorType);
                    pkgType.ParamterSteps[mapping.DeviceIndex] = mapping.Steps;
                }
                else
                {
                    pkgType.SetButtonControlBehaviorTypeAtIndex(mapping.DeviceIndex - GarrotiaDeviceInfo.NumberOfKnobs, mapping.ControlBehaviorType);
                }
            }

            FineTuningGranularity granularity = _settingsService.LoadPreferences().TuningGranularity;
            return new List<UsbPkg>
            {
                UsbPkg.Build(PackageType.TYPE, pkgType),
                UsbPkg.Build(PackageType.ENC_CONF1, BuildKnobConf(mappingsOnDevice, 0, granularity)),
                UsbPkg.Build(PackageType.ENC_CONF2, BuildKnobConf(mappingsOnDevice, 8, granularity))
            };
        }

        /// <summary>
        /// Configures the knobs from firstKnob on: State is -1 for a knob without a parameter, 1
        /// for a knob in fine tuning and 0 otherwise; Resolution is the fine tuning step count.
        /// </summary>
        private static PkgKnobConf BuildKnobConf(List<IParameterMapping> mappingsOnDevice, int firstKnob, FineTuningGranularity granularity)
        {
            PkgKnobConf knobConf = new PkgKnobConf
            {
                ResolutionIndex = firstKnob,
                Granularity = (int)granularity,
                Resolution = GarrotiaDeviceInfo.FineTuneNumberOfKnobSteps
            };

            for (int i = 0; i < knobConf.State.Length; i++)
            {
                int knob = firstKnob + i;
                IParameterMapping? mapping = knob < GarrotiaDeviceInfo.NumberOfKnobs ? mappingsOnDevice.FirstOrDefault(m => m.DeviceIndex == knob) : null;
                knobConf.State[i] = mapping == null ? (sbyte)-1 : mapping.FineTuning ? (sbyte)1 : (sbyte)0;
            }

            return knobConf;
        }

        private static UsbPkg BuildPositionPackage(IParameterMapping parameterMapping)
        {
            DeviceValue? deviceValue = parameterMapping.DeviceValue;
            float value = 0;
            if (deviceValue != null && deviceValue.MaxValue != deviceValue.MinValue)
            {
                value = Math.Clamp((deviceValue.CurrentValue - deviceValue.MinValue) / (deviceValue.MaxValue - deviceValue.MinValue), 0f, 1f);
            }

            return UsbPkg.Build(PackageType.POSI, new PkgPosition
            {
                ParameterId = parameterMapping.DeviceIndex,
                Value = value,
                Name = GetShortName(parameterMapping.Parameter),
                DisplayValue = deviceValue?.ValueString ?? string.Empty
            });
        }

        /// <summary>
        /// Names longer than the device shows use the parameter's alternate name when it has one,
        /// and are then cut to MaxParameterNameLength characters.
        /// </summary>
        private static string GetShortName(Parameter? parameter)
        {
            string name = parameter?.Name ?? string.Empty;
            if (name.Length > GarrotiaDeviceInfo.MaxParameterNameLength && !string.IsNullOrEmpty(parameter?.AlternateName))
            {
                name = parameter.AlternateName;
            }
            if (name.Length > GarrotiaDeviceInfo.MaxParameterNameLength)
            {
                name = name[..GarrotiaDeviceInfo.MaxParameterNameLength];
            }
            return Encoding.UTF8.GetString(TruncateUtf8(name, PositionNameMaxBytes));
        }

        /// <summary>
        /// While the left info selector is on, the track name is shown; while the right one is on,
        /// the current preset name. Null otherwise.
        /// </summary>
        private static string? GetInfoSelectorText(InfoSelectorStates infoSelectorStates, IDawContext dawContext)
        {
            if (infoSelectorStates == null || dawContext == null)
            {
                return null;
            }

            if (infoSelectorStates.LeftState == InfoSelector.On)
            {
                return dawContext.GetCurrentTrackInfo()?.Name;
            }

            if (infoSelectorStates.RightState == InfoSelector.On)
            {
                List<PresetInfo> presets = dawContext.GetCurrentPresetInfoList();
                int presetIndex = dawContext.GetCurrentPresetIndex();
                return presets != null && presetIndex >= 0 && presetIndex < presets.Count ? presets[presetIndex].Name : null;
            }

            return null;
        }

        private static UsbPkg BuildHandshakePackage(HandshakeState state)
        {
            return UsbPkg.Build(PackageType.HANDSHAKE, new PkgHandshake { State = state });
        }

        private static UsbPkg BuildImageRequestPackage(uint imageId)
        {
            return UsbPkg.Build(PackageType.IMAGE_REQUEST, new PkgImageRequest { ImgId = imageId });
        }

        private static UsbPkg BuildLedStatePackage(LEDStates ledStates, InfoSelectorStates infoSelectorStates)
        {
            List<byte> payload = new List<byte>(ledStates?.values ?? Array.Empty<byte>())
            {
                (byte)(infoSelectorStates?.LeftState ?? InfoSelector.Off),
                (byte)(infoSelectorStates?.RightState ?? InfoSelector.Off)
            };
            return UsbPkg.Build(PackageType.LED_STATE, payload);
        }

        private static UsbPkg BuildTextPackage(string text)
        {
            return UsbPkg.Build(PackageType.TEXT, TruncateUtf8(text ?? string.Empty, PackageConstans.PAYLOAD_SIZE).ToList());
        }

        /// <summary>
        /// UTF-8 bytes of the text, cut to at most maxBytes without splitting a character.
        /// </summary>
        private static byte[] TruncateUtf8(string text, int maxBytes)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length <= maxBytes)
            {
                return bytes;
            }

            int length = maxBytes;
            while (length > 0 && (bytes[length] & 0xC0) == 0x80)
            {
                length--;
            }
            return bytes[..length];
        }
    }
}
