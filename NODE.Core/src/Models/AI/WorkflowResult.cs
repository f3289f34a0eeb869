using NODE.Core.Enums.Web;
using NODE.Core.Models.Web;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;

namespace NODE.Core.Models.AI
{
    /// <summary>
    /// Represents the result of a workflow, including the plugin, pages, counts of knobs and buttons,
    /// missing knobs and buttons, percentages of missed knobs and buttons, validation status, and validation message.
    /// </summary>
    public record WorkflowResult
    {
        /// <summary>
        /// Gets the plugin associated with the workflow result.
        /// </summary>
        public Plugin Plugin { get; init; }

        /// <summary>
        /// Gets the list of pages in the workflow result.
        /// </summary>
        public List<IndexedOutputPage> Pages { get; init; }

        /// <summary>
        /// Gets the total number of knobs in the workflow result.
        /// </summary>
        public int TotalKnobs { get; init; }

        /// <summary>
        /// Gets the total number of buttons in the workflow result.
        /// </summary>
        public int TotalButtons { get; init; }

        /// <summary>
        /// Gets the number of missing knobs in the workflow result.
        /// </summary>
        public int MissingKnobs { get; init; }

        /// <summary>
        /// Gets the number of missing buttons in the workflow result.
        /// </summary>
        public int MissingButtons { get; init; }

        /// <summary>
        /// Gets the percentage of missed knobs in the workflow result.
        /// </summary>
        public double PercentageKnobsMissing { get; init; }

        /// <summary>
        /// Gets the percentage of missed buttons in the profile.
        /// </summary>
        public double PercentageButtonsMissing { get; init; }

        /// <summary>
        /// Gets the validation status of the profile.
        /// </summary>
        public ProfileValidationStatus ValidationStatus { get; init; }

        /// <summary>
        /// Gets the validation message indicating any issues with the profile.
        /// </summary>
        public string ValidationMessage { get; init; }

        /// <summary>
        /// Gets the reasoning behind the profile assessment decision.
        /// </summary>
        public Dictionary<string, string> Reasoning { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns a string representation of the workflow result.
        /// </summary>
        /// <returns>A string representation of the workflow result.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // Plugin has no default, so a result built without it throws here.
            sb.AppendLine($"Plugin: {this.Plugin.Name} ({this.Plugin.Vendor}) - {this.Plugin.Version}");
            sb.AppendLine($"Total Knobs: {TotalKnobs}, Total Buttons: {TotalButtons}");
            sb.AppendLine($"Missing Knobs: {MissingKnobs}, Missing Buttons: {MissingButtons}");
            // Values are printed unscaled with two decimals and a literal percent sign, so 12.345
            // reads "12.35%".
            sb.AppendLine($"Percentage Knobs Missing: {PercentageKnobsMissing:F2}%, Percentage Buttons Missing: {PercentageButtonsMissing:F2}%");
            sb.AppendLine($"Validation Status: {ValidationStatus}");
            sb.AppendLine($"Validation Message: {ValidationMessage}");

            sb.AppendLine($"Reasoning:");
            // Reasoning defaults to an empty dictionary, so an unset value prints only the
            // heading.
            foreach (var x in this.Reasoning)
            {
                // Each reasoning entry ends with an extra newline on top of AppendLine's own, so
                // entries are separated by a blank line.
                sb.AppendLine($"- {x.Key}: {x.Value}\n");
            }

            sb.AppendLine("Pages:");

            // Unlike Reasoning, Pages has no default, so a null list throws before any page is
            // written.
            foreach (var page in this.Pages)
            {
                // Indentation nests pages, then the knob and button groups, then their entries.
                sb.AppendLine($"  - {page.Name}");
                sb.AppendLine("    Knobs:");
                foreach (var knob in page.Knobs)
                {
                    // Every knob and button must carry a Parameter, since its Name and Id are read
                    // with no null check.
                    sb.AppendLine($"      - {knob.Parameter.Name} - ID:{knob.Parameter.Id} (Index: {knob.Index})");
                }
                sb.AppendLine("    Buttons:");
                foreach (var button in page.Buttons)
                {
                    sb.AppendLine($"      - {button.Parameter.Name} - ID:{button.Parameter.Id} (Index: {button.Index})");
                }
            }

            return sb.ToString();
        }
    }
}
