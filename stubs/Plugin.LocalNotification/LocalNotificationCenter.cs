// Stand-in for the phone's local notification service (the Plugin.LocalNotification package, which the
// NuGet registry here does not serve). It schedules nothing on a device: it keeps the scheduled requests
// so that a caller can list them, and prints each one scheduled or cancelled.
using Microsoft.Maui.Hosting;

namespace Plugin.LocalNotification;

public class NotificationRequest
{
    public int NotificationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NotificationRequestSchedule Schedule { get; set; } = new();
}

public class NotificationRequestSchedule
{
    public DateTime? NotifyTime { get; set; }
}

public class LocalNotificationCenter
{
    private readonly List<NotificationRequest> _scheduled = new();

    public static LocalNotificationCenter Current { get; } = new();

    /// <summary>The scheduled requests, in order of their time.</summary>
    public IReadOnlyList<NotificationRequest> Scheduled
    {
        get { lock (_scheduled) return _scheduled.OrderBy(r => r.Schedule.NotifyTime).ToList(); }
    }

    /// <summary>Schedules a request; one with the same id replaces the earlier one, as on a phone.</summary>
    public void Show(NotificationRequest request)
    {
        lock (_scheduled)
        {
            _scheduled.RemoveAll(r => r.NotificationId == request.NotificationId);
            _scheduled.Add(request);
        }
        Console.WriteLine($"Notification {request.NotificationId} scheduled for {request.Schedule.NotifyTime:yyyy-MM-dd HH:mm}: {request.Title}");
    }

    public void CancelAll()
    {
        lock (_scheduled) _scheduled.Clear();
        Console.WriteLine("All notifications cancelled");
    }
}

public static class LocalNotificationExtensions
{
    public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder) => builder;
}
