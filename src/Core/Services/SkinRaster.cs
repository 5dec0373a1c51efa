/*
 * Decodes skin images within size limits and renders head icons and flat front or back body views
 * as PNG. A skin is 64 pixels wide times an integer scale and has 32 or 64 rows per scale unit.
 * Each region is copied pixel by pixel at that scale and drawn into a destination rectangle with
 * nearest-neighbour sampling, so pixels stay sharp. Base layers are forced opaque, while overlay
 * layers keep their alpha.
 */
using System.IO;
using SkiaSharp;

namespace Gml.Launcher.Core.Services;

public static class SkinRaster
{
    public static SKBitmap Decode(byte[] bytes)
    {
        // Only the codec header is read first, so size is checked before any pixels are decoded.
        // Input may be at most 8 MiB, and each side must be 1 to 4096 pixels.
        if (bytes.Length > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("Image exceeds size limit.");
        }
        using var memory = new MemoryStream(bytes);
        using var codec = SKCodec.Create(memory) ?? throw new InvalidDataException("Invalid image.");
        var info = codec.Info;
        if (info.Width is < 1 or > 4096 || info.Height is < 1 or > 4096)
        {
            throw new InvalidDataException("Image dimensions exceed limit.");
        }
        return SKBitmap.Decode(bytes) ?? throw new InvalidDataException("Invalid image.");
    }
    public static byte[] Encode(SKBitmap bitmap) { using var image = SKImage.FromBitmap(bitmap); using var data = image.Encode(SKEncodedImageFormat.Png, 100); return data.ToArray(); }

    /// <summary>
    /// Draws the 8x8 face region at (8,8), then, when overlay is set, the 8x8 layer at (40,8) over
    /// it with alpha kept; both stretch to fill the size-by-size output.
    /// </summary>
    public static byte[] Head(byte[] bytes, int size, bool overlay = true)
    {
        using var skin = Decode(bytes);
        int scale = ValidateSkin(skin);
        if (size is < 1 or > 2048) throw new ArgumentOutOfRangeException(nameof(size));
        using var output = new SKBitmap(size, size, false);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { IsAntialias = false, FilterQuality = SKFilterQuality.None };
        Draw(canvas, skin, scale, 8, 8, 8, 8, new SKRect(0, 0, size, size), paint, true, false);
        if (overlay)
        {
            Draw(canvas, skin, scale, 40, 8, 8, 8, new SKRect(0, 0, size, size), paint, false, false);
        }
        return Encode(output);
    }

    public static byte[] Body(byte[] bytes, int width, bool back = false)
    {
        using var skin = Decode(bytes);
        int scale = ValidateSkin(skin);
        if (width is < 1 or > 2048) throw new ArgumentOutOfRangeException(nameof(width));
        // A skin with 64 rows per scale unit has separate second-limb and overlay regions, while a
        // 32-row skin has neither.
        bool modern = skin.Height >= 64 * scale;
        using var output = new SKBitmap(width, width * 2, false);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        // Scaling by width/16 lets parts be placed in a 16x32 figure space. With width 160 the
        // scale is 10, so the 8-wide torso covers 80 pixels.
        canvas.Scale(width / 16f);
        using var paint = new SKPaint { IsAntialias = false, FilterQuality = SKFilterQuality.None };

        // The source x, y, w and h are in unscaled skin units, and dx, dy place the part in figure
        // units.
        void part(int x, int y, int w, int h, int dx, int dy, bool opaque = true, bool flip = false) => Draw(canvas, skin, scale, x, y, w, h, new SKRect(dx, dy, dx + w, dy + h), paint, opaque, flip);
        if (back)
        {
            part(24, 8, 8, 8, 4, 0);
            part(32, 20, 8, 12, 4, 8);
            part(52, 20, 4, 12, 12, 8);
            part(12, 20, 4, 12, 8, 20);
            // The last two parts read their own regions in 64-row skins; in 32-row skins they
            // mirror the regions of the first arm and leg instead.
            part(modern ? 44 : 52, modern ? 52 : 20, 4, 12, 0, 8, true, !modern);
            part(modern ? 28 : 12, modern ? 52 : 20, 4, 12, 4, 20, true, !modern);
        }
        else
        {
            // Body is 8 wide and 12 high; the combined figure is 16:32.
            part(8, 8, 8, 8, 4, 0);
            part(20, 20, 8, 12, 4, 8);
            part(44, 20, 4, 12, 0, 8);
            part(4, 20, 4, 12, 4, 20);
            part(modern ? 36 : 44, modern ? 52 : 20, 4, 12, 12, 8, true, !modern);
            part(modern ? 20 : 4, modern ? 52 : 20, 4, 12, 8, 20, true, !modern);
            // Overlay parts are drawn only for 64-row skins and only in the front view. They come
            // after all base parts and keep their alpha, so they sit on top.
            if (modern)
            {
                part(40, 8, 8, 8, 4, 0, false);
                part(20, 36, 8, 12, 4, 8, false);
                part(44, 36, 4, 12, 0, 8, false);
                part(4, 36, 4, 12, 4, 20, false);
                part(52, 52, 4, 12, 12, 8, false);
                part(4, 52, 4, 12, 8, 20, false);
            }
        }
        return Encode(output);
    }
    /// <summary>
    /// The scale is width/64, and the width must divide by 64 exactly. A 128x128 skin gives scale
    /// 2, while 128x96 is rejected because the height must be 32 or 64 times the scale.
    /// </summary>
    private static int ValidateSkin(SKBitmap skin) { int scale = skin.Width / 64; if (scale < 1 || skin.Width % 64 != 0 || (skin.Height != 32 * scale && skin.Height != 64 * scale)) throw new InvalidDataException("Invalid Minecraft skin dimensions."); return scale; }
    private static void Draw(SKCanvas canvas, SKBitmap skin, int scale, int x, int y, int w, int h, SKRect destination, SKPaint paint, bool opaque, bool flip=false)
    {
        using var part = new SKBitmap(w * scale, h * scale, false);
        for (int yy = 0; yy < part.Height; yy++) for (int xx = 0; xx < part.Width; xx++)
        {
            // When flip is set, columns are read right to left, mirroring the part horizontally.
            var color = skin.GetPixel(x * scale + (flip ? part.Width - xx - 1 : xx), y * scale + yy);
            part.SetPixel(xx, yy, opaque ? color.WithAlpha(255) : color);
        }
        // The temporary bitmap is stretched into the destination rectangle, and the paint's
        // disabled filtering keeps the enlargement blocky.
        canvas.DrawBitmap(part, destination, paint);
    }
}
