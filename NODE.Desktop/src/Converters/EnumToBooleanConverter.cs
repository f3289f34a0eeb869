using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace NODE.Desktop.Converters;

/// <summary>
/// For radio buttons bound to an enum: checked when the value's name equals the parameter
/// (e.g. "Medium"); checking one gives that enum value back, unchecking changes nothing.
/// </summary>
public class EnumToBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null || parameter == null)
            return false;

        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is true && parameter != null)
        {
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return Enum.Parse(enumType, parameter.ToString()!, ignoreCase: true);
        }

        return BindingOperations.DoNothing;
    }
}
