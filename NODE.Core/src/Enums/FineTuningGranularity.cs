/*
 * Three granularity levels, from Fine (0) to Coarse (2).
 */
namespace NODE.Core.Enums;

public enum FineTuningGranularity
{
    Fine,
    Medium,
    Coarse
}
