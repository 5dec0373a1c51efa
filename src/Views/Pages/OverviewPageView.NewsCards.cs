/*
 * Builds, in code rather than markup, the visual templates for news items on the overview page: a
 * one-column panel to host them, a full card with a preview image and text, and a compact
 * text-only card. The cards hold no data of their own. Every text, image, visibility and command
 * comes from bindings resolved against each item's data context. Only the read button looks
 * higher, to the enclosing ItemsControl's data context. The colours are immutable brushes created
 * once and shared by every card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using Avalonia.Svg.Skia;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class OverviewPageView : ReactiveUserControl<OverviewPageViewModel>
{
    /// <summary>
    /// The Svg control resolves its relative Path against this avares URI, so the icon path below
    /// is looked up among the application's bundled resources.
    /// </summary>
    private static readonly Uri ViewBaseUri = new("avares://RenviRen/Views/Pages/OverviewPageView.axaml");

    /// <summary>
    /// Each value is a packed ARGB colour with alpha FF, so every brush is fully opaque.
    /// </summary>
    private static readonly IBrush CardBackground = new ImmutableSolidColorBrush(0xFF191D1Bu);
    private static readonly IBrush CardBorder = new ImmutableSolidColorBrush(0xFF2A302Du);
    private static readonly IBrush ImagePlaceholderBackground = new ImmutableSolidColorBrush(0xFF202522u);
    private static readonly IBrush MutedText = new ImmutableSolidColorBrush(0xFF8D9A94u);
    private static readonly IBrush TitleText = new ImmutableSolidColorBrush(0xFFF4F7F5u);
    private static readonly IBrush AccentText = new ImmutableSolidColorBrush(0xFF4ADE9Cu);

    private static Panel CreateNewsItemsPanel()
    {
        // With one column each item fills its own row, and a UniformGrid gives every row the same
        // height, so the tallest card sets the height of all.
        return new UniformGrid
        {
            Columns = 1
        };
    }

    private static Control CreateNewsCard()
    {
        var placeholderIcon = new Svg(ViewBaseUri)
        {
            Path = "/Assets/Images/Outline/news.svg",
            Width = 24,
            Height = 24,
            Opacity = 0.55
        };

        var previewImage = new Image
        {
            Stretch = Stretch.UniformToFill
        };
        previewImage.Bind(AsyncUrlImageLoader.SourceProperty, new Binding("ImageUrl"));
        AsyncUrlImageLoader.SetDecodeWidth(previewImage, 640);
        AsyncUrlImageLoader.SetUseCache(previewImage, true);

        // The icon is added first and the image second in the same cell, so the image draws over
        // the icon. Until an image source is set, the placeholder shows through.
        var imageGrid = new Grid();
        imageGrid.Children.Add(placeholderIcon);
        imageGrid.Children.Add(previewImage);

        // UniformToFill keeps the aspect ratio by overflowing the box, so clipping is needed to
        // stop the picture spilling outside its column.
        var imageBorder = new Border
        {
            ClipToBounds = true,
            Background = ImagePlaceholderBackground,
            Child = imageGrid
        };

        var dateText = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedText
        };
        dateText.Bind(TextBlock.TextProperty, new Binding("Date"));

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 21,
            Foreground = TitleText,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var previewText = new TextBlock
        {
            FontSize = 13,
            Foreground = MutedText,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        previewText.Bind(TextBlock.TextProperty, new Binding("Content")
        {
            Converter = new NewsPreviewConverter()
        });

        var readButton = new Button
        {
            Content = LauncherUiText.LauncherRead,
            Foreground = AccentText,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        readButton.Classes.Add("EmeraldPlain");
        // The button is hidden for items whose HasLink is false.
        readButton.Bind(Visual.IsVisibleProperty, new Binding("HasLink"));
        // Inside the card the data context is the news item itself, so the command is found on the
        // data context of the nearest ItemsControl ancestor. The item's Url is then passed as the
        // command parameter.
        readButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenNewsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        readButton.Bind(Button.CommandParameterProperty, new Binding("Url"));

        var textPanel = new StackPanel
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 12, 18, 12)
        };
        Grid.SetColumn(textPanel, 1);
        textPanel.Children.Add(dateText);
        textPanel.Children.Add(titleText);
        textPanel.Children.Add(previewText);
        textPanel.Children.Add(readButton);

        // The image stays in the default column 0 and the text in column 1. For example, a 500 px
        // card leaves 480 px after the 20 px spacing, split 192 px for the image and 288 px for
        // the text.
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,3*"),
            ColumnSpacing = 20
        };
        contentGrid.Children.Add(imageBorder);
        contentGrid.Children.Add(textPanel);

        // Clipping here makes the 16 px rounded corners also cut the image's corners.
        return new Border
        {
            Margin = new Thickness(0, 6, 0, 6),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Background = CardBackground,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            Child = contentGrid
        };
    }

    /// <summary>
    /// Shows only the title and the Description field, with no image, converter or button. Its look
    /// comes mostly from the EmeraldCard style class.
    /// </summary>
    private static Control CreateCompactNewsCard()
    {
        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var descriptionText = new TextBlock
        {
            Foreground = MutedText,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

        var panel = new StackPanel
        {
            Spacing = 4
        };
        panel.Children.Add(titleText);
        panel.Children.Add(descriptionText);

        var card = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel
        };
        card.Classes.Add("EmeraldCard");

        return card;
    }
}
