/*
 * Reports whether more pages are needed and how many parameters remain, defaulting to false and
 * zero.
 */
namespace NODE.Core.Models.AI
{
    public record AdditonalPagesNeededOutput
    {
        public bool IsNeeded { get; init; } = false;
        public int RemainingParametersCount { get; init; } = 0;
    }
}
