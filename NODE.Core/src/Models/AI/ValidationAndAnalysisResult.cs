using NODE.Core.Enums.Web;

namespace NODE.Core.Models.AI
{
    /// <summary>
    /// Represents the result of identifying potential knobs and buttons in a data card.
    /// </summary>
    public record ValidationAndAnalysisResult
    {
        /// <summary>
        /// Gets the validation status of the profile.
        /// </summary>
        public ProfileValidationStatus ValidationStatus { get; init; }

        /// <summary>
        /// Gets the validation message indicating any issues with the profile.
        /// </summary>
        public string ValidationMessage { get; init; }

        /// <summary>
        /// Gets the total number of knobs in the data card.
        /// </summary>
        public int TotalKnobs { get; init; }

        /// <summary>
        /// Gets the total number of buttons in the data card.
        /// </summary>
        public int TotalButtons { get; init; }

        /// <summary>
        /// Gets the number of missing knobs in the data card.
        /// </summary>
        public int MissingKnobs { get; init; }

        /// <summary>
        /// Gets the number of missing buttons in the data card.
        /// </summary>
        public int MissingButtons { get; init; }

        /// <summary>
        /// Gets the percentage of knobs that are missed.
        /// </summary>
        public double PercentageKnobsMissing { get; init; }

        /// <summary>
        /// Gets the percentage of buttons that are missed.
        /// </summary>
        public double PercentageButtonsMissing { get; init; }
    }
}
