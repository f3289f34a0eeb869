/*
 * Mutable record of indexed pages, a plugin and a custom-instruction flag, defaulting to an empty
 * list, a new plugin and false.
 */
using NODE.Core.Models.Web;

namespace NODE.Core.Models.AI
{
    public record SaveProfileMappingActivityInput
    {
        public List<IndexedOutputPage> Pages { get; set; } = [];
        public Plugin Plugin { get; set; } = new Plugin();
        public bool CustomInstructionUsed { get; set; } = false;
    }
}
