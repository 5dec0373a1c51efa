// Stand-in for GamerVII.Notification.Avalonia (not served here), with only the members the launcher calls.
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace GamerVII.Notification.Avalonia;

public sealed class NotificationMessage
{
    public required string Header { get; init; }
    public required string Message { get; init; }
    public string Accent { get; init; } = "#4ADE9C";
}

public class NotificationMessageManager
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

    // Bound by the container; only ever changed on the UI thread.
    public ObservableCollection<NotificationMessage> Messages { get; } = new();

    public void Queue(string header, string message, string accentColor = "#4ADE9C", TimeSpan? duration = null)
    {
        var item = new NotificationMessage { Header = header, Message = message, Accent = accentColor };
        OnUiThread(() =>
        {
            Messages.Add(item);
            DispatcherTimer.RunOnce(() => Dismiss(item), duration ?? DefaultDuration);
        });
    }

    // Safe to call twice (click, then the timer): Remove of a missing item is a no-op.
    public void Dismiss(NotificationMessage message) => OnUiThread(() => Messages.Remove(message));

    // Callers include background tasks (downloads, launch), and the collection feeds a control.
    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }
}
