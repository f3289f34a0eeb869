using NODE.Core.Enums;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Writes the Ableton configuration files (APPC files and the remote script) from the rows in the
/// local database.
/// </summary>
public interface IConfigurationFileCreatorService
{
    event EventHandler? ConfigurationFileCouldNotBeCreatedEvent;
    event EventHandler<string>? UnauthorizedAccessExceptionEvent;
    Task StartConfigurationFileCreatorLoop();
    Task RecreateAllFilesOfType(ConfigurationFileType type);
    Task<List<string>> GetConfigurationFilesThatNeedsToBeOverwritten();
    Task OverwriteConfigurationFiles(List<string> fileNames);
    Task ChangeAbletonUserLibraryPathsAndResetStatus(string newUserLibraryPath);
    Task<bool> UpdateAbletonAPPCFileIfNeeded(int pluginId);
    Task UpdateAbletonAPPCFile(int pluginId);
}
