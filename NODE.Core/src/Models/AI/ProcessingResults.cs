namespace NODE.Core.Models.AI
{
    /// <summary>
    /// Result of laying out the main page; ConvertPagesInput carries it.
    /// </summary>
    public record PageProcessingResult
    {
        public AIAssistedPage Page { get; init; }
    }

    /// <summary>
    /// Results of laying out the remaining pages; ConvertPagesInput carries them.
    /// </summary>
    public record PagesProcessingResult
    {
        public List<AIAssistedPage> Pages { get; init; } = new List<AIAssistedPage>();
    }
}
