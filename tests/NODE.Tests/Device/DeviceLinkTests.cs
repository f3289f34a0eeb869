/*
 * Runs the real main loop and mapping service against a separate device process over loopback TCP,
 * while FakeAbleton takes the DAW link's place in the container. Each test first calls StartAsync,
 * which stores a scanned plugin with its default profile, starts the device process and starts the
 * main loop. The test then feeds DAW datagrams through FakeAbleton.Receive and device commands
 * through the process's standard input. It checks results in three places: lines the process
 * prints (through Expect), main-loop status events, and messages the program sent to FakeAbleton.
 * The reads give up after 20 seconds, so a lost message fails the test instead of hanging it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.Ableton;
using NODE.Core.Models.PluginScan;
using NODE.Infrastructure;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Infrastructure.Helpers;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Device;

/// <summary>
/// MainLoopService and MappingService over the real GarrotiaCommunicationService, connected to the
/// Garrotia stand-in (stubs/GarrotiaDevice) through the GarrotiaDeviceAddress setting. The DAW side
/// is a fake Ableton link registered over the real one.
/// </summary>
public class DeviceLinkTests : IDisposable
{
    /// <summary>
    /// Holds both databases and the plugin path stored by StartAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("node-device-").FullName;
    /// <summary>
    /// Filled by the background reader in StartDeviceStandIn. Expect consumes lines and discards
    /// any it skips, so Expect calls must follow the order in which the device prints.
    /// </summary>
    private readonly Channel<string> _deviceOutput = Channel.CreateUnbounded<string>();
    /// <summary>
    /// One item per DeviceStatusUpdated event. The value carries nothing, and only the number of
    /// items matters.
    /// </summary>
    private readonly Channel<bool> _deviceStatusUpdates = Channel.CreateUnbounded<bool>();
    /// <summary>
    /// Registered over the real DAW link in StartAsync, so the program sends to this object and its
    /// handler receives what this object passes on.
    /// </summary>
    private readonly FakeAbleton _daw = new();
    /// <summary>
    /// Set in StartAsync. Dispose kills it together with its children.
    /// </summary>
    private Process? _device;
    // Not disposed: PluginScannerService.Dispose disposes semaphores that all its instances share.
    private ServiceProvider? _provider;

    [Fact]
    public async Task TheDevicesHandshakeIsAnsweredAndItsDeviceInfoFrameIsRead()
    {
        // Expect matches a line's start and skips everything before it, so these three lines must
        // appear in this order.
        await StartAsync();

        await Expect("-> HANDSHAKE REQUEST");
        await Expect("<- HANDSHAKE RESPONSE");
        await Expect("-> HANDSHAKE RESPONSE firmware 1.0.0");

        // A command written to the device process. The loop below waits for three status events.
        await _device!.StandardInput.WriteLineAsync("info Garrotia");
        // The main loop reports each frame it has read: REQUEST, RESPONSE and DEVICE_INFO.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The loop ends as soon as the third event arrives. If that takes longer than 20 s,
        // ReadAsync throws OperationCanceledException and the test fails.
        for (int frame = 0; frame < 3; frame++)
        {
            await _deviceStatusUpdates.Reader.ReadAsync(timeout.Token);
        }
    }

    [Fact]
    public async Task APageIsSentAfterAPluginIsSelectedAndAKnobTurnChangesItsParameter()
    {
        await StartAsync();
        await Expect("-> HANDSHAKE RESPONSE firmware 1.0.0");

        // After the parameter list ends, the program sets up the first page on the device.
        await SelectStubCompressor();

        // These lines arrive in this order. Knob 0 carries Knee at the DAW's current value of 0.5.
        await Expect("<- PAGE_SETUP knobs [0]");
        await Expect("<- TEXT \"Page 1\"");
        await Expect("<- POSI knob 0 at 1/2 (0.5) \"Knee\"");

        // After this line the program sends Knee to the DAW with id 1, the id the DAW gave it in
        // SelectStubCompressor, rather than its scanned Index 0.
        await _device!.StandardInput.WriteLineAsync("knob 0 1");
        // NextSent passes over messages sent to other addresses, such as the preset request.
        var change = await _daw.NextSent<AbletonParameterInfoSimple>(OSCAddress.Parameter_info_simple);
        Assert.Equal((1, "Knee", 1f), (change.id, change.name, change.value));
    }

    [Fact]
    public async Task ATapOnTheRightEncoderThenATurnMovesThroughThePresetListAndTheDeviceShowsTheName()
    {
        await StartAsync();
        await Expect("-> HANDSHAKE RESPONSE firmware 1.0.0");
        await SelectStubCompressor();
        // Selecting the plugin makes the program ask the DAW for presets. The request is consumed
        // here before it is answered.
        await _daw.NextSent<object?>(OSCAddress.Get_presets);
        // Answered twice, as when Live reports the device twice at connect.
        for (var answer = 0; answer < 2; answer++)
        {
            // Ids 0 and 1 arrive twice. If the duplicates were listed, two detents from index 0
            // would reach index 2, a second Default. The expected id 1 requires a two-entry list
            // with the move stopped at its end.
            await _daw.Receive("""/preset_info {"id":0,"name":"Default"}""");
            await _daw.Receive("""/preset_info {"id":1,"name":"Heavy"}""");
        }

        // Two detents from the first preset stop at the last of the two.
        await _device!.StandardInput.WriteLineAsync("press 13");
        // The tap is a press and release of control 13. The turn that follows is on the same
        // control, by 2 detents.
        await _device.StandardInput.WriteLineAsync("release 13");
        await _device.StandardInput.WriteLineAsync("encoder 13 2");

        // Set_preset carries the chosen preset's id as an int.
        Assert.Equal(1, await _daw.NextSent<int>(OSCAddress.Set_preset));
        // The device then shows the chosen preset's name.
        await Expect("<- TEXT \"Heavy\"");
    }

    [Fact]
    public async Task ADefaultProfileChangedInTheProfilesTabIsLoadedWhenThePluginIsSelectedAgain()
    {
        await StartAsync();
        // Both are taken from the same provider the main loop runs on, so they share its caches
        // and its database.
        var mapping = _provider!.GetRequiredService<IMappingService>();
        var database = _provider.GetRequiredService<ISqliteNodeDatabaseService>();
        // Selected, left and selected again, the plug-in and its profile are in the caches.
        await SelectStubCompressor();
        // This sends only a device_info for an unscanned plugin, which changes the current device
        // without sending any parameter messages.
        await SelectAnotherDevice();
        await SelectStubCompressor();
        // The profile loaded from the store is the built-in default. Its PluginId ties the user
        // profile created below to the same plugin.
        var builtIn = mapping.GetCurrentProfile();

        // As the Profiles tab does: a user profile is stored and made the default, and the main
        // window hands it to the mapping service.
        var mine = new Profile { PluginId = builtIn.PluginId, Name = "User profile", IsUserProfile = true, ProfileType = ProfileType.USER, ProfilePages = [new ProfilePage { PageName = "Mine" }] };
        // The profile must be stored, which gives it an Id, before SetDefaultProfile can mark it.
        await database.CreateProfileAsync(mine);
        await database.SetDefaultProfile(mine);
        // The profile is read back with its parameters and handed over, so the mapping service's
        // cached entry for this plugin is the one checked after the next selection.
        await mapping.UpdateProfileData((await database.GetDefaultProfileWithParametersForPlugin(builtIn.PluginId))!);
        await SelectAnotherDevice();
        await SelectStubCompressor();

        // Selecting the plugin again must give the user profile's Id, not the built-in one held
        // from the first selection.
        Assert.Equal(mine.Id, mapping.GetCurrentProfile().Id);
    }

    [Fact]
    public async Task DeviceOnReportedAgainUpdatesTheMappingItCreatedInsteadOfAddingAnother()
    {
        await StartAsync();
        await SelectStubCompressor();
        // Device On (id 0) is reported again, now with value 0 where SelectStubCompressor sent 1.
        await _daw.Receive("""/parameter_info {"id":0,"name":"Device On","min":0,"max":1,"value":0,"value_str":"Off","enabled":true,"quantized":true}""");

        // Device On is not among the scanned parameters, which hold only Knee, so any mapping for
        // it is one the program added.
        var deviceOn = _provider!.GetRequiredService<IMappingService>().GetCurrentProfile().ProfilePages
            .SelectMany(page => page.ParameterMappings).Where(mapping => mapping.Parameter.Name == "Device On");
        // Assert.Single fails on a second Device On mapping. The one that remains must hold the
        // latest value, 0.
        Assert.Equal(0f, Assert.Single(deviceOn).DeviceValue.CurrentValue);
    }

    [Fact]
    public async Task ValueFeedbackBeforeAnyPluginIsSelectedIsDropped()
    {
        await StartAsync();
        var mapping = _provider!.GetRequiredService<IMappingService>();

        // As Cubase reports a value and its text, here before any plug-in was selected.
        await mapping.ProcessFeedbackAsync(new FeedbackMessage { Type = FeedbackType.ParameterProcessValueUpdate, Data = new ParameterInfo { Id = 1, Name = "Knee", Value = 0.5f } });
        // The display text for the same parameter id follows its value, with still no plugin
        // selected.
        await mapping.ProcessFeedbackAsync(new FeedbackMessage { Type = FeedbackType.ParameterDisplayValueUpdate, Data = new ParameterInfo { Id = 1, Name = "Knee", DisplayValue = "Medium" } });
        // Device On feedback is treated the same way as Knee's.
        await mapping.ProcessFeedbackAsync(new FeedbackMessage { Type = FeedbackType.ParameterProcessValueUpdate, Data = new ParameterInfo { Id = 0, Name = "Device On", Value = 1f } });

        // The three calls must return without creating a profile, so there is still no current
        // profile.
        Assert.Null(mapping.GetCurrentProfile());
    }

    private async Task SelectStubCompressor()
    {
        // Reports device 0 of 2 as "Stub Compressor" with 2 parameters, the same name and version
        // StartAsync stored.
        await _daw.Receive("""/device_info {"class_name":"Stub Compressor","version":"1.2.0","format":"VST","num_parameters":2,"device_id":0,"n_devices":2}""");
        // Device On and Knee follow with their DAW ids 0 and 1. Knee's 0.5 is the value the device
        // shows on the first page.
        await _daw.Receive("""/parameter_info {"id":0,"name":"Device On","min":0,"max":1,"value":1,"value_str":"On","enabled":true,"quantized":true}""");
        await _daw.Receive("""/parameter_info {"id":1,"name":"Knee","min":0,"max":1,"value":0.5,"value_str":"Medium","enabled":true,"quantized":false}""");
        // Marks the end of the parameter list. The page setup awaited by the tests follows this
        // message.
        await _daw.Receive("/send_parameters_done {}");
    }

    /// <summary>A second device on the track, a plug-in that was never scanned.</summary>
    private Task SelectAnotherDevice() =>
        _daw.Receive("""/device_info {"class_name":"Unscanned Delay","version":"1.0.0","format":"VST","num_parameters":1,"device_id":1,"n_devices":2}""");

    /// <summary>
    /// Stores the sample compressor as scanned (its Knee parameter), starts the stand-in device and
    /// the main loop.
    /// </summary>
    private async Task StartAsync()
    {
        // The same address goes into the program's GarrotiaDeviceAddress setting and onto the
        // device process's command line.
        var address = new IPEndPoint(IPAddress.Loopback, FreeTcpPort()).ToString();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
            ["GarrotiaDeviceAddress"] = address,
        }).Build();
        // The later registration of _daw wins when ICommunication<OSCAddress> is resolved, so all
        // DAW traffic goes to FakeAbleton.
        _provider = new ServiceCollection().AddNodeServices(configuration)
            .AddSingleton<ICommunication<OSCAddress>>(_daw)
            .BuildServiceProvider();

        // Stored as PluginScannerService stores a scan, with its default profile.
        var plugin = new PluginScanData
        {
            PluginPath = Path.Combine(_folder, "StubCompressor.vst3"),
            Name = "Stub Compressor", Vendor = "Stub Audio", Version = "1.2.0", Category = "Fx|Dynamics", Type = "Fx",
            Format = "VST3", Identifier = "5354554243304D5053544542",
            Parameters = [new Parameter { Index = 0, Name = "Knee", Steps = 3, Automatable = true, Discrete = true, UniqueId = "104" }],
        }.ToPlugin();
        // IsDefault and the DefaultGuid owner mark this as the built-in default. Its pages come
        // from DefaultProfileLayoutService, which puts Knee on knob 0, as the page lines in the
        // tests show.
        plugin.Profiles = [new Profile { Name = "Default", IsDefault = true, OwnerId = GuidHelper.DefaultGuid(), ProfilePages = DefaultProfileLayoutService.CreatePages(plugin.Parameters.ToList()) }];
        await _provider.GetRequiredService<ISqliteNodeDatabaseService>().CreatePluginAsync(plugin);

        // The plugin is stored first, and StartDeviceStandIn returns only once the process reports
        // that it listens, before the main loop starts.
        _device = StartDeviceStandIn(address);
        var mainLoop = _provider.GetRequiredService<MainLoopService>();
        // Settings' DAW choice lives in the user's settings.json: Ableton is chosen here as a
        // change of that choice would.
        var dawContext = _provider.GetRequiredService<IDawContext>();
        // The DAW is switched only when the choice read from settings is not already the one
        // needed.
        if (dawContext.GetCurrentDaw() != DAW.ABLETONLIVE)
        {
            dawContext.SetDawService(_provider.GetRequiredService<DawServiceFactory>().GetService(DAW.ABLETONLIVE)!);
        }
        // The handler is subscribed before the loop starts, so frames read early are counted too.
        mainLoop.DeviceStatusUpdated += (s, e) => _deviceStatusUpdates.Writer.TryWrite(true);
        // Not awaited, because the loop keeps running for the rest of the test.
        _ = mainLoop.StartAsync();
    }

    private async Task Expect(string line)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Lines read before the match are dropped. After 20 s, ReadAsync throws
        // OperationCanceledException.
        while (!(await _deviceOutput.Reader.ReadAsync(timeout.Token)).StartsWith(line)) { }
    }

    private static int FreeTcpPort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped again at
        // once, so only the number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs stubs/GarrotiaDevice (built for this test) once it listens; its lines go to _deviceOutput.</summary>
    private Process StartDeviceStandIn(string address)
    {
        // The walk climbs from the test's output folder up to the folder that holds NODE.sln.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "NODE.sln"))) root = root.Parent!;
        // The output folder's parent names the build configuration. For an output of
        // bin/Debug/net10.0/ this gives "Debug", so the device process is run from the same
        // configuration.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "GarrotiaDevice", "bin", configuration, "net10.0", "GarrotiaDevice.dll"));
        start.ArgumentList.Add(address);

        var process = Process.Start(start)!;
        // Synchronous reads block until the listening line appears. Anything printed before it is
        // discarded.
        while (process.StandardOutput.ReadLine() is { } line && !line.StartsWith("Garrotia stand-in listening")) { }
        // From then on, a background task forwards each output line to _deviceOutput until the
        // stream ends.
        _ = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line) _deviceOutput.Writer.TryWrite(line);
        });
        return process;
    }

    public void Dispose()
    {
        // The process and its children are killed, and WaitForExit lets them end before the folder
        // is deleted.
        _device?.Kill(entireProcessTree: true);
        _device?.WaitForExit();
        Directory.Delete(_folder, true);
    }

    /// <summary>Ableton's side of the link: records what the program sends and hands it Ableton's datagrams.</summary>
    private class FakeAbleton : ICommunication<OSCAddress>
    {
        /// <summary>
        /// Completes when the main loop calls ListenForMessages, and Receive waits on it.
        /// RunContinuationsAsynchronously keeps the waiting Receive from running inline on the main
        /// loop's thread inside TrySetResult.
        /// </summary>
        private readonly TaskCompletionSource<Func<OSCAddress, object, Task>> _handler = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Records every send, in order, for NextSent.
        /// </summary>
        private readonly Channel<(OSCAddress address, object? message)> _sent = Channel.CreateUnbounded<(OSCAddress, object?)>();

        public OSCAddress addressEnum { get; set; }
        public bool InitializationFailed => false;
        public string InitializationError => string.Empty;

        /// <summary>
        /// Hands the handler over and returns a task that never ends, standing for a listen loop
        /// that keeps running.
        /// </summary>
        public Task ListenForMessages(Func<OSCAddress, object, Task> handler)
        {
            _handler.TrySetResult(handler);
            return Task.Delay(Timeout.Infinite);
        }

        public Task SendMessage(OSCAddress address, object? message = null) => _sent.Writer.WriteAsync((address, message)).AsTask();

        public async Task Receive(string datagram)
        {
            // The datagram text is parsed with the program's own OSC parser, as a real datagram
            // would be.
            var (address, parsed) = OSCCommunication.ParseMessage(datagram);
            // Waits up to 20 s for the main loop to start listening, then awaits the handler's
            // whole processing, so the next step sees its effects.
            await (await _handler.Task.WaitAsync(TimeSpan.FromSeconds(20)))(address, parsed);
        }

        public async Task<T> NextSent<T>(OSCAddress address)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            while (true)
            {
                // Sends to other addresses are read and dropped, so a later NextSent cannot see
                // them.
                var sent = await _sent.Reader.ReadAsync(timeout.Token);
                if (sent.address == address) return (T)sent.message!;
            }
        }
    }
}
