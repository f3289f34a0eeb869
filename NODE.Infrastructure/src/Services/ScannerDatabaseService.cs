/*
 * Stores plugin scan jobs and moves them through ScanStatus values such as Queued, Scanning,
 * Scanned and Parsed, and the error forms of those. Each method opens its own short-lived context
 * from the factory and disposes it before returning, so the jobs it returns are no longer tracked,
 * and later changes must go through the update or delete methods. The constructor runs database
 * initialization once and records any failure in two properties instead of throwing. Most write
 * methods log errors and swallow them, while most count and lookup queries let exceptions reach
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.PluginScan;
using NODE.Data;

namespace NODE.Infrastructure.Services
{
    public class ScannerDatabaseService : IScannerDatabaseService
    {
        private readonly ILoggerService _logger;
        private readonly IDbContextFactory<ScannerDbContext> _contextFactory;
        private readonly string _loggerPrefix = "SCANNER";
        /// <summary>
        /// Set only by the constructor when initialization throws; DatabaseInitializationError then
        /// holds the exception message.
        /// </summary>
        public bool DatabaseInitializationFailed { get; private set; } = false;
        public string DatabaseInitializationError { get; private set; } = "";

        public ScannerDatabaseService(ILoggerService loggerService, IDbContextFactory<ScannerDbContext> contextFactory)
        {
            _logger = loggerService;
            _contextFactory = contextFactory;

            using (var context = _contextFactory.CreateDbContext())
            {
                try
                {
                    context.InitializeDatabase();
                }
                catch (Exception ex)
                {
                    // The exception text goes into DatabaseInitializationError, not into this log
                    // line, and construction still completes.
                    _logger.LogError($"Failed to initialize database", _loggerPrefix);
                    DatabaseInitializationFailed = true;
                    DatabaseInitializationError = ex.Message;
                }
            }
        }

        public string GetDatabasePath()
        {
            using var context = _contextFactory.CreateDbContext();
            return context.GetDatabasePath(); 
        }

        public async Task<int> GetPluginCount()
        {
            using var _context = _contextFactory.CreateDbContext();
            // Counts every job row whatever its status, Deleted jobs included.
            return await _context.PluginScanJobs.CountAsync();
        }

        public async Task<int> GetNumberOfPluginScansByStatus(ScanStatus status)
        {
            using var _context = _contextFactory.CreateDbContext();
            return await _context.PluginScanJobs.CountAsync(p => p.Status == status);
        }

        public async Task<int> GetNumberOfProcessedScans()
        {
            using var _context = _contextFactory.CreateDbContext();
            // Counts every non-Queued status, including Scanning and Deleted.
            return await _context.PluginScanJobs.CountAsync(p => p.Status != ScanStatus.Queued);
        }

        public async Task<int> GetNumberOfSucceededScans()
        {
            using var _context = _contextFactory.CreateDbContext();
            // Parsed jobs count as succeeded along with Scanned ones; the two error statuses are
            // counted by GetNumberOfFailedScans instead.
            return await _context.PluginScanJobs.CountAsync(p => p.Status == ScanStatus.Scanned || p.Status == ScanStatus.Parsed);
        }

        public async Task<int> GetNumberOfFailedScans()
        {
            using var _context = _contextFactory.CreateDbContext();
            return await _context.PluginScanJobs.CountAsync(p => p.Status == ScanStatus.ScannedWithError || p.Status == ScanStatus.ParsedWithError);
        }

        public async Task<List<PluginScanJob>> GetPluginScansByStatus(ScanStatus status)
        {
            using var _context = _contextFactory.CreateDbContext();
            var dataList = await _context.PluginScanJobs.Where(p => p.Status == status).ToListAsync();
            foreach (var data in dataList)
            {
                // Each job that was just loaded is read again from the database with a blocking
                // Reload in this same context before the list is returned.
                _context.Entry(data).Reload();
            }
            return dataList;
        }

        /// <summary>
        /// Marks the first Queued job as Scanning and timestamps it. The read and the save are
        /// separate steps, so two callers at the same time may both get the same job.
        /// </summary>
        public async Task<PluginScanJob?> PopNextPluginToScan()
        {
            using var context = _contextFactory.CreateDbContext();
            // The query has no ordering, so the database decides which Queued job comes back; null
            // means the queue is empty and nothing is saved.
            var nextPlugin = await context.PluginScanJobs.FirstOrDefaultAsync(p => p.Status == ScanStatus.Queued);
            if(nextPlugin != null)
            {
                nextPlugin.Status = ScanStatus.Scanning;
                // GetPathOfLatestPluginWithStatus sorts on this Timestamp to find the most recent
                // job.
                nextPlugin.Timestamp = DateTime.UtcNow;
                await context.SaveChangesAsync();
            }
            return nextPlugin;
        }

        public async Task BulkChangePluginScanStatusAsync(ScanStatus statusToChange, ScanStatus newStatus)
        {
            try
            {
                using var _context = _contextFactory.CreateDbContext();
                // ExecuteSqlAsync turns the interpolated enum values into SQL parameters, and the
                // update runs directly in the database without loading or tracking any entities.
                // For example, passing Scanning then Queued sends every Scanning job back to the
                // queue.
                await _context.Database.ExecuteSqlAsync($"UPDATE [PluginScanJobs] SET [Status] = {newStatus} WHERE [Status] = {statusToChange}");
            }
            catch (Exception e)
            {
                // Failures are only logged, so the caller gets a completed task and cannot tell
                // that the update did not happen.
                _logger.LogError($"Failed to bulk change plugin scan status: {e.Message}", _loggerPrefix);
                return;
            }
        }

        public async Task CreatePluginScanData(PluginScanJob pluginScanJob)
        {  
            using var _context = _contextFactory.CreateDbContext();
            // Exceptions from this insert are not caught here and reach the caller, unlike in the
            // update methods.
            _context.PluginScanJobs.Add(pluginScanJob);
            await _context.SaveChangesAsync();
        }

        public async Task<bool> CreatePluginScanDataIfNotExists(PluginScanJob pluginScanJob)
        {
            // Paths are matched as exact strings, and the lookup and the insert each open their
            // own context. The method returns false without writing when a job with that path
            // already exists, and true after inserting.
            var existingPluginScanJob = await GetPluginScanJobByPath(pluginScanJob.PluginPath);
            if (existingPluginScanJob != null)
            {
                return false;
            }
            else
            {
                await CreatePluginScanData(pluginScanJob);
                return true;
            }
           
        }

        public async Task DeletePluginScanJob(PluginScanJob? pluginScanJob)
        {
            using var _context = _contextFactory.CreateDbContext();
            try
            {
                if (pluginScanJob != null)
                {
                    // Remove attaches the passed, untracked job and marks it for deletion by key,
                    // so the row itself is deleted rather than set to Deleted status. Passing null
                    // does nothing.
                    _context.PluginScanJobs.Remove(pluginScanJob);
                    await _context.SaveChangesAsync(); 
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to remove plugin scan job: {e.Message}", _loggerPrefix);
            }
        }

        public async Task UpdatePluginScanDataStatusAndError(PluginScanJob pluginScanJob)
        {
            try
            {
                using var _context = _contextFactory.CreateDbContext();
                // Update attaches the detached job and marks every property as modified, so the
                // whole row is overwritten from this object, not just its status and error.
                _context.PluginScanJobs.Update(pluginScanJob);
                await _context.SaveChangesAsync();
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to update plugin scan data: {e.Message}", _loggerPrefix);
                return;
            }
        }

        public async Task UpdatePluginScanDataStatusAndError(string path, ScanStatus status, string errorMessage)
        {
            try
            {
                using var _context = _contextFactory.CreateDbContext();
                // Only the first job with this path is changed; an unknown path writes nothing and
                // logs nothing.
                var pluginScanJob = await _context.PluginScanJobs.FirstOrDefaultAsync(p => p.PluginPath == path);
                if (pluginScanJob != null)
                {
                    pluginScanJob.Status = status;
                    pluginScanJob.ErrorMessage = errorMessage;
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to update plugin scan data: {e.Message}", _loggerPrefix);
                return;
            }
        }

        public async Task<bool> CheckIfAllPluginsAreParsed()
        {
            using var _context = _contextFactory.CreateDbContext();
            // AllAsync returns true on an empty table, so this reports true before any job exists.
            return await _context.PluginScanJobs.AllAsync(p => p.Status == ScanStatus.Parsed || p.Status == ScanStatus.ParsedWithError);
        }

        public async Task<PluginScanJob?> GetPluginScanJobById(int id)
        {
            using var context = _contextFactory.CreateDbContext();
            // Returns null when no job has this id; any job returned is no longer tracked.
            return await context.PluginScanJobs.FirstOrDefaultAsync(p => p.Id == id);
        }

        public async Task<PluginScanJob?> GetPluginScanJobByPath(string path)
        {
            using var context = _contextFactory.CreateDbContext();
            return await context.PluginScanJobs.FirstOrDefaultAsync(p => p.PluginPath == path);
        }

        /// <summary>
        /// Scanning, Queued and Deleted jobs are excluded.
        /// </summary>
        public async Task<List<string>> GetAllScannedPluginPaths()
        {
            using var _context = _contextFactory.CreateDbContext();
            // Get paths for all plugins that are not in Queued status
            return await _context.PluginScanJobs
                .Where(p => p.Status == ScanStatus.Scanned || 
                           p.Status == ScanStatus.ScannedWithError || 
                           p.Status == ScanStatus.Parsed || 
                           p.Status == ScanStatus.ParsedWithError)
                .Select(p => p.PluginPath)
                .ToListAsync();
        }

        public async Task ResetAllPlugins()
        {
            // The context is created outside the try, so a failure to create it is not logged
            // here.
            using var context = _contextFactory.CreateDbContext();
            try
            {
                int status = (int)ScanStatus.Queued;
                // The status is an int built in code and goes straight into the raw SQL. Every job
                // is reset to Queued, error text is cleared and ScannerId is set to 0.
                await context.Database.ExecuteSqlRawAsync($"UPDATE [PluginScanJobs] SET [Status] = {status}, [ErrorMessage] = \"\", [ScannerId] = 0");
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to reset all plugins: {e.Message}", _loggerPrefix);
                return;
            }
        }


        public async Task<string?> GetPathOfLatestPluginWithStatus(ScanStatus status)
        {
            using var _context = _contextFactory.CreateDbContext();
            // Sorts by Timestamp, newest first, and takes the first job with the given status;
            // returns null when no job has it.
            var plugin = await _context.PluginScanJobs
                .OrderByDescending(p => p.Timestamp)
                .FirstOrDefaultAsync(p => p.Status == status);
            return plugin?.PluginPath;
        }
        
        /// <summary>
        /// Gets all plugins in the database with their system versions
        /// Used for rescan checks to compare with current system versions
        /// </summary>
        /// <returns>Dictionary of plugin paths and their versions. Version can be null if user didn't provide it at scanning.</returns>
        public async Task<Dictionary<string, string>> GetAllPluginPathsAndVersionsAsync()
        {
            using var _context = _contextFactory.CreateDbContext();
            try
            {
                // A null version becomes "", so callers cannot tell a missing version from an
                // empty one. Of jobs that share a path, the first one read is kept.
                return (await _context.PluginScanJobs
                    .Where(p => p.Status != ScanStatus.Deleted)
                    .Select(p => new { p.PluginPath, p.PluginSystemVersion })
                    .ToListAsync())
                    .DistinctBy(p => p.PluginPath)
                    .ToDictionary(p => p.PluginPath, p => p.PluginSystemVersion ?? "");
            }
            catch (Exception ex)
            {
                // On failure an empty dictionary is returned, which looks the same as a database
                // with no jobs.
                _logger.LogError($"Failed to get all plugin paths and versions: {ex.Message}", _loggerPrefix);
                return new Dictionary<string, string>();
            }
        }
    }
}
