using NODE.Core.Models.AI;

namespace NODE.Core.Extensions;

public static class KnobRowExtensions
{
    /// <summary>
    /// The filled slots of a row with their slot number, counted from offset, e.g. offset 6 for
    /// the bottom row gives slots 6 to 11.
    /// </summary>
    public static IEnumerable<(AIParameter, int)> EnumerateKnobs(this KnobRow row, int offset)
    {
        for (int i = 0; i < 6; i++)
        {
            AIParameter parameter = row[i];
            if (parameter != null)
            {
                yield return (parameter, offset + i);
            }
        }
    }
}
