using NODE.Core.Models;

namespace NODE.Infrastructure.Helpers
{
    public static class CompareParameters
    {
        /// <summary>
        /// True when both lists describe the same parameters: same count and, taken in Index
        /// order, the same Index, Name, UniqueId and Steps pair by pair.
        /// </summary>
        public static bool Compare(ICollection<Parameter>? first, ICollection<Parameter>? second)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }
            if (first.Count != second.Count)
            {
                return false;
            }

            return first.OrderBy(p => p.Index).Zip(second.OrderBy(p => p.Index)).All(pair =>
                pair.First.Index == pair.Second.Index &&
                pair.First.Name == pair.Second.Name &&
                pair.First.UniqueId == pair.Second.UniqueId &&
                pair.First.Steps == pair.Second.Steps);
        }
    }
}
