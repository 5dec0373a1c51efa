using Avalonia.Metadata;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// A framed panel: a rounded border around a vertical stack of several children.
/// </summary>
public class StackFrameBorder : Border
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<StackFrameBorder, double>(nameof(Spacing));

    private readonly StackPanel _stack = new();

    public StackFrameBorder()
    {
        Child = _stack;
        _stack.Bind(StackPanel.SpacingProperty, this.GetObservable(SpacingProperty));
        CornerRadius = new CornerRadius(18);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(20);
        // Bound rather than set, so a Background or BorderBrush written in XAML still wins.
        Bind(BackgroundProperty, this.GetResourceObservable("FrameBackgroundColor"));
        Bind(BorderBrushProperty, this.GetResourceObservable("FrameBackgroundBorderColor"));
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    [Content]
    public Avalonia.Controls.Controls Children => _stack.Children;
}
