using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NODE.Core.Models.PluginScan;

namespace NODE.Data;

/// <summary>
/// The plug-in scanner's SQLite database, holding the queue of scan jobs.
/// </summary>
public class ScannerDbContext : DbContext
{
    public ScannerDbContext(DbContextOptions<ScannerDbContext> options) : base(options)
    {
    }

    public DbSet<PluginScanJob> PluginScanJobs { get; set; }

    /// <summary>
    /// Creates the database file and its table when they do not exist yet.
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
