namespace NODE.Core.Enums;

/// <summary>
/// Two customer kinds: Individual as 0, Business as 1.
/// </summary>
public enum CustomerType
{
    Individual, 
    Business
}
