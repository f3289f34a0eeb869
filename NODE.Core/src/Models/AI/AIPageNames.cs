namespace NODE.Core.Models.AI
{
    /// <summary>
    /// One name per page in the query, in the same order.
    /// </summary>
    public class AIPageNames : IAIResult
    {
        public List<string> page_names { get; set; } = new List<string>();

        /// <summary>
        /// minItems and maxItems are not applied; there is one name per page asked for.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIPageNames"",
  ""type"": ""object"",
  ""properties"": {
    ""page_names"": {
      ""type"": ""array"",
      ""items"": { ""type"": ""string"" }
    }
  },
  ""required"": [""page_names""],
  ""additionalProperties"": false
}
";
    }
}
