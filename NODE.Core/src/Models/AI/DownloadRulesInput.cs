/*
 * Pairs a plugin with a category name; both stay null unless initialized.
 */
using NODE.Core.Models.Web;

namespace NODE.Core.Models.AI
{
    public record DownloadRulesInput
    {
        public Plugin Plugin { get; init; }
        public string Category { get; init; }
    }
}
