namespace Torritix.TechHub.Plugins.SystemNotification.Events;

public class SystemForegroundEvent : BaseEvent
{
    public nint WindowHandle { get; }
    public DateTime EventTime { get; }

    internal SystemForegroundEvent(nint windowHandle, DateTime eventTime)
        : base("SystemForegroundEvent", "System Foreground Event", new Guid("f1a6e3b9-2c4d-4e87-b5a0-9d7c3e2f6b18"))
    {
        // OccurrenceTime is when this object was built in UTC, while EventTime keeps the time the
        // system gave for the change.
        OccurrenceTime = DateTime.UtcNow;
        WindowHandle = windowHandle;
        EventTime = eventTime;
    }
}
