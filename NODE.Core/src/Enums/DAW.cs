/*
 * Host values 0 to 2, with Unknown as 3.
 */
namespace NODE.Core.Enums
{
    public enum DAW
    {
        ABLETONLIVE,
        CUBASE,
        LOGICPRO,
        Unknown,
    }
}
