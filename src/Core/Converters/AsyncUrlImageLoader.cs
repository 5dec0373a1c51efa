using System.Collections.Concurrent;
using Avalonia.Media.Imaging;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Attached properties that load an Image's picture from a URL off the UI thread.
/// </summary>
public static class AsyncUrlImageLoader
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, Bitmap> Cache = new();

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(AsyncUrlImageLoader));

    public static readonly AttachedProperty<int> DecodeWidthProperty =
        AvaloniaProperty.RegisterAttached<Image, int>("DecodeWidth", typeof(AsyncUrlImageLoader));

    public static readonly AttachedProperty<bool> UseCacheProperty =
        AvaloniaProperty.RegisterAttached<Image, bool>("UseCache", typeof(AsyncUrlImageLoader));

    static AsyncUrlImageLoader() => SourceProperty.Changed.AddClassHandler<Image>((image, _) => Load(image));

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);
    public static void SetSource(Image image, string? value) => image.SetValue(SourceProperty, value);
    public static int GetDecodeWidth(Image image) => image.GetValue(DecodeWidthProperty);
    public static void SetDecodeWidth(Image image, int value) => image.SetValue(DecodeWidthProperty, value);
    public static bool GetUseCache(Image image) => image.GetValue(UseCacheProperty);
    public static void SetUseCache(Image image, bool value) => image.SetValue(UseCacheProperty, value);

    private static async void Load(Image image)
    {
        var url = GetSource(image);
        image.Source = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return;

        var useCache = GetUseCache(image);
        if (useCache && Cache.TryGetValue(url!, out var cached))
        {
            image.Source = cached;
            return;
        }

        try
        {
            // Avalonia properties may be read only on the UI thread, so the width is taken here.
            var width = GetDecodeWidth(image);
            var bytes = await Client.GetByteArrayAsync(url);
            var bitmap = await Task.Run(() => Decode(bytes, width));
            if (useCache)
                Cache[url!] = bitmap;
            // A newer URL may have been set while this one downloaded.
            if (GetSource(image) == url)
                image.Source = bitmap;
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Image load failed: {url}: {exception.GetType().Name}");
        }
    }

    internal static Bitmap Decode(byte[] bytes, int decodeWidth)
    {
        using var stream = new MemoryStream(bytes);
        return decodeWidth > 0 ? Bitmap.DecodeToWidth(stream, decodeWidth) : new Bitmap(stream);
    }
}
