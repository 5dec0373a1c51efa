/*
 * Shows server profiles as a horizontally sliding carousel of cards and lets the user pick one.
 * The constructor builds one card per profile on the Stage canvas and starts a status request for
 * each card. LayoutCards places every card relative to a fractional centre, which is the current
 * index shifted by any live drag. Pointer, wheel, keyboard, dot and arrow input all end in Go,
 * which clamps the index, clears the drag, restores transitions and redraws. Choosing the current
 * card closes the window with its profile as the result, while Escape and the close button return
 * none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Gml.Dto.Profile;

namespace Gml.Launcher.Views;

public partial class ServerPickerWindow : Window
{
    private readonly List<ProfileReadDto> _profiles;
    private int _current;
    /// <summary>
    /// Null when no stage press is in progress; otherwise the press point in Stage coordinates.
    /// </summary>
    private Avalonia.Point? _press;
    private bool _dragging;
    /// <summary>
    /// Horizontal pixel distance from the press point, negative when dragging left.
    /// </summary>
    private double _dragX;
    /// <summary>
    /// Tick count of the last accepted wheel step, used to throttle wheel input to one step per 200
    /// ms.
    /// </summary>
    private long _lastWheel;

    public ServerPickerWindow() : this([], null) { }
    private readonly List<Components.ServerPickerCard> _cards = [];
    private int _pressedCard = -1;
    public ServerPickerWindow(IEnumerable<ProfileReadDto> profiles, string? selectedName)
    {
        InitializeComponent();
        _profiles = profiles.ToList();
        // FindIndex gives -1 when no name matches or the list is empty, so Max falls back to the
        // first card.
        _current = Math.Max(0, _profiles.FindIndex(profile => profile.Name == selectedName));
        for (var index = 0; index < _profiles.Count; index++)
        {
            // A per-iteration copy, so each Choose lambda keeps its own index.
            int captured = index;
            var card = new Components.ServerPickerCard { DataContext = _profiles[index], Width = 320, Height = 414, RenderTransformOrigin = new(.5,.5,Avalonia.RelativeUnit.Relative)};
            // Choose on a side card does nothing; a press there first goes through StageReleased
            // and only makes it current.
            card.Choose = () => { if (_current == captured) Close(_profiles[captured]); };
            _cards.Add(card); Stage.Children.Add(card);
            ShowLiveStatus(card, _profiles[index]);
        }
        EmptyState.IsVisible = _profiles.Count == 0;
        Stage.SizeChanged += (_, _) => LayoutCards();
        // Step and centring read Stage.Bounds, so layout is redone on open and whenever the stage
        // resizes.
        Opened += (_, _) => { LayoutCards(); UpdatePager(); SetAnimations(true); NextButton.Focus(); };
        KeyDown += PickerKeyDown;
    }

    /// <summary>
    /// Each card asks its own game server, so a slow server only delays its own line.
    /// </summary>
    private static async void ShowLiveStatus(Components.ServerPickerCard card, ProfileReadDto profile)
    {
        // Without a registered client manager the card keeps its initial status.
        if (Splat.Locator.Current.GetService(typeof(Gml.Client.Interfaces.IGmlClientManager)) is not Gml.Client.Interfaces.IGmlClientManager manager) return;
        var status = await manager.GetServerStatus(profile.Address);
        card.SetLiveStatus(status.IsOnline ? "Онлайн" : "Недоступен", $"{status.Online}/{status.Max}", status.IsOnline ? $"{status.PingMs} мс" : "—");
    }

    /// <summary>
    /// Spacing between card centres is 28% of the stage width, capped at 246: a 700-pixel stage
    /// gives 196.
    /// </summary>
    private double Step => Math.Min(246, Stage.Bounds.Width * .28);
    private void SetAnimations(bool enabled) => _cards.ForEach(card => card.Transitions = enabled ? [new Avalonia.Animation.TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(220) }, new Avalonia.Animation.DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180)}] : null);

    private void LayoutCards()
    {
        var step = Math.Max(1, Step);
        // Dragging 98 pixels left with step 196 from card 2 gives centre 2.5, halfway to card 3.
        var center = _current - _dragX / step;
        // Past either end the overshoot is scaled by 0.3 as resistance: centre -1 becomes -0.3.
        if (center < 0) center *= .3;
        if (center > _cards.Count - 1) center = _cards.Count - 1 + (center - (_cards.Count - 1)) * .3;
        for (var index = 0; index < _cards.Count; index++)
        {
            var card = _cards[index];
            var offset = index - center;
            var absolute = Math.Abs(offset);
            Canvas.SetLeft(card, (Stage.Bounds.Width - card.Width) / 2);
            Canvas.SetTop(card, Math.Max(4, (Stage.Bounds.Height - card.Height) / 2));
            // Each card is shifted by offset times step. Scale drops 0.12 per card down to 0.64 at
            // distance 3, and rotation is 2 degrees per card, clamped to ±6. Invariant culture
            // keeps the decimal point that Parse expects.
            card.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse($"translate({(offset * step).ToString(System.Globalization.CultureInfo.InvariantCulture)}px, 0px) scale({(1 - Math.Min(absolute, 3) * .12).ToString(System.Globalization.CultureInfo.InvariantCulture)}) rotate({Math.Clamp(offset*2, -6,6).ToString(System.Globalization.CultureInfo.InvariantCulture)}deg)");
            // Opacity is 1, 0.7 and 0.4 at distances 0, 1 and 2, and 0 from 3 on. Cards beyond 2.5
            // also stop taking input.
            card.Opacity = absolute < 3 ? Math.Max(0, 1 - absolute * .3) : 0;
            card.IsHitTestVisible = absolute < 2.5;
            card.ZIndex = 100 - (int)(absolute * 10);
            card.SetPositionState(index, index == _current, false);
        }
    }

    private void Go(int index)
    {
        // The inner Max keeps the upper bound at 0 for an empty list, so Clamp still gets min ≤
        // max.
        _current = Math.Clamp(index, 0, Math.Max(0, _profiles.Count - 1));
        // Transitions are turned back on because a drag turns them off.
        _dragX = 0; SetAnimations(true); LayoutCards(); UpdatePager();
    }

    private void UpdatePager()
    {
        Counter.Text = _profiles.Count == 0 ? "Нет серверов" : $"{_current + 1} / {_profiles.Count}";
        PreviousButton.IsEnabled = _current > 0; NextButton.IsEnabled = _current < _profiles.Count - 1;
        Dots.Children.Clear();
        // Bounded dot count: show a window of at most 7 around current
        var start = Math.Max(0, Math.Min(_current - 3, _profiles.Count - 7));
        // With 10 profiles and current 8, start is Min(5, 3) = 3, so dots 3 to 9 are shown.
        for (var index = start; index < Math.Min(_profiles.Count, start + 7); index++)
        {
            var i = index;
            var dot = new Button { Classes = { "EmeraldPlain" }, Width = index == _current ? 26 : 16, Height = 12, Padding = new(3),
                Content = new Border { Height = 6, CornerRadius = new(3), Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(index == _current ? "#4ADE9C" : "#46564C")) },
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            Avalonia.Automation.AutomationProperties.SetName(dot, "Сервер " + (index + 1) + ": " + _profiles[index].DisplayName);
            dot.Click += (_,_) => Go(i);
            Dots.Children.Add(dot);
        }
    }

    private void StagePressed(object? sender, PointerPressedEventArgs e)
    {
        // Left-button presses on or inside buttons are ignored. The card under the pointer is
        // recorded, or -1 if there is none. The pointer is captured so that move and release
        // events still reach the stage outside it.
        if (!e.GetCurrentPoint(Stage).Properties.IsLeftButtonPressed || e.Source is Button || e.Source is Avalonia.Visual visual && visual.GetVisualAncestors().OfType<Button>().Any()) return; _pressedCard = e.Source is Avalonia.Visual v ? _cards.IndexOf(v as Components.ServerPickerCard ?? v.GetVisualAncestors().OfType<Components.ServerPickerCard>().FirstOrDefault()!) : -1; _press = e.GetPosition(Stage); _dragging = false; e.Pointer.Capture(Stage);
    }

    private void StageMoved(object? sender, PointerEventArgs e)
    {
        if (_press is not { } start) return;
        _dragX = e.GetPosition(Stage).X - start.X;
        // Below 6 pixels a press still counts as a tap. Once dragging starts, transitions are
        // turned off so the cards follow the pointer without lag.
        if (Math.Abs(_dragX) > 6 && !_dragging) { _dragging = true; SetAnimations(false); }
        if (_dragging) LayoutCards();
    }

    private void StageReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_press is null) return;
        var wasDragging = _dragging; var drag = _dragX; _press = null; _dragging = false; e.Pointer.Capture(null);
        // A drag over 45 pixels moves one card, with a left drag going to the next card. A shorter
        // drag snaps back, and a tap selects the pressed card.
        if (wasDragging) Go(_current + (Math.Abs(drag) > 45 ? (drag < 0 ? 1 : -1) : 0));
        else Go(_pressedCard >= 0 ? _pressedCard : _current);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture cancels the drag without changing the selection.
    /// </summary>
    private void StageCaptureLost(object? sender, PointerCaptureLostEventArgs e) { _press = null; _dragging = false; _dragX = 0; LayoutCards(); }
    private void StageWheel(object? sender, PointerWheelEventArgs e)
    {
        // The larger axis wins and its sign is flipped, so a positive delta advances.
        var delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? -e.Delta.X : -e.Delta.Y; if (Math.Abs(delta) < .01) return;
        // The event is marked handled even when throttled, so wheel input inside the 200 ms window
        // is consumed without moving.
        e.Handled = true; if (Environment.TickCount64 - _lastWheel < 200) return; _lastWheel = Environment.TickCount64; Go(_current + (delta > 0 ? 1 : -1));
    }

    private void PickerKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left: Go(_current - 1); e.Handled = true;
                break;
            case Key.Right: Go(_current + 1); e.Handled = true;
                break;
            case Key.Home: Go(0); e.Handled = true;
                break;
            // With no profiles this passes -1, which Go clamps to 0.
            case Key.End: Go(_profiles.Count - 1); e.Handled = true;
                break;
            case Key.Escape: Close(); e.Handled = true;
                break;
        }
    }
    private void PreviousClicked(object? sender, RoutedEventArgs e) => Go(_current - 1);
    private void NextClicked(object? sender, RoutedEventArgs e) => Go(_current + 1);
    private void CloseClicked(object? sender, RoutedEventArgs e) => Close();
}
