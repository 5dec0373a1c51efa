/*
 * Negates a bool in both directions. Any value other than true, including null, becomes true.
 */
using System.Globalization;

namespace Gml.Launcher.Core.Converters;

public class BoolReverseConverter : ValueConverterExtension
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public override object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
