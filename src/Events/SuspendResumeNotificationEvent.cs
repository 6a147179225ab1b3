/*
 * A suspend or resume notification: its kind plus the Win32 message it came from, with the
 * occurrence time copied from that message.
 */
using Torritix.TechHub.Plugins.SystemNotification.Providers;

namespace Torritix.TechHub.Plugins.SystemNotification.Events;

public class SuspendResumeNotificationEvent : BaseEvent
{
    public enum SuspendResumeType
    {
        Suspend,
        Resume
    }

    public SuspendResumeType Type { get; }
    public Win32MessageArgument Message { get; }

    internal SuspendResumeNotificationEvent(SuspendResumeType type, Win32MessageArgument message)
        : base("SuspendResumeNotificationEvent", "Suspend-Resume Notification Event", new Guid("8e5d2c14-a3b7-4f69-9c0e-2b6f4d8a1e73"))
    {
        // Two events built from one message therefore share their timestamp.
        OccurrenceTime = message.Time;
        Type = type;
        Message = message;
    }
}
