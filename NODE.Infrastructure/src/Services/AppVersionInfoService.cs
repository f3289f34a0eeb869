/*
 * Records and reads version strings through ISqliteNodeDatabaseService. Each setter stores an
 * AppVersionInfo whose Name is a fixed label for one component. Every method catches all
 * exceptions and logs them under the VERSIONINFO prefix instead of rethrowing, so database errors
 * do not reach callers.
 */
using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

public class AppVersionInfoService
{
    private readonly ISqliteNodeDatabaseService _sqliteNodeDatabaseService;
    private readonly ILoggerService _loggerService;
    private readonly string _loggerPrefix = "VERSIONINFO";
    public AppVersionInfoService(ISqliteNodeDatabaseService sqliteNodeDatabaseService, ILoggerService loggerService)
    {
        _sqliteNodeDatabaseService = sqliteNodeDatabaseService;
        _loggerService = loggerService;
    }
    /// <summary>
    /// Stores under the name NODE; the other setters differ only in the name they use.
    /// </summary>
    public async Task SetAppVersion(string version)
    {
        try
        {
            var appVersionInfo = new AppVersionInfo { Version = version, Name = "NODE" };
            await _sqliteNodeDatabaseService.UpdateAppVersionAsync(appVersionInfo);
        }
        catch (Exception ex)
        {
            _loggerService.LogError(_loggerPrefix + ": Error setting app version: " + ex.Message, "");
        }
    }
    /// <summary>
    /// On any exception this logs and returns the literal string Error, so callers must compare
    /// against that value to detect a failed read.
    /// </summary>
    public async Task<string> GetAppVersion()
    {
        try
        {
            return await _sqliteNodeDatabaseService.GetAppVersion();
        }
        catch (Exception ex)
        {
            _loggerService.LogError(_loggerPrefix + ": Error getting app version: " + ex.Message, "");
            return "Error"; // Return a default error message
        }
    }
    public async Task SetGarrotiaVersion(string version)
    {
        try
        {
            var appVersionInfo = new AppVersionInfo { Version = version, Name = "GARROTIA" };
            await _sqliteNodeDatabaseService.UpdateAppVersionAsync(appVersionInfo);
        }
        catch (Exception ex)
        {
            _loggerService.LogError(_loggerPrefix + ": Error setting garrotia version: " + ex.Message, "");
        }
    }
    public async Task SetPluginScannerVersion(string version)
    {
        try
        {
            var appVersionInfo = new AppVersionInfo { Version = version, Name = "PLUGINSCANNER" };
            await _sqliteNodeDatabaseService.UpdateAppVersionAsync(appVersionInfo);
        }
        catch (Exception ex)
        {
            _loggerService.LogError(_loggerPrefix + ": Error setting plugin scanner version: " + ex.Message, "");
        }
    }
}
