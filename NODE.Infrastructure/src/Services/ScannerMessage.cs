/*
 * Holds one scanner message and serialises Identity, Header and Payload, joined by U+001F
 * separators, as UTF-8 bytes.
 */
using System.Text;

namespace NODE.Infrastructure.Services;
public class ScannerMessage()
{
    public int Identity { get; set; }
    public string? Header { get; set; }
    public string? Payload { get; set; }

    public byte[] ToBuffer()
    {
        var outMessage = $"{Identity}\u001f{Header}\u001f{Payload}";
        return Encoding.UTF8.GetBytes(outMessage);
    }
}
