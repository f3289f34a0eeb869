/*
 * Three validation states, with Validated, not NotValidated, as the default 0.
 */
namespace NODE.Core.Enums.Web
{
    public enum ProfileValidationStatus
    {
        Validated,
        ValidatedWithIssues,
        NotValidated,
    }
}
