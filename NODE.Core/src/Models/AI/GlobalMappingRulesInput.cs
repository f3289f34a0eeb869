/*
 * Wraps the global mapping rules text in an immutable record, defaulting to empty.
 */
namespace NODE.Core.Models.AI
{
    public record GlobalMappingRulesInput
    {
        public string GlobalMappingRules { get; init; } = string.Empty;
    }
}
