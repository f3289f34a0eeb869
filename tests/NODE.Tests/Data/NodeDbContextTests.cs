/*
 * Checks that NodeDbContext stores a plugin's whole graph in SQLite: its parameters, profile, page
 * and mappings, including a negative DeviceIndex and a parameter's value strings. It also checks
 * that removing the profile deletes its pages and mappings but keeps the plugin's parameters. Each
 * step opens a new context on the same database file, so every read goes to SQLite rather than to
 * an earlier context's tracked objects. Dispose removes the folder afterwards.
 */
using Microsoft.EntityFrameworkCore;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Data;

namespace NODE.Tests.Data;

public class NodeDbContextTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty folder and
    /// no database file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("node-db-").FullName;

    private NodeDbContext Open()
    {
        // With pooling off, disposing a context closes its SQLite connection, so the file is no
        // longer held open when Dispose deletes the folder.
        var options = new DbContextOptionsBuilder<NodeDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_folder, "node.db")};Pooling=False")
            .Options;
        var context = new NodeDbContext(options);
        // This runs on every open, including the later ones against a file that already holds
        // rows, and the data written by the first open must still read back.
        context.InitializeDatabase();
        return context;
    }

    [Fact]
    public void PluginWithProfileReadsBackWholeAndDeletingTheProfileRemovesPagesAndMappings()
    {
        using (var db = Open())
        {
            var gain = new Parameter { Index = 0, Name = "Gain", UniqueId = "10", Steps = 0 };
            var mode = new Parameter { Index = 1, Name = "Mode", UniqueId = "11", Steps = 3, ValueStrings = ["A", "B", "C"] };
            var page = new ProfilePage { PageIndex = 0, PageName = "Main" };
            page.ParameterMappings.Add(new ParameterMapping { Parameter = gain, DeviceIndex = 0, ControlType = ControlType.Knob, MaxValue = 1 });
            // This mapping's DeviceIndex of -1 sorts before the Gain mapping's 0 below, so it
            // becomes mappings[0].
            page.ParameterMappings.Add(new ParameterMapping { Parameter = mode, DeviceIndex = -1, ControlType = ControlType.Button, Steps = 3 });
            var profile = new Profile { Name = "Default", IsDefault = true };
            profile.ProfilePages.Add(page);
            var plugin = new Plugin { Name = "Comp", Vendor = "Acme", Version = "1.0", Parameters = [gain, mode] };
            plugin.Profiles.Add(profile);
            db.Plugins.Add(plugin);
            db.SaveChanges();
            Assert.Equal(Path.Combine(_folder, "node.db"), db.GetDatabasePath());
        }

        using (var db = Open())
        {
            // Each navigation level is loaded explicitly. AsSplitQuery sends one SQL query per
            // included collection instead of one wide join.
            var plugin = db.Plugins
                .Include(p => p.Profiles).ThenInclude(p => p.ProfilePages).ThenInclude(p => p.ParameterMappings).ThenInclude(m => m.Parameter)
                .AsSplitQuery().Single();
            var mappings = plugin.Profiles.Single().ProfilePages.Single().ParameterMappings.OrderBy(m => m.DeviceIndex).ToList();
            Assert.Equal(["Mode", "Gain"], mappings.Select(m => m.Parameter.Name));
            Assert.Equal(-1, mappings[0].DeviceIndex);
            Assert.Equal((ushort)3, mappings[0].Steps);
            Assert.Equal(["A", "B", "C"], mappings[0].Parameter.ValueStrings!);

            // This is the only profile. Its page and both mappings must go with it, while the two
            // parameters hang off the plugin and must survive.
            db.Profiles.Remove(db.Profiles.Single());
            db.SaveChanges();
        }

        using (var db = Open())
        {
            Assert.Empty(db.ProfilePages);
            Assert.Empty(db.ParameterMappings);
            Assert.Equal(2, db.Parameters.Count());
        }
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
