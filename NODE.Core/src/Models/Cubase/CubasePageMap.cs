/*
 * Wraps a PageMap and serialises its knob and button labels into one SysEx message, in this order:
 * start byte, page-map header, knob marker, knob entries, button marker, button entries, end byte.
 */
using System.Text;
using NODE.Core.Entities.Communication;

namespace NODE.Core.Models.Cubase;

public class CubasePageMap
{
    public PageMap pageMap { get; set; } = new();
    public byte[] toSysex()
    {
        var sysex = new List<byte> { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_PAGE_MAP, Sysex.SYSEX_KNOBS_START };
        foreach (var knob in pageMap.Knobs)
        {
            // Each entry is a key byte, the ASCII label and a separator; the cast keeps only the
            // key's low 8 bits, and non-ASCII label characters become '?'.
            sysex.Add((byte)knob.Key);
            var name = Encoding.ASCII.GetBytes(knob.Value);
            sysex.AddRange(name);
            sysex.Add(Sysex.SYSEX_SEPARATOR);
        }

        sysex.Add(Sysex.SYSEX_BUTTONS_START);
        foreach (var btn in pageMap.Buttons)
        {
            sysex.Add((byte)btn.Key);
            var name = Encoding.ASCII.GetBytes(btn.Value);
            sysex.AddRange(name);
            sysex.Add(Sysex.SYSEX_SEPARATOR);
        }
        sysex.Add(Sysex.SYSEX_END_BYTE);
        return sysex.ToArray();
    }
}
