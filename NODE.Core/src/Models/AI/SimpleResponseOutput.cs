/*
 * Pairs a response text with its identifier, both defaulting to empty.
 */
namespace NODE.Core.Models.AI
{
    public record SimpleResponseOutput
    {
        public string Response { get; init; } = string.Empty;
        public string ResponseId { get; init; } = string.Empty;
    }
}
