using NODE.Core.Models.Web.DTO;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Plugin metadata, sync status and uploads on the web service.
/// </summary>
public interface IWebPluginsService
{
    /// <summary>
    /// Raised whenever a request is sent to the web service.
    /// </summary>
    event EventHandler? CloudActivity;

    Task<MetaDataDTO> GetPluginMetaData(PluginInfoDTO pluginInfo);
    Task<MetaDataDTO> GetPluginMetaDataByPluginId(int pluginId);
    Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginIdBatchDTO pluginBatch);
    Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginInfoBatchDTO pluginInfoBatch);
    Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginGuidBatchDTO pluginGuidBatchDTO);
    Task<MetaDataStateDTO> UploadPlugin(PluginDTO pluginDTO);
    Task<MetaDataStateDTO> PatchPlugin(PluginDTO pluginDTO);
    Task<MetaDataStateDTO> PatchPluginParameterUniqueIds(PluginDTO pluginDTO);
    Task<bool> UploadImage(ImageDTO imageDTO);
}
