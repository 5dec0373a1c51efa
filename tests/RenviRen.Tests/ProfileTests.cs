/*
 * Tests the profile page view model, its rendered view and the skin image routines of SkinViewer
 * and SkinRaster. The page tests run against the shared backend, or against an address with no
 * server, and wait through Loaded because the constructor's own load drops any refresh made while
 * it runs. The image tests build PNG skins in memory. Skin paints a transparent bitmap, Fill works
 * in 64-wide skin coordinates multiplied by a scale, and Save writes to a fresh temporary folder
 * for the routines that take a path.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Client;
using Gml.Client.Models;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Pages;
using SkiaSharp;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class ProfileTests
{
    /// <summary>
    /// SKColors.Lime is pure green (0, 255, 0). SKColors.Green would be (0, 128, 0).
    /// </summary>
    private static readonly SKColor Red = SKColors.Red, Green = SKColors.Lime, Blue = SKColors.Blue;

    /// <summary>The constructor starts a load; a refresh while it runs is dropped, so wait for it.</summary>
    private static async Task Loaded(ProfilePageViewModel profile)
        => await profile.WhenAnyValue(p => p.IsBusy).Where(busy => !busy).FirstAsync().Timeout(TimeSpan.FromSeconds(20));

    [AvaloniaFact]
    public async Task Overview_opens_the_profile_whose_refresh_brings_textures_cape_links_and_the_rendered_character()
    {
        var (window, overview) = await OpenOverview();
        var user = overview.User;

        await Execute(overview.OpenProfileCommand);
        var profile = Assert.IsType<ProfilePageViewModel>(window.Router.GetCurrentViewModel());
        await Loaded(profile);
        // Refreshed only after the first load has ended, since a refresh made during that load
        // would be dropped.
        await Execute(profile.RefreshProfileCommand);

        Assert.Equal(LauncherUiText.LauncherProfileUpdated, profile.ProfileLoadStatus);
        Assert.Equal($"{Backend.Url}/skins/steve.png", profile.TextureUrl);
        Assert.Equal($"{Backend.Url}/capes/steve.png", profile.CapeUrl);
        Assert.Equal(LauncherUiText.LauncherCustomSkin, profile.SkinStatusText);
        Assert.Equal(LauncherUiText.LauncherCapeEquipped, profile.CapeStatusText);
        Assert.Equal(LauncherUiText.LauncherNotLinked, profile.TwitchLinkStatus);
        Assert.Equal(LauncherUiText.LauncherLinked, profile.DiscordLinkStatus);
        Assert.Equal(LauncherUiText.LauncherAccountActive, profile.AccountStatusText);
        Assert.Equal(user.Uuid, profile.UuidDisplay);
        Assert.Equal($"{Backend.Url}/profile", profile.ProfileUrl);

        // The page itself: front, back, cape and head are drawn from what the backend serves.
        var shown = new Window { Content = new ProfilePageView { DataContext = profile }, Width = 1300, Height = 850 };
        shown.Show();
        // The image controls are collected once. The loop then waits up to 200 × 50 ms for their
        // sources to be set, and RunJobs pumps the headless dispatcher so the image-loading
        // continuations can run.
        var images = shown.GetVisualDescendants().OfType<Image>().ToList();
        for (var i = 0; i < 200 && images.Count(image => image.Source is not null) < 4; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        // Four images need a source: the front, back, cape and head views.
        Assert.Equal(4, images.Count(image => image.Source is not null));
        shown.Close();

        profile.GoBackCommand.Execute(null);
        Assert.Same(overview, window.Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task Refresh_with_the_backend_unreachable_says_so_keeps_what_was_shown_and_can_run_again()
    {
        var user = new AuthLauncherUser { Name = "steve", IsAuth = true, TextureUrl = "http://127.0.0.1:9/skins/steve.png" };
        var profile = new ProfilePageViewModel(new MainWindowViewModel(null, user), user,
            new GmlClientManager(new Uri("http://127.0.0.1:9"), Path.GetTempPath()));

        await Loaded(profile);
        await Execute(profile.RefreshProfileCommand);

        Assert.False(profile.IsBusy);
        Assert.Equal(LauncherUiText.LauncherCouldNotRefreshTextures, profile.ProfileLoadStatus);
        // The failed refresh must keep the texture URL the user already had.
        Assert.Equal(user.TextureUrl, profile.TextureUrl);
        Assert.Equal(LauncherUiText.LauncherStatusUnavailable, profile.TwitchLinkStatus);
    }

    [AvaloniaTheory]
    [InlineData("alex", "/capes/anim/alex.gif", true)]
    [InlineData("steve", "/capes/steve.png", false)]
    [InlineData("kai", "", false)]
    public async Task Cape_comes_from_the_animation_answer_animated_or_static_else_from_the_texture_lookup(
        string name, string capePath, bool animated)
    {
        // The backend answers per name: an animated cape for alex, a static one for steve and none
        // for kai.
        var user = new AuthLauncherUser { Name = name };
        var window = new MainWindowViewModel(null, user);
        var profile = new ProfilePageViewModel(window, user, Manager);

        await Loaded(profile);

        // An empty cape path means an empty CapeUrl and HasCape false. Any other path is joined
        // onto the backend URL.
        Assert.Equal(capePath.Length == 0 ? "" : Backend.Url + capePath, profile.CapeUrl);
        Assert.Equal(capePath.Length > 0, profile.HasCape);
        Assert.Equal(animated, profile.HasAnimatedCape);
        Assert.Equal(capePath.Length == 0 ? LauncherUiText.LauncherNoCapeEquipped
            : animated ? LauncherUiText.LauncherAnimatedCape : LauncherUiText.LauncherCapeEquipped, profile.CapeStatusText);
    }

    [Theory]
    [InlineData(64, 64)]
    [InlineData(64, 32)]
    [InlineData(128, 128)]
    [InlineData(128, 64)]
    public void Body_draws_full_and_half_height_skins_at_any_scale_with_half_height_left_legs_mirrored(int width, int height)
    {
        // scale is 1 for 64-wide skins and 2 for 128-wide ones. Square skins have a separate
        // left-leg area, while half-height skins do not.
        var scale = width / 64;
        var modern = height == width;
        var skin = Skin(width, height, bitmap =>
        {
            Fill(bitmap, scale, 4, 20, 4, 12, Blue);   // right leg, front face
            // This overwrites the first column of the blue leg, so skin column 4 is red and
            // columns 5 to 7 stay blue.
            Fill(bitmap, scale, 4, 20, 1, 12, Red);    // its outer column
            if (modern)
                Fill(bitmap, scale, 20, 52, 4, 12, Green); // left leg of full-height skins
        });
        using var stream = new MemoryStream(skin);

        using var front = SKBitmap.Decode(SkinViewer.GetFront(stream, 64));
        // GetFront reads a stream and GetBack reads a file path. Both are asked for 64 wide and
        // must give a 64 × 128 image.
        using var back = SKBitmap.Decode(SkinViewer.GetBack(Save(skin), 64));

        Assert.Equal((64, 128), (front.Width, front.Height));
        Assert.Equal((64, 128), (back.Width, back.Height));
        // 64 wide is 4 pixels per skin pixel; the right leg stands at x 4..8, the left at 8..12, from y 20.
        Assert.Equal(Red, front.GetPixel(4 * 4 + 1, 21 * 4));
        Assert.Equal(Blue, front.GetPixel(5 * 4 + 1, 21 * 4));
        Assert.Equal(modern ? Green : Red, front.GetPixel(11 * 4 + 1, 21 * 4));
        Assert.Equal(modern ? Green : Blue, front.GetPixel(8 * 4 + 1, 21 * 4));
    }

    [Theory]
    [InlineData(64, 48)]
    [InlineData(96, 64)]
    [InlineData(32, 32)]
    [InlineData(128, 96)]
    [InlineData(0, 0)] // not an image at all
    public void Skins_of_other_sizes_and_non_images_are_refused(int width, int height)
    {
        // The accepted shapes elsewhere are 64 or 128 wide, square or half as tall. Here 64 × 48,
        // 96 × 64, 32 × 32, 128 × 96 and bytes that are not an image must all throw
        // InvalidDataException.
        var bytes = width == 0 ? "not a png"u8.ToArray() : Skin(width, height, _ => { });

        Assert.Throws<InvalidDataException>(() => SkinRaster.Body(bytes, 64));
        Assert.Throws<InvalidDataException>(() => SkinRaster.Head(bytes, 64));
    }

    [Fact]
    public void Output_sizes_out_of_range_are_refused()
    {
        var skin = Skin(64, 64, _ => { });

        // SkinRaster rejects an output size of 0 or 4096 as out of range. SkinViewer.GetCloak with
        // size 0 throws InvalidDataException instead.
        Assert.Throws<ArgumentOutOfRangeException>(() => SkinRaster.Body(skin, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => SkinRaster.Head(skin, 4096));
        Assert.Throws<InvalidDataException>(() => SkinViewer.GetCloak(Save(skin), 0));
    }

    [Fact]
    public void Head_avatar_is_the_opaque_face_without_the_overlay_and_a_missing_file_gives_nothing()
    {
        var path = Save(Skin(64, 64, bitmap =>
        {
            // The face is half-transparent red at skin (8, 8), and the hat overlay is opaque green
            // at (40, 8). The avatar is 16 px, so each face pixel becomes 2 × 2.
            Fill(bitmap, 1, 8, 8, 8, 8, Red.WithAlpha(128));
            Fill(bitmap, 1, 40, 8, 8, 8, Green);
        }));

        using var avatar = SKBitmap.Decode(SkinViewer.GetHead(path, 16));
        using var withOverlay = SKBitmap.Decode(SkinRaster.Head(File.ReadAllBytes(path), 16));

        Assert.Equal((16, 16), (avatar.Width, avatar.Height));
        // GetHead must return the face fully opaque and without the overlay. Its colour is checked
        // within a range rather than against an exact value.
        Assert.Equal(255, avatar.GetPixel(8, 8).Alpha);
        Assert.True(avatar.GetPixel(8, 8).Red > 200 && avatar.GetPixel(8, 8).Green < 50);
        // SkinRaster.Head draws the opaque green overlay on top of the face.
        Assert.Equal(Green, withOverlay.GetPixel(8, 8));
        // A missing file gives an empty byte array instead of an exception.
        Assert.Empty(SkinViewer.GetHead(path + ".missing", 16));
    }

    [Theory]
    [InlineData(64, 32, 22, 34)]
    [InlineData(128, 64, 22, 34)]
    [InlineData(64, 32, 44, 68)]
    public void Cloak_is_the_11_by_17_corner_scaled_to_the_size_keeping_its_aspect(int width, int height, int size, int rows)
    {
        var scale = width / 64;
        var path = Save(Skin(width, height, bitmap =>
        {
            // A blue background fills the whole image, so any sampling outside the red 11 × 17
            // corner would show up at the edge pixels.
            Fill(bitmap, 1, 0, 0, width, height, Blue);
            Fill(bitmap, scale, 0, 0, 11, 17, Red);
        }));

        using var cloak = SKBitmap.Decode(SkinViewer.GetCloak(path, size));

        // The height keeps the 11:17 aspect: size 22 gives 22 × 17 / 11 = 34 rows, and size 44
        // gives 68. On the 128 × 64 skin the corner is 22 × 34 source pixels, and it must scale to
        // the same result.
        Assert.Equal((size, rows), (cloak.Width, cloak.Height));
        Assert.Equal(Red, cloak.GetPixel(0, 0));
        Assert.Equal(Red, cloak.GetPixel(size - 1, rows - 1));
        // A 10 × 16 image is smaller than the 11 × 17 corner and is refused.
        Assert.Throws<InvalidDataException>(() => SkinViewer.GetCloak(Save(Skin(10, 16, _ => { })), size));
    }

    private static byte[] Skin(int width, int height, Action<SKBitmap> paint)
    {
        using var bitmap = new SKBitmap(width, height);
        // Parts that are never painted stay fully transparent.
        bitmap.Erase(SKColors.Transparent);
        paint(bitmap);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static void Fill(SKBitmap bitmap, int scale, int x, int y, int w, int h, SKColor color)
    {
        // Coordinates and sizes are multiplied by scale, so scale 2 with x 4 and w 1 fills pixel
        // columns 8 and 9.
        for (var yy = y * scale; yy < (y + h) * scale; yy++)
            for (var xx = x * scale; xx < (x + w) * scale; xx++)
                bitmap.SetPixel(xx, yy, color);
    }

    private static string Save(byte[] bytes)
    {
        // Each call makes its own temporary folder, so paths from different calls never clash.
        var path = Path.Combine(Directory.CreateTempSubdirectory("renviren-skin-").FullName, "skin.png");
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
