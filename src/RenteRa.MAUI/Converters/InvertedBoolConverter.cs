/*
 * Binding converter that negates a boolean in both directions; any value that is not exactly true,
 * including null, becomes true.
 */
using System.Globalization;

namespace RenteRa.MAUI.Converters;

public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}
