using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Gml.Launcher.Core.Converters;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The player's card: name, the character drawn from the skin (front and back) and the cape, with
/// the caller's own content below.
/// </summary>
public class ProfileUserControl : StackFrameBorder
{
    private const int BodyWidth = 96;
    private const int CloakWidth = 44;

    public static readonly StyledProperty<string?> UserNameProperty =
        AvaloniaProperty.Register<ProfileUserControl, string?>(nameof(UserName));

    public static readonly StyledProperty<string?> SkinUrlProperty =
        AvaloniaProperty.Register<ProfileUserControl, string?>(nameof(SkinUrl));

    public static readonly StyledProperty<string?> CapeUrlProperty =
        AvaloniaProperty.Register<ProfileUserControl, string?>(nameof(CapeUrl));

    private readonly Image _front = new() { Width = BodyWidth, Height = BodyWidth * 2 };
    private readonly Image _back = new() { Width = BodyWidth, Height = BodyWidth * 2 };
    private readonly Image _cloak = new() { Width = CloakWidth, VerticalAlignment = VerticalAlignment.Top, IsVisible = false };
    private readonly ContentControl _content = new();

    static ProfileUserControl()
    {
        SkinUrlProperty.Changed.AddClassHandler<ProfileUserControl>((control, _) => control.LoadSkin());
        CapeUrlProperty.Changed.AddClassHandler<ProfileUserControl>((control, _) => control.LoadCloak());
    }

    public ProfileUserControl()
    {
        Spacing = 14;
        var name = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        name.Bind(TextBlock.TextProperty, this.GetObservable(UserNameProperty));
        base.Children.Add(name);
        base.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16,
            Children = { _front, _back, _cloak }
        });
        base.Children.Add(_content);
    }

    public string? UserName
    {
        get => GetValue(UserNameProperty);
        set => SetValue(UserNameProperty, value);
    }

    public string? SkinUrl
    {
        get => GetValue(SkinUrlProperty);
        set => SetValue(SkinUrlProperty, value);
    }

    public string? CapeUrl
    {
        get => GetValue(CapeUrlProperty);
        set => SetValue(CapeUrlProperty, value);
    }

    [Content]
    public object? Content
    {
        get => _content.Content;
        set => _content.Content = value;
    }

    private async void LoadSkin()
    {
        var url = SkinUrl;
        _front.Source = _back.Source = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return;

        try
        {
            var path = await AsyncSkinAvatarLoader.DownloadSkin(url!);
            var (front, back) = await Task.Run(() =>
            {
                using var stream = File.OpenRead(path);
                return (SkinViewer.GetFront(stream, BodyWidth), SkinViewer.GetBack(path, BodyWidth));
            });
            if (url != SkinUrl)
                return;
            _front.Source = new Bitmap(new MemoryStream(front));
            _back.Source = new Bitmap(new MemoryStream(back));
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Skin preview failed: {exception.GetType().Name}");
        }
    }

    private async void LoadCloak()
    {
        var url = CapeUrl;
        _cloak.Source = null;
        _cloak.IsVisible = false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return;

        try
        {
            var path = await AsyncSkinAvatarLoader.DownloadSkin(url!);
            var cloak = await Task.Run(() => SkinViewer.GetCloak(path, CloakWidth));
            if (url != CapeUrl)
                return;
            _cloak.Source = new Bitmap(new MemoryStream(cloak));
            _cloak.IsVisible = true;
        }
        catch (Exception exception)
        {
            // An animated (GIF) cape is not a still texture; the status line already names it.
            LauncherDiagnostics.Write($"Cape preview failed: {exception.GetType().Name}");
        }
    }
}
