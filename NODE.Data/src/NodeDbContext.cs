using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NODE.Core.Models;

namespace NODE.Data;

/// <summary>
/// The application's SQLite database: plug-ins, their parameters, profiles, sync state, images,
/// configuration files, the stored token and the app version.
/// </summary>
public class NodeDbContext : DbContext, INodeDbContext
{
    public NodeDbContext(DbContextOptions<NodeDbContext> options) : base(options)
    {
    }

    public DbSet<Plugin> Plugins { get; set; }
    public DbSet<Parameter> Parameters { get; set; }
    public DbSet<Profile> Profiles { get; set; }
    public DbSet<ProfilePage> ProfilePages { get; set; }
    public DbSet<ParameterMapping> ParameterMappings { get; set; }
    public DbSet<PluginSyncStatus> PluginSyncStatuses { get; set; }
    public DbSet<Image> Images { get; set; }
    public DbSet<BackgroundImage> BackgroundImages { get; set; }
    public DbSet<ConfigurationFile> ConfigurationFiles { get; set; }
    public DbSet<Token> Tokens { get; set; }
    public DbSet<AppVersionInfo> Versions { get; set; }

    /// <summary>
    /// Creates the database file and its tables when they do not exist yet.
    /// </summary>
    public void InitializeDatabase()
    {
        Database.EnsureCreated();
    }

    /// <summary>
    /// The database file named by the connection's Data Source.
    /// </summary>
    public string GetDatabasePath()
    {
        return new SqliteConnectionStringBuilder(Database.GetConnectionString()).DataSource;
    }
}
