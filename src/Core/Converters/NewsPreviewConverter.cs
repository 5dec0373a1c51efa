using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// News content may carry HTML or Markdown; the card shows it as one plain-text line.
/// </summary>
public partial class NewsPreviewConverter : ValueConverterExtension
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string content)
            return string.Empty;

        var text = WebUtility.HtmlDecode(Tags().Replace(content, " "));
        text = Markup().Replace(text, string.Empty);
        return Spaces().Replace(text, " ").Trim();
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"[#*_`>\[\]]")]
    private static partial Regex Markup();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
