/*
 * Shows a player's head on an Image, cut from the skin at the URL set as Source. Setting Source
 * clears the picture. The skin is downloaded into the data folder's skins directory, and a
 * 128-pixel head is cut from it on a worker thread. The head is decoded at full size with
 * AsyncUrlImageLoader.Decode and shown only if it is non-empty and Source still holds the same
 * URL. An invalid URL returns silently, and any other failure is logged by exception type only.
 */
namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Attached property that shows the head of the skin at a URL, cut out by SkinViewer.GetHead.
/// </summary>
public static class AsyncSkinAvatarLoader
{
    /// <summary>
    /// Size handed to SkinViewer.GetHead for the cut-out head.
    /// </summary>
    private const int HeadSize = 128;
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(AsyncSkinAvatarLoader));

    static AsyncSkinAvatarLoader() => SourceProperty.Changed.AddClassHandler<Image>((image, _) => Load(image));

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);
    public static void SetSource(Image image, string? value) => image.SetValue(SourceProperty, value);

    private static async void Load(Image image)
    {
        var url = GetSource(image);
        image.Source = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return;

        try
        {
            // SkinViewer reads skins from files, so the download lands in the data folder first.
            var path = await DownloadSkin(url!);
            var head = await Task.Run(() => SkinViewer.GetHead(path, HeadSize));
            // An empty result leaves the image blank. The URL check drops a head whose Source was
            // replaced during the download, so the latest URL wins.
            if (head.Length > 0 && GetSource(image) == url)
                image.Source = AsyncUrlImageLoader.Decode(head, 0);
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Skin head load failed: {url}: {exception.GetType().Name}");
        }
    }

    internal static async Task<string> DownloadSkin(string url)
    {
        var folder = Path.Combine(LauncherDiagnostics.DataDirectory, "skins");
        Directory.CreateDirectory(folder);
        // The file name is the first 16 uppercase hex characters of the URL's SHA-256 hash, so
        // every load of the same URL rewrites the same skins file.
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16];
        var path = Path.Combine(folder, name + ".png");
        await File.WriteAllBytesAsync(path, await Client.GetByteArrayAsync(url));
        return path;
    }
}
