namespace NODE.Core.Models;

/// <summary>
/// A value update of a parameter the DAW already described with ParameterInfo.
/// </summary>
public class ParameterInfoSimple : IParameterInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public float Value { get; set; }
    public string DisplayValue { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}
