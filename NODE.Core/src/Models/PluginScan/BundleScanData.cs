/*
 * Declares a plugin-scan class that carries no data or behaviour.
 */
namespace NODE.Core.Models.PluginScan;

public class BundleScanData
{
    
}
