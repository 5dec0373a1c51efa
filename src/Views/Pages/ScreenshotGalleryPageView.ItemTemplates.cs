/*
 * Builds in code the controls for each item in the screenshot gallery page's lists: community
 * tiles, local screenshot tiles, the user's own posts and comments. Every control reads its item
 * only through bindings by property name, so each works with whatever DataContext the list
 * assigns. The two tile kinds reach the page view model's select commands through the enclosing
 * UserControl. Local tiles load their pictures from FilePath through LocalImageLoader, and
 * community tiles load theirs from ImageUrl through AsyncUrlImageLoader with its cache on. The
 * ItemTemplates helpers keep no state and build a new tree on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using Gml.Launcher.Core.Converters;

namespace Gml.Launcher.Views.Pages;

public partial class ScreenshotGalleryPageView : ReactiveUserControl<ViewModels.Pages.ScreenshotGalleryPageViewModel>
{
    /// <summary>
    /// A WrapPanel lets the fixed 164 px tiles flow left to right and start a new row when the
    /// width runs out.
    /// </summary>
    private static Panel CreateGalleryItemsPanel() => new WrapPanel();

    private static Panel CreateLocalItemsPanel() => new WrapPanel();

    /// <summary>
    /// Each call returns a new tile, which gets its data only through bindings on the DataContext
    /// the list gives it.
    /// </summary>
    private static Control CreateLocalScreenshotCard(Models.LocalScreenshotItem item, INameScope scope) => ItemTemplates.BuildScreenshotTile();

    /// <summary>
    /// Own posts reuse the notice card, so every such item must expose Title, StatusText,
    /// StatusBrush and Description for its bindings to fill.
    /// </summary>
    private static Control CreateMyPostItem(Gml.Client.Interfaces.LauncherScreenshotInfo item, INameScope scope) => ItemTemplates.BuildNoticeCard();

    /// <summary>
    /// A gallery tile selects its shot, which also shows that shot's comments.
    /// </summary>
    private static Control CreateGalleryScreenshotCard(Gml.Client.Interfaces.LauncherScreenshotInfo item, INameScope scope)
    {
        // Same layout as the local tile except the bottom margin: 10 here against 4 there, so gaps
        // between rows match the 10 px gaps between columns.
        var button = new Button
        {
            Width = 164,
            Margin = new Thickness(0, 0, 10, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Classes.Add("EmeraldPlain");
        button.Classes.Add("shot");
        // Same ancestor lookup as the local tile but aimed at SelectCommunityCommand, with the
        // path-less binding below handing over this screenshot.
        button[!Button.CommandProperty] = new Binding("DataContext.SelectCommunityCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
        button[!Button.CommandParameterProperty] = new Binding();
        button[!ToolTip.TipProperty] = new Binding("Title");

        var image = new Image { Stretch = Stretch.UniformToFill };
        // Decodes at 320 px wide like the local tile and turns on the loader's cache for this
        // image.
        AsyncUrlImageLoader.SetDecodeWidth(image, 320);
        AsyncUrlImageLoader.SetUseCache(image, true);
        image[!AsyncUrlImageLoader.SourceProperty] = new Binding("ImageUrl");

        var caption = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(3, 0, 3, 0) };
        caption.Classes.Add("caption");
        caption[!TextBlock.TextProperty] = new Binding("Title");
        // Row 2 is the Auto row under the 62 px preview and the 6 px gap; the Border, with no row
        // set, stays in row 0.
        Grid.SetRow(caption, 2);

        button.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("62,6,Auto"),
            Children =
            {
                new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Background = new ImmutableSolidColorBrush(0xFF0A0D0C), Child = image },
                caption
            }
        };
        return button;
    }

    /// <summary>
    /// Renders one comment as a small header line over a wrapping body, inside a faint rounded box.
    /// </summary>
    private static Control CreateCommentItem(Gml.Client.Interfaces.LauncherScreenshotCommentInfo item, INameScope scope)
    {
        var header = new TextBlock { FontSize = 11 };
        header.Classes.Add("caption");
        // The format joins both values with a middle dot, so AuthorName steve becomes steve ·
        // followed by CreatedAt in its default string form.
        header[!TextBlock.TextProperty] = new MultiBinding
        {
            StringFormat = "{0} · {1}",
            Bindings = { new Binding("AuthorName"), new Binding("CreatedAt") }
        };

        var body = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = new ImmutableSolidColorBrush(0xFFF4F7F5) };
        body[!TextBlock.TextProperty] = new Binding("Body");

        // The 6 px bottom margin spaces consecutive comments in the list.
        return new Border
        {
            Background = new ImmutableSolidColorBrush(0x08FFFFFF),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = new StackPanel { Spacing = 3, Children = { header, body } }
        };
    }

    /// <summary>
    /// Stateless factories: each call creates its own controls, so no instance is shared between
    /// list items.
    /// </summary>
    private static class ItemTemplates
    {
        public static Control BuildScreenshotTile()
        {
            var button = new Button
            {
                Width = 164,
                Margin = new Thickness(0, 0, 10, 4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("EmeraldPlain");
            button.Classes.Add("shot");
            // The tile's own DataContext is the screenshot item, so the command is looked up on
            // the DataContext of the enclosing UserControl instead.
            button[!Button.CommandProperty] = new Binding("DataContext.SelectLocalCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
            // A path-less binding passes the screenshot item itself as the command parameter.
            button[!Button.CommandParameterProperty] = new Binding();
            button[!ToolTip.TipProperty] = new Binding("FileName");

            // Row 0 is 62 px for the preview, row 1 is a 6 px gap, and row 2 sizes to the caption.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("62,6,Auto")
            };
            button.Content = grid;

            // ClipToBounds crops the UniformToFill image, which overflows to cover the box, so it
            // stays within the preview.
            var preview = new Border
            {
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Background = new ImmutableSolidColorBrush(0xFF0A0D0C)
            };
            // Added first and given no row, so it sits in row 0, the 62 px preview row.
            grid.Children.Add(preview);

            var image = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            // 320 is about twice the 164 px tile width.
            LocalImageLoader.SetDecodeWidth(image, 320);
            // Binds the local file path instead of a URL, and unlike the community tile no cache
            // flag is set.
            image[!LocalImageLoader.SourceProperty] = new Binding("FilePath");
            preview.Child = image;

            var caption = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(3, 0, 3, 0)
            };
            // Row 2 puts the caption under the gap; CharacterEllipsis cuts long file names to the
            // 164 px tile less the 3 px side margins.
            Grid.SetRow(caption, 2);
            caption.Classes.Add("caption");
            caption[!TextBlock.TextProperty] = new Binding("FileName");
            grid.Children.Add(caption);

            return button;
        }

        /// <summary>
        /// Builds a card with no command that stacks title, status and description 6 px apart.
        /// </summary>
        public static Control BuildNoticeCard()
        {
            // The brushes are ARGB: white at alpha 0x08 (about 3%) for the fill and 0x14 (about
            // 8%) for the border.
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(0x08FFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0x14FFFFFF),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var stack = new StackPanel
            {
                Spacing = 6
            };
            card.Child = stack;

            var title = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFF4F7F5),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            title[!TextBlock.TextProperty] = new Binding("Title");
            stack.Children.Add(title);

            var status = new TextBlock
            {
                FontSize = 11
            };
            // The status colour comes from each item, not from a style.
            status[!TextBlock.ForegroundProperty] = new Binding("StatusBrush");
            status[!TextBlock.TextProperty] = new Binding("StatusText");
            stack.Children.Add(status);

            var details = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            details.Classes.Add("caption");
            // The caption class gives the description the same secondary look the page's styles
            // give other captions.
            details[!TextBlock.TextProperty] = new Binding("Description");
            stack.Children.Add(details);

            return card;
        }
    }
}
