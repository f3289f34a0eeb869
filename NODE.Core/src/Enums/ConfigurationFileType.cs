/*
 * Two configuration file kinds, numbered 0 and 1.
 */
namespace NODE.Core.Enums;

public enum ConfigurationFileType
{
    AbletonLiveAPPC,
    AbletonRemoteScriptsFile,
}
