/*
 * Polls the local database every five seconds for pending configuration file rows and writes each
 * one. Parameter map (APPC) files are built from a plugin's default profile and written through
 * AbletonAssistanceService; remote script rows are a copy of a bundled script. Each outcome is
 * written back to the row's status, error message, version and retry count, and each pass works
 * only on the rows the database returns as pending. The other public methods requeue rows, rewrite
 * named files with overwrite forced, or move stored paths to a new user library and reset them to
 * pending. The loop runs until the shared cancellation source is cancelled, either by an access
 * error or by Dispose.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NODE.Core.Enums;
using NODE.Core.Exceptions;
using NODE.Core.Models;
using NODE.Infrastructure.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Drives creation of the plugin parameter map files and the remote script from rows in the local
/// database. Each row's status (Pending, Created, Failed, WillNotOverwrite) decides whether a later
/// pass touches the file again.
/// </summary>
public class ConfigurationFileCreatorService : IConfigurationFileCreatorService, IDisposable
{
    private readonly ILoggerService _logger;
    private readonly ISqliteNodeDatabaseService _sqliteNodeDatabaseService;
    private readonly AbletonAssistanceService _abletonAssistanceService;
    /// <summary>
    /// Shared by the loop and Dispose. Cancelling it ends the while loop at the next condition
    /// check, which comes after the current delay.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly string _loggerPrefix = "CONFFILE";

    /// <summary>
    /// Raised once at startup when the database reports files that need overwriting, and again each
    /// time an APPC file is skipped because it lacks the version property.
    /// </summary>
    public event EventHandler? ConfigurationFileCouldNotBeCreatedEvent;
    /// <summary>
    /// Carries the path taken from the access exception's message, or "Unknown path". It is raised
    /// after the loop has been told to stop.
    /// </summary>
    public event EventHandler<string>? UnauthorizedAccessExceptionEvent;
    
    public ConfigurationFileCreatorService(ILoggerService logger, ISqliteNodeDatabaseService sqliteNodeDatabaseService, ISettingsService settingsService,
        AbletonAssistanceService abletonAssistanceService)
    {
        _logger = logger;
        _sqliteNodeDatabaseService = sqliteNodeDatabaseService;
        _abletonAssistanceService = abletonAssistanceService;
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public async Task StartConfigurationFileCreatorLoop()
    {
        _logger.Log("Starting configuration file creator loop", _loggerPrefix);

        CancellationToken cancellationToken = _cancellationTokenSource.Token;
        // The overwrite list is read before failed rows are reset to pending.
        var configurationFilesThatNeedsToBeOverwritten = await GetConfigurationFilesThatNeedsToBeOverwritten();
        var previouslyFailedConfigurationFiles = await _sqliteNodeDatabaseService.GetConfigurationFilesByStatusAsync(ConfigurationFileStatus.Failed);
        // Reset failed configuration files to pending
        foreach (var file in previouslyFailedConfigurationFiles)
        {
            // Retry count is cleared too, so each start of the loop gives every previously failed
            // row a fresh attempt.
            file.Status = ConfigurationFileStatus.Pending;
            file.RetryCount = 0;
            await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(file);
        }
        
        // Only the fact that such files exist is signalled. The names are not passed; callers can
        // fetch them through GetConfigurationFilesThatNeedsToBeOverwritten.
        if (configurationFilesThatNeedsToBeOverwritten is { Count: > 0 })
        {
            ConfigurationFileCouldNotBeCreatedEvent?.Invoke(this, EventArgs.Empty);
        }
        
        // Cancellation is checked only here, so a stop request takes effect after the current pass
        // and its five-second delay.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await CreateConfigurationFiles();
            }
            catch (UnauthorizedAccessException e)
            {
                _logger.LogError("Stopping configuration file creator loop because of unauthorized access exception", _loggerPrefix);
                _cancellationTokenSource.Cancel();
                // get path from message
                var errorPath = e.Message.Contains("Access to the path") ? e.Message.Split("'")[1] : "Unknown path";
                UnauthorizedAccessExceptionEvent?.Invoke(this, errorPath);
            }
            catch (Exception ex)
            {
                // Other errors are logged and the loop carries on. Rows already updated earlier in
                // this pass keep their new status.
                _logger.LogError("Error in configuration file creator loop: " + ex.Message, _loggerPrefix);
            }
            finally
            {
                // Runs after success and failure alike, so a repeating error is retried at most
                // once every five seconds.
                await Task.Delay(5000); // Check every 5 seconds 
            }
        }
    }

    /// <summary>
    /// Only AbletonLiveAPPC and AbletonRemoteScriptsFile rows are handled. Pending rows of any other type are
    /// skipped and stay pending.
    /// </summary>
    public async Task CreateConfigurationFiles()
    {
        // Pending rows are re-read on every pass. A row given any other status drops out of later
        // passes.
        List<ConfigurationFile> configurationFilesToBeCreated = await _sqliteNodeDatabaseService.GetPendingConfigurationFilesAsync();
        foreach (var configurationFile in configurationFilesToBeCreated)
        {
            switch (configurationFile.Type)
            {
                case ConfigurationFileType.AbletonLiveAPPC:
                    // Errors are handled inside this call, except access errors, which it rethrows
                    // to the loop.
                    await CreateAbletonAPPCFile(configurationFile);
                    break;
                case ConfigurationFileType.AbletonRemoteScriptsFile:
                    // An access error goes on to the outer loop. Any other error marks only this
                    // row Failed, so the rows after it are still handled in this pass.
                    try
                    {
                        CopyAbletonRemoteScript(configurationFile);
                    }
                    catch (Exception e) when (e is not UnauthorizedAccessException)
                    {
                        _logger.LogError($"Error copying Ableton remote script to {configurationFile.Path}: {e.Message}", _loggerPrefix);
                        configurationFile.ErrorMessage = e.Message;
                        await SetConfigurationFileCreationFailed(configurationFile);
                    }
                    break;

            }
        }
    }

    /// <summary>
    /// Only requeues rows in the database; the files are written by a later loop pass. Errors are
    /// logged, not rethrown.
    /// </summary>
    public async Task RecreateAllFilesOfType(ConfigurationFileType type)
    {
        try
        {
            await _sqliteNodeDatabaseService.RequeueAllConfigurationFilesByTypeAsync(type);
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message, _loggerPrefix);
        }
    }
    
    /// <summary>
    /// With overwrite true, the existing-file check is skipped, so a user-made file is replaced.
    /// When IsAbletonInstalled is false or the user library folder is missing, nothing happens and
    /// the row is left unchanged.
    /// </summary>
    private async Task CreateAbletonAPPCFile(ConfigurationFile configurationFile, bool overwrite = false)
    {
        if (_abletonAssistanceService.IsAbletonInstalled() && _abletonAssistanceService.CheckAbletonUserLibraryExists(_abletonAssistanceService.GetAbletonUserLibraryPath()))
        {
            // Fetch plugin and its parameters from the database
            try
            {
                var fileStatus = FileStatus.NotSet;
                var appVersion = AppDataHelper.GetAppVersion();
                // A row with a stored path is checked before any database lookups, so a user-made
                // file is left alone early.
                if (!string.IsNullOrEmpty(configurationFile.Path) && !overwrite)
                {
                    fileStatus = CheckIfFileCanBeWritten(configurationFile.Path, appVersion);
                    if (fileStatus == FileStatus.ShouldNotBeModified)
                    {
                        await SetConfigurationFileShouldNotBeModified(configurationFile);
                        return;
                    }
                    if (fileStatus == FileStatus.IsUserCreated)
                    {
                        await SetConfigurationFileWillNotBeOverwritten(configurationFile);
                        // Skipped rows get status WillNotOverwrite, so the event fires once per
                        // file, not once per pass.
                        ConfigurationFileCouldNotBeCreatedEvent?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
            
                // Null and non-positive IDs both fail the row here, before the plugin lookup.
                if (configurationFile.PluginId == null || configurationFile.PluginId <= 0)
                {
                    throw new ConfigurationFileException("Plugin ID is not set or invalid.");
                }
                var plugin = await _sqliteNodeDatabaseService.GetPluginAsync(configurationFile.PluginId.Value);
                if (plugin == null)
                {
                    throw new ConfigurationFileException($"Plugin with ID {configurationFile.PluginId} not found.");
                }

                var profile = await _sqliteNodeDatabaseService.GetDefaultProfileWithParametersForPlugin(configurationFile.PluginId.Value);
                if (profile == null)
                {
                    throw new ConfigurationFileException("Default profile for plugin " + plugin.Name + " not found.");
                }
                if (profile.ProfilePages == null || profile.ProfilePages.Count == 0)
                {
                    throw new ConfigurationFileException("No profile pages found for plugin " + plugin.Name);
                }
                // Parameters from all pages are flattened and ordered by Id, so when two share a
                // UniqueId the lower Id wins. For example, Ids 3 and 7 both with UniqueId 12 keep
                // only Id 3.
                var parameters = profile.ProfilePages.SelectMany(p => p.ParameterMappings)
                    .Select(pm => pm.Parameter)
                    .OrderBy(p => p.Id).ToList();
                var uniqueParameters = parameters
                    .GroupBy(p => p.UniqueId)
                    .Select(g => g.First()).ToList();
                // The count check fails profiles whose pages hold no parameter mappings.
                if (uniqueParameters == null || uniqueParameters.Count == 0)
                {
                    throw new ConfigurationFileException("No parameters found for plugin " + plugin.Name);
                }
                _logger.Log($"Creating APPC file for {plugin.Format} {plugin.Name}", _loggerPrefix);
                // Rows without a path get one built from the plugin's name, vendor and format. The
                // existence check runs only now because the path was unknown before.
                if (string.IsNullOrEmpty(configurationFile.Path))
                {
                    configurationFile.Path = _abletonAssistanceService.GetAPPCFilePath(plugin.Name, plugin.Vendor, plugin.Format);
                    CreateMissingFoldersInPath(Path.GetDirectoryName(configurationFile.Path));
                    fileStatus = CheckIfFileCanBeWritten(configurationFile.Path, appVersion);
                    // Overwrite is tested in each branch here, because this check is reached both
                    // by forced overwrites and by rows that had no path.
                    if (fileStatus == FileStatus.ShouldNotBeModified && !overwrite)
                    {
                        await SetConfigurationFileShouldNotBeModified(configurationFile);
                        return;
                    }
                    if (fileStatus == FileStatus.IsUserCreated  && !overwrite)
                    {
                        await SetConfigurationFileWillNotBeOverwritten(configurationFile);
                        ConfigurationFileCouldNotBeCreatedEvent?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                }
                else
                {
                    // The stored path's folders are created too, so the write succeeds even when
                    // they have been removed.
                    CreateMissingFoldersInPath(Path.GetDirectoryName(configurationFile.Path));
                }
                // The file is written to configurationFile.Path. The generated content is kept on
                // the row only on success.
                var result = _abletonAssistanceService.CreateAPPCFile(plugin.Name, plugin.Vendor, plugin.Version, plugin.Format, plugin.Type,
                    uniqueParameters, plugin.Identifier, appVersion, configurationFile.Path);
                if (result != null && result.Success)
                {
                    configurationFile.Content = result.Content;
                    await SetConfigurationFileCreated(configurationFile);
                }
                else
                {
                    // A null result still fails the row, with a generic message.
                    configurationFile.ErrorMessage = result != null ? result.ErrorMessage : "Unknown error";
                    await SetConfigurationFileCreationFailed(configurationFile);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Rethrown so the loop can stop and raise UnauthorizedAccessExceptionEvent. No
                // status is saved for the row here.
                throw;
            }
            catch (ConfigurationFileException e)
            {
                // Validation errors mark the row Failed and raise its retry count.
                _logger.LogError(
                    $"Configuration file creation failed for {configurationFile.PluginId}: {e.Message}", _loggerPrefix);
                configurationFile.ErrorMessage = e.Message;
                await SetConfigurationFileCreationFailed(configurationFile);
            }
            catch (Exception e)
            {
                // Any other error is only logged. No status is saved here, so a row still Pending
                // in the database is tried again on the next pass.
                _logger.LogError($"Error creating APPC file for {configurationFile.PluginId}: {e.Message}", _loggerPrefix);
            }
        }
    }

    /// <summary>
    /// Runs synchronously and records success with the non-async update call. Failures propagate to
    /// the caller in CreateConfigurationFiles.
    /// </summary>
    private void CopyAbletonRemoteScript(ConfigurationFile configurationFile)
    {
        var destinationPath = configurationFile.Path;
        string directoryPath = Path.GetDirectoryName(destinationPath);
        if (directoryPath != null && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
        // The source script sits in the Resources folder under the program directory. The copy
        // replaces any file already at the destination.
        string pythonScriptPath = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "AbletonScripts", "__init__.py");
        File.Copy(pythonScriptPath, Path.Combine( destinationPath), overwrite: true);
        _logger.Log("Copied Ableton remote script to " + destinationPath, _loggerPrefix);
        configurationFile.Status = ConfigurationFileStatus.Created;
        configurationFile.ErrorMessage = null;
        _sqliteNodeDatabaseService.UpdateConfigurationFile(configurationFile);
    }

    /// <summary>
    /// Returns DoesNotExist, CanBeModified, or IsUserCreated, which means no
    /// NODE-version property and so user-made. Malformed JSON throws here. Every branch of an
    /// existing versioned file currently gives the same result.
    /// </summary>
    private FileStatus CheckIfFileCanBeWritten(string appcFilePath, string currentVersion)
    {
        // A missing file can always be written.
        if (!File.Exists(appcFilePath))
        {
            return FileStatus.DoesNotExist;
        }
        var fileContent = File.ReadAllText(appcFilePath);
        // Disposed at method end; the root element is only read before that.
        using var parsedFileContent = JsonDocument.Parse(fileContent);
        var rootElement = parsedFileContent.RootElement;
        if (rootElement.TryGetProperty("NODE-version", out JsonElement appcFileVersion))
        {
            // GetString throws if the property is neither a JSON string nor null.
            var appcFileVersionString = appcFileVersion.GetString();
            if (appcFileVersionString != null)
            {
                if (appcFileVersionString != currentVersion)
                {
                    return FileStatus.CanBeModified;
                }
                else
                {
                    return FileStatus.CanBeModified;
                }
            }
            else
            {
                return FileStatus.CanBeModified;
            }
        }
        else
        {
            // A file without the property, such as one holding only { "Name": "x" }, counts as
            // user-made.
            return FileStatus.IsUserCreated;
        }
    }

    /// <summary>
    /// Records the row as Created with no error, setting the same fields as
    /// SetConfigurationFileCreated.
    /// </summary>
    private async Task SetConfigurationFileShouldNotBeModified(ConfigurationFile configurationFile)
    {
        string appVersion = AppDataHelper.GetAppVersion();
        configurationFile.ErrorMessage = null;
        configurationFile.Status = ConfigurationFileStatus.Created;
        configurationFile.Version = appVersion;
        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
    }
    
    /// <summary>
    /// The error message is the fixed text for user-made files. The new status takes the row out of
    /// the pending set.
    /// </summary>
    private async Task SetConfigurationFileWillNotBeOverwritten(ConfigurationFile configurationFile)
    {
        var appVersion = AppDataHelper.GetAppVersion();
        configurationFile.ErrorMessage = "File was created by user, not overwriting";
        configurationFile.Status = ConfigurationFileStatus.WillNotOverwrite;
        configurationFile.Version = appVersion;
        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
    }
    
    private async Task SetConfigurationFileCreated(ConfigurationFile configurationFile)
    {
        var appVersion = AppDataHelper.GetAppVersion();
        configurationFile.ErrorMessage = null;
        configurationFile.Status = ConfigurationFileStatus.Created;
        configurationFile.Version = appVersion;
        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
    }
    
    /// <summary>
    /// A preset error message is kept; only a missing one becomes "Unknown error". RetryCount
    /// counts failures since the last reset to zero.
    /// </summary>
    private async Task SetConfigurationFileCreationFailed(ConfigurationFile configurationFile)
    {
        var appVersion = AppDataHelper.GetAppVersion();
        if (configurationFile.ErrorMessage == null)
        {
            configurationFile.ErrorMessage = "Unknown error";
        }
        configurationFile.Status = ConfigurationFileStatus.Failed;
        configurationFile.Version = appVersion;
        configurationFile.RetryCount++;
        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
    }

    /// <summary>
    /// Passes straight through to the database query.
    /// </summary>
    public async Task<List<string>> GetConfigurationFilesThatNeedsToBeOverwritten()
    {
        return await _sqliteNodeDatabaseService.GetConfigurationFileNamesThatNeedsToBeOverwritten();
    }

    /// <summary>
    /// Each name is looked up as a stored path, and names with no matching row are skipped. Files
    /// are written at once with overwrite forced, not queued. An access error rethrown by
    /// CreateAbletonAPPCFile ends this loop over the names.
    /// </summary>
    public async Task OverwriteConfigurationFiles(List<string> fileNames)
    {
        foreach (var fileName in fileNames)
        {
            var configurationFile = await _sqliteNodeDatabaseService.GetConfigurationFileByPath(fileName);
            if (configurationFile != null)
            {
                await CreateAbletonAPPCFile(configurationFile, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Rows whose user library part already equals the new path are left untouched. Changed rows go
    /// back to pending with their error and retry count cleared.
    /// </summary>
    public async Task ChangeAbletonUserLibraryPathsAndResetStatus(string newUserLibraryPath)
    {
        // APPC files first
        var appcConfigurationFiles =
            await _sqliteNodeDatabaseService.GetConfigurationFilesByTypeAsync(ConfigurationFileType.AbletonLiveAPPC);
        foreach (var configurationFile in appcConfigurationFiles)
        {
            try
            {
                if (configurationFile.Path != null)
                {
                    var oldPath = configurationFile.Path;
                    //get the old user library path - go up 5 directories from the path
                    var oldUserLibraryPath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(oldPath))))));
                    if (oldUserLibraryPath != null && oldUserLibraryPath != newUserLibraryPath)
                    {
                        // Replace swaps every occurrence of the old prefix string in the path, not
                        // just the leading one.
                        var newPath = oldPath.Replace(oldUserLibraryPath, newUserLibraryPath);
                        configurationFile.Path = newPath;
                        configurationFile.Status = ConfigurationFileStatus.Pending;
                        configurationFile.ErrorMessage = null;
                        configurationFile.RetryCount = 0;
                        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
                        _logger.Log($"Updated Ableton APPC file path from {oldPath} to {newPath}", _loggerPrefix);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error updating Ableton APPC file path for {configurationFile.Path}: {ex.Message}", _loggerPrefix);
                configurationFile.ErrorMessage = ex.Message;
                // Unlike SetConfigurationFileCreationFailed, this does not raise RetryCount or
                // stamp a version.
                configurationFile.Status = ConfigurationFileStatus.Failed;
                await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
            }
        }
        
        var remoteScriptConfigurationFiles =
            await _sqliteNodeDatabaseService.GetConfigurationFilesByTypeAsync(ConfigurationFileType.AbletonRemoteScriptsFile);
        foreach (var configurationFile in remoteScriptConfigurationFiles)
        {
            try
            {
                if (configurationFile.Path != null)
                {
                    var oldPath = configurationFile.Path;
                    // The three calls strip the file name and two folders. For example, L/A/B/f
                    // gives L.
                    var oldUserLibraryPath = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(oldPath)));
                    if (oldUserLibraryPath != null && oldUserLibraryPath != newUserLibraryPath)
                    {
                        var newPath = oldPath.Replace(oldUserLibraryPath, newUserLibraryPath);
                        configurationFile.Path = newPath;
                        configurationFile.Status = ConfigurationFileStatus.Pending;
                        configurationFile.ErrorMessage = null;
                        configurationFile.RetryCount = 0;
                        await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
                        _logger.Log($"Updated Ableton remote script path from {oldPath} to {newPath}", _loggerPrefix);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error updating Ableton remote script path for {configurationFile.Path}: {ex.Message}", _loggerPrefix);
                configurationFile.ErrorMessage = ex.Message;
                configurationFile.Status = ConfigurationFileStatus.Failed;
                await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
            }
        }
    }
    
    /// <summary>
    /// Creates each folder level in turn, so a failure can name the exact level. Errors are logged
    /// and rethrown with the path in the message.
    /// </summary>
    private void CreateMissingFoldersInPath(string path)
    {
        // Normalize the path and split it into parts
        string[] pathParts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    
        // Start building the path from the root
        string currentPath = Path.IsPathRooted(path) ? Path.GetPathRoot(path) : pathParts[0];
        // For /a/b, splitting gives "", a and b. The empty first part is replaced by the root /,
        // so building starts at index 1.
        int startIndex = Path.IsPathRooted(path) ? 1 : 0;

        try
        {
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                currentPath = Path.Combine(currentPath, pathParts[i]);
                if (!Directory.Exists(currentPath))
                {
                    Directory.CreateDirectory(currentPath);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError($"Could not create directory {currentPath}: {ex.Message}", _loggerPrefix);
            // Rethrown as UnauthorizedAccessException so CreateAbletonAPPCFile passes it on to the
            // loop, which stops. The inner message is kept in the new text.
            throw new UnauthorizedAccessException($"Could not create directory {currentPath}: {ex.Message}");
        }
        catch (Exception e)
        {
            _logger.LogError($"Error creating directories in path {path}: {e.Message}", _loggerPrefix);
            // Other errors become a plain Exception, which CreateAbletonAPPCFile catches and logs
            // without changing the row's status.
            throw new Exception($"Error creating directories in path {path}: {e.Message}");
        }
    }

    /// <summary>
    /// Returns true only when the file's parameter UniqueIds differ from the default profile's, and
    /// in that case requeues the row first. The file itself is rewritten by a later loop pass.
    /// </summary>
    public async Task<bool> UpdateAbletonAPPCFileIfNeeded(int pluginId)
    {
        var ableton = _abletonAssistanceService.IsAbletonInstalled();
        if (ableton)
        {
            // check if APPC file exists
            var configurationFile = await _sqliteNodeDatabaseService.GetConfigurationFileByPluginId(pluginId);
            if (configurationFile == null)
            {
                return false;
            }
            // get the parameters from the APPC file
            var parameterUniqueIds = _abletonAssistanceService.GetParameterUniqueIdsFromAPPCFile(configurationFile.Path);
            // get the default profile
            var defaultProfile = await _sqliteNodeDatabaseService.GetDefaultProfileWithParametersForPlugin(pluginId);
            if (defaultProfile == null)
            {
                _logger.LogError($"Default profile for plugin ID {pluginId} not found.", _loggerPrefix);
                return false;
            }
            if (defaultProfile.ProfilePages == null || defaultProfile.ProfilePages.Count == 0)
            {
                _logger.LogError($"No profile pages found for plugin ID {pluginId}", _loggerPrefix);
                return false;
            }
            var parameters = defaultProfile.ProfilePages.SelectMany(p => p.ParameterMappings)
                .Select(pm => pm.Parameter)
                .OrderBy(p => p.Id).ToList();
            // check if the parameters are the same
            var parametersMatch = _abletonAssistanceService.CompareUniqueIds(parameterUniqueIds, parameters);
            if (!parametersMatch)
            {
                // update the APPC file
                configurationFile.Status = ConfigurationFileStatus.Pending;
                configurationFile.ErrorMessage = null;
                configurationFile.RetryCount = 0;
                // Version is cleared along with the status, so the row carries no version until it
                // is rewritten.
                configurationFile.Version = "";
                await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
            }
            
            return !parametersMatch;
        }

        return false;
    }

    /// <summary>
    /// Requeues the row without comparing parameters. It returns quietly when IsAbletonInstalled is
    /// false or no row exists.
    /// </summary>
    public async Task UpdateAbletonAPPCFile(int pluginId)
    { 
        var ableton = _abletonAssistanceService.IsAbletonInstalled();
        if (ableton)
        {
            // check if APPC file exists
            var configurationFile = await _sqliteNodeDatabaseService.GetConfigurationFileByPluginId(pluginId);
            if (configurationFile == null)
            {
                return;
            }
            
            // update the APPC file
            configurationFile.Status = ConfigurationFileStatus.Pending;
            configurationFile.ErrorMessage = null;
            configurationFile.RetryCount = 0;
            configurationFile.Version = "";
            await _sqliteNodeDatabaseService.UpdateConfigurationFileAsync(configurationFile);
        }
    }

    public void Dispose()
    {
        // Cancelling first lets a running loop end after its current delay.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
    }
}
