using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using NODE.Core.Entities;
using NODE.Core.Models;
using NODE.Core.Models.Web.DTO;

using NODE.Core.Enums;
using System.Data;
using System.Threading;
using ImageMagick;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Runs three background loops that share one CancellationTokenSource. SyncUncheckedPlugins
    /// matches new local plugins against the cloud and uploads the ones it does not know.
    /// SyncPendingPlugins polls the cloud for plugins whose sync-status rows carry a guid and
    /// applies changed metadata. SyncPluginsIfNewer makes one pass over completed rows to reset,
    /// patch or refresh them. Every path that pulls metadata ends in ParseMetaData, which writes
    /// category, alternate names, profile, image, background and colours into the local database.
    /// </summary>
    public class CloudSyncService : ICloudSyncService, IDisposable
    {
        private readonly ILoggerService _logger;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Every database read and write in this class goes through this service, which holds
        /// plugins, parameters, sync-status rows, images, backgrounds and profiles.
        /// </summary>
        private readonly ISqliteNodeDatabaseService _profilesDatabaseService;
        private readonly IWebPluginsService _webPluginsService;
        private readonly IWebProfilesService _webProfilesService;
        private readonly IWebImageService _webImageService;
        private readonly IConfigurationFileCreatorService _configurationFileCreatorService;
        /// <summary>
        /// Both caches are cleared at the end of each ParseMetaData call, so readers pick up the
        /// plugins and profiles it just changed.
        /// </summary>
        private readonly PluginCacheService _pluginCacheService;
        private readonly ProfileCacheService _profileCacheService;
        /// <summary>
        /// Created here rather than injected. Only ParseMetaData uses it, to draw a downloaded
        /// plugin image onto a gradient when the metadata names no cloud background.
        /// </summary>
        private readonly BackgroundImageGeneratorService _backgroundImageGeneratorService;
        /// <summary>
        /// The token from this source is handed to all three loops started in StartCloudSyncLoop.
        /// Dispose cancels the source and then disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Read from the settings service on every access and never cached, so it follows
        /// connection changes at once.
        /// </summary>
        public bool IsCloudAvailable { get => _settingsService.Online; }

        /// <summary>
        /// Raised with the local plugin id after a successful upload has been recorded, and after
        /// ParseMetaData has saved a plugin.
        /// </summary>
        public event EventHandler<int>? PluginSynced;
        /// <summary>
        /// Relays the settings service's own event, with this service as the sender.
        /// </summary>
        public event EventHandler<bool>? CloudStatusChanged;

        private readonly string _loggerPrefix = "CLOUD";
        /// <summary>
        /// Background IDs at or below this value are never fetched for overwriting. For example,
        /// with this at 3 a plugin with BackgroundImageId 2 gets a new background row and is
        /// repointed to it. A plugin with ID 7 has row 7 updated in place.
        /// </summary>
        private int numberOfDefaultBackgroundImages = 3;

        public CloudSyncService(ILoggerService logger,
                                ISettingsService settingsService,
                                ISqliteNodeDatabaseService profilesDatabaseService,
                                IWebPluginsService webPluginsService,
                                IWebProfilesService webProfilesService,
                                IWebImageService webImageService,
                                IConfigurationFileCreatorService configurationFileCreatorService,
                                PluginCacheService pluginCacheService,
                                ProfileCacheService profileCacheService)
        {
            _logger = logger;
            _settingsService = settingsService;
            _profilesDatabaseService = profilesDatabaseService;
            _webPluginsService = webPluginsService;
            _webProfilesService = webProfilesService;
            _webImageService = webImageService;
            _backgroundImageGeneratorService = new BackgroundImageGeneratorService();
            _cancellationTokenSource = new CancellationTokenSource();
            // This subscription keeps the service reachable from the settings service until
            // Dispose removes it.
            _settingsService.CloudStatusChanged += _settingsService_CloudStatusChanged;
            _configurationFileCreatorService = configurationFileCreatorService;
            _pluginCacheService = pluginCacheService;
            _profileCacheService = profileCacheService;
        }

        /// <summary>
        /// Forwards the status flag unchanged, so subscribers of this class need no reference to
        /// the settings service.
        /// </summary>
        private void _settingsService_CloudStatusChanged(object? sender, bool e)
        {
            CloudStatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Resets images parked for retry, then polls every 10 seconds until the service is both
        /// online and UseWebAPIProfiler is on. It then starts the three loops without awaiting them
        /// and returns, so the returned task completes once the loops are launched, not when they
        /// end.
        /// </summary>
        public async Task StartCloudSyncLoop()
        {
            var settings = _settingsService.LoadPreferences();
            // Images parked for retry are returned to NotChecked before any loop runs, so the first
            // pass of SyncUncheckedPlugins uploads them.
            await ResetStateOfTryAgainOnRestart();

            // Preferences are reloaded on each pass, so turning on UseWebAPIProfiler takes effect
            // within about 10 seconds. Being online alone is not enough: with the setting off, the
            // wait continues.
            while (!_settingsService.Online || !settings.UseWebAPIProfiler)
            {
                await Task.Delay(10000);
                settings = _settingsService.LoadPreferences();
            }

            if (_settingsService.Online == true)
            {
                _logger.Log("Connected to cloud", _loggerPrefix);

                // The tasks from Task.Run are discarded, so nothing here observes an exception
                // that escapes a loop. Each loop therefore catches its own errors. All three run
                // at the same time against the same database service.
                _ = Task.Run(() => SyncUncheckedPlugins(_cancellationTokenSource.Token));
                _ = Task.Run(() => SyncPendingPlugins(_cancellationTokenSource.Token));
                _ = Task.Run(() => SyncPluginsIfNewer(_cancellationTokenSource.Token));
            }
        }
        

        /// <summary>
        /// Each pass waits 10 seconds while offline. Otherwise it re-counts NotChecked plugins and
        /// works through them in batches of 10, asking the cloud for their status. It uploads
        /// unknown plugins and applies metadata to known ones, then uploads NotChecked images and
        /// sleeps 10 seconds.
        /// </summary>
        public async Task SyncUncheckedPlugins(CancellationToken cancellationToken)
        {
            // Plugins that failed to upload in an earlier run are reset to NotChecked once at start
            // so this loop retries them.
            var failedUploadPlugins = await _profilesDatabaseService.GetPluginsWithSyncStatus(SyncStatus.FailedUpload);

            foreach (var plugin in failedUploadPlugins)
            {
                plugin.SyncStatus = SyncStatus.NotChecked;
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!_settingsService.Online)
                    {
                        await Task.Delay(10000);
                        continue;
                    }

                    // The count is re-read on every pass. For example, 25 NotChecked plugins give
                    // i = 0, 10 and 20, which is three batches.
                    var unsyncedPluginsCount = await _profilesDatabaseService.GetPluginsWithSyncStatusCount(SyncStatus.NotChecked);
                    var page = 0;

                    // The value of i only bounds how many batches are requested; which rows come
                    // back is decided by the page counter.
                    for (var i = 0; i < unsyncedPluginsCount; i += 10) // 10 items per batch
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.Log("Cancellation requested, stopping sync loop.", _loggerPrefix);
                            return;
                        }

                        try
                        {
                            var batch = await _profilesDatabaseService.GetPluginsWithSyncStatusWithPagination(SyncStatus.NotChecked, page, 10);

                            var pluginIdsInBatch = batch.Select(p => p.Id).ToList();
                            // Plugins that already have a sync-status row are marked Checked and
                            // taken out of the batch. Only plugins without a row go on to cloud
                            // matching.
                            var existingPluginSyncStatuses = await _profilesDatabaseService.GetPluginSyncStatusesWithGuidsByPluginIds(pluginIdsInBatch); 
                            
                            foreach (var pluginSyncStatus in existingPluginSyncStatuses)
                            {
                                _logger.Log($"Plugin {pluginSyncStatus.PluginId} already has a sync status. Setting plugin to 'checked'", _loggerPrefix);

                                // If the returned row does not match a plugin in this batch, the
                                // row is ignored and nothing is updated.
                                var plugin = batch.Where(p => p.Id == pluginSyncStatus.PluginId).FirstOrDefault();
                                if (plugin != null)
                                {
                                    plugin.SyncStatus = SyncStatus.Checked;
                                    await _profilesDatabaseService.UpdatePluginAsync(plugin);
                                    batch.Remove(plugin);
                                }
                            }

                            // The page counter still advances when the whole batch was filtered
                            // out, so the next fetch asks for the following page.
                            if (batch.Count == 0)
                            {
                                page++;
                                continue; // Skip if no unsynced plugins
                            }

                            // LocalIds and PluginInfos are built from the same batch in the same
                            // order, so index j in each refers to the same plugin. Page = page++
                            // stores the current page number and then advances the counter.
                            var pluginInfoBatch = new PluginInfoBatchDTO()
                            {
                                LocalIds = batch.Select(p => p.Id).ToList(),
                                PluginInfos = batch.Select(p => new PluginInfoDTO
                                {
                                    Name = p.Name,
                                    Vendor = p.Vendor,
                                    Version = p.Version,
                                    BundleName = p.BundleName,
                                    PluginFormat = p.Format
                                }).ToList(),
                                Page = page++,
                                PageSize = 10
                            };

                            // On a failed request this wrapper logs the error and returns a newly
                            // built DTO instead of throwing.
                            var pluginSyncStatusBatch = await GetPluginSyncStatusBatch(pluginInfoBatch);

                            // Cloud results are matched to plugins by position, pairing status j
                            // with LocalIds[j]. This relies on the cloud returning statuses in the
                            // order they were sent.
                            for (var j = 0; j < pluginSyncStatusBatch.PluginSyncStatuses.Count; j++)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    _logger.Log("Cancellation requested, stopping sync loop.", _loggerPrefix);
                                    return;
                                }

                                var pluginSyncStatus = pluginSyncStatusBatch.PluginSyncStatuses[j];
                                var localId = pluginInfoBatch.LocalIds[j];
                                var plugin = batch.Where(p => p.Id == localId).FirstOrDefault();

                                if (plugin == null)
                                {
                                    continue; // Skip if plugin not found
                                }
                                else if (pluginSyncStatus.SyncStatus == SyncStatusEnum.NotInCloud)
                                {
                                    // The cloud has no record of this plugin, so it is uploaded
                                    // with its automatable parameters. A non-null state marks the
                                    // plugin Checked and fills its sync-status row. On failure
                                    // UploadPluginToCloud has already stored FailedUpload, which
                                    // the reset at the top of this method turns back into
                                    // NotChecked when it next starts.
                                    var metaDataState = await UploadPluginToCloud(plugin);
                                    _logger.Log("Plugin uploaded to cloud: " + plugin.Name, _loggerPrefix);

                                    if (metaDataState != null)
                                    {
                                        await ParseMetaDataStateDTO(plugin, metaDataState);
                                        PluginSynced?.Invoke(this, plugin.Id);
                                    }
                                }
                                else
                                {
                                    // The cloud knows the plugin. The local sync-status row is
                                    // refreshed with the cloud status, time and cloud plugin ID
                                    // before metadata is fetched. The guid is copied only when the
                                    // cloud sends one, so a missing guid keeps the stored value.
                                    var localPluginSyncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(plugin.Id);
                                    if (localPluginSyncStatus == null)
                                    {
                                        _logger.LogError("Error getting plugin sync status: " + plugin.Name, _loggerPrefix);
                                        continue;
                                    }

                                    localPluginSyncStatus.Status = pluginSyncStatus.SyncStatus;
                                    
                                    if (pluginSyncStatus.SyncStateGuid != null)
                                    {
                                        localPluginSyncStatus.Guid = pluginSyncStatus.SyncStateGuid.Value;
                                    }

                                    localPluginSyncStatus.LastSyncedAt = DateTime.UtcNow;
                                    localPluginSyncStatus.CloudPluginId = pluginSyncStatus.PluginId;
                                    await _profilesDatabaseService.UpdatePluginSyncStatusAsync(localPluginSyncStatus);

                                    MetaDataDTO? metaData;
                                    // A cloud PluginId of 0 counts as no ID, and metadata is then
                                    // looked up by name, vendor, version, bundle name and format.
                                    if (pluginSyncStatus.PluginId != 0)
                                        metaData = await GetMetaDataFromCloud(pluginSyncStatus.PluginId);
                                    else
                                    {
                                        PluginInfoDTO pluginInfo = new PluginInfoDTO()
                                        {
                                            Name = plugin.Name,
                                            Vendor = plugin.Vendor,
                                            Version = plugin.Version,
                                            BundleName = plugin.BundleName,
                                            PluginFormat = plugin.Format
                                        };

                                        metaData = await GetMetaDataFromCloud(pluginInfo);
                                    }

                                    if (metaData == null)
                                    {
                                        continue; // Skip if no metadata found
                                    }

                                    // Only automatable parameters are counted, matching what
                                    // UploadPluginToCloud sends. For example, cloud 40 against
                                    // local 42 triggers a patch, while cloud 45 against local 42
                                    // does not.
                                    int localParameterCount = plugin.Parameters.Where(p => p.Automatable).Count();
                                    if (metaData.ParameterCount != localParameterCount)
                                    {
                                        if (metaData.ParameterCount < localParameterCount)
                                        {
                                            _logger.LogWarning($"Plugin {plugin.Name} has fewer parameter count in cloud: {metaData.ParameterCount} vs local: {plugin.Parameters.Count}", _loggerPrefix);
                                            // The returned state is not read. ParseMetaData below
                                            // still applies the metadata fetched before the patch.
                                            var metaDataState = await PatchPluginInCloud(plugin);
                                        }
                                    }

                                    try
                                    {
                                        // A throw here is recorded as ParsingFailed on the
                                        // sync-status row updated above, replacing the cloud
                                        // status written a few lines earlier.
                                        await ParseMetaData(plugin, metaData);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError("Error syncing metadata for plugin: " + plugin.Name + " - " + ex.Message, _loggerPrefix);
                                        localPluginSyncStatus.Status = SyncStatusEnum.ParsingFailed;
                                        await _profilesDatabaseService.UpdatePluginSyncStatusAsync(localPluginSyncStatus);
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one batch is logged and the loop moves to the next i.
                            // If the failure happens before the page counter advances, for example
                            // in the fetch itself, the next iteration requests the same page
                            // again.
                            _logger.LogError("Error syncing plugin: " + ex.Message, _loggerPrefix);
                        }
                    }

                    // Images are handled only after every plugin batch of this pass has been
                    // processed.
                    var unsyncedImages = await _profilesDatabaseService.GetImagesWithSyncStatus(SyncStatus.NotChecked);
                    foreach (var image in unsyncedImages)
                    {
                        // An image whose plugin cannot be loaded stays NotChecked and is tried
                        // again on every pass.
                        var plugin = await _profilesDatabaseService.GetPluginAsync(image.PluginId);
                        if (plugin == null)
                        {
                            continue; // Plugin not found
                        }
                        // The upload carries the owning plugin's identity fields, not any local
                        // ID, so the cloud can attach the image to its own record.
                        var imageDto = new ImageDTO()
                        {
                            ImageData = image.ImageData,
                            PluginName = plugin.Name,
                            PluginVendor = plugin.Vendor,
                            PluginVersion = plugin.Version,
                            BundleName = plugin.BundleName
                        };

                        try
                        {
                            var tryAgainLater = await _webPluginsService.UploadImage(imageDto);
                            // A true result means the server asked for a later retry; the image is
                            // parked as TryAgainOnRestart and is reset to NotChecked only by
                            // ResetStateOfTryAgainOnRestart at the next start.
                            if (tryAgainLater)
                            {
                                image.SyncStatus = SyncStatus.TryAgainOnRestart;
                            }
                            else
                            {
                                image.SyncStatus = SyncStatus.Checked;
                            }

                            await _profilesDatabaseService.UpdateImageAsync(image);
                        }
                        catch (Exception ex)
                        {
                            // The failure is stored on the image before logging, so the next pass
                            // does not select it again as NotChecked.
                            image.SyncStatus = SyncStatus.FailedUpload;
                            await _profilesDatabaseService.UpdateImageAsync(image);
                            _logger.LogError("Error syncing image: " + ex.Message, _loggerPrefix);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This outer catch keeps the loop alive after unexpected errors; the pause
                    // below still runs before the next pass.
                    _logger.LogError("Critical error in syncing loop: " + ex.Message, _loggerPrefix);
                }

                // The delays do not take the token, so a cancellation is noticed only after the
                // current 10-second wait ends.
                await Task.Delay(10000);
            }
        }

        /// <summary>
        /// Each pass counts the sync-status rows the database reports as pending and fetches them
        /// in pages of 30. It asks the cloud about their guids, stores changed cloud IDs and
        /// applies metadata whose status differs from the local row. Offline passes wait 10
        /// seconds.
        /// </summary>
        public async Task SyncPendingPlugins(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!_settingsService.Online)
                {
                    await Task.Delay(10000);
                    continue;
                }

                var pendingPluginSyncStatusesCount = await _profilesDatabaseService.GetPendingPluginSyncStatusesCount();
                var batchSize = 30;
                var page = 0;

                for (var i = 0; i < pendingPluginSyncStatusesCount; i += batchSize) // 30 items per batch
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Log("Cancellation requested, stopping sync loop.", _loggerPrefix);
                        return;
                    }

                    try
                    {
                        // The page counter is advanced right after the DTO is built, before
                        // filtering and the request. A batch that is skipped or fails still moves
                        // to the next page. For example, a count of 65 gives pages 0, 1 and 2.
                        var batch = await _profilesDatabaseService.GetPendingPluginSyncStatusesWithPagination(page, batchSize);

                        var pluginGuids = batch.Select(p => p.Guid).ToList();
                        var pluginBatchDTO = new PluginGuidBatchDTO()
                        {
                            PluginGuids = pluginGuids,
                            Page = page,
                            PageSize = batchSize
                        };
                        page++;

                        // Rows with an empty guid are never sent to the cloud. A batch made only
                        // of such rows is skipped without a request.
                        pluginBatchDTO.PluginGuids = pluginBatchDTO.PluginGuids.Where(g => g != Guid.Empty).ToList();

                        if (pluginBatchDTO.PluginGuids.Count == 0) continue;

                        var pluginSyncStatusBatch = await _webPluginsService.GetPluginSyncStatusBatch(pluginBatchDTO);

                        foreach (var pluginSyncStatus in pluginSyncStatusBatch.PluginSyncStatuses)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                _logger.Log("Cancellation requested, stopping sync loop.", _loggerPrefix);
                                return;
                            }

                            // Results are matched by SyncStateGuid rather than by position, so the
                            // order of the cloud's reply does not matter.
                            var batchItem = batch.Where(p => p.Guid == pluginSyncStatus.SyncStateGuid).FirstOrDefault();
                            if (batchItem == null)
                            {
                                _logger.LogWarning($"Plugin sync status not found for guid: {pluginSyncStatus.SyncStateGuid}", _loggerPrefix);
                                continue;
                            }

                            // The cloud ID is written only when it changed. SetSyncStatus gets the
                            // row's existing status, so only the ID moves.
                            if (batchItem.CloudPluginId != pluginSyncStatus.PluginId)
                            {
                                batchItem.CloudPluginId = pluginSyncStatus.PluginId;
                                await _profilesDatabaseService.SetSyncStatus(batchItem.PluginId, batchItem.Status, batchItem.CloudPluginId);
                            }

                            var metaData = await GetMetaDataFromCloud(pluginSyncStatus.PluginId);

                            if (metaData == null)
                            {
                                continue;
                            }

                            // When the cloud status equals the local row's status nothing is
                            // written, and the same row is polled again on the next pass.
                            if (metaData.Status == batchItem.Status)
                            {
                                continue; // No changes
                            }

                            var plugin = await _profilesDatabaseService.GetPluginAsync(batchItem.PluginId);
                            if (plugin == null)
                            {
                                continue; // Plugin not found
                            }

                            try
                            {
                                await this.ParseMetaData(plugin, metaData);
                            }
                            catch (Exception ex)
                            {
                                // A parsing failure is recorded on this sync-status row, and the
                                // remaining results of the batch are still processed.
                                batchItem.Status = SyncStatusEnum.ParsingFailed;
                                await _profilesDatabaseService.UpdatePluginSyncStatusAsync(batchItem);
                                _logger.LogError($"Error parsing metadata for plugin {plugin.Name}: {ex.Message}", _loggerPrefix);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one page is logged and the loop goes on with the next page,
                        // which the earlier increment has already selected.
                        _logger.LogError("Error checking plugin sync status: " + ex.Message, _loggerPrefix);
                    }
                }

                await Task.Delay(10000);
            }
        }

        /// <summary>
        /// Waits until online, then makes one pass over completed sync-status rows in pages of 30
        /// and returns. It does not repeat. Plugins missing from the cloud are reset for re-upload,
        /// plugins flagged NeedsPatching are patched, and newer cloud metadata is applied.
        /// </summary>
        private async Task SyncPluginsIfNewer(CancellationToken cancellationToken)
        {
            // This loop ends with break as soon as Online is true; its catch only guards the
            // settings read.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!_settingsService.Online)
                    {
                        await Task.Delay(10000);
                        continue;
                    }
                    else break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("Critical error in syncing loop: " + ex.Message, _loggerPrefix);
                }
            }

            // The count is read once, so rows that become completed after this point are not
            // covered until the method is called again.
            var pluginStatusCount = await _profilesDatabaseService.GetCompletedPluginSyncStatusesCount();
            var page = 0;
            var PAGE_SIZE = 30;
            var pluginCheckedCount = 0;

            for (var i = 0; i < pluginStatusCount; i += PAGE_SIZE) // 30 items per batch
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Log("Cancellation requested, stopping sync loop.", _loggerPrefix);
                    break;
                }

                try
                {
                    var batch = await _profilesDatabaseService.GetCompletedPluginSyncStatusesWithPagination(page, PAGE_SIZE);

                    // The rows' cloud plugin IDs are sent, and Page = page++ stores the current
                    // page before advancing.
                    var pluginBatch = new PluginIdBatchDTO()
                    {
                        PluginIds = batch.Select(p => p.CloudPluginId).ToList(),
                        Page = page++,
                        PageSize = PAGE_SIZE
                    };

                    var pluginSyncStatusBatch = await _webPluginsService.GetPluginSyncStatusBatch(pluginBatch);

                    if (pluginSyncStatusBatch != null)
                    {
                        // Each result j is paired with batch.ElementAt(j), so this relies on the
                        // cloud answering in the order the IDs were sent.
                        for (var j = 0; j < pluginSyncStatusBatch.PluginSyncStatuses.Count; j++)
                        {
                            // Counts every result across all batches for the progress log. For
                            // example, with 65 rows the log reads 30/65 after the first batch and
                            // 60/65 after the second.
                            pluginCheckedCount++;
                            // A plugin the cloud no longer knows has its sync state cleared and is
                            // set back to NotChecked, so SyncUncheckedPlugins uploads it again.
                            if (pluginSyncStatusBatch.PluginSyncStatuses[j].SyncStatus == SyncStatusEnum.NotInCloud)
                            {
                                var plugin = await _profilesDatabaseService.GetPluginAsync(batch.ElementAt(j).PluginId);
                                if (plugin == null)
                                {
                                    continue; // Plugin not found
                                }
                                var pluginSyncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(plugin.Id);
                                if (pluginSyncStatus != null)
                                {
                                    _logger.LogWarning($"Plugin {batch.ElementAt(j).PluginId} is not in cloud, but has no sync status. Resetting sync status", _loggerPrefix);
                                    // Setting CloudPluginId to 0 makes later lookups go by plugin
                                    // identity, since 0 counts as no cloud ID in
                                    // SyncUncheckedPlugins and ResyncSinglePlugin.
                                    pluginSyncStatus.Status = SyncStatusEnum.NotSynced;
                                    pluginSyncStatus.CloudPluginId = 0;
                                    pluginSyncStatus.Guid = Guid.Empty;
                                    pluginSyncStatus.LastSyncedAt = DateTime.MinValue;
                                    await _profilesDatabaseService.UpdatePluginSyncStatusAsync(pluginSyncStatus);
                                }
                                // The plugin flag is reset whether or not a sync-status row was
                                // found.
                                plugin.SyncStatus = SyncStatus.NotChecked;
                                await _profilesDatabaseService.UpdatePluginAsync(plugin);
                            }
                            else if (pluginSyncStatusBatch.PluginSyncStatuses[j].NeedsPatching)
                            {
                                _logger.Log($"Plugin {batch.ElementAt(j).PluginId} needs patching, patching...", _loggerPrefix);
                                var plugin = await _profilesDatabaseService.GetPluginById(batch.ElementAt(j).PluginId);
                                if (plugin == null)
                                {
                                    continue; // Plugin not found
                                }
                                // Passing true selects the unique-ID patch endpoint. The result is
                                // not read and no metadata is re-applied here.
                                var metaDataState = await PatchPluginInCloud(plugin, true);
                            }
                            else if (pluginSyncStatusBatch.PluginSyncStatuses[j].LastUpdatedAt > batch.ElementAt(j).LastSyncedAt)
                            {
                                // This branch is reached only when the plugin is neither missing
                                // nor in need of patching, and the cloud's update time is later
                                // than the row's last local sync.
                                _logger.Log($"Plugin {batch.ElementAt(j).PluginId} has newer version in cloud, syncing...", _loggerPrefix);
                                var plugin = await _profilesDatabaseService.GetPluginById(batch.ElementAt(j).PluginId);
                                if (plugin == null)
                                {
                                    continue; // Plugin not found
                                }

                                // This calls the web service directly, not the null-returning
                                // wrapper. A failure here is caught by the batch-level catch, and
                                // the remaining results of this batch are skipped.
                                var newMetaData = await _webPluginsService.GetPluginMetaDataByPluginId(pluginSyncStatusBatch.PluginSyncStatuses[j].PluginId);

                                try
                                {
                                    await this.ParseMetaData(plugin, newMetaData);
                                }
                                catch (Exception ex)
                                {
                                    // The failure is stored on the batch row itself, which is the
                                    // same record that is then saved.
                                    batch.ElementAt(j).Status = SyncStatusEnum.ParsingFailed;
                                    await _profilesDatabaseService.UpdatePluginSyncStatusAsync(batch.ElementAt(j));
                                    _logger.LogError("Error syncing metadata for plugin: " + plugin.Name + " - " + ex.Message, _loggerPrefix);
                                    continue;
                                }
                            }
                        }
                    }

                    _logger.Log($"Checked {pluginCheckedCount}/{pluginStatusCount} plugins for updates in cloud", _loggerPrefix);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error syncing plugin: " + ex.Message, _loggerPrefix);
                }
            }
        }

        /// <summary>
        /// Public wrapper that turns a failed request into a logged error and a newly built DTO
        /// instead of an exception.
        /// </summary>
        public async Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginInfoBatchDTO pluginInfoBatch)
        {
            try
            {
                return await _webPluginsService.GetPluginSyncStatusBatch(pluginInfoBatch);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error getting plugin sync status batch: " + ex.Message, _loggerPrefix);
                return new PluginSyncStatusBatchDTO();
            }
        }

        /// <summary>
        /// Returns null on any error, and every caller treats null as a reason to skip the plugin.
        /// </summary>
        private async Task<MetaDataDTO?> GetMetaDataFromCloud(int cloudPluginId)
        {
            try
            {
                return await _webPluginsService.GetPluginMetaDataByPluginId(cloudPluginId);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error getting meta data from cloud: " + ex.Message, _loggerPrefix);
                return null;
            }
        }

        /// <summary>
        /// Identity-based variant used when no cloud plugin ID is known. Like the ID-based
        /// overload, it returns null on error.
        /// </summary>
        private async Task<MetaDataDTO?> GetMetaDataFromCloud(PluginInfoDTO pluginInfo)
        {
            try
            {
                return await _webPluginsService.GetPluginMetaData(pluginInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error getting meta data from cloud: " + ex.Message, _loggerPrefix);
                return null;
            }
        }

        /// <summary>
        /// Applies cloud metadata in a fixed order. Category and alternate names come first, then
        /// the default profile; errors in these steps are rethrown. Image, background and colours
        /// follow, and their errors are only logged. Last comes one plugin save, the sync-status
        /// write, the event and cache invalidation. SyncStatus = Checked is set in memory first and
        /// is only saved by that final write.
        /// </summary>
        private async Task ParseMetaData(Plugin plugin, MetaDataDTO pluginMeta)
        {
            // A DefaultProfileId of 0 or less counts as no profile. Image and background count as
            // present whenever their blob names are non-null.
            var profileIncludedInMetaData = pluginMeta.DefaultProfileId != null && pluginMeta.DefaultProfileId > 0;
            var imageIncludedInMetaData = pluginMeta.ImageBlobName != null;
            var backgroundIncludedInMetaData = pluginMeta.BackgroundBlobName != null;
            // Stays false unless an image blob is named, so the cloud background step also
            // requires an image in the metadata.
            bool imageHasChanged = false;

            try
            {
                plugin.SyncStatus = SyncStatus.Checked;
                plugin.TallavikCategory = pluginMeta.TallavikCategory;

                
                if (pluginMeta.AlternateParameterPairs != null)
                {
                    bool parametersAlternateNamesUpdated = false;
                    // Parameters are loaded fresh from the database, and the whole list is written
                    // back if any name matched.
                    var parameters = await _profilesDatabaseService.GetParametersFromPlugin(plugin.Id);
                    foreach (var pair in pluginMeta.AlternateParameterPairs)
                    {
                        // Keys are matched to parameter names exactly, and a key with no match is
                        // ignored. For example, a pair with key "Cutoff Frequency" and value
                        // "Cutoff" sets AlternateName on the parameter named "Cutoff Frequency".
                        // With duplicate names only the first parameter is updated.
                        var parameter = parameters.Where(p => p.Name == pair.Key).FirstOrDefault();

                        if (parameter != null)
                        {
                            parametersAlternateNamesUpdated = true;
                            parameter.AlternateName = pair.Value;
                        }
                    }

                    if (parametersAlternateNamesUpdated)
                    {
                        try
                        {
                            await _profilesDatabaseService.UpdateParameters(parameters);
                            _logger.Log("Updated alternate parameter names for plugin " + plugin.Name, _loggerPrefix);
                        }
                        catch (Exception ex)
                        {
                            // A failed save of alternate names is logged and not rethrown, so the
                            // profile step still runs.
                            _logger.LogError($"Error updating alternate parameter names for plugin " + plugin.Name + ": " + ex.Message, _loggerPrefix);
                        }
                    }
                    else
                    {
                        // The warning fires only when some automatable name is longer than
                        // GarrotiaDeviceInfo.MaxParameterNameLength, which is the case where a
                        // missing alternate name matters.
                        if (parameters.Any(p => p.Automatable == true && p.Name.Length > GarrotiaDeviceInfo.MaxParameterNameLength)) 
                            _logger.LogWarning("No matching parameters found for alternate names for plugin " + plugin.Name, _loggerPrefix);
                    }
                }

                if (profileIncludedInMetaData)
                {
                    _logger.Log("Downloading profile for " + plugin.Name + " from cloud", _loggerPrefix);
                    // DefaultProfileId is known to be non-null and positive here from
                    // profileIncludedInMetaData.
                    var webProfile = await _webProfilesService.GetProfile((int)pluginMeta.DefaultProfileId!);
                    if (webProfile != null)
                    {
                        var pluginParameters = await _profilesDatabaseService.GetParametersFromPlugin(plugin.Id);
                        // The web profile is converted against this plugin's current parameters. A
                        // null result skips the profile step without error.
                        var profile = _webProfilesService.ConvertWebProfileToProfile(webProfile, pluginParameters.ToList());

                        if (profile != null)
                        {
                            profile.PluginId = plugin.Id;
                            profile.CloudProfileId = (int)pluginMeta.DefaultProfileId!;

                            // One of three cases applies. A profile with this cloud ID is
                            // overwritten. Failing that, the plugin's AI profile is replaced.
                            // Otherwise a new profile is created.
                            if (await _profilesDatabaseService.CheckIfProfileWithCloudIdExistsForPlugin(profile.CloudProfileId, plugin.Id))
                            {
                                var existingProfile = await _profilesDatabaseService.GetProfileByCloudIdForPlugin(profile.CloudProfileId, plugin.Id);
                                if (existingProfile == null)
                                {
                                    throw new Exception($"Error getting existing profile for {plugin.Name}: {profile.CloudProfileId}");
                                }

                                // IsDefault is read before the overwrite, so the default flag can
                                // be set on the new profile afterwards.
                                bool existingProfileIsDefault = existingProfile.IsDefault;
                                await _profilesDatabaseService.OverwriteProfileAsync(existingProfile, profile);

                                if (existingProfileIsDefault) await _profilesDatabaseService.SetDefaultProfile(profile);
                            }
                            else if (await _profilesDatabaseService.CheckIfAIProfileExistsForPlugin(plugin.Id))
                            {
                                // With no profile for this cloud ID, an existing AI-type profile
                                // is replaced by the cloud profile instead of another profile
                                // being added.
                                var existingAIProfile = await _profilesDatabaseService.GetProfileByProfileTypeAndPluginId(ProfileType.AI, plugin.Id);
                                if (existingAIProfile == null)
                                {
                                    throw new Exception($"Error getting existing AI profile for {plugin.Name}");
                                }

                                bool existingAIProfileIsDefault = existingAIProfile.IsDefault;
                                await _profilesDatabaseService.OverwriteProfileAsync(existingAIProfile, profile);

                                if (existingAIProfileIsDefault) await _profilesDatabaseService.SetDefaultProfile(profile);
                            }
                            else
                            {
                                // A newly created profile becomes the default only when the
                                // converted profile already says so.
                                await _profilesDatabaseService.CreateProfileAsync(profile);
                                if (profile.IsDefault) await _profilesDatabaseService.SetDefaultProfile(profile);
                            }

                            try
                            {
                                await _configurationFileCreatorService.UpdateAbletonAPPCFileIfNeeded(plugin.Id);
                            }
                            catch (FileNotFoundException)
                            {
                                // Do nothing, Ableton might not be used for this plugin
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the category, alternate-name or profile steps is rethrown as one
                // exception, so callers can set the sync status to ParsingFailed; image and
                // background failures further down are only logged.
                throw new Exception($"Error downloading profile for plugin {plugin.Name} ID = {plugin.Id}: {ex.Message}");
            }

            if (imageIncludedInMetaData)
            {
                // The stored image is loaded into plugin.Image, and the later plugin save keeps
                // this reference.
                plugin.Image = await _profilesDatabaseService.GetImageAsync(plugin.Id);

                // For example, a stored blob "a" with metadata blob "a" means unchanged, while no
                // stored image or a different blob name means changed.
                if (plugin.Image != null && plugin.Image.BlobName == pluginMeta.ImageBlobName) imageHasChanged = false;
                else imageHasChanged = true;
            }

            // Requiring plugin.Image to be null or to have a BlobName keeps user-created
            // screenshots, which have a null BlobName, from being replaced. That case falls
            // through to the warning below.
            if (imageIncludedInMetaData && imageHasChanged && (plugin.Image == null || plugin.Image.BlobName != null))
            {
                try
                {
                    // The downloaded image is kept as an object after conversion to bytes, because
                    // the generated background below draws it.
                    var image = await _webImageService.DownloadImageFromBlob(pluginMeta.ImageBlobName);
                    if (image == null)
                    {
                        throw new Exception("Error downloading image: " + pluginMeta.ImageBlobName);
                    }

                    var imageData = image.ToByteArray();
                    // An existing image row is updated in place. A new one is created as Checked,
                    // so the image upload loop does not send it back to the cloud.
                    if (plugin.Image != null)
                    {
                        plugin.Image.ImageData = imageData;
                        plugin.Image.BlobName = pluginMeta.ImageBlobName;
                    }
                    else
                    {
                        var imageInDb = new Core.Models.Image()
                        {
                            ImageData = imageData,
                            SyncStatus = SyncStatus.Checked,
                            BlobName = pluginMeta.ImageBlobName
                        };
                        plugin.Image = imageInDb;
                    }
                    
                    // With no cloud background, a background is generated by drawing the plugin
                    // image onto a gradient.
                    if (!backgroundIncludedInMetaData)
                    {
                        BackgroundImage? backgroundInDb = null;
                        // IDs at or below numberOfDefaultBackgroundImages are not fetched, so the
                        // default backgrounds are never overwritten and a new row is created
                        // instead.
                        if (plugin.BackgroundImageId > numberOfDefaultBackgroundImages)
                        {
                            backgroundInDb = await _profilesDatabaseService.GetBackgroundImageAsync(plugin.BackgroundImageId);
                        }
                        // This branch runs only when BackgroundBlobName is null. A row is
                        // therefore regenerated if none exists or if it came from a cloud blob. A
                        // row with a null BlobName, such as one generated here before, is left as
                        // it is.
                        if (backgroundInDb == null || backgroundInDb.BlobName != pluginMeta.BackgroundBlobName)
                        {
                            var backgroundGradientImage = _backgroundImageGeneratorService.GetBackgroundGradients();
                            if (backgroundGradientImage == null)
                            {
                                throw new Exception("Background image to draw on not found");
                            }
                            var backgroundImage = _backgroundImageGeneratorService.DrawImageOnBackground(backgroundGradientImage, image);
                            if (backgroundImage == null)
                            {
                                throw new Exception("Error drawing image on background");
                            }

                            if (backgroundInDb != null)
                            {
                                backgroundInDb.ImageData = backgroundImage.ToByteArray();
                                await _profilesDatabaseService.UpdateBackgroundImageAsync(backgroundInDb);
                            }
                            else
                            {
                                backgroundInDb = new BackgroundImage()
                                {
                                    ImageData = backgroundImage.ToByteArray(),
                                    BlobName = pluginMeta.BackgroundBlobName
                                };
                                await _profilesDatabaseService.SaveBackgroundImageAsync(backgroundInDb);
                                // The Id is read after SaveBackgroundImageAsync, which has to fill
                                // it in, and is cast to uint for the plugin's field.
                                plugin.BackgroundImageId = (uint)backgroundInDb.Id;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The catch covers both the image and the generated background. Changes
                    // already made to plugin in memory stay and go to UpdatePluginAsync below.
                    _logger.LogError("Error downloading image for plugin " + plugin.Name + ": " + ex.Message, _loggerPrefix);
                }
            }
            else if (imageIncludedInMetaData && plugin.Image != null && plugin.Image.BlobName == null)
            {
                _logger.LogWarning("Plugin " + plugin.Name + " has a user-created screenshot. Not overwriting with cloud image.", _loggerPrefix);
            }

            // A cloud background is applied only alongside a changed image. If only the background
            // blob changed while the image blob stayed the same, nothing is downloaded.
            if (backgroundIncludedInMetaData && imageHasChanged)
            {
                try
                {
                    BackgroundImage? backgroundInDb = null;
                    if (plugin.BackgroundImageId > numberOfDefaultBackgroundImages)
                    {
                        backgroundInDb = await _profilesDatabaseService.GetBackgroundImageAsync(plugin.BackgroundImageId);
                    }
                    // The same ID rule as the generated background applies. The download is
                    // skipped when the stored custom row already has this blob name.
                    if (backgroundInDb == null || backgroundInDb.BlobName != pluginMeta.BackgroundBlobName)
                    {
                        var background = await _webImageService.DownloadBackgroundFromBlob(pluginMeta.BackgroundBlobName);
                        if (background == null)
                        {
                            throw new Exception("Error downloading background: " + pluginMeta.BackgroundBlobName);
                        }

                        if (backgroundInDb != null)
                        {
                            backgroundInDb.ImageData = background.ToByteArray();
                            await _profilesDatabaseService.UpdateBackgroundImageAsync(backgroundInDb);
                        }
                        else
                        {
                            backgroundInDb = new BackgroundImage()
                            {
                                ImageData = background.ToByteArray(),
                                BlobName = pluginMeta.BackgroundBlobName
                            };
                            await _profilesDatabaseService.SaveBackgroundImageAsync(backgroundInDb);
                            plugin.BackgroundImageId = (uint)backgroundInDb.Id;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error downloading background for plugin " + plugin.Name + ": " + ex.Message, _loggerPrefix);
                }
            }

            // Colours are overwritten only when the metadata carries them, and are cast from the
            // nullable value to the plugin's uint fields.
            if (pluginMeta.PrimaryColor != null)
            {
                plugin.PrimaryColor = (uint)pluginMeta.PrimaryColor;
            }

            if (pluginMeta.SecondaryColor != null)
            {
                plugin.SecondaryColor = (uint)pluginMeta.SecondaryColor;
            }


            try
            {
                // One save persists everything set on plugin above. SetSyncStatus then stores the
                // cloud status and cloud plugin ID, and the event fires only if both succeed.
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
                await _profilesDatabaseService.SetSyncStatus(plugin.Id, pluginMeta.Status, pluginMeta.PluginId);
                PluginSynced?.Invoke(this, plugin.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error updating plugin: " + ex.Message, _loggerPrefix);
            }

            // The caches are cleared even when the save above failed, so a retried read goes to
            // the database.
            _profileCacheService.InvalidateAll();
            _pluginCacheService.InvalidateAll();

            _logger.Log($"Synced plugin: {plugin.Name} with cloud: Profile: {profileIncludedInMetaData}, Image: {imageIncludedInMetaData}, Background: {backgroundIncludedInMetaData}", _loggerPrefix);      
        }

        /// <summary>
        /// Re-fetches metadata for one plugin and applies it. It prefers the stored cloud ID and
        /// falls back to an identity lookup. A cloud status of NotSynced sends the plugin back to
        /// NotChecked. All errors are logged and swallowed.
        /// </summary>
        public async Task ResyncSinglePlugin(int pluginId)
        {
            try
            {
                var plugin = await _profilesDatabaseService.GetPluginAsync(pluginId);
                if (plugin == null)
                {
                    return;
                }
                var pluginSyncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(pluginId);

                MetaDataDTO? pluginMeta;
                // The cloud ID is used only when a row exists and the ID is not 0. Otherwise name,
                // vendor, version, bundle name and format identify the plugin.
                if (pluginSyncStatus != null && pluginSyncStatus.CloudPluginId != 0)
                {
                    pluginMeta = await GetMetaDataFromCloud(pluginSyncStatus.CloudPluginId);
                }
                else
                {
                    var pluginInfoDTO = new PluginInfoDTO
                    {
                        Name = plugin.Name,
                        Vendor = plugin.Vendor,
                        Version = plugin.Version,
                        BundleName = plugin.BundleName,
                        PluginFormat = plugin.Format
                    };
                    pluginMeta = await GetMetaDataFromCloud(pluginInfoDTO);
                }
                
                if (pluginMeta == null)
                {
                    return;
                }

                if (pluginMeta.Status == SyncStatusEnum.NotSynced)
                {
                    _logger.LogWarning("Plugin " + plugin.Name + " is not in cloud at resync, resetting plugin sync status", _loggerPrefix);
                    // NotChecked makes SyncUncheckedPlugins treat the plugin as new on its next
                    // pass.
                    plugin.SyncStatus = SyncStatus.NotChecked;
                    await _profilesDatabaseService.UpdatePluginAsync(plugin);
                    return;
                }

                // Exceptions from ParseMetaData reach the catch below and are only logged. Unlike
                // the loops, this path writes no ParsingFailed status.
                await ParseMetaData(plugin, pluginMeta);
            }
            catch (Exception ex)
            {
                _logger.LogError("Error resyncing plugin: " + ex.Message, _loggerPrefix);
            }
        }

        /// <summary>
        /// Builds a PluginDTO with only the automatable parameters and uploads it. On an exception
        /// it stores FailedUpload on the plugin and returns null. Otherwise it returns whatever
        /// state the web service gives back.
        /// </summary>
        private async Task<MetaDataStateDTO?> UploadPluginToCloud(Plugin plugin)
        {
            var pluginDto = new PluginDTO
            {
                Name = plugin.Name,
                Vendor = plugin.Vendor,
                Version = plugin.Version,
                BundleName = plugin.BundleName,
                Category = plugin.Category,
                PluginFormat = plugin.Format,
                PluginType = plugin.Type,
                Parameters = new List<ParameterDTO>()
            };

            var parameters = await _profilesDatabaseService.GetParametersFromPlugin(plugin.Id);
            foreach (var parameter in parameters.Where(p => p.Automatable == true))
            {
                var parameterDTO = new ParameterDTO
                {
                    Index = parameter.Index,
                    Name = parameter.Name,
                    Steps = parameter.Steps,
                    Automatable = parameter.Automatable,
                    UniqueId = parameter.UniqueId
                };
                // Bypass parameters always map to TextInput. Otherwise Steps 0 maps to Knob, Steps
                // 1 or 2 to Button, and Steps 3 or more to Knob. For example, a 2-step toggle
                // becomes a Button and a 10-step selector a Knob.
                if (parameter.Bypass)
                {
                    parameterDTO.Type = ControlType.TextInput;
                }
                else
                {
                    if (parameter.Steps == 0)
                    {
                        parameterDTO.Type = ControlType.Knob;
                    }
                    else
                    {
                        parameterDTO.Type = parameter.Steps > 2 ? ControlType.Knob : ControlType.Button;
                    }
                }

                pluginDto.Parameters.Add(parameterDTO);
            }

            try
            {
                return await _webPluginsService.UploadPlugin(pluginDto);
            }
            catch (Exception ex)
            {
                plugin.SyncStatus = SyncStatus.FailedUpload;
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
                _logger.LogError("Error syncing plugin: " + ex.Message, _loggerPrefix);
                return null;
            }
        }

        /// <summary>
        /// Sends the same DTO shape as UploadPluginToCloud to one of two patch endpoints. With
        /// patchParametersUniqueId set it uses the unique-ID patch. Failure is handled as in
        /// upload: FailedUpload is stored and null returned.
        /// </summary>
        private async Task<MetaDataStateDTO?> PatchPluginInCloud(Plugin plugin, bool patchParametersUniqueId = false)
        {
            var pluginDto = new PluginDTO
            {
                Name = plugin.Name,
                Vendor = plugin.Vendor,
                Version = plugin.Version,
                BundleName = plugin.BundleName,
                Category = plugin.Category,
                PluginFormat = plugin.Format,
                PluginType = plugin.Type,
                Parameters = new List<ParameterDTO>()
            };

            var parameters = await _profilesDatabaseService.GetParametersFromPlugin(plugin.Id);
            // The parameter-to-control mapping repeats the one in UploadPluginToCloud, so patches
            // describe parameters the same way as uploads only while both stay alike.
            foreach (var parameter in parameters.Where(p => p.Automatable == true))
            {
                var parameterDTO = new ParameterDTO
                {
                    Index = parameter.Index,
                    Name = parameter.Name,
                    Steps = parameter.Steps,
                    Automatable = parameter.Automatable,
                    UniqueId = parameter.UniqueId
                };
                if (parameter.Bypass)
                {
                    parameterDTO.Type = ControlType.TextInput;
                }
                else
                {
                    if (parameter.Steps == 0)
                    {
                        parameterDTO.Type = ControlType.Knob;
                    }
                    else
                    {
                        parameterDTO.Type = parameter.Steps > 2 ? ControlType.Knob : ControlType.Button;
                    }
                }

                pluginDto.Parameters.Add(parameterDTO);
            }

            try
            {
                MetaDataStateDTO? metaDataStateDTO;
                if (patchParametersUniqueId)
                {
                    metaDataStateDTO = await _webPluginsService.PatchPluginParameterUniqueIds(pluginDto);
                }
                else
                {
                    metaDataStateDTO = await _webPluginsService.PatchPlugin(pluginDto);
                }
                _logger.Log("Plugin patched in cloud: " + plugin.Name, _loggerPrefix);
                return metaDataStateDTO;
            }
            catch (Exception ex)
            {
                // Even though the plugin already exists in the cloud, a failed patch marks it
                // FailedUpload, which SyncUncheckedPlugins resets to NotChecked when it next
                // starts.
                plugin.SyncStatus = SyncStatus.FailedUpload;
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
                _logger.LogError("Error syncing plugin: " + ex.Message, _loggerPrefix);
                return null;
            }
        }

        /// <summary>
        /// Records the result of an upload. A null state marks the plugin FailedUpload. Otherwise
        /// the plugin becomes Checked, and its existing sync-status row takes the cloud status,
        /// guid, cloud plugin ID and current UTC time.
        /// </summary>
        private async Task ParseMetaDataStateDTO(Plugin plugin, MetaDataStateDTO? metaDataStateDTO)
        {
            if (metaDataStateDTO == null)
            {
                plugin.SyncStatus = SyncStatus.FailedUpload;
                await _profilesDatabaseService.UpdatePluginAsync(plugin);
                _logger.LogWarning("Error syncing plugin with cloud: " + plugin.Name, _loggerPrefix);
            }
            else
            {
                plugin.SyncStatus = SyncStatus.Checked;
                await _profilesDatabaseService.UpdatePluginAsync(plugin);

                // The row has to exist already. If it is missing, the error is logged and the
                // plugin stays Checked without any cloud IDs.
                var pluginSyncStatus = await _profilesDatabaseService.GetPluginSyncStatusAsync(plugin.Id);
                if (pluginSyncStatus == null)
                {
                    _logger.LogError("Error getting plugin sync status: " + plugin.Name, _loggerPrefix);
                    return;
                }

                pluginSyncStatus.Status = metaDataStateDTO.Status;
                pluginSyncStatus.PluginId = plugin.Id;
                pluginSyncStatus.Guid = metaDataStateDTO.Guid;
                pluginSyncStatus.LastSyncedAt = DateTime.UtcNow;
                pluginSyncStatus.CloudPluginId = metaDataStateDTO.PluginId;
                await _profilesDatabaseService.UpdatePluginSyncStatusAsync(pluginSyncStatus);
                _logger.Log("Synced plugin: " + plugin.Name + " with cloud - upload", _loggerPrefix);
            }
        }

        /// <summary>
        /// Reports only cloud profiles. Null input, user profiles and profiles without a positive
        /// CloudProfileId return false without any request.
        /// </summary>
        public async Task<bool> ReportProfile(Profile profile)
        {
            if (profile == null)
            {
                return false;
            }

            if (profile.IsUserProfile)
            {
                return false;
            }

            if (profile.CloudProfileId <= 0)
            {
                _logger.LogWarning("Profile " + profile.Name + " does not have a valid CloudProfileId to report.", _loggerPrefix);
                return false;
            }

            // There is no try/catch here, so an exception from the web call reaches the caller.
            return await _webProfilesService.ReportProfile(profile.CloudProfileId);
        }

        /// <summary>
        /// Runs once from StartCloudSyncLoop before the loops start. Images parked as
        /// TryAgainOnRestart return to NotChecked for the next upload pass.
        /// </summary>
        private async Task ResetStateOfTryAgainOnRestart()
        {
            var imagesWithTryAgainOnRestart = await _profilesDatabaseService.GetImagesWithSyncStatus(SyncStatus.TryAgainOnRestart);
            foreach (var image in imagesWithTryAgainOnRestart)
            {
                image.SyncStatus = SyncStatus.NotChecked;
                await _profilesDatabaseService.UpdateImageAsync(image);
            }
        }

        /// <summary>
        /// Unsubscribes first so no status event arrives after disposal. It then cancels the shared
        /// token, which the loops notice at their next check, after any running 10-second delay.
        /// </summary>
        public void Dispose()
        {
            _settingsService.CloudStatusChanged -= _settingsService_CloudStatusChanged;
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }
    }
}
