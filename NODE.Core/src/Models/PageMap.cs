/*
 * Maps knob and button indexes to their assigned names for one page.
 */
using System.Collections.Generic;

namespace NODE.Core.Models;

public class PageMap
{
    public Dictionary<int, string> Knobs { get; set; } = new();
    public Dictionary<int, string> Buttons { get; set; } = new();
}
