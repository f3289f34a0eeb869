using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// A plugin parameter as uploaded to the web service.
/// </summary>
public class ParameterDTO
{
    public int Index { get; set; }
    public string Name { get; set; }
    public int Steps { get; set; }
    public bool Automatable { get; set; }
    public string UniqueId { get; set; }
    public ControlType Type { get; set; }
}
