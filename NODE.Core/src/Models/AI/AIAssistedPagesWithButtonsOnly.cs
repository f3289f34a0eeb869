/*
 * Wraps a list of button-only pages and returns the JSON Schema for an object whose single
 * required property is a pages array of such pages.
 */
using System.Collections.Generic;


namespace NODE.Core.Models.AI
{
    public class AIAssistedPagesWithButtonsOnly : IAIResult
    {
        /// <summary>
        /// Has no initializer, so pages stays null until it is assigned or deserialized.
        /// </summary>
        public List<AIAssistedPageButtonsOnly> pages { get; set; }
    
        /// <summary>
        /// The definitions repeat the AIAssistedPageButtonsOnly, ButtonRow and AIParameter schemas
        /// inline, so a change to any of those classes needs the same edit here. The pages array
        /// has no length bounds because minItems and maxItems are not inserted into the text, so an
        /// empty array also conforms.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedPagesWithButtonsOnly"",
  ""type"": ""object"",
  ""properties"": {
    ""pages"": {
      ""type"": ""array"",
      ""items"": {
        ""$ref"": ""#/definitions/AIAssistedPageButtonsOnly""
      }
    }
  },
  ""required"": [""pages""],
  ""additionalProperties"": false,
  ""definitions"": {
    ""AIAssistedPageButtonsOnly"": {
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
      ""additionalProperties"": false
    },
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
