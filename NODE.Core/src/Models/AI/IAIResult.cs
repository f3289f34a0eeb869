/*
 * Requires a result type to produce a schema string from a minimum and a maximum item count.
 */
namespace NODE.Core.Models.AI
{
    public interface IAIResult
    {
        public string GetSchema(int minItems, int maxItems);
    }
}
