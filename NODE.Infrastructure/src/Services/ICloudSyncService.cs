using NODE.Core.Models;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Interface for cloud synchronization operations
/// </summary>
public interface ICloudSyncService
{
    /// <summary>
    /// Event raised when a plugin has been successfully synchronized
    /// </summary>
    event EventHandler<int> PluginSynced;

    /// <summary>
    /// Event raised when cloud connection status changes
    /// </summary>
    event EventHandler<bool> CloudStatusChanged;

    /// <summary>
    /// Gets whether the cloud service is currently available
    /// </summary>
    bool IsCloudAvailable { get; }

    /// <summary>
    /// Starts the cloud sync loop
    /// </summary>
    Task StartCloudSyncLoop();

    /// <summary> 
    /// Syncs all unchecked plugins
    /// </summary>
    Task SyncUncheckedPlugins(CancellationToken cancellationToken);

    /// <summary>
    /// Syncs all pending plugins
    /// </summary>
    Task SyncPendingPlugins(CancellationToken cancellationToken);

    /// <summary>
    /// Resyncs a single plugin
    /// </summary>
    Task ResyncSinglePlugin(int pluginId);

    /// <summary>
    /// Reports a profile to the cloud
    /// </summary>
    Task<bool> ReportProfile(Profile profile);
}
