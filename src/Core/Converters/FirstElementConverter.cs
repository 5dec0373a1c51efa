/*
 * Returns a sequence's first item, or null when it is empty. Strings and non-sequences pass
 * through unchanged.
 */
using System.Collections;
using System.Globalization;

namespace Gml.Launcher.Core.Converters;

public class FirstElementConverter : ValueConverterExtension
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is IEnumerable items and not string ? items.Cast<object?>().FirstOrDefault() : value;
}
