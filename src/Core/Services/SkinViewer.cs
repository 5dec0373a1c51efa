/*
 * Wraps SkinRaster for callers that pass file paths or streams, and adds cloak rendering. Head
 * icons are drawn without the overlay layer, and a missing head file gives an empty array instead
 * of an exception. GetCloak stretches the 11x17 region at the image's top-left corner, times the
 * scale, to the requested width while keeping that ratio.
 */
using System.Net.Http;
using System.IO;
using SkiaSharp;
using System.Collections.Concurrent;

namespace Gml.Launcher.Core.Services;

public abstract class SkinViewer
{
    public static byte[] GetHead(string path, int size) =>
        File.Exists(path) ? SkinRaster.Head(File.ReadAllBytes(path), size, false) : [];

    public static byte[] GetFront(Stream stream, int size)
    {
        using var memory = new MemoryStream(); stream.CopyTo(memory);
        return SkinRaster.Body(memory.ToArray(), size);
    }
    public static byte[] GetBack(string path, int size, bool includeCloak = false) =>
        SkinRaster.Body(File.ReadAllBytes(path), size, true);

    public static byte[] GetCloak(string path, int size)
    {
        using var cloak = SkinRaster.Decode(File.ReadAllBytes(path));
        // Images narrower than 128 use scale 1; a 128-wide cloak gives scale 2 and a 22x34 source
        // region.
        int scale = Math.Max(1, cloak.Width / 64);
        if (cloak.Width < 11 * scale || cloak.Height < 17 * scale || size is < 1 or > 2048) throw new InvalidDataException("Invalid cloak dimensions.");
        // The height keeps the 11:17 ratio, so size 110 gives 170, and Math.Max keeps it at least
        // 1 pixel.
        using var output = new SKBitmap(size, Math.Max(1, size * 17 / 11), false);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.None };
        canvas.DrawBitmap(cloak, new SKRect(0, 0, 11 * scale, 17 * scale), new SKRect(0, 0, output.Width, output.Height), paint);
        return SkinRaster.Encode(output);
    }
}
