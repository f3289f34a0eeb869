/*
 * Holds one parameter's index, optional name and display text, and its float process value.
 */
namespace NODE.Core.Models.Cubase;

public class CubaseParameterInfo
{
    public int Index { get; set; }
    public string? ParameterName { get; set; }
    public float ParameterProcessValue { get; set; }
    public string? ParameterDisplayValue { get; set; }
}
