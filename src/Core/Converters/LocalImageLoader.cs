/*
 * Loads an Image's picture from the file path set as its Source. Each change clears the picture,
 * and a blank or missing path stops there silently. Otherwise the file is read and decoded on the
 * thread pool with AsyncUrlImageLoader.Decode, at DecodeWidth when that is positive. The bitmap is
 * shown only if Source still holds the same path, so a newer path wins. Read and decode errors are
 * logged by exception type only.
 */
namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Attached properties that load an Image's picture from a file on disk off the UI thread.
/// </summary>
public static class LocalImageLoader
{
    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(LocalImageLoader));

    public static readonly AttachedProperty<int> DecodeWidthProperty =
        AvaloniaProperty.RegisterAttached<Image, int>("DecodeWidth", typeof(LocalImageLoader));

    static LocalImageLoader() => SourceProperty.Changed.AddClassHandler<Image>((image, _) => Load(image));

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);
    public static void SetSource(Image image, string? value) => image.SetValue(SourceProperty, value);
    public static int GetDecodeWidth(Image image) => image.GetValue(DecodeWidthProperty);
    public static void SetDecodeWidth(Image image, int value) => image.SetValue(DecodeWidthProperty, value);

    private static async void Load(Image image)
    {
        var path = GetSource(image);
        image.Source = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        try
        {
            // Read before Task.Run, so the worker never touches the Image.
            var width = GetDecodeWidth(image);
            var bitmap = await Task.Run(() => AsyncUrlImageLoader.Decode(File.ReadAllBytes(path), width));
            if (GetSource(image) == path)
                image.Source = bitmap;
        }
        catch (Exception exception)
        {
            LauncherDiagnostics.Write($"Image load failed: {path}: {exception.GetType().Name}");
        }
    }
}
