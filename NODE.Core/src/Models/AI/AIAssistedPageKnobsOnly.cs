/*
 * Defines fixed six-slot rows of parameters for knobs and for buttons, each slot reachable by
 * named property or by integer index, plus a two-row knob page that returns the JSON Schema a
 * reply must match. The named properties give the serialized shape, while the indexers let callers
 * loop over slots 0 to 5. The knob page creates both rows on construction, so indexing a fresh
 * page needs no null checks on the rows, only on the slots.
 */
using System;


namespace NODE.Core.Models.AI
{
    /// <summary>
    /// Six knob slots whose property names knob_0 to knob_5 line up with the KnobRow definition in
    /// the knob schemas.
    /// </summary>
    public class KnobRow
    {
        public AIParameter knob_0 { get; set; }
        public AIParameter knob_1 { get; set; }
        public AIParameter knob_2 { get; set; }
        public AIParameter knob_3 { get; set; }
        public AIParameter knob_4 { get; set; }
        public AIParameter knob_5 { get; set; }

        /// <summary>
        /// Maps index 0 to knob_0 through index 5 to knob_5; for example, row[3] = p stores p in
        /// knob_3, and reading row[3] then returns p.
        /// </summary>
        public AIParameter this[int index]
        {
            get => index switch
            {
                0 => knob_0,
                1 => knob_1,
                2 => knob_2,
                3 => knob_3,
                4 => knob_4,
                5 => knob_5,
                _ => throw new IndexOutOfRangeException("Index must be between 0 and 5")
            };

            set
            {
                switch (index)
                {
                    case 0: knob_0 = value; break;
                    case 1: knob_1 = value; break;
                    case 2: knob_2 = value; break;
                    case 3: knob_3 = value; break;
                    case 4: knob_4 = value; break;
                    case 5: knob_5 = value; break;
                    // Any index outside 0 to 5, including negatives and 6, throws rather than
                    // being clamped or wrapped.
                    default:
                        throw new IndexOutOfRangeException("Index must be between 0 and 5");
                }
            }
        }
    }

    /// <summary>
    /// Mirrors KnobRow for six button slots, with the same 0 to 5 index rule and the same exception
    /// for other indexes.
    /// </summary>
    public class ButtonRow
    {
        public AIParameter button_0 { get; set; }
        public AIParameter button_1 { get; set; }
        public AIParameter button_2 { get; set; }
        public AIParameter button_3 { get; set; }
        public AIParameter button_4 { get; set; }
        public AIParameter button_5 { get; set; }

        public AIParameter this[int index]
        {
            get => index switch
            {
                0 => button_0,
                1 => button_1,
                2 => button_2,
                3 => button_3,
                4 => button_4,
                5 => button_5,
                _ => throw new IndexOutOfRangeException("Index must be between 0 and 5")
            };

            set
            {
                switch (index)
                {
                    case 0: button_0 = value; break;
                    case 1: button_1 = value; break;
                    case 2: button_2 = value; break;
                    case 3: button_3 = value; break;
                    case 4: button_4 = value; break;
                    case 5: button_5 = value; break;
                    default:
                        throw new IndexOutOfRangeException("Index must be between 0 and 5");
                }
            }
        }
    }


    /// <summary>
    /// One page of two knob rows, giving twelve knob slots in all.
    /// </summary>
    public class AIAssistedPageKnobsOnly : IAIResult
    {
        public KnobRow top_row { get; set; } = new KnobRow();
        public KnobRow bottom_row { get; set; } = new KnobRow();

        /// <summary>
        /// Returns a fixed schema that requires both rows and all six knobs in each row, and
        /// forbids extra properties at every level; minItems and maxItems do not alter it.
        /// </summary>
        public string GetSchema(int minItems, int maxItems) =>
@"{
  ""$schema"": ""https://json-schema.org/draft-07/schema#"",
  ""title"": ""AIAssistedPageKnobsOnly"",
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
