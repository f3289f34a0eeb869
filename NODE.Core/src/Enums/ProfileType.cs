/*
 * Four profile kinds, numbered 0 to 3 in declaration order.
 */
namespace NODE.Core.Enums
{
    public enum ProfileType
    {
        RAW,
        AI,
        USER,
        Local,
    }
}
