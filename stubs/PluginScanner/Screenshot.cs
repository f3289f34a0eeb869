// Part of the stand-in plug-in scanner (see Program.cs): instead of opening a plug-in's editor
// and grabbing it, it draws a stand-in window from the description (a panel in the plug-in's
// colour, a header bar and one knob per automatable parameter, up to 12, set to its default) and
// writes it as a PNG with plain code.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace PluginScannerStub;

public static class Screenshot
{
    private const int Width = 480;
    private const int Height = 300;

    public static byte[] Draw(PluginDescription description)
    {
        uint color = description.Color ?? ColorFromName(description.Vendor + "/" + description.Name);
        byte[] pixels = new byte[Width * Height * 3];

        for (int y = 0; y < Height; y++)
        {
            // The panel darkens from 50 % of the colour at the top to 20 % at the bottom; the top
            // 40 rows are the header in the full colour.
            double shade = y < 40 ? 1.0 : 0.5 - 0.3 * y / Height;
            for (int x = 0; x < Width; x++)
            {
                SetPixel(pixels, x, y, Scale(color, shade));
            }
        }

        List<ParameterDescription> knobs = description.Parameters.Where(p => p.Automatable).Take(12).ToList();
        for (int k = 0; k < knobs.Count; k++)
        {
            int centerX = 40 + (k % 6) * 80;
            int centerY = 110 + (k / 6) * 110;
            double value = double.TryParse(knobs[k].DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? Math.Clamp(v, 0, 1) : 0;
            DrawKnob(pixels, centerX, centerY, 28, value, color);
        }

        return EncodePng(pixels);
    }

    private static void DrawKnob(byte[] pixels, int centerX, int centerY, int radius, double value, uint color)
    {
        for (int y = -radius; y <= radius; y++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                double distance = Math.Sqrt(x * x + y * y);
                if (distance <= radius)
                {
                    // A ring in the plug-in's colour around a light grey cap.
                    SetPixel(pixels, centerX + x, centerY + y, distance > radius - 5 ? Scale(color, 1.3) : 0xD8D8D8);
                }
            }
        }

        // The pointer turns from -135° (value 0) to +135° (value 1), 0° being straight up.
        double angle = (-135 + 270 * value) * Math.PI / 180;
        for (int r = 0; r < radius - 6; r++)
        {
            int x = centerX + (int)Math.Round(Math.Sin(angle) * r);
            int y = centerY - (int)Math.Round(Math.Cos(angle) * r);
            for (int d = -1; d <= 1; d++)
            {
                SetPixel(pixels, x + d, y, 0x202020);
                SetPixel(pixels, x, y + d, 0x202020);
            }
        }
    }

    private static void SetPixel(byte[] pixels, int x, int y, uint rgb)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        int offset = (y * Width + x) * 3;
        pixels[offset] = (byte)(rgb >> 16);
        pixels[offset + 1] = (byte)(rgb >> 8);
        pixels[offset + 2] = (byte)rgb;
    }

    private static uint Scale(uint rgb, double factor)
    {
        uint Channel(int shift) => (uint)Math.Clamp((int)(((rgb >> shift) & 0xFF) * factor), 0, 255) << shift;
        return Channel(16) | Channel(8) | Channel(0);
    }

    /// <summary>A description without a color line gets one from its name (FNV-1a, stable across runs).</summary>
    private static uint ColorFromName(string name)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            hash = (hash ^ b) * 16777619;
        }
        return (hash & 0x7F7F7F) + 0x404040;
    }

    /// <summary>An 8-bit RGB PNG: signature, IHDR, one zlib IDAT of filter-0 rows, IEND.</summary>
    private static byte[] EncodePng(byte[] pixels)
    {
        using MemoryStream png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

        byte[] header = new byte[13];
        WriteBigEndian(header, 0, Width);
        WriteBigEndian(header, 4, Height);
        header[8] = 8;  // bit depth
        header[9] = 2;  // colour type RGB
        WriteChunk(png, "IHDR", header);

        using MemoryStream compressed = new MemoryStream();
        using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (int y = 0; y < Height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(pixels, y * Width * 3, Width * 3);
            }
        }
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typeAndData = [.. Encoding.ASCII.GetBytes(type), .. data];
        byte[] number = new byte[4];
        WriteBigEndian(number, 0, data.Length);
        png.Write(number);
        png.Write(typeAndData);
        WriteBigEndian(number, 0, (int)Crc32(typeAndData));
        png.Write(number);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        }
        return ~crc;
    }
}
