/*
 * Declares the scan-job queue kept in the scanner database. Jobs are counted and listed by
 * ScanStatus, PopNextPluginToScan gives the next job or null, and status and error are written
 * back either by job or by path.
 */
using NODE.Core.Enums;
using NODE.Core.Models.PluginScan;

namespace NODE.Infrastructure.Services;

/// <summary>
/// The queue of plugin scan jobs kept in the scanner database.
/// </summary>
public interface IScannerDatabaseService
{
    Task<int> GetPluginCount();
    Task<int> GetNumberOfPluginScansByStatus(ScanStatus status);
    Task<int> GetNumberOfSucceededScans();
    Task<int> GetNumberOfFailedScans();
    Task<List<PluginScanJob>> GetPluginScansByStatus(ScanStatus status);
    Task<PluginScanJob?> PopNextPluginToScan();
    /// <summary>
    /// Takes the status to move from first and the status to set second.
    /// </summary>
    Task BulkChangePluginScanStatusAsync(ScanStatus statusToChange, ScanStatus newStatus);
    Task<bool> CreatePluginScanDataIfNotExists(PluginScanJob pluginScanJob);
    Task DeletePluginScanJob(PluginScanJob? pluginScanJob);
    Task UpdatePluginScanDataStatusAndError(PluginScanJob pluginScanJob);
    Task UpdatePluginScanDataStatusAndError(string path, ScanStatus status, string errorMessage);
    Task<PluginScanJob?> GetPluginScanJobById(int id);
    Task<PluginScanJob?> GetPluginScanJobByPath(string path);
    Task<List<string>> GetAllScannedPluginPaths();
    Task ResetAllPlugins();
    Task<Dictionary<string, string>> GetAllPluginPathsAndVersionsAsync();
}
