/*
 * Holds one category string and returns a fixed JSON Schema that requires exactly that string
 * property; minItems and maxItems leave the schema unchanged.
 */
namespace NODE.Core.Models.AI
{
    public class AIAssistedCategory : IAIResult
    {
        public string category { get; set; }

        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""CategorySchema"",
  ""type"": ""object"",
  ""properties"": {
    ""category"": {
      ""type"": ""string"",
      ""description"": ""The category of the item.""
    }
  },
  ""required"": [""category""],
  ""additionalProperties"": false
}
";
    }
}
