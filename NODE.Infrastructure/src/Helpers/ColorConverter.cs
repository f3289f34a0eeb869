using SkiaSharp;

namespace NODE.Infrastructure.Helpers
{
    public static class ColorConverter
    {
        /// <summary>
        /// The colour as 0xRRGGBB, the form plugin colours are stored in; alpha is dropped.
        /// </summary>
        public static uint ConvertColorToUint(SKColor color)
        {
            return (uint)(color.Red << 16 | color.Green << 8 | color.Blue);
        }
    }
}
