/*
 * Models one page as two rows of six buttons each, and returns the JSON Schema that a reply must
 * match to fill such a page.
 */
namespace NODE.Core.Models.AI
{
    public class AIAssistedPageButtonsOnly : IAIResult
    {

        /// <summary>
        /// Both rows are created up front, so a fresh instance has non-null rows whose six slots
        /// are still null.
        /// </summary>
        public ButtonRow top_row { get; set; } = new ButtonRow();
        public ButtonRow bottom_row { get; set; } = new ButtonRow();

        /// <summary>
        /// Schema property names match the property names of this class, ButtonRow and AIParameter,
        /// so a conforming reply maps onto them by name. Every level requires all of its fields and
        /// forbids extra ones, so a conforming reply sets all twelve button slots, each with an
        /// index and a name. minItems and maxItems are not used in the text.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedPageButtonsOnly"",
  ""type"": ""object"",
  ""properties"": {
    ""top_row"": {
      ""$ref"": ""#/definitions/ButtonRow""
    },
    ""bottom_row"": {
      ""$ref"": ""#/definitions/ButtonRow""
    }
  },
  ""required"": [""top_row"", ""bottom_row""],
  ""additionalProperties"": false,
  ""definitions"": {
    ""AIParameter"": {
        ""type"": ""object"",
        ""properties"": {
        ""index"": { ""type"": ""integer"" },
        ""name"": { ""type"": ""string"" }
        },
        ""required"": [""index"", ""name""],
        ""additionalProperties"": false
    },
    ""ButtonRow"": {
      ""type"": ""object"",
      ""properties"": {
        ""button_0"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""button_1"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""button_2"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""button_3"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""button_4"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""button_5"": { ""$ref"": ""#/definitions/AIParameter"" }
      },
      ""required"": [""button_0"", ""button_1"", ""button_2"", ""button_3"", ""button_4"", ""button_5""],
      ""additionalProperties"": false
    }
  }
}";
    }
}
