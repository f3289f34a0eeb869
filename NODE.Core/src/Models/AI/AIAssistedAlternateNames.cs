namespace NODE.Core.Models.AI
{
    /// <summary>
    /// Shorter names for the parameters in the query, in the same order.
    /// </summary>
    public class AIAssistedAlternateNames : IAIResult
    {
        public List<string> alternate_names { get; set; } = new List<string>();

        /// <summary>
        /// minItems and maxItems are not applied; there is one name per parameter asked for.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedAlternateNames"",
  ""type"": ""object"",
  ""properties"": {
    ""alternate_names"": {
      ""type"": ""array"",
      ""items"": { ""type"": ""string"" }
    }
  },
  ""required"": [""alternate_names""],
  ""additionalProperties"": false
}
";
    }
}
