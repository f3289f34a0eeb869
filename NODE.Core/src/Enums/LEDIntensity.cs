/*
 * Three LED intensity levels, from Low (0) to High (2).
 */
namespace NODE.Core.Enums
{
    public enum LEDIntensity
    {
        Low,
        Medium,
        High
    }
}
