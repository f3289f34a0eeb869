/*
 * Carries one parameter's name, control kind and position index as plain settable data.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.AI;

public class ParsedParameter
{
    public string Name { get; set; }
    public ControlType ControlType { get; set; }
    public int Index { get; set; }
}
