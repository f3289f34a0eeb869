/*
 * Plugin kinds with explicit values 1 and 2, leaving 0 undefined.
 */
namespace NODE.Core.Enums
{
    public enum PluginType
    {
        Effect = 1,
        Instrument = 2
    }
}
