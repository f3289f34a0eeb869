namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of the remote script's preset info message.
/// </summary>
public class AbletonPresetInfo
{
    public int id { get; set; }
    public string name { get; set; } = string.Empty;
}
