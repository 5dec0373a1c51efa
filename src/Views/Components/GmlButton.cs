using Avalonia.Layout;
using SvgImage = Avalonia.Svg.Skia.Svg;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// A button with an optional SVG icon before its text.
/// </summary>
public class GmlButton : Button
{
    private static readonly Uri AssetsBaseUri = new("avares://RenviRen/");

    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<GmlButton, string?>(nameof(Text));

    public static readonly StyledProperty<string?> IconPathProperty =
        AvaloniaProperty.Register<GmlButton, string?>(nameof(IconPath));

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<GmlButton, double>(nameof(IconSize), 20);

    private readonly SvgImage _icon = new(AssetsBaseUri);
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public GmlButton()
    {
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _icon, _text }
        };
        _text.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));
        _icon.Bind(SvgImage.PathProperty, this.GetObservable(IconPathProperty));
        _icon.Bind(IsVisibleProperty, this.GetObservable(IconPathProperty).Select(path => !string.IsNullOrEmpty(path)));
        _icon.Bind(WidthProperty, this.GetObservable(IconSizeProperty));
        _icon.Bind(HeightProperty, this.GetObservable(IconSizeProperty));
        MinHeight = 40;
        VerticalContentAlignment = VerticalAlignment.Center;
    }

    // Without this the derived type would look for a theme of its own and draw nothing.
    protected override Type StyleKeyOverride => typeof(Button);

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? IconPath
    {
        get => GetValue(IconPathProperty);
        set => SetValue(IconPathProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }
}
