namespace Torritix.TechHub.Plugins.SystemNotification.Events;

public class BiosEvent : BaseEvent
{
    /// <summary>
    /// The BIOS's own event codes, passed through as numbers.
    /// </summary>
    public enum EventType : ushort
    {
    }

    public EventType Type { get; }

    /// <summary>
    /// The event's bytes, starting with its type.
    /// </summary>
    public byte[] Data { get; }

    internal BiosEvent(EventType type, byte[] data)
        : base("BiosEvent", "BIOS Event", new Guid("c2f4a7d1-58e3-4b96-8f0a-7d3e1b9c6a25"))
    {
        Type = type;
        Data = data;
    }
}
