/*
 * Runs the cloud sync loops against a WebApiStandIn process that is handed a temporary profiles
 * folder, using the program's own service graph. The first test moves a stored plug-in through
 * SyncUncheckedPlugins to Pending, then through SyncPendingPlugins to FullySynced, and checks the
 * profile that comes back. The second test checks that a plug-in with no sync status row does not
 * stop its image from being marked Checked. Both loops run until they are cancelled, so WaitFor
 * polls the database for each result.
 */
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.Authentication;
using NODE.Core.Models.Web.DTO;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Cloud;

public class CloudSyncServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own profiles folder and its
    /// own web process.
    /// </summary>
    private readonly string _profiles = Directory.CreateTempSubdirectory("node-profiles-").FullName;
    private readonly WebApiStandIn _standIn;

    public CloudSyncServiceTests()
    {
        // Its ParameterUniqueId "101" is the UniqueId the first test gives Ratio through $"10{i}",
        // and the last assertions look for Ratio on DeviceIndex 2.
        File.WriteAllText(Path.Combine(_profiles, "comp.json"), """
            { "PluginName": "Comp", "PluginVendor": "Stub Audio", "PluginVersion": "1.2.0", "PluginFormat": "VST3",
              "ProfileName": "Cloud Comp", "ProfileType": "AI", "Pages": [ { "PageName": "Main", "ParameterMappings": [
                { "DeviceIndex": 2, "ControlType": "Knob", "ControlBehaviorType": "Continuous", "MinValue": 0, "MaxValue": 1,
                  "ParameterIndex": 1, "ParameterName": "Ratio", "ParameterUniqueId": "101" } ] } ] }
            """);
        _standIn = new WebApiStandIn("--ProfilesFolder", _profiles);
    }

    [Fact]
    public async Task UploadsAStoredPluginAndAppliesTheMetadataTheServiceReturns()
    {
        using var services = _standIn.Services();
        var database = services.GetRequiredService<ISqliteNodeDatabaseService>();
        var plugin = new Plugin
        {
            Name = "Comp", Vendor = "Stub Audio", Version = "1.2.0", BundleName = "Comp.vst3", Format = PluginFormat.VST3, Type = PluginType.Effect,
            Parameters = new[] { "Threshold", "Ratio" }.Select((name, i) => new Parameter { Index = i, Name = name, UniqueId = $"10{i}", Automatable = true }).ToList()
        };
        await database.CreatePluginAsync(plugin);
        await database.CreatePluginSyncStatusAsync(new PluginSyncStatus { PluginId = plugin.Id });
        await services.GetRequiredService<IWebAuthenticationService>().CreateUserAsync(new RegisterModel { Email = "ada@example.com", Password = "secret-123" });
        services.GetRequiredService<ISettingsService>().Online = true;
        var cloudSync = services.GetRequiredService<ICloudSyncService>();
        using var stop = new CancellationTokenSource();

        // The program runs both loops side by side; the second takes up what the first uploaded.
        _ = Task.Run(() => cloudSync.SyncUncheckedPlugins(stop.Token));
        // The second loop starts only after the row reaches Pending, which keeps the two stages
        // apart, so this Guid is the one the first loop wrote.
        var uploaded = await WaitFor(() => database.GetPluginSyncStatusAsync(plugin.Id), s => s.Status == SyncStatusEnum.Pending);
        _ = Task.Run(() => cloudSync.SyncPendingPlugins(stop.Token));
        var synced = await WaitFor(() => database.GetPluginSyncStatusAsync(plugin.Id), s => s.Status == SyncStatusEnum.FullySynced);
        stop.Cancel();

        // The cloud id is 1 because this web process is new and has stored only this plug-in. The
        // equal Guid shows the second loop kept the row the first loop wrote.
        Assert.Equal((1, uploaded.Guid), (synced.CloudPluginId, synced.Guid));
        var profile = await database.GetProfileByCloudIdForPlugin(1, plugin.Id);
        Assert.Equal(("Cloud Comp", ProfileType.AI), (profile!.Name, profile.ProfileType));
        var mapping = Assert.Single(Assert.Single(profile.ProfilePages).ParameterMappings);
        Assert.Equal(("Ratio", 2), (mapping.Parameter.Name, mapping.DeviceIndex));
    }

    [Fact]
    public async Task AKnownPluginWithoutASyncStatusRowDoesNotStopTheImageUploads()
    {
        using var services = _standIn.Services();
        var database = services.GetRequiredService<ISqliteNodeDatabaseService>();
        await services.GetRequiredService<IWebAuthenticationService>().CreateUserAsync(new RegisterModel { Email = "ada@example.com", Password = "secret-123" });
        services.GetRequiredService<ISettingsService>().Online = true;
        // The cloud holds the plug-in, but it is stored here without a sync status row.
        var known = new Plugin { Name = "Comp", Vendor = "Stub Audio", Version = "1.2.0", BundleName = "Comp.vst3", Format = PluginFormat.VST3 };
        await database.CreatePluginAsync(known);
        // Puts the same plug-in straight onto the web service, so the cloud already knows it when
        // the loop checks it.
        await services.GetRequiredService<IWebPluginsService>().UploadPlugin(new PluginDTO { Name = "Comp", Vendor = "Stub Audio", Version = "1.2.0", BundleName = "Comp.vst3", PluginFormat = PluginFormat.VST3, Parameters = new() });
        await database.UpdateImageAsync(new Image { PluginId = known.Id, ImageData = new byte[] { 1 }, SyncStatus = SyncStatus.NotChecked });
        using var stop = new CancellationTokenSource();

        _ = Task.Run(() => services.GetRequiredService<ICloudSyncService>().SyncUncheckedPlugins(stop.Token));
        // The test passes once the image turns Checked, and WaitFor throws if it never does.
        await WaitFor(() => database.GetImageAsync(known.Id), i => i.SyncStatus == SyncStatus.Checked);
        stop.Cancel();
    }

    private static async Task<T> WaitFor<T>(Func<Task<T?>> read, Func<T, bool> done) where T : class
    {
        // 100 tries with 100 ms pauses give each wait about ten seconds. A null read counts as not
        // yet done, just like an unmet condition.
        for (var tries = 0; tries < 100; tries++)
        {
            if (await read() is { } value && done(value))
            {
                return value;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    public void Dispose()
    {
        _standIn.Dispose();
        Directory.Delete(_profiles, true);
    }
}
