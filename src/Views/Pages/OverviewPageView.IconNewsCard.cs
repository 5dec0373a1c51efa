/*
 * Builds a news card as a fixed control tree: a rounded Border holding a three-column Grid with a
 * calendar icon, a title-and-description stack, and a date. The text blocks bind to Title, Text
 * and CreatedDate without an explicit source, so they show whatever object the card inherits as
 * its DataContext.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using Avalonia.Svg.Skia;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class OverviewPageView : ReactiveUserControl<OverviewPageViewModel>
{
    /// <summary>
    /// Creates new controls on every call. The service provider is used only by the Svg control to
    /// load its asset path.
    /// </summary>
    private static Control BuildNewsCard(IServiceProvider serviceProvider)
    {
        var card = new Border();
        card.Classes.Add("EmeraldCard");
        card.CornerRadius = new CornerRadius(16);
        card.Margin = new Thickness(0, 0, 4, 10);
        card.Padding = new Thickness(14);

        // The fixed 44 column matches the icon's width. The star column takes whatever width is
        // left for the text. The auto column sizes to the date.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 14.0
        };
        card.Child = grid;

        var iconBorder = new Border
        {
            Width = 44.0,
            Height = 44.0,
            CornerRadius = new CornerRadius(12),
            Background = new ImmutableSolidColorBrush(0xFF183B2Bu),
            Child = new Svg(serviceProvider)
            {
                Path = "/Assets/Images/Outline/calendar.svg",
                Width = 22.0,
                Height = 22.0
            }
        };
        // The icon gets no Grid.SetColumn call, so it sits in column 0 by default.
        grid.Children.Add(iconBorder);

        var textPanel = new StackPanel
        {
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.FontWeight = FontWeight.SemiBold;
        titleText.FontSize = 16.0;
        titleText.Foreground = new ImmutableSolidColorBrush(0xFFF4F7F5u);
        textPanel.Children.Add(titleText);

        var descriptionText = new TextBlock();
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Wrapping takes effect because the star column limits the text's width.
        descriptionText.TextWrapping = TextWrapping.Wrap;
        descriptionText.Foreground = new ImmutableSolidColorBrush(0xFF8D9A94u);
        textPanel.Children.Add(descriptionText);

        var dateText = new TextBlock();
        // A longer date string widens this auto column and narrows the description column.
        Grid.SetColumn(dateText, 2);
        dateText.Bind(TextBlock.TextProperty, new Binding("CreatedDate"));
        dateText.VerticalAlignment = VerticalAlignment.Center;
        dateText.FontSize = 12.0;
        dateText.Foreground = new ImmutableSolidColorBrush(0xFF8D9A94u);
        grid.Children.Add(dateText);

        return card;
    }
}
