namespace NODE.Core.Models;

/// <summary>
/// Everything the DAW reports about one parameter: name, range, value and its display text.
/// </summary>
public class ParameterInfo : IParameterInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public float Value { get; set; }
    public string DisplayValue { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public float Min { get; set; }
    public float Max { get; set; } = 1.0f;

    /// <summary>
    /// The parameter only takes whole values between Min and Max.
    /// </summary>
    public bool Quantized { get; set; }
}
