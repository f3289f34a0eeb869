using SkiaSharp;

namespace NODE.Infrastructure.Helpers
{
    /// <summary>
    /// Picks two characteristic colours from a plugin screenshot for the device's knobs and LEDs.
    /// </summary>
    public static class ColorExtractor
    {
        private const int SamplesPerSide = 100;
        private const int MinimumSecondaryDistance = 80;

        /// <summary>
        /// Pixels are sampled on a grid and grouped into 4-bit-per-channel buckets. Each bucket
        /// scores its pixel count weighted by saturation, so a plugin's accent colours win over
        /// its grey panels. The best bucket's average colour is the primary; the best bucket that
        /// differs clearly from it is the secondary (or, if none does, the primary lightened).
        /// </summary>
        public static (SKColor primaryColor, SKColor secondaryColor) ExtractPrimaryAndSecondaryColors(SKBitmap bitmap)
        {
            ArgumentNullException.ThrowIfNull(bitmap);
            if (bitmap.Width == 0 || bitmap.Height == 0)
            {
                throw new ArgumentException("The bitmap has no pixels.", nameof(bitmap));
            }

            var buckets = new Dictionary<int, (int count, long red, long green, long blue)>();
            int stepX = Math.Max(1, bitmap.Width / SamplesPerSide);
            int stepY = Math.Max(1, bitmap.Height / SamplesPerSide);
            for (int y = 0; y < bitmap.Height; y += stepY)
            {
                for (int x = 0; x < bitmap.Width; x += stepX)
                {
                    SKColor pixel = bitmap.GetPixel(x, y);
                    if (pixel.Alpha < 128)
                    {
                        continue;
                    }
                    int key = (pixel.Red >> 4) << 8 | (pixel.Green >> 4) << 4 | (pixel.Blue >> 4);
                    buckets.TryGetValue(key, out var bucket);
                    buckets[key] = (bucket.count + 1, bucket.red + pixel.Red, bucket.green + pixel.Green, bucket.blue + pixel.Blue);
                }
            }
            if (buckets.Count == 0)
            {
                throw new ArgumentException("The bitmap has no opaque pixels.", nameof(bitmap));
            }

            List<(SKColor color, double score)> ranked = buckets.Values
                .Select(b => new SKColor((byte)(b.red / b.count), (byte)(b.green / b.count), (byte)(b.blue / b.count)))
                .Zip(buckets.Values, (color, b) => (color, score: b.count * (0.1 + Saturation(color))))
                .OrderByDescending(c => c.score)
                .ToList();

            SKColor primary = ranked[0].color;
            SKColor? secondary = ranked.Skip(1)
                .Select(c => (SKColor?)c.color)
                .FirstOrDefault(c => Distance(c!.Value, primary) >= MinimumSecondaryDistance);

            return (primary, secondary ?? Lighten(primary));
        }

        private static double Saturation(SKColor color)
        {
            color.ToHsv(out _, out float saturation, out _);
            return saturation / 100.0;
        }

        private static double Distance(SKColor a, SKColor b)
        {
            int red = a.Red - b.Red, green = a.Green - b.Green, blue = a.Blue - b.Blue;
            return Math.Sqrt(red * red + green * green + blue * blue);
        }

        private static SKColor Lighten(SKColor color)
        {
            return new SKColor((byte)((color.Red + 255) / 2), (byte)((color.Green + 255) / 2), (byte)((color.Blue + 255) / 2));
        }
    }
}
