namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of the remote script's parameter info message.
/// </summary>
public class AbletonParameterInfo
{
    public int id { get; set; }
    public string name { get; set; } = string.Empty;
    public float min { get; set; }
    public float max { get; set; }
    public float value { get; set; }
    public string value_str { get; set; } = string.Empty;
    public bool enabled { get; set; }
    public bool quantized { get; set; }
}
