/*
 * Pairs an integer index with a name; every schema requires both.
 */
namespace NODE.Core.Models.AI
{
    public class AIParameter
    {
        public int index { get; set; }
        public string name { get; set; }
    }
}
