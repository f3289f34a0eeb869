/*
 * Immutable record of category rules, plugin rules, parameter JSON, an image blob link and a
 * previous identifier, each defaulting to an empty string rather than null.
 */
namespace NODE.Core.Models.AI
{
    public record AdditionalFilesInput
    {
        public string CategoryRules { get; init; } = string.Empty;
        public string PluginRules { get; init; } = string.Empty;
        public string ParameterJson { get; init; } = string.Empty;
        public string ImageBlobLink { get; init; } = string.Empty;
        public string PreviousId { get; init; } = string.Empty;
    }
}
