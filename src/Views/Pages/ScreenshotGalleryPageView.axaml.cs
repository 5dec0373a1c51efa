/*
 * Builds the whole screenshot page in code: a header with back and refresh buttons, a two-tab
 * strip, a community gallery view and a local screenshots view that share one grid row, and a
 * status bar at the bottom. Every control reads and writes view model state through string-path
 * bindings. IsPublishSection picks which tab is highlighted, which action button shows and which
 * of the two views is visible. The HasSelectedCommunity, HasSelectedLocal and HasComments flags
 * swap empty-state panels for content inside each view. The view keeps no state of its own beyond
 * its styles and two image controls.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.ReactiveUI;
using Avalonia.Styling;
using Gml.Client.Interfaces;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.Core.Converters;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class ScreenshotGalleryPageView : ReactiveUserControl<ScreenshotGalleryPageViewModel>
{
    /// <summary>
    /// This is the base for the relative SVG paths passed to CreateIcon. A path such as
    /// "/Assets/Images/Outline/back.svg" resolves inside the "RenviRen" assembly's avares resources,
    /// so the icons must be embedded there.
    /// </summary>
    private static readonly Uri AssetsBaseUri = new("avares://RenviRen/");

    /// <summary>
    /// Builds the visual tree directly in code rather than loading markup. Every binding is created
    /// without a source, so all of them resolve against the DataContext. ReactiveUserControl keeps
    /// the DataContext in step with ViewModel. Because the paths are plain strings, renaming a view
    /// model property is not caught by the compiler, and the matching binding simply stops
    /// resolving.
    /// </summary>
    public ScreenshotGalleryPageView()
    {
        // The tree is built before any view model is attached. Bindings created now stay
        // unresolved until the DataContext is set, and they update from then on.
        BuildLayout();
    }

    /// <summary>
    /// Avalonia reads the uint as ARGB, with alpha in the top byte. For example, 0x14FFFFFF is
    /// white at alpha 0x14, and 0xFF8D9A94 is fully opaque. Each call creates a new immutable
    /// brush, so several controls may hold equal but separate brush instances.
    /// </summary>
    private static IBrush SolidBrush(uint color) => new ImmutableSolidColorBrush(color);

    /// <summary>
    /// Creates a square SVG control whose size is used for both width and height. The relative Path
    /// is resolved against AssetsBaseUri, so "/Assets/Images/Outline/back.svg" is looked up under
    /// that avares base. The target-typed new calls the Svg constructor that takes a base Uri.
    /// </summary>
    private static Avalonia.Svg.Skia.Svg CreateIcon(string path, double size) =>
        new(AssetsBaseUri)
        {
            Path = path,
            Width = size,
            Height = size,
        };

    /// <summary>
    /// Intended to run once, from the constructor. It registers five local styles, builds the
    /// header, tabs, gallery view, local view and status bar as separate locals, and then sets
    /// Content last. A second call would append the same five styles again and replace Content with
    /// a fresh tree.
    /// </summary>
    private void BuildLayout()
    {
        // An alpha of 0 makes the background fully transparent, but it is still non-null. Avalonia
        // hit-tests a control only where it has a non-null background, so pointer input over empty
        // areas of the page lands on this control.
        Background = SolidBrush(0x00FFFFFF);

        // These styles live in the control's own Styles collection, so they apply only to
        // descendants of this view. A value set locally on a control beats a style setter. The
        // upload hint TextBlock has the caption class but sets FontSize = 11, so it renders at 11
        // px instead of the 12 set here.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFF8D9A94)),
                new Setter(TextBlock.FontSizeProperty, 12d),
            }
        });
        // The heading style sets 18 px SemiBold text. The "My posts" heading carries this class
        // but sets FontSize = 15 locally, so it keeps the color and weight and renders at 15 px.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("heading"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFFF4F7F5)),
                new Setter(TextBlock.FontSizeProperty, 18d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // Sets the card look for every Border carrying the galleryPanel class: a 1 px border and a
        // 20 px corner radius. Both views' preview panels and side panels use this class. The
        // inner preview borders use a 19 px radius, which is this 20 px less the 1 px border, so
        // their top corners follow the panel's inner edge.
        Styles.Add(new Style(x => x.OfType<Border>().Class("galleryPanel"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, SolidBrush(0x0AFFFFFF)),
                new Setter(Border.BorderBrushProperty, SolidBrush(0x14FFFFFF)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(20)),
            }
        });
        // Styles any Button under this view that carries the shot class with 5 px padding, a 14 px
        // radius and a faint border. BuildLayout never adds this class itself, so these setters
        // reach only buttons given the class elsewhere in the tree.
        Styles.Add(new Style(x => x.OfType<Button>().Class("shot"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0x08FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0x14FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // The selector matches the shot class together with the :pointerover pseudo-class. It is
        // added after the base shot style, so while the pointer is over such a button its
        // background and border brushes take precedence over the ones above. Padding, radius and
        // thickness are not set here and stay from the base style.
        Styles.Add(new Style(x => x.OfType<Button>().Class("shot").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0x184ADE9C)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0x604ADE9C)),
            }
        });

        // The header sets no Grid.Row, so it lands in row 0 of the root grid. In its columns
        // "42,16,*,Auto", the 42 px back button fills column 0, a 16 px gap follows, the title
        // stack stretches in column 2 and the refresh button sizes to its content in column 3.
        // Refresh is disabled through "!IsBusy", so it cannot be pressed again while a load is
        // running.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,16,*,Auto"),
            Children =
            {
                new Button
                {
                    // This button's content is only an icon. The same localized text therefore
                    // goes into both the tooltip and the automation name, so pointer users and
                    // screen readers both get a label. The indexer with "!" binds Command to
                    // GoBackCommand instead of assigning a value.
                    Classes = { "EmeraldIcon" },
                    Width = 42,
                    Height = 42,
                    CornerRadius = new CornerRadius(14),
                    [!Button.CommandProperty] = new Binding("GoBackCommand"),
                    [ToolTip.TipProperty] = LauncherUiText.LauncherBack,
                    [AutomationProperties.NameProperty] = LauncherUiText.LauncherBack,
                    Content = CreateIcon("/Assets/Images/Outline/back.svg", 20),
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // The page title sets size, weight and color locally rather than using
                            // the heading class, so it renders at 30 px Bold instead of the 18 px
                            // SemiBold from that style.
                            Text = LauncherUiText.LauncherScreenshots,
                            FontSize = 30,
                            FontWeight = FontWeight.Bold,
                            Foreground = SolidBrush(0xFFF4F7F5),
                        },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            Text = LauncherUiText.LauncherPlayerScreenshotsAndYourMinecraftCaptures,
                        },
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "EmeraldIcon" },
                    Padding = new Thickness(14, 10),
                    CornerRadius = new CornerRadius(12),
                    [!Button.CommandProperty] = new Binding("RefreshCommand"),
                    [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            CreateIcon("/Assets/Images/Outline/refresh.svg", 16),
                            new TextBlock
                            {
                                Text = LauncherUiText.LauncherRefresh,
                                FontSize = 12,
                            },
                        }
                    },
                },
            }
        };

        // Runs ShowGalleryCommand. The vertical padding is 0 and the height is fixed at 36, so
        // both tab buttons line up at the same height inside the strip whatever their text.
        var galleryTabButton = new Button
        {
            Classes = { "EmeraldNav" },
            Content = LauncherUiText.LauncherPlayerGallery,
            [!Button.CommandProperty] = new Binding("ShowGalleryCommand"),
            Padding = new Thickness(18, 0),
            Height = 36,
        };
        // The two tab buttons bind "selected" to opposite values of IsPublishSection, so
        // exactly one tab is highlighted at any time.
        galleryTabButton.BindClass("selected", new Binding("!IsPublishSection"), null);

        // Runs ShowPublishCommand. That is the same command used by the "add screenshot" button
        // and the empty-state "choose my screenshot" button. Whichever of the three starts the
        // switch, the tab highlight follows, because it comes from the IsPublishSection binding
        // and not from the click.
        var myScreenshotsTabButton = new Button
        {
            Classes = { "EmeraldNav" },
            Content = LauncherUiText.LauncherMyScreenshots,
            [!Button.CommandProperty] = new Binding("ShowPublishCommand"),
            Padding = new Thickness(18, 0),
            Height = 36,
        };
        // BindClass adds "selected" while IsPublishSection is true and removes it when it is
        // false. The null third argument passes no anchor.
        myScreenshotsTabButton.BindClass("selected", new Binding("IsPublishSection"), null);

        // The tabs sit in row 2 of the root grid. Both action buttons share column 2 and bind
        // visibility to opposite values of IsPublishSection. Gallery mode shows "add
        // screenshot", which only switches to the local tab; local mode shows the folder button.
        var tabs = new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new Border
                {
                    // The tab strip sits in column 0 of the tabs grid, which uses the layout
                    // "Auto,*,Auto". Its 4 px padding and 4 px spacing leave an even 4 px gutter
                    // around and between the two 36 px tab buttons.
                    Background = SolidBrush(0x500A0D0C),
                    BorderBrush = SolidBrush(0x14FFFFFF),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(4),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children = { galleryTabButton, myScreenshotsTabButton }
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    [!Visual.IsVisibleProperty] = new Binding("!IsPublishSection"),
                    Classes = { "EmeraldPlay" },
                    Padding = new Thickness(16, 10),
                    CornerRadius = new CornerRadius(14),
                    [!Button.CommandProperty] = new Binding("ShowPublishCommand"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Path
                            {
                                // The path data draws a vertical stroke from (8,0) to (8,16) and a
                                // horizontal stroke from (0,8) to (16,8). The result is a plus
                                // sign centered in the 16×16 box. Its strokes are 1.8 px wide.
                                Data = Geometry.Parse("M8 0V16M0 8H16"),
                                Stroke = SolidBrush(0xFF04130B),
                                StrokeThickness = 1.8,
                                Width = 16,
                                Height = 16,
                            },
                            new TextBlock { Text = LauncherUiText.LauncherAddScreenshot },
                        }
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    [!Visual.IsVisibleProperty] = new Binding("IsPublishSection"),
                    Classes = { "EmeraldIcon" },
                    Padding = new Thickness(14, 10),
                    [!Button.CommandProperty] = new Binding("OpenScreenshotsFolderCommand"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            CreateIcon("/Assets/Images/Outline/folder.svg", 18),
                            new TextBlock
                            {
                                Text = LauncherUiText.LauncherScreenshotsFolder,
                                FontSize = 12,
                            },
                        }
                    },
                },
            }
        };

        // Stretch.Uniform scales the community screenshot to fit the preview cell while keeping
        // its aspect ratio. This can leave bands of the darker border background showing on two
        // sides.
        var selectedScreenshotImage = new Image
        {
            Stretch = Stretch.Uniform,
        };
        // The cache and decode-width settings are attached values on this same Image.
        // AsyncUrlImageLoader reads them alongside the Source binding set on the next lines.
        AsyncUrlImageLoader.SetUseCache(selectedScreenshotImage, true);
        // The value 1600 is passed as the decode width for this preview image only. Any other
        // images loaded through AsyncUrlImageLoader set their own value, if any.
        AsyncUrlImageLoader.SetDecodeWidth(selectedScreenshotImage, 1600);
        // The URL comes from the selected community item. While SelectedCommunity is null, the
        // path cannot resolve and no URL is supplied. The preview grid holding this image is
        // hidden in that state anyway, through HasSelectedCommunity.
        selectedScreenshotImage[!AsyncUrlImageLoader.SourceProperty] = new Binding("SelectedCommunity.ImageUrl");

        // The gallery and local views both occupy root row 4 and show on opposite values of
        // IsPublishSection, so only one is visible at a time. The main area stretches, followed
        // by a 20 px gap and a side panel fixed at 310 px.
        var galleryView = new Grid
        {
            [Grid.RowProperty] = 4,
            [!Visual.IsVisibleProperty] = new Binding("!IsPublishSection"),
            ColumnDefinitions = new ColumnDefinitions("*,20,310"),
            Children =
            {
                new Grid
                {
                    // In the rows "*,16,134", the preview panel takes all remaining height, a 16
                    // px gap follows, and the thumbnail strip is fixed at 134 px. Inside the
                    // strip, the caption sizes to its text, 8 px separate it from the scroller,
                    // and the scroller gets the rest.
                    RowDefinitions = new RowDefinitions("*,16,134"),
                    Children =
                    {
                        new Border
                        {
                            // ClipToBounds keeps the preview image and empty-state panel inside
                            // the rounded panel. The empty state and the preview grid are both
                            // placed in this one unrowed grid, so they overlap and rely on their
                            // opposite visibility bindings.
                            Classes = { "galleryPanel" },
                            ClipToBounds = true,
                            Child = new Grid
                            {
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // This empty state and the preview grid below share one
                                        // cell and bind to opposite values of
                                        // HasSelectedCommunity.
                                        [!Visual.IsVisibleProperty] = new Binding("!HasSelectedCommunity"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Spacing = 12,
                                        MaxWidth = 320,
                                        Margin = new Thickness(24),
                                        Children =
                                        {
                                            CreateIcon("/Assets/Images/Outline/gallery.svg", 36),
                                            new TextBlock
                                            {
                                                Classes = { "heading" },
                                                Text = LauncherUiText.LauncherNoPublishedScreenshotsYet,
                                                TextWrapping = TextWrapping.Wrap,
                                                TextAlignment = TextAlignment.Center,
                                            },
                                            new TextBlock
                                            {
                                                Classes = { "caption" },
                                                Text = LauncherUiText.LauncherPressF2InMinecraftToTakeA,
                                                TextWrapping = TextWrapping.Wrap,
                                                TextAlignment = TextAlignment.Center,
                                            },
                                            new Button
                                            {
                                                Classes = { "EmeraldPlay" },
                                                Content = LauncherUiText.LauncherChooseMyScreenshot,
                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                [!Button.CommandProperty] = new Binding("ShowPublishCommand"),
                                                Padding = new Thickness(18, 12),
                                            },
                                        }
                                    },
                                    new Grid
                                    {
                                        [!Visual.IsVisibleProperty] = new Binding("HasSelectedCommunity"),
                                        RowDefinitions = new RowDefinitions("*,Auto"),
                                        Children =
                                        {
                                            new Border
                                            {
                                                // The 0x90 alpha gives a darker backdrop behind the
                                                // image. Only the top corners are rounded, at 19 px,
                                                // because the caption bar sits directly under this
                                                // border in row 1.
                                                Background = SolidBrush(0x900A0D0C),
                                                ClipToBounds = true,
                                                CornerRadius = new CornerRadius(19, 19, 0, 0),
                                                Child = selectedScreenshotImage,
                                            },
                                            new Border
                                            {
                                                [Grid.RowProperty] = 1,
                                                Padding = new Thickness(20, 14),
                                                BorderBrush = SolidBrush(0x14FFFFFF),
                                                BorderThickness = new Thickness(0, 1, 0, 0),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The screenshot title wraps to at most two lines.
                                                            // Text beyond that is cut with an ellipsis, so the
                                                            // caption bar under the preview keeps a bounded
                                                            // height.
                                                            Classes = { "heading" },
                                                            [!TextBlock.TextProperty] = new Binding("SelectedCommunity.Title"),
                                                            MaxLines = 2,
                                                            TextWrapping = TextWrapping.Wrap,
                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                        },
                                                        new WrapPanel
                                                        {
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    // The 14 px right margin separates the author from
                                                                    // the date. In a WrapPanel, the date moves to the
                                                                    // next line when the panel is too narrow for both.
                                                                    // CreatedAt has no StringFormat, so it is shown as
                                                                    // the bound value's default text conversion.
                                                                    Classes = { "caption" },
                                                                    [!TextBlock.TextProperty] = new Binding("SelectedCommunity.AuthorName"),
                                                                    Margin = new Thickness(0, 0, 14, 0),
                                                                },
                                                                new TextBlock
                                                                {
                                                                    Classes = { "caption" },
                                                                    [!TextBlock.TextProperty] = new Binding("SelectedCommunity.CreatedAt"),
                                                                },
                                                            }
                                                        },
                                                        new TextBlock
                                                        {
                                                            Foreground = SolidBrush(0xFFCAD5CE),
                                                            FontSize = 13,
                                                            MaxLines = 2,
                                                            TextWrapping = TextWrapping.Wrap,
                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                            [!TextBlock.TextProperty] = new Binding("SelectedCommunity.Description"),
                                                            [!ToolTip.TipProperty] = new Binding("SelectedCommunity.Description"),
                                                        },
                                                    }
                                                },
                                            },
                                        }
                                    },
                                }
                            },
                        },
                        new Grid
                        {
                            [Grid.RowProperty] = 2,
                            RowDefinitions = new RowDefinitions("Auto,8,*"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The label is built from the collection's Count through a
                                    // literal format string. For example, 7 items produce "Галерея
                                    // игроков · 7". The scroller under it allows only horizontal
                                    // scrolling, so the cards must fit the strip's height and
                                    // scroll sideways. The items panel and card template come from
                                    // the CreateGalleryItemsPanel and CreateGalleryScreenshotCard
                                    // factories.
                                    Classes = { "caption" },
                                    [!TextBlock.TextProperty] = new Binding("CommunityScreenshots.Count")
                                    {
                                        StringFormat = "Галерея игроков · {0}",
                                    },
                                },
                                new ScrollViewer
                                {
                                    [Grid.RowProperty] = 2,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("CommunityScreenshots"),
                                        ItemsPanel = new FuncTemplate<Panel?>(CreateGalleryItemsPanel),
                                        ItemTemplate = new FuncDataTemplate<LauncherScreenshotInfo>(CreateGalleryScreenshotCard),
                                    },
                                },
                            }
                        },
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "galleryPanel" },
                    Padding = new Thickness(18),
                    Child = new Grid
                    {
                        Children =
                        {
                            new StackPanel
                            {
                                // This placeholder pairs with the comments grid below through
                                // opposite HasSelectedCommunity values. In that grid, the header,
                                // list and composer sit in rows 0, 2 and 4 with 16 px gaps, and
                                // the list takes whatever height is left.
                                [!Visual.IsVisibleProperty] = new Binding("!HasSelectedCommunity"),
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // This placeholder heading repeats the same Comments text
                                        // as the live header below it. The column title therefore
                                        // stays in place when a screenshot is selected and the
                                        // grid swaps in.
                                        Classes = { "heading" },
                                        Text = LauncherUiText.LauncherComments,
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        Text = LauncherUiText.LauncherChooseAScreenshotToViewComments,
                                        TextWrapping = TextWrapping.Wrap,
                                    },
                                }
                            },
                            new Grid
                            {
                                [!Visual.IsVisibleProperty] = new Binding("HasSelectedCommunity"),
                                RowDefinitions = new RowDefinitions("Auto,16,*,16,Auto"),
                                Children =
                                {
                                    new Grid
                                    {
                                        // In the columns "*,Auto", the heading stretches and the
                                        // count badge sizes to its number at the right edge. The
                                        // badge shows Comments.Count as a raw number with no
                                        // format.
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // This heading is the header row (row 0) of the
                                                // comments grid. The list sits in row 2 and the
                                                // composer in row 4.
                                                Classes = { "heading" },
                                                Text = LauncherUiText.LauncherComments,
                                            },
                                            new Border
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Background = SolidBrush(0x144ADE9C),
                                                CornerRadius = new CornerRadius(9),
                                                Padding = new Thickness(8, 3),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("Comments.Count"),
                                                    Foreground = SolidBrush(0xFF73EAB0),
                                                    FontSize = 12,
                                                },
                                            },
                                        }
                                    },
                                    new Grid
                                    {
                                        [Grid.RowProperty] = 2,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // The empty-state caption and the comment list share
                                                // one cell in row 2. Only the caption's visibility
                                                // is bound, to "!HasComments". The ScrollViewer
                                                // stays visible at all times and just renders
                                                // whatever Comments holds, with each entry built by
                                                // CreateCommentItem.
                                                [!Visual.IsVisibleProperty] = new Binding("!HasComments"),
                                                Classes = { "caption" },
                                                Text = LauncherUiText.LauncherNoCommentsYetBeTheFirstTo,
                                                TextWrapping = TextWrapping.Wrap,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                TextAlignment = TextAlignment.Center,
                                                Margin = new Thickness(16),
                                            },
                                            new ScrollViewer
                                            {
                                                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                Content = new ItemsControl
                                                {
                                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Comments"),
                                                    ItemTemplate = new FuncDataTemplate<LauncherScreenshotCommentInfo>(CreateCommentItem),
                                                },
                                            },
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.RowProperty] = 4,
                                        Spacing = 10,
                                        Children =
                                        {
                                            new TextBox
                                            {
                                                // MaxLength caps typed or pasted input at 1200
                                                // characters. The box grows with its text from 78 px
                                                // up to 112 px and scrolls beyond that. Sending is
                                                // enabled only through CanComment.
                                                Classes = { "FormBox" },
                                                Watermark = "Написать комментарий…",
                                                MaxLength = 1200,
                                                AcceptsReturn = true,
                                                TextWrapping = TextWrapping.Wrap,
                                                MinHeight = 78,
                                                MaxHeight = 112,
                                                [!TextBox.TextProperty] = new Binding("CommentBody"),
                                            },
                                            new Button
                                            {
                                                Classes = { "EmeraldPlay" },
                                                Content = LauncherUiText.LauncherSend,
                                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                                Padding = new Thickness(12),
                                                [!Button.CommandProperty] = new Binding("AddCommentCommand"),
                                                [!InputElement.IsEnabledProperty] = new Binding("CanComment"),
                                            },
                                        }
                                    },
                                }
                            },
                        }
                    },
                },
            }
        };

        // The local preview is visible only while HasSelectedLocal is true. It shares its grid
        // cell with the "take a screenshot first" panel, which uses the opposite binding. The file
        // path is handed to LocalImageLoader through its attached Source property rather than
        // through Image.Source.
        var selectedLocalImage = new Image
        {
            [!Visual.IsVisibleProperty] = new Binding("HasSelectedLocal"),
            Stretch = Stretch.Uniform,
            [!LocalImageLoader.SourceProperty] = new Binding("SelectedLocal.FilePath"),
        };

        // The local view copies the gallery view's "*,20,310" columns and its placement in root
        // row 4. Switching tabs therefore keeps the preview, thumbnail strip and 310 px side panel
        // in the same places on screen.
        var localView = new Grid
        {
            [Grid.RowProperty] = 4,
            [!Visual.IsVisibleProperty] = new Binding("IsPublishSection"),
            ColumnDefinitions = new ColumnDefinitions("*,20,310"),
            Children =
            {
                new Grid
                {
                    // Uses the same rows as the gallery view: the preview stretches, a 16 px gap
                    // follows, and the thumbnail strip is fixed at 134 px.
                    RowDefinitions = new RowDefinitions("*,16,134"),
                    Children =
                    {
                        new Border
                        {
                            // Unlike the gallery preview, this panel has no outer visibility
                            // toggle. The image area and the info bar below it always show in
                            // local mode. Only the image and its empty state swap inside row 0.
                            Classes = { "galleryPanel" },
                            ClipToBounds = true,
                            Child = new Grid
                            {
                                RowDefinitions = new RowDefinitions("*,Auto"),
                                Children =
                                {
                                    new Border
                                    {
                                        // The top corners use a 19 px radius, matching the 20 px
                                        // panel radius less its 1 px border. ClipToBounds keeps
                                        // the uniformly scaled image within this backdrop.
                                        Background = SolidBrush(0x900A0D0C),
                                        CornerRadius = new CornerRadius(19, 19, 0, 0),
                                        ClipToBounds = true,
                                        Child = new Grid
                                        {
                                            Children =
                                            {
                                                selectedLocalImage,
                                                new StackPanel
                                                {
                                                    [!Visual.IsVisibleProperty] = new Binding("!HasSelectedLocal"),
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Spacing = 12,
                                                    Margin = new Thickness(24),
                                                    MaxWidth = 320,
                                                    Children =
                                                    {
                                                        CreateIcon("/Assets/Images/Outline/gallery.svg", 36),
                                                        new TextBlock
                                                        {
                                                            Classes = { "heading" },
                                                            Text = LauncherUiText.LauncherTakeAScreenshotFirst,
                                                            TextAlignment = TextAlignment.Center,
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes = { "caption" },
                                                            Text = LauncherUiText.LauncherPressF2InGameAndRefreshThis,
                                                            TextWrapping = TextWrapping.Wrap,
                                                            TextAlignment = TextAlignment.Center,
                                                        },
                                                    }
                                                },
                                            }
                                        },
                                    },
                                    new Border
                                    {
                                        [Grid.RowProperty] = 1,
                                        BorderBrush = SolidBrush(0x14FFFFFF),
                                        BorderThickness = new Thickness(0, 1, 0, 0),
                                        Padding = new Thickness(20, 14),
                                        Child = new StackPanel
                                        {
                                            Spacing = 5,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // FallbackValue is used when the path cannot be
                                                    // resolved, such as when SelectedLocal is
                                                    // null. The heading then reads "Локальные скриншоты"
                                                    // instead of staying blank.
                                                    Foreground = SolidBrush(0xFFF4F7F5),
                                                    FontWeight = FontWeight.SemiBold,
                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                    [!TextBlock.TextProperty] = new Binding("SelectedLocal.FileName")
                                                    {
                                                        FallbackValue = "Локальные скриншоты",
                                                    },
                                                },
                                                new WrapPanel
                                                {
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The size and creation date are bound as the view
                                                            // model supplies them, with no StringFormat. As with
                                                            // the community caption, the 14 px right margin
                                                            // separates the two, and the date wraps below when
                                                            // space runs out.
                                                            Classes = { "caption" },
                                                            [!TextBlock.TextProperty] = new Binding("SelectedLocal.SizeDisplay"),
                                                            Margin = new Thickness(0, 0, 14, 0),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes = { "caption" },
                                                            [!TextBlock.TextProperty] = new Binding("SelectedLocal.CreatedAtDisplay"),
                                                        },
                                                    }
                                                },
                                            }
                                        },
                                    },
                                }
                            },
                        },
                        new Grid
                        {
                            [Grid.RowProperty] = 2,
                            RowDefinitions = new RowDefinitions("Auto,8,*"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // This counter mirrors the gallery counter with its own
                                    // literal format. For example, 12 local files produce "На
                                    // компьютере · 12". The cards come from CreateLocalItemsPanel
                                    // and CreateLocalScreenshotCard, and they scroll only
                                    // horizontally within the 134 px strip.
                                    Classes = { "caption" },
                                    [!TextBlock.TextProperty] = new Binding("LocalScreenshots.Count")
                                    {
                                        StringFormat = "На компьютере · {0}",
                                    },
                                },
                                new ScrollViewer
                                {
                                    [Grid.RowProperty] = 2,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("LocalScreenshots"),
                                        ItemsPanel = new FuncTemplate<Panel?>(CreateLocalItemsPanel),
                                        ItemTemplate = new FuncDataTemplate<LocalScreenshotItem>(CreateLocalScreenshotCard),
                                    },
                                },
                            }
                        },
                    }
                },
                new Border
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "galleryPanel" },
                    Padding = new Thickness(20),
                    Child = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = new StackPanel
                        {
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Each label's -5 bottom margin, against the panel's 12 px
                                    // spacing, leaves it 7 px above its box. The title label's 8
                                    // px top margin opens 20 px below the intro text, and the
                                    // description label's 2 px gives 14 px. The title is capped at
                                    // 120 characters and the description at 1000. Submitting is
                                    // enabled only through CanUpload.
                                    Classes = { "heading" },
                                    Text = LauncherUiText.LauncherPublishScreenshot,
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    Text = LauncherUiText.LauncherChooseAScreenshotBelowAndAddA,
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    Text = LauncherUiText.LauncherTitle,
                                    Margin = new Thickness(0, 8, 0, -5),
                                },
                                new TextBox
                                {
                                    Classes = { "FormBox" },
                                    Watermark = "Например, наш первый поезд",
                                    MaxLength = 120,
                                    [!TextBox.TextProperty] = new Binding("UploadTitle"),
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    Text = LauncherUiText.LauncherDescription,
                                    Margin = new Thickness(0, 2, 0, -5),
                                },
                                new TextBox
                                {
                                    Classes = { "FormBox" },
                                    Watermark = "Где снято и что на кадре",
                                    MaxLength = 1000,
                                    AcceptsReturn = true,
                                    TextWrapping = TextWrapping.Wrap,
                                    MinHeight = 90,
                                    MaxHeight = 140,
                                    [!TextBox.TextProperty] = new Binding("UploadDescription"),
                                },
                                new TextBlock
                                {
                                    Classes = { "caption" },
                                    FontSize = 11,
                                    Text = LauncherUiText.LauncherPngJpgOrWebpUpTo8,
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new Button
                                {
                                    Classes = { "EmeraldPlay" },
                                    Content = LauncherUiText.LauncherSubmitForReview,
                                    Padding = new Thickness(12),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    [!Button.CommandProperty] = new Binding("UploadCommand"),
                                    [!InputElement.IsEnabledProperty] = new Binding("CanUpload"),
                                },
                                new Border
                                {
                                    Height = 1,
                                    Background = SolidBrush(0x14FFFFFF),
                                    Margin = new Thickness(0, 8),
                                },
                                new TextBlock
                                {
                                    Classes = { "heading" },
                                    FontSize = 15,
                                    Text = LauncherUiText.LauncherMyPosts,
                                },
                                new TextBlock
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("!HasMyScreenshots"),
                                    Classes = { "caption" },
                                    Text = LauncherUiText.LauncherSubmittedScreenshotsAndTheirStatusesAppearHere,
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new ItemsControl
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("MyScreenshots"),
                                    ItemTemplate = new FuncDataTemplate<LauncherScreenshotInfo>(CreateMyPostItem),
                                },
                            }
                        },
                    },
                },
            }
        };

        // The status bar sits in root row 6 with the columns "Auto,10,*". While IsBusy is true,
        // the Auto column is 54 px wide for the progress bar, so the text starts at 64 px. When
        // IsBusy is false, the hidden bar takes no space, the column collapses to 0, and the text
        // starts 10 px in. The message is trimmed with an ellipsis and repeated in a tooltip so
        // the full text stays reachable.
        var statusBar = new Grid
        {
            [Grid.RowProperty] = 6,
            ColumnDefinitions = new ColumnDefinitions("Auto,10,*"),
            Children =
            {
                new ProgressBar
                {
                    // MinHeight is set to 0 because layout gives MinHeight priority over Height.
                    // Any larger minimum coming from a style would override the 3 px thickness.
                    // Indeterminate mode animates without a value, so no progress number is bound.
                    Width = 54,
                    Height = 3,
                    MinHeight = 0,
                    Foreground = SolidBrush(0xFF4ADE9C),
                    IsIndeterminate = true,
                    [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "caption" },
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                    [!ToolTip.TipProperty] = new Binding("StatusMessage"),
                },
            }
        };

        // The root grid's rows "Auto,20,Auto,20,*,14,Auto" put the header in row 0, the tabs in
        // row 2, both views in row 4 and the status bar in row 6. The gaps between them are 20, 20
        // and 14 px, and only row 4 stretches. Because the views share row 4, their
        // IsPublishSection bindings alone decide which one is shown. The outer border has no top
        // margin, so the card starts flush with whatever hosts this view.
        Content = new Border
        {
            Margin = new Thickness(16, 0, 16, 16),
            CornerRadius = new CornerRadius(26),
            Background = SolidBrush(0x0AFFFFFF),
            BorderBrush = SolidBrush(0x14FFFFFF),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = new Grid
            {
                Margin = new Thickness(28, 24),
                RowDefinitions = new RowDefinitions("Auto,20,Auto,20,*,14,Auto"),
                Children =
                {
                    header,
                    tabs,
                    galleryView,
                    localView,
                    statusBar,
                }
            },
        };
    }
}
