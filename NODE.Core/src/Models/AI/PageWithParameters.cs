namespace NODE.Core.Models.AI
{
    /// <summary>
    /// A page's parameter names, sent to the model so it can name the page.
    /// </summary>
    public class PageWithParameters
    {
        public int page { get; set; }
        public List<string> parameters { get; set; } = new List<string>();
    }
}
