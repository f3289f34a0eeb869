namespace NODE.Core.Models;

/// <summary>
/// One preset of the selected device.
/// </summary>
public class PresetInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
}
