/*
 * Carries the outcome of a configuration file operation: success flag, error text, version and
 * content.
 */
namespace NODE.Core.Models;

public class ConfigurationFileResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Content { get; set; } =  string.Empty;
}
