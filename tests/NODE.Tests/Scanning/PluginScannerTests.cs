/*
 * Tests the plug-in scanning pipeline end to end. Each test copies sample bundles into a plugin
 * folder inside a temp home, points HOME, XDG_CONFIG_HOME and PATH at that home and the scanner's
 * build folder, builds the app's service container from in-memory configuration, and waits for the
 * scanner's initial pass before checking the node and scanner databases. Environment values are
 * recorded on first change so Dispose can restore them, dispose the provider and delete the temp
 * home. The tests cover a good bundle, a failed scan and its rescan reaching the Plugins view
 * model, a crashing scanner, a screenshot under heavy standard output, and loading the default
 * background.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Desktop;
using NODE.Desktop.ViewModels;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Scanning;

/// <summary>Runs alone: the scanner tests point HOME, XDG_CONFIG_HOME and PATH at their own folders.</summary>
[CollectionDefinition(nameof(ScannerCollection), DisableParallelization = true)]
public class ScannerCollection;

/// <summary>
/// PluginScannerService scans copies of the sample bundles of stubs/PluginScanner with the stand-in
/// scanner, which the test project builds (ProjectReference) and which the service starts as
/// PluginScanner.exe from PATH. Settings, log and the default ~/.vst3 folder live in a temp home.
/// </summary>
[Collection(nameof(ScannerCollection))]
public class PluginScannerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp home when it is constructed, and Dispose deletes it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("node-scanner-").FullName;
    /// <summary>
    /// Maps each changed variable to the value it had before the test, or null when it was unset,
    /// and Dispose writes these back.
    /// </summary>
    private readonly Dictionary<string, string?> _environment = new();
    private ServiceProvider? _provider;

    private string PluginFolder => Path.Combine(_home, "plugins");

    // The test runs from tests/NODE.Tests/bin/<configuration>/<framework>; the stand-in builds to
    // the same bin/<configuration>/<framework> under stubs/PluginScanner.
    private static readonly DirectoryInfo Output = new(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Walks five levels up from the output folder (framework, configuration, bin, NODE.Tests,
    /// tests) to the repository root, then descends into stubs/PluginScanner.
    /// </summary>
    private static readonly string StandIn = Path.Combine(Output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "PluginScanner");

    private void SetEnvironment(string name, string value)
    {
        // TryAdd keeps only the first recorded value, so setting PATH twice in one test still
        // restores the PATH from before the test rather than the already prefixed one.
        _environment.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private async Task<(PluginScannerService Scanner, ISqliteNodeDatabaseService Database)> ScanAsync(params string[] samples)
    {
        SetEnvironment("HOME", _home);
        SetEnvironment("XDG_CONFIG_HOME", Path.Combine(_home, ".config"));
        // Prefixes PATH with stubs/PluginScanner/bin/<configuration>/<framework>, reusing Output's
        // own folder names, so PluginScanner.exe is found there before any other entry on PATH.
        SetEnvironment("PATH", Path.Combine(StandIn, "bin", Output.Parent.Name, Output.Name) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Every file under each named sample is copied with its path relative to samples kept, so
        // StubCompressor.vst3 lands as plugins/StubCompressor.vst3/... and File.Copy throws if the
        // same sample is named twice.
        foreach (var file in samples.SelectMany(s => Directory.GetFiles(Path.Combine(StandIn, "samples", s), "*", SearchOption.AllDirectories)))
        {
            var copy = Path.Combine(PluginFolder, Path.GetRelativePath(Path.Combine(StandIn, "samples"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        // Both databases sit in the temp home, so each test starts with empty databases.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Databases:NodeDatabase"] = Path.Combine(_home, "node.db"),
            ["Databases:ScannerDatabase"] = Path.Combine(_home, "scanner.db"),
            ["ApiSettings:WebAPI"] = "http://127.0.0.1:5080/",
        }).Build();
        // The cast keeps the concrete provider so Dispose can dispose it.
        _provider = (ServiceProvider)Program.ConfigureServices(configuration);
        var settingsService = _provider.GetRequiredService<ISettingsService>();
        var settings = settingsService.LoadPreferences();
        // The saved preferences list only the temp plugin folder, and they are saved before the
        // scanner loop starts, so the scan sees just the copied samples.
        settings.PluginFolders = [PluginFolder];
        settingsService.SavePreferences(settings);

        var scanner = _provider.GetRequiredService<PluginScannerService>();
        var done = new TaskCompletionSource();
        // The handler is attached before the loop starts so the event cannot be missed, and
        // TrySetResult tolerates it firing more than once.
        scanner.InitialScanningDone += (s, e) => done.TrySetResult();
        // Started from the thread pool, as MainWindowViewModel.OnStartupAsync does.
        await Task.Run(scanner.StartScannerLoop);
        // WaitAsync throws TimeoutException after 60 seconds, which fails the test instead of
        // letting it hang.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return (scanner, _provider.GetRequiredService<ISqliteNodeDatabaseService>());
    }

    [Fact]
    public async Task ScannedBundleEndsInTheDatabaseWithItsParametersAndDefaultProfile()
    {
        var (_, database) = await ScanAsync("StubCompressor.vst3");

        var plugin = Assert.Single(await database.GetPluginsByPath(Path.Combine(PluginFolder, "StubCompressor.vst3")));
        Assert.Equal(("Stub Compressor", "Stub Audio", "1.2.0", PluginFormat.VST3, PluginType.Effect, false),
            (plugin.Name, plugin.Vendor, plugin.Version, plugin.Format, plugin.Type, plugin.ScanningFailed));
        var parameters = (await database.GetParametersFromPlugin(plugin.Id)).OrderBy(p => p.Index).ToList();
        Assert.Equal(10, parameters.Count);
        // After ordering by Index, parameters[4] is the fifth parameter; there are ten parameters
        // but nine mappings below.
        Assert.Equal(("Knee", 3, true), (parameters[4].Name, parameters[4].Steps, parameters[4].Automatable));

        // The desktop and the device read DeviceIndex 0-11 as knobs and 12-23 as buttons.
        var mappings = (await database.GetDefaultProfileWithParametersForPlugin(plugin.Id))!.ProfilePages.Single().ParameterMappings;
        Assert.Equal(["Threshold", "Ratio", "Attack", "Release", "Knee", "Makeup Gain", "Mix", "Sidechain Filter", "Bypass"],
            mappings.OrderBy(m => m.DeviceIndex).Select(m => m.Parameter.Name));
        // Each mapping must be a knob exactly when its DeviceIndex is below 12, and must not be a
        // knob otherwise.
        Assert.All(mappings, m => Assert.Equal(m.ControlType == ControlType.Knob, m.DeviceIndex < 12));
    }

    /// <summary>
    /// AvaloniaFact runs the test on the Avalonia headless dispatcher, so PluginsViewModel can be
    /// resolved and used there.
    /// </summary>
    [AvaloniaFact]
    public async Task BrokenBundleEndsAsFailedScanAndRescanFailedRetriesIt()
    {
        var (scanner, database) = await ScanAsync("BrokenPlugin.vst3");
        var bundle = Path.Combine(PluginFolder, "BrokenPlugin.vst3");

        var failed = Assert.Single(await database.GetPluginsByPath(bundle));
        Assert.True(failed.ScanningFailed);
        Assert.Contains("steps 'lots'", failed.ScanningErrorMessage);
        var queue = _provider!.GetRequiredService<IScannerDatabaseService>();
        Assert.Equal(ScanStatus.ParsedWithError, (await queue.GetPluginScanJobByPath(bundle))!.Status);
        // The Plugins tab shows the failed card once its Failed toggle is on (the view then filters).
        var plugins = _provider.GetRequiredService<PluginsViewModel>();
        plugins.ShowFailedPlugins = true;
        // Polls up to 100 times at 50 ms, about 5 seconds, calling FilterChanged each round
        // because the cards may load after the toggle is set.
        for (var i = 0; i < 100 && plugins.FilteredPlugins.Count == 0; i++)
        {
            await Task.Delay(50);
            plugins.FilterChanged();
        }
        Assert.True(Assert.Single(plugins.FilteredPlugins).FailedPlugin);

        var description = Path.Combine(bundle, "Contents", "Resources", "plugin.txt");
        // Replacing "lots" with "0" and appending a vendor line makes the description parse on the
        // rescan.
        File.WriteAllText(description, File.ReadAllText(description).Replace("lots", "0") + "vendor: Stub Audio\n");
        await scanner.RescanFailedPlugins();
        // Waits up to 300 × 100 ms, about 30 seconds, for the job to reach Parsed; on timeout the
        // loop simply ends and the asserts below report the failure.
        for (var i = 0; i < 300 && (await queue.GetPluginScanJobByPath(bundle))!.Status != ScanStatus.Parsed; i++)
        {
            await Task.Delay(100);
        }

        var plugin = Assert.Single(await database.GetPluginsByPath(bundle));
        Assert.Equal(("Broken Plugin", false), (plugin.Name, plugin.ScanningFailed));
        // The Plugins tab reloads its card when the rescanned plug-in is stored.
        for (var i = 0; i < 100 && plugins.FilteredPlugins.Single().FailedPlugin; i++)
        {
            await Task.Delay(50);
        }
        Assert.Equal(("Broken Plugin", false), (plugins.FilteredPlugins.Single().Name, plugins.FilteredPlugins.Single().FailedPlugin));
    }

    [Fact]
    public async Task ScannerThatCrashesOnTheLastBundleStillEndsTheScanWithAFailedEntry()
    {
        var (_, database) = await ScanAsync("CrashingPlugin.vst3");

        var failed = Assert.Single(await database.GetPluginsByPath(Path.Combine(PluginFolder, "CrashingPlugin.vst3")));
        // The error message carries the scanner process's exit code, here 3.
        Assert.Equal((true, "Scanner process exited with code: 3"), (failed.ScanningFailed, failed.ScanningErrorMessage));
    }

    [Fact]
    public async Task ScreenshotEndsWhenTheScannerWritesMuchToStandardOutput()
    {
        var (scanner, database) = await ScanAsync("StubCompressor.vst3");
        var plugin = Assert.Single(await database.GetPluginsByPath(Path.Combine(PluginFolder, "StubCompressor.vst3")));

        // A scanner that writes more to standard output than a pipe holds, then draws the screenshot.
        var chatty = Path.Combine(_home, "chatty", "PluginScanner.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(chatty)!);
        // The script writes 1,000,000 zero bytes to standard output and then execs the built
        // scanner with the same arguments, so the screenshot only completes within 30 seconds if
        // that output is read while the process runs.
        File.WriteAllText(chatty, $"#!/bin/sh\nhead -c 1000000 /dev/zero\nexec '{Path.Combine(StandIn, "bin", Output.Parent!.Name, Output.Name, "PluginScanner.exe")}' \"$@\"\n");
        // The script needs execute permission to be started from PATH, which this Unix file-mode
        // call grants.
        File.SetUnixFileMode(chatty, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended after the scan, so only the screenshot run finds the script ahead of the real
        // scanner.
        SetEnvironment("PATH", Path.GetDirectoryName(chatty) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Assert.True(await scanner.CreateScreenshot(plugin.Id).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.NotNull(await database.GetImageAsync(plugin.Id));
    }

    [Fact]
    public void DefaultBackgroundLoadsWhateverTheWorkingDirectory()
    {
        var workingDirectory = Environment.CurrentDirectory;
        // Moving the working directory to the temp home means an image looked up relative to the
        // working directory would not be found; finally restores the directory even if the assert
        // fails.
        Environment.CurrentDirectory = _home;
        try
        {
            using var background = new BackgroundImageGeneratorService().GetBackgroundImage();
            Assert.True(background.Width > 0);
        }
        finally
        {
            Environment.CurrentDirectory = workingDirectory;
        }
    }

    public void Dispose()
    {
        // The provider is disposed before the environment is restored and the folder is deleted.
        _provider?.Dispose();
        foreach (var (name, value) in _environment)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        // The stopped scanner's loops may still log a last line into the temp home.
        for (var attempt = 0; Directory.Exists(_home); attempt++)
        {
            try
            {
                Directory.Delete(_home, true);
            }
            catch (IOException) when (attempt < 10)
            {
                // Deletion is retried after an IOException up to ten times, 100 ms apart; on the
                // eleventh failure the filter no longer matches and the exception propagates.
                Thread.Sleep(100);
            }
        }
    }
}
