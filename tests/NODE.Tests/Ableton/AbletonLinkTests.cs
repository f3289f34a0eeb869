/*
 * Integration tests that run the program's Ableton support through the real services from
 * AddNodeServices, with databases, settings, the Wine prefix and scratch files all under one
 * temporary folder. Each test builds its own provider with BuildServices and usually stores the
 * sample compressor the way a scan would with StoreScannedPlugin. It then talks OSC to the
 * stubs/Ableton program, writes and rewrites .appc files, or checks that nothing is found without
 * Live. The constructor must redirect XDG_CONFIG_HOME and WINEPREFIX before any service reads
 * them. Dispose undoes all of it, and Until polls asynchronous effects.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.PluginScan;
using NODE.Infrastructure;
using NODE.Infrastructure.DAWCommunication.Protocols;
using NODE.Infrastructure.Helpers;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Ableton;

/// <summary>
/// Alone, because the program's Ableton link takes UDP 7400 (the stand-in 7401), and because these
/// tests point the settings folder and the Wine prefix, where Ableton is looked for, at their own.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public class AbletonPortsCollection;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose wrap every fact, and
/// each one gets a fresh folder.
/// </summary>
[Collection(typeof(AbletonPortsCollection))]
public class AbletonLinkTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("node-ableton-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// redirect. Dispose writes them back, and a null removes the variable again.
    /// </summary>
    private readonly Dictionary<string, string?> _environment = new()
    {
        ["XDG_CONFIG_HOME"] = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"),
        ["WINEPREFIX"] = Environment.GetEnvironmentVariable("WINEPREFIX"),
    };
    /// <summary>
    /// Only the first test starts a process; the other tests leave this null.
    /// </summary>
    private Process? _ableton;

    public AbletonLinkTests()
    {
        // A fresh settings.json (Settings' DAW choice starts on Ableton) and a Wine prefix without Live.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
        // Neither folder has to exist; the appc test creates the Live install under this prefix
        // itself.
        Environment.SetEnvironmentVariable("WINEPREFIX", Path.Combine(_folder, "wine"));
    }

    [Fact]
    public async Task TheDevicesAndParametersAbletonReportsBecomeThePluginAndProfile()
    {
        var services = BuildServices();
        // Knee is discrete with 3 steps at index 4, so the test can follow its value as text.
        var compressor = await StoreScannedPlugin(services, new Parameter { Index = 4, Name = "Knee", Steps = 3, Automatable = true, Discrete = true, UniqueId = "104" });
        var glue = Path.Combine(_folder, "Glue.txt");
        File.WriteAllLines(glue, ["name: Glue Compressor", "version: 12.1", "format: AudioEffect", "parameter: 1 | Threshold | 0 | 0.6 | dB | automatable"]);
        // The sample plug-in is passed first and is the device current at connect, as the
        // assertions below expect; NextDevice(1) later moves to the Glue description.
        _ableton = StartAbletonStandIn(Path.Combine(RepositoryRoot(), "stubs", "PluginScanner", "samples", "StubCompressor.vst3"), glue);

        var osc = (OSCCommunication)services.GetRequiredService<ICommunication<OSCAddress>>();
        // The OSC service binds UDP 7400 when it is built; on failure the message carries its
        // error.
        Assert.False(osc.InitializationFailed, "UDP 7400: " + osc.InitializationError);
        var mapping = services.GetRequiredService<IMappingService>();
        var current = services.GetRequiredService<IPluginProfileService>();
        try
        {
            // As at start: the main loop takes the DAW from Settings and connects.
            services.GetRequiredService<MainLoopService>();
            // Resolving the main loop starts the connection. The wait ends once a mapping shows
            // the value text reported over OSC.
            Assert.True(await Until(() => current.GetCurrentProfile()?.ProfilePages.SelectMany(p => p.ParameterMappings).Any(m => m.DeviceValue.ValueString == "Medium") == true));
            Assert.Equal((compressor.Id, PluginFormat.VST3), (current.GetCurrentPlugin().Id, current.GetCurrentPlugin().Format));
            Assert.True(services.GetRequiredService<IDawContext>().DawIsConnected());

            // Turning the knob sends Knee's new value; Ableton's answer comes back into the mapping.
            var knee = current.GetCurrentProfile().ProfilePages.SelectMany(p => p.ParameterMappings).Single(m => m.Parameter.Name == "Knee");
            // Sends hardware value 2 for Knee's knob; the reply Ableton sends back, not a local
            // change, updates the mapping.
            await mapping.MapHardwareToDawAsync(knee.DeviceIndex, 2);
            Assert.True(await Until(() => knee.DeviceValue.ValueString == "Soft"));

            // Ableton's own device: stored as a new plug-in with a profile of what it reported.
            await services.GetRequiredService<IDawContext>().NextDevice(1);
            Assert.True(await Until(() => current.GetCurrentPlugin()?.Name == "Glue Compressor" && current.GetCurrentProfile()?.Name == "Default"));
            var plugin = current.GetCurrentPlugin();
            Assert.Equal(("Glue Compressor", "Ableton", PluginFormat.ABLETON_INTERNAL), (plugin.Name, plugin.Vendor, plugin.Format));
            Profile? stored = null;
            // The stored profile may lag behind the current one, so the database is polled too;
            // the lambda keeps the last result in stored.
            Assert.True(await Until(async () => (stored = await services.GetRequiredService<ISqliteNodeDatabaseService>().GetDefaultProfileWithParametersForPlugin(plugin.Id)) != null));
            // A continuous parameter of a DAW-native device sits on a knob (0-11), not a soft button.
            Assert.Contains(stored!.ProfilePages.SelectMany(p => p.ParameterMappings), m => m.Parameter.Name == "Threshold" && m.DeviceIndex < 12);
        }
        finally
        {
            // Disposing in finally frees UDP 7400 for the next test even when an assertion fails.
            osc.Dispose();
        }
    }

    [Fact]
    public async Task TheAppcFileIsWrittenIntoTheUserLibraryAndAChangedOneIsListedForOverwrite()
    {
        // Ableton counts as installed where AppLocator looks for it on Linux, in the Wine prefix.
        var live = Directory.CreateDirectory(Path.Combine(_folder, "wine", "drive_c", "ProgramData", "Ableton", "Live 12 Suite", "Program"));
        File.WriteAllText(Path.Combine(live.FullName, "Ableton Live 12 Suite.exe"), "");
        // The Parent of Defaults is the User Library folder, which becomes the preference.
        var library = Directory.CreateDirectory(Path.Combine(_folder, "User Library", "Defaults")).Parent!.FullName;

        var services = BuildServices();
        var settings = services.GetRequiredService<ISettingsService>();
        var preferences = settings.LoadPreferences();
        preferences.AbletonUserFolderLocation = library;
        // Saved before the creator runs, since it reads the library location from the preferences.
        settings.SavePreferences(preferences);
        var plugin = await StoreScannedPlugin(services,
            new Parameter { Index = 0, Name = "Threshold", Automatable = true, UniqueId = "100" },
            new Parameter { Index = 1, Name = "Ratio", Automatable = true, UniqueId = "101" });
        // The row the scanner adds for a plug-in whose parameters Live would not all show.
        await services.GetRequiredService<ISqliteNodeDatabaseService>().CreateConfigurationFileAsync(
            new ConfigurationFile { PluginId = plugin.Id, Type = ConfigurationFileType.AbletonLiveAPPC, Status = ConfigurationFileStatus.Pending });
        // Cast to the concrete class to reach its event; the count checks how many files were kept
        // rather than written.
        var creator = (ConfigurationFileCreatorService)services.GetRequiredService<IConfigurationFileCreatorService>();
        var notWritten = 0;
        creator.ConfigurationFileCouldNotBeCreatedEvent += (s, e) => notWritten++;

        await creator.CreateConfigurationFiles();
        // The path follows the format folder, vendor and plug-in name under the library's Plug-In
        // Configurations.
        var appc = Path.Combine(library, "Defaults", "Plug-In Configurations", "VST3s", "Stub Audio", "Stub Compressor", "default.appc");
        using (var written = JsonDocument.Parse(File.ReadAllText(appc)))
        {
            Assert.Equal(AppDataHelper.GetAppVersion(), written.RootElement.GetProperty("NODE-version").GetString());
            // The written ids are the parameters' UniqueId values, "100" and "101", in index
            // order.
            Assert.Equal([100, 101], written.RootElement.GetProperty("Groups")[0].GetProperty("Parameters").EnumerateArray().Select(p => p.GetProperty("Id").GetInt32()));
        }

        // The user's own file is kept when Settings' Recreate requeues it, and offered for overwrite.
        File.WriteAllText(appc, """{ "Groups": [] }""");
        await creator.RecreateAllFilesOfType(ConfigurationFileType.AbletonLiveAPPC);
        await creator.CreateConfigurationFiles();
        // Only the changed file is kept, so exactly one not-written event.
        Assert.Equal(1, notWritten);
        Assert.Equal("""{ "Groups": [] }""", File.ReadAllText(appc));
        Assert.Equal([appc], await creator.GetConfigurationFilesThatNeedsToBeOverwritten());

        // Overwriting the listed file writes the generated content and clears it from the list.
        await creator.OverwriteConfigurationFiles([appc]);
        Assert.Contains("NODE-version", File.ReadAllText(appc));
        Assert.Empty(await creator.GetConfigurationFilesThatNeedsToBeOverwritten());
    }

    [Fact]
    public void PayloadFreeMessagesWithATrailingSpaceReachTheirAddress()
    {
        // A trailing space after the address still parses, with an empty string as the payload.
        Assert.Equal((OSCAddress.Device_info_done, (object)""), OSCCommunication.ParseMessage("/device_info_done "));
        Assert.Equal((OSCAddress.Disconnect, (object)""), OSCCommunication.ParseMessage("/disconnect "));
    }

    [Fact]
    public void WithoutLiveDatabasesOrAUserLibraryNothingIsFoundAndNoRemoteScriptIsQueued()
    {
        var services = BuildServices();
        var settings = services.GetRequiredService<ISettingsService>();
        var preferences = settings.LoadPreferences();
        // This folder is never created, so the search and the setup below find nothing.
        preferences.AbletonUserFolderLocation = Path.Combine(_folder, "moved User Library");
        settings.SavePreferences(preferences);
        var osc = (OSCCommunication)services.GetRequiredService<ICommunication<OSCAddress>>();
        try
        {
            Assert.Empty(services.GetRequiredService<AbletonAssistanceService>().FindValidAbletonDatabases());

            services.GetServices<IDawService>().OfType<AbletonService>().Single().SetupRemoteScript();
            // No AbletonRemoteScriptsFile row may be added when there is nowhere to put the
            // script.
            Assert.Empty(services.GetRequiredService<ISqliteNodeDatabaseService>().GetConfigurationFilesByType(ConfigurationFileType.AbletonRemoteScriptsFile));
        }
        finally
        {
            osc.Dispose();
        }
    }

    private IServiceProvider BuildServices()
    {
        // Every path points into the test's folder, so no test touches the user's real databases.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_folder, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_folder, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build();
        return new ServiceCollection().AddNodeServices(configuration).BuildServiceProvider();
    }

    /// <summary>The sample compressor, stored with its default profile as a scan stores it.</summary>
    private static async Task<Plugin> StoreScannedPlugin(IServiceProvider services, params Parameter[] parameters)
    {
        var plugin = new PluginScanData
        {
            PluginPath = "/plugins/StubCompressor.vst3", Name = "Stub Compressor", Vendor = "Stub Audio", Version = "1.2.0",
            Category = "Fx|Dynamics", Type = "Fx", Format = "VST3", Identifier = "5354554243304D5053544542", Parameters = [.. parameters],
        }.ToPlugin();
        // One default profile whose pages come from the same parameters, owned by the default
        // guid.
        plugin.Profiles = [new Profile { Name = "Default", IsDefault = true, OwnerId = GuidHelper.DefaultGuid(), ProfilePages = DefaultProfileLayoutService.CreatePages([.. parameters]) }];
        await services.GetRequiredService<ISqliteNodeDatabaseService>().CreatePluginAsync(plugin);
        return plugin;
    }

    /// <summary>
    /// Wraps a synchronous check so both overloads share one polling loop.
    /// </summary>
    private static Task<bool> Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    private static async Task<bool> Until(Func<Task<bool>> condition)
    {
        // The condition is checked before each wait. With 50 ms steps the loop gives up when
        // waited reaches 20050, after 401 delays of about 20 seconds.
        for (var waited = 0; !await condition(); waited += 50)
        {
            if (waited > 20000) return false;
            await Task.Delay(50);
        }
        return true;
    }

    private static string RepositoryRoot()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "NODE.sln"))) root = root.Parent!;
        return root.FullName;
    }

    /// <summary>Runs stubs/Ableton (built for these tests) with the given devices, once it listens.</summary>
    private static Process StartAbletonStandIn(params string[] devices)
    {
        // The test binaries sit in bin/<configuration>/<framework>, so the parent folder's name,
        // such as Debug, selects the matching build of the stub.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(RepositoryRoot(), "stubs", "Ableton", "bin", configuration, "net10.0", "Ableton.dll"));
        foreach (var device in devices) start.ArgumentList.Add(device);

        var process = Process.Start(start)!;
        // Blocks until the ready line is read; if the process exits first, ReadLine returns null
        // and the loop ends.
        while (process.StandardOutput.ReadLine() is { } line && !line.StartsWith("Ableton stand-in listening")) { }
        // Keeps draining output in the background, unawaited, so a full pipe cannot stall the
        // process.
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        return process;
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits for it, so nothing holds the folder when it is
        // deleted below.
        _ableton?.Kill(entireProcessTree: true);
        _ableton?.WaitForExit();
        foreach (var (name, value) in _environment) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_folder, true);
    }
}
