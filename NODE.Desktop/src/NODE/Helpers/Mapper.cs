/*
 * Copies a core Plugin into the PluginView display model. A plugin without an image yields null
 * ImageData.
 */
using Avalonia.Media.Imaging;
using NODE.Models;
using NODE.Core.Models;

namespace NODE.Helpers;
public static class Mapper
{
    public static PluginView ToViewModel(Plugin plugin)
    {
        return new PluginView
        {
            Id = plugin.Id,
            Name = plugin.Name,
            Vendor = plugin.Vendor,
            ImageData = plugin.Image?.ImageData
        };
    }
}
