namespace NODE.Core.Models.AI
{
    /// <summary>
    /// A finished page: its name and the parameters placed on its knobs and buttons.
    /// </summary>
    public record IndexedOutputPage
    {
        public string Name { get; init; } = string.Empty;
        public List<IndexedOutputParameter> Knobs { get; init; } = new List<IndexedOutputParameter>();
        public List<IndexedOutputParameter> Buttons { get; init; } = new List<IndexedOutputParameter>();
    }

    /// <summary>
    /// A plugin parameter and the control slot it sits on.
    /// </summary>
    public record IndexedOutputParameter
    {
        public Parameter Parameter { get; init; }
        public int Index { get; init; }
    }
}
