/*
 * Describes the model's parameter choice and builds the draft-07 JSON Schema for it: an object
 * whose only key is an array of index and name pairs.
 */
namespace NODE.Core.Models.AI
{
    /// <summary>
    /// The parameters the model picked; minItems and maxItems bound how many it may return.
    /// </summary>
    public class AIAssistedParameters : IAIResult
    {
        /// <summary>
        /// Starts empty, so readers get an empty list rather than null when nothing has been filled
        /// in.
        /// </summary>
        public List<AIParameter> parameters { get; set; } = new List<AIParameter>();

        /// <summary>
        /// Doubled braces become literal JSON braces, and the counts are written as bare integers;
        /// for example, 1 and 6 give "minItems": 1, "maxItems": 6.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
$@"{{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedParameters"",
  ""type"": ""object"",
  ""properties"": {{
    ""parameters"": {{
      ""type"": ""array"",
      ""minItems"": {minItems},
      ""maxItems"": {maxItems},
      ""items"": {{
        ""type"": ""object"",
        ""properties"": {{
          ""index"": {{ ""type"": ""integer"" }},
          ""name"": {{ ""type"": ""string"" }}
        }},
        ""required"": [""index"", ""name""],
        ""additionalProperties"": false
      }}
    }}
  }},
  ""required"": [""parameters""],
  ""additionalProperties"": false
}}
";
    }
}
