namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of a parameter value message, in both directions.
/// </summary>
public class AbletonParameterInfoSimple
{
    public int id { get; set; }
    public string name { get; set; } = string.Empty;
    public float value { get; set; }
    public string value_str { get; set; } = string.Empty;
    public bool enabled { get; set; } = true;
}
