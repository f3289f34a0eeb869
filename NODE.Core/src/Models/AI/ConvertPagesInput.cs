/*
 * Groups a plugin with the main-page and sub-page processing results; these properties have no
 * defaults, so any left unset stays null.
 */
using NODE.Core.Models.Web;

namespace NODE.Core.Models.AI
{
    public record ConvertPagesInput
    {
        public Plugin Plugin { get; init; }
        public PageProcessingResult MainPageResult { get; init; }
        public PagesProcessingResult SubPagesResults { get; init; }
    }
}
