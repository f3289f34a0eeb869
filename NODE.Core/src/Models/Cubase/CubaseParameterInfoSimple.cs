using System.Globalization;
using System.Text;
using NODE.Core.Entities.Communication;

namespace NODE.Core.Models.Cubase;

/// <summary>
/// Sends one parameter value to the controller as a text SysEx message.
/// </summary>
public class CubaseParameterInfoSimple
{
    public int Index { get; set; }
    public float Value { get; set; }
    /// <summary>
    /// Example: Index 5, Value 0.25 gives F0 11 '5' 7C '0' '.' '2' '5' F7.
    /// </summary>
    public byte[] toSysex()
    {
        // Start mit F0 11 (0x11 17 Dezimal)
        var buffer = new List<byte> { Sysex.SYSEX_START_BYTE, Sysex.SYSEX_HEADER_PARAMETER_PROCESS_VALUE };

        // CC ID hinzufügen
        var indexString = Index.ToString();
        // The index is sent as ASCII digits, not as one byte, so values above 127 still fit.
        var indexBytes = Encoding.ASCII.GetBytes(indexString);
        buffer.AddRange(indexBytes);

        // Trennzeichen 0x7C (124 Dezimal) für Sysex hinzufügen
        buffer.Add(Sysex.SYSEX_SEPARATOR);

        // CC Value hinzufügen
        var valueString = Value.ToString(CultureInfo.InvariantCulture);
        var valueBytes = Encoding.ASCII.GetBytes(valueString);
        buffer.AddRange(valueBytes);

        // F7 beendet die Sysex-Nachricht
        buffer.Add(Sysex.SYSEX_END_BYTE);

        return buffer.ToArray();
    }
}
