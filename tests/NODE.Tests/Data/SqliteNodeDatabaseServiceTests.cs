/*
 * Runs SqliteNodeDatabaseService against a SQLite file through the framework's IDbContextFactory,
 * with a logger writing into the same temporary folder. One test goes through several steps in
 * order. It stores two versions of a plugin under one path, finds the first by name and parameter
 * count, overwrites its parameters, and copies a profile's pages into the plugin's user profile.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Data;
using NODE.Infrastructure.Services;

namespace NODE.Tests.Data;

public class SqliteNodeDatabaseServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("node-service-").FullName;
    private readonly SqliteNodeDatabaseService _database;

    public SqliteNodeDatabaseServiceTests()
    {
        // A small container is built only to obtain the framework's context factory. The service
        // creates its own short-lived contexts from it.
        var factory = new ServiceCollection()
            .AddDbContextFactory<NodeDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_folder, "node.db")};Pooling=False"))
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<NodeDbContext>>();
        _database = new SqliteNodeDatabaseService(new LoggerService(Path.Combine(_folder, "node.log"), isDebugMode: false), factory);
    }

    [Fact]
    public async Task PluginLookupsOverwriteAndProfileCopyKeepTheStoredData()
    {
        // Two rows share a path; the parameters repeat an empty UniqueId.
        Parameter Knob(int index) => new Parameter { Index = index, Name = $"Knob {index}", Automatable = true };
        var plugin = new Plugin { Name = "Comp", Vendor = "Acme", Version = "1.0", Format = PluginFormat.VST3, Path = "/p/Comp.vst3", Parameters = [Knob(0), Knob(1)] };
        await _database.CreatePluginAsync(plugin);
        // This second row shares the path but has no parameters, so only the first row has the two
        // parameters the lookup below asks for.
        await _database.CreatePluginAsync(new Plugin { Name = "Comp", Vendor = "Acme", Version = "2.0", Format = PluginFormat.VST3, Path = "/p/Comp.vst3" });

        // The lookup by name, count 2 and format must return the first plugin's Id, not the later
        // 2.0 row.
        Assert.Equal(plugin.Id, (await _database.GetPluginByParameterCountAsync("Comp", 2, PluginFormat.VST3, DAW.ABLETONLIVE))?.Id);
        // Both rows share one path, so the result is keyed once by that path.
        Assert.Equal(["/p/Comp.vst3"], (await _database.GetExistingVersionsAsync_NoBundle()).Keys);

        // The overwrite goes by Id. Afterwards the stored parameter count is 3, the length of the
        // new list, not 2 plus 3.
        await _database.OverwritePluginAsync(new Plugin { Id = plugin.Id, Name = "Comp", Version = "1.1", Parameters = [Knob(0), Knob(1), Knob(2)] }, true);
        Assert.Equal(3, (await _database.GetParametersFromPlugin(plugin.Id)).Count);

        var source = new Profile { Name = "Default", PluginId = plugin.Id, ProfilePages = [new ProfilePage { PageIndex = 0, PageName = "A" }, new ProfilePage { PageIndex = 1, PageName = "B" }] };
        var target = new Profile { Name = "User", PluginId = plugin.Id, IsUserProfile = true };
        await _database.CreateProfileAsync(source);
        await _database.CreateProfileAsync(target);
        // The destination is whatever GetUserProfileForPlugin returns. Here it must be target, the
        // only user profile, because target's pages are read back next.
        await _database.CopyProfileAsync(source, (await _database.GetUserProfileForPlugin(plugin.Id))!);
        // Pages A and B arrive with their PageIndex values 0 and 1 intact.
        Assert.Equal([0, 1], (await _database.GetProfileById(target.Id))!.ProfilePages.OrderBy(p => p.PageName).Select(p => p.PageIndex));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
