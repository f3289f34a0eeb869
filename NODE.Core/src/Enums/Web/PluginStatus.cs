/*
 * Four processing states, from NotProcessed (0) to FailedProcessing (3).
 */
namespace NODE.Core.Enums.Web
{
    public enum PluginStatus
    {
        NotProcessed,
        Processing,
        Processed,
        FailedProcessing,
    }
}
