/*
 * Display model for one plugin. PluginImage decodes ImageData into a new Bitmap on each read and
 * gives null for missing or empty data.
 */
using Avalonia.Media.Imaging;
using System.IO;

namespace NODE.Models;

public class PluginView
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Vendor { get; set; }
    public byte[]? ImageData { get; set; }

    public Bitmap? PluginImage
    {
        get
        {
            // A zero-length array is treated like null, so no Bitmap decode is tried on empty
            // data.
            if (ImageData == null || ImageData.Length == 0) return null;

            using var stream = new MemoryStream(ImageData);
            return new Bitmap(stream);
        }
    }
}
