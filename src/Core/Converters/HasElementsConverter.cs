/*
 * True for a string with non-whitespace text or a non-empty sequence. False for null and every
 * other value.
 */
using System.Collections;
using System.Globalization;

namespace Gml.Launcher.Core.Converters;

public class HasElementsConverter : ValueConverterExtension
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        string text => !string.IsNullOrWhiteSpace(text),
        IEnumerable items => items.Cast<object?>().Any(),
        _ => false
    };
}
