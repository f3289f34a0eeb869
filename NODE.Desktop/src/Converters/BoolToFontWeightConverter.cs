/*
 * Converts a bound boolean into a font weight for Avalonia text, and converts a weight back into a
 * boolean.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NODE.Desktop.Converters;

/// <summary>
/// true gives bold text, anything else normal.
/// </summary>
public class BoolToFontWeightConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? FontWeight.Bold : FontWeight.Normal;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any weight from bold upward, ExtraBold or Black included, reads back as true; any other
        // value, or a value that is not a FontWeight, gives false.
        return value is FontWeight weight && weight >= FontWeight.Bold;
    }
}
