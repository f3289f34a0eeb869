/*
 * Groups a plugin, indexed pages and a category; with no defaults, any unset property stays null.
 */
using NODE.Core.Models.Web;

namespace NODE.Core.Models.AI
{
    public record ValidationInput
    {
        public Plugin Plugin { get; init; }
        public List<IndexedOutputPage> Pages { get; init; }
        public string Category { get; init; }
    }
}
