/*
 * Holds the global mapping, category and plugin rules text together, each defaulting to an empty
 * string rather than null.
 */
namespace NODE.Core.Models.AI
{
    public record RulesFiles
    {
        public string GlobalMappingRules { get; init; } = string.Empty;
        public string CategoryRules { get; init; } = string.Empty;
        public string PluginRules { get; init; } = string.Empty;
    }
}
