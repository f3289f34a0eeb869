using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Infrastructure;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Cubase;

/// <summary>
/// Alone, because every service graph built in this process opens the NODEMIDI ports: this test
/// gives the rtmidi stand-in (librtmidi.so, built beside the tests) ports of its own.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public class MidiPortsCollection;

[Collection(typeof(MidiPortsCollection))]
public class CubaseLinkTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("node-cubase-").FullName;
    private Process? _cubase;

    // The stand-in library reads its ports from the native environment when a port is opened.
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task CubaseServiceConnectsReadsTheDeviceAndGetsTheEchoOfAParameterChange()
    {
        var ports = new Dictionary<string, string>
        {
            ["NODEMIDI_OUT_UDP_PORT"] = FreeUdpPort(),
            ["NODEMIDI_IN_UDP_PORT"] = FreeUdpPort(),
        };
        foreach (var (name, port) in ports) setenv(name, port, 1);
        _cubase = StartCubaseStandIn(ports);

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build();
        NativeDllLoader.EnsureInitialized();
        using var provider = new ServiceCollection().AddNodeServices(configuration).BuildServiceProvider();
        var feedback = Channel.CreateUnbounded<FeedbackMessage>();
        var daw = provider.GetRequiredService<IDawContext>();
        daw.FeedbackParsed += message => feedback.Writer.WriteAsync(message).AsTask();
        try
        {
            // As MainLoopService does when Settings' DAW choice is Cubase: this sends connect.
            daw.SetDawService(provider.GetRequiredService<DawServiceFactory>().GetService(DAW.CUBASE)!);

            var device = (DeviceInfo)(await Next(feedback, FeedbackType.PluginInfo)).Data!;
            Assert.Equal(("Stub Compressor", "Stub Audio", "1.2.0", 0, 1), (device.Name, device.Vendor, device.Version, device.PluginIndex, device.NumPlugins));
            Assert.True(daw.DawIsConnected());

            var ratio = new ParameterMapping { Parameter = new Parameter { Index = 1, Name = "Ratio" }, DeviceValue = new DeviceValue { CurrentValue = 0.8f } };
            await daw.SendParameterChangeAsync(new Profile(), new Plugin(), ratio, 1);

            var echo = (ParameterInfo)(await Next(feedback, FeedbackType.ParameterProcessValueUpdate)).Data!;
            Assert.Equal((1, "Ratio", 0.8f), (echo.Id, echo.Name, echo.Value));
        }
        finally
        {
            ((MidiCommunication)provider.GetRequiredService<ICommunication<MidiSysexAddress>>()).Dispose();
        }
    }

    [Fact]
    public void AMidiPortThatFailedToOpenIsReportedWhenCubaseIsChosen()
    {
        using var provider = ServicesWith(new ListeningMidiPorts("NODEMIDI-Out not found"));
        var daw = provider.GetRequiredService<IDawContext>();
        var errors = new List<(string, string)>();
        daw.ErrorMessageHandler += (s, error) => errors.Add(error);

        // As MainLoopService does when Settings' DAW choice is Cubase; it shows the errors.
        daw.SetDawService(provider.GetRequiredService<DawServiceFactory>().GetService(DAW.CUBASE)!);

        Assert.Contains(("MIDI Initialization Failed", "NODEMIDI-Out not found"), errors);
    }

    [Fact]
    public void CubaseActivityReachesTheContextOnceAndNotAfterSwitchingToAbleton()
    {
        var midi = new ListeningMidiPorts("");
        using var provider = ServicesWith(midi);
        var daw = provider.GetRequiredService<IDawContext>();
        var factory = provider.GetRequiredService<DawServiceFactory>();
        int activity = 0;
        daw.ActivityFromDaw += (s, e) => activity++;

        daw.SetDawService(factory.GetService(DAW.CUBASE)!);
        // A listener that subscribes once the service is set, as a view model may.
        daw.FeedbackParsed += message => Task.CompletedTask;
        midi.Receive(MidiSysexAddress.DevicInfoDone);
        Assert.Equal(1, activity);

        // As MainLoopService does when Settings' DAW choice changes to Ableton.
        daw.SetDawService(factory.GetService(DAW.ABLETONLIVE)!);
        midi.Receive(MidiSysexAddress.DevicInfoDone);
        Assert.Equal(1, activity);
    }

    /// <summary>The program's services with the MIDI link replaced by the test's.</summary>
    private ServiceProvider ServicesWith(ICommunication<MidiSysexAddress> midi)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
        }).Build();
        return new ServiceCollection().AddNodeServices(configuration)
            .AddSingleton(midi).BuildServiceProvider();
    }

    /// <summary>
    /// The MIDI link with no Cubase behind it: the test hands its handler the frames Cubase would
    /// send. With an error it is the link as MidiCommunication leaves it when the rtmidi library or
    /// a port is missing.
    /// </summary>
    private class ListeningMidiPorts(string initializationError) : ICommunication<MidiSysexAddress>
    {
        private Func<MidiSysexAddress, object, Task>? _handler;
        public MidiSysexAddress addressEnum { get; set; }
        public bool InitializationFailed => initializationError != "";
        public string InitializationError => initializationError;
        public Task ListenForMessages(Func<MidiSysexAddress, object, Task> handler)
        {
            _handler = handler;
            return Task.Delay(Timeout.Infinite);
        }
        public Task SendMessage(MidiSysexAddress address, object? message = null) => Task.CompletedTask;
        // As MidiCommunication does, the handler's task is not awaited.
        public void Receive(MidiSysexAddress address) => _handler!(address, "");
    }

    private static async Task<FeedbackMessage> Next(Channel<FeedbackMessage> feedback, FeedbackType type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var message = await feedback.Reader.ReadAsync(timeout.Token);
            if (message.Type == type) return message;
        }
    }

    private static string FreeUdpPort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port.ToString();
    }

    /// <summary>Runs stubs/Cubase (built for this test) with the sample compressor, once it listens.</summary>
    private static Process StartCubaseStandIn(Dictionary<string, string> ports)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "NODE.sln"))) root = root.Parent!;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "Cubase", "bin", configuration, "net10.0", "CubaseStub.dll"));
        start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", "PluginScanner", "samples", "StubCompressor.vst3"));
        foreach (var (name, port) in ports) start.Environment[name] = port;

        var process = Process.Start(start)!;
        while (process.StandardOutput.ReadLine() is { } line && !line.StartsWith("Cubase stand-in:")) { }
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        return process;
    }

    public void Dispose()
    {
        _cubase?.Kill(entireProcessTree: true);
        _cubase?.WaitForExit();
        Directory.Delete(_folder, true);
    }
}
