/*
 * Main launcher window code-behind. It follows the view model's GameLaunched stream to hide itself
 * while a game runs and show itself again afterwards, and it tells the view model when the window
 * closes. While hidden, it shows a small borderless topmost window holding a verification card
 * that fades in, stays for a few seconds, then fades out. _clientVerificationWindow is shared
 * between the stream handler, OnClosed and the popup's own async timeline, which checks it to
 * learn whether its window is still current. The remaining handlers give the undecorated window
 * its own dragging, maximize, minimize and close behaviour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using ReactiveUI;
using Gml.Launcher.ViewModels;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Gml.Launcher.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    /// <summary>
    /// Subscription to the current view model's GameLaunched stream. It is replaced whenever the
    /// DataContext changes and disposed on close, so at most one view model drives the window at a
    /// time.
    /// </summary>
    private IDisposable? _gameLaunchedSubscription;
    /// <summary>
    /// The verification popup now on screen, or null. It also serves as an ownership token:
    /// ShowClientVerificationWindow only runs its fade-out if this field still refers to the window
    /// it created.
    /// </summary>
    private Window? _clientVerificationWindow;

    public MainWindow()
    {
        this.WhenActivated(_ => { });
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Drop the old subscription before attaching a new one, so a view model that is no longer
        // the DataContext cannot keep hiding or showing this window.
        _gameLaunchedSubscription?.Dispose();
        _gameLaunchedSubscription = null;

        if (DataContext is MainWindowViewModel vm)
        {
            // GameLaunched may emit from any thread, so each value is marshalled onto the UI
            // thread with a synchronous Invoke before windows are touched.
            _gameLaunchedSubscription = vm.GameLaunched.Subscribe(isActive =>
                Dispatcher.UIThread.Invoke(() =>
                    {
                        if (isActive)
                        {
                            Hide();
                            ShowClientVerificationWindow();
                        }
                        else
                        {
                            // Clearing the field here makes a still-running
                            // ShowClientVerificationWindow skip its fade-out and close, because
                            // its reference check then fails.
                            _clientVerificationWindow?.Close();
                            _clientVerificationWindow = null;
                            Show();
                        }
                    }
                ));
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The subscription is disposed first so no later GameLaunched value can show this window
        // or open a new popup while it is closing. Only then is the popup closed and the view
        // model notified.
        _gameLaunchedSubscription?.Dispose();
        _gameLaunchedSubscription = null;
        _clientVerificationWindow?.Close();
        _clientVerificationWindow = null;
        SendCloseEvent();
        base.OnClosed(e);
    }

    /// <summary>
    /// Shared by OnClosed and the WindowClosed handler. It pushes false into the view model's
    /// OnClosed subject, and does nothing if the DataContext is not a MainWindowViewModel.
    /// </summary>
    private void SendCloseEvent()
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.OnClosed.OnNext(false);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only presses that start on a Rectangle begin a window drag. Presses on other elements
        // are left alone here.
        if (e.Source is Rectangle)
        {
            BeginMoveDrag(e);
        }
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        SendCloseEvent();
    }

    /// <summary>
    /// async void, so callers cannot await it and it runs on the UI thread. Any earlier popup is
    /// closed first. Its own timeline then sees the field overwritten at the assignment below and
    /// skips its fade-out.
    /// </summary>
    private async void ShowClientVerificationWindow()
    {
        _clientVerificationWindow?.Close();

        // The transforms are kept as locals so the animation can change them in place. Opacity 0
        // keeps the card invisible until the first animation frame overwrites these starting
        // values.
        var translation = new TranslateTransform(0, 18);
        var scale = new ScaleTransform(0.97, 0.97);
        var card = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#F20D1410")),
            BorderBrush = new SolidColorBrush(Color.Parse("#554D6B57")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(28, 24),
            Opacity = 0,
            RenderTransformOrigin = RelativePoint.Center,
            RenderTransform = new TransformGroup
            {
                Children =
                {
                    scale,
                    translation
                }
            },
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            new Border
                            {
                                Width = 42,
                                Height = 42,
                                CornerRadius = new CornerRadius(12),
                                Background = new SolidColorBrush(Color.Parse("#1B3123")),
                                BorderBrush = new SolidColorBrush(Color.Parse("#426F55")),
                                BorderThickness = new Thickness(1),
                                Child = new TextBlock
                                {
                                    Text = "TL",
                                    FontSize = 15,
                                    FontWeight = FontWeight.Bold,
                                    Foreground = new SolidColorBrush(Color.Parse("#A5F5C3")),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            },
                            new StackPanel
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "RENVIREN",
                                        FontSize = 14,
                                        FontWeight = FontWeight.Bold,
                                        LetterSpacing = 1.2,
                                        Foreground = Brushes.White
                                    },
                                    new TextBlock
                                    {
                                        Text = "ЗАЩИТА КЛИЕНТА",
                                        FontSize = 10,
                                        LetterSpacing = 1.4,
                                        Foreground = new SolidColorBrush(Color.Parse("#8FA597"))
                                    }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Проверка вашего клиента",
                                FontSize = 21,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Brushes.White
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Border
                                    {
                                        Width = 8,
                                        Height = 8,
                                        CornerRadius = new CornerRadius(4),
                                        Background = new SolidColorBrush(Color.Parse("#82DCA3")),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        Text = "Проверка сборки завершена",
                                        FontSize = 13,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = new SolidColorBrush(Color.Parse("#A5F5C3")),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            },
                            new TextBlock
                            {
                                Text = "Сверили файлы и список разрешённых модов. Запускаем Minecraft.",
                                FontSize = 12,
                                Foreground = new SolidColorBrush(Color.Parse("#B8C9BD")),
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    new Border
                    {
                        Child = new ProgressBar
                        {
                            IsIndeterminate = true,
                            Height = 5,
                            Foreground = new SolidColorBrush(Color.Parse("#82DCA3")),
                            Background = new SolidColorBrush(Color.Parse("#26372F")),
                            Margin = new Thickness(0, 20, 0, 0)
                        }
                    }
                }
            }
        };

        // Fixed-size, undecorated, transparent-backed window. It is kept out of the taskbar, is
        // not activated when shown so it does not take focus, and stays above other windows while
        // the main window is hidden.
        var window = new Window
        {
            Width = 520,
            Height = 236,
            CanResize = false,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = card
        };

        _clientVerificationWindow = window;
        window.Show();

        // Timeline: about 460 ms to fade in, a 4 s hold, then about 320 ms to fade out.
        await AnimateClientVerificationCard(card, translation, scale, true, TimeSpan.FromMilliseconds(460));
        await Task.Delay(TimeSpan.FromSeconds(4));

        // If GameLaunched(false) or a newer popup replaced or cleared the field during the wait,
        // this window was already closed elsewhere. Skipping here avoids closing or nulling a
        // newer popup.
        if (ReferenceEquals(_clientVerificationWindow, window))
        {
            await AnimateClientVerificationCard(card, translation, scale, false, TimeSpan.FromMilliseconds(320));
            window.Close();
            _clientVerificationWindow = null;
        }
    }

    /// <summary>
    /// Runs a frame loop of about 16 ms per step. Progress comes from elapsed wall time rather than
    /// frame count, so uneven delays do not stretch the total duration, and clamping guarantees the
    /// last frame lands exactly on the end values.
    /// </summary>
    private static async Task AnimateClientVerificationCard(
        Border card,
        TranslateTransform translation,
        ScaleTransform scale,
        bool entering,
        TimeSpan duration)
    {
        var startedAt = DateTime.UtcNow;

        while (true)
        {
            var progress = Math.Clamp((DateTime.UtcNow - startedAt).TotalMilliseconds / duration.TotalMilliseconds, 0, 1);
            // Entering uses cubic ease-out: at progress 0.5, eased = 1 - 0.5³ = 0.875. Leaving
            // uses smoothstep: at 0.5, eased = 0.25 × (3 - 1) = 0.5.
            var eased = entering
                ? 1 - Math.Pow(1 - progress, 3)
                : progress * progress * (3 - (2 * progress));

            card.Opacity = entering ? eased : 1 - eased;
            // Entering slides up from 16 px below to 0 (at eased 0.875 the offset is 2). Leaving
            // drifts up to -8 (at eased 0.5 the offset is -4).
            translation.Y = entering ? 16 * (1 - eased) : -8 * eased;

            // Scale grows from 0.97 to 1 on entry (0.99625 at eased 0.875) and shrinks from 1 to
            // 0.98 on exit (0.99 at eased 0.5).
            var value = entering ? 0.97 + (0.03 * eased) : 1 - (0.02 * eased);
            scale.ScaleX = value;
            scale.ScaleY = value;

            // The check comes after the values are applied, so the final frame at progress 1 is
            // always drawn before returning.
            if (progress >= 1)
            {
                return;
            }

            await Task.Delay(16);
        }
    }

    private void TitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button acts. Other buttons fall through without dragging or resizing.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A double-click toggles between maximized and normal, and returns early so it does not
        // also start a drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;

            return;
        }

        BeginMoveDrag(e);
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        // Closing this way leads to OnClosed, which disposes the subscription, closes any popup
        // and notifies the view model.
        Close();
    }
}
