/*
 * Wraps a list of knob-only pages and returns the JSON Schema for an object whose single required
 * property is a pages array of such pages.
 */
using System.Collections.Generic;


namespace NODE.Core.Models.AI
{
    public class AIAssistedPagesWithKnobsOnly : IAIResult
    {
        /// <summary>
        /// Has no initializer, so pages stays null until it is assigned or deserialized.
        /// </summary>
        public List<AIAssistedPageKnobsOnly> pages { get; set; }

        /// <summary>
        /// The definitions repeat the AIAssistedPageKnobsOnly, KnobRow and AIParameter schemas
        /// inline, so a change to any of those classes needs the same edit here. The pages array
        /// has no length bounds because minItems and maxItems are not inserted into the text, so an
        /// empty array also conforms.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedPagesWithKnobsOnly"",
  ""type"": ""object"",
  ""properties"": {
    ""pages"": {
      ""type"": ""array"",
      ""items"": {
        ""$ref"": ""#/definitions/AIAssistedPageKnobsOnly""
      }
    }
  },
  ""required"": [""pages""],
  ""additionalProperties"": false,
  ""definitions"": {
    ""AIAssistedPageKnobsOnly"": {
      ""type"": ""object"",
      ""properties"": {
        ""top_row"": {
          ""$ref"": ""#/definitions/KnobRow""
        },
        ""bottom_row"": {
          ""$ref"": ""#/definitions/KnobRow""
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
    ""KnobRow"": {
      ""type"": ""object"",
      ""properties"": {
        ""knob_0"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""knob_1"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""knob_2"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""knob_3"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""knob_4"": { ""$ref"": ""#/definitions/AIParameter"" },
        ""knob_5"": { ""$ref"": ""#/definitions/AIParameter"" }
      },
      ""required"": [""knob_0"", ""knob_1"", ""knob_2"", ""knob_3"", ""knob_4"", ""knob_5""],
      ""additionalProperties"": false
    }
  }
}";
    }
}
