/*
 * An AC/DC power source notification, carrying the power condition, the Win32 message it was built
 * from and the raw setting bytes, and timed by that message rather than by when the object is
 * built.
 */
using Torritix.TechHub.Plugins.SystemNotification.Providers;

namespace Torritix.TechHub.Plugins.SystemNotification.Events;

public class AcDcPowerSourceEvent : BaseEvent
{
    public enum SystemPowerCondition
    {
        PoAc,
        PoDc
    }

    /// <summary>
    /// The registration argument: with RequestInitialStateEvent the current state is delivered at once.
    /// </summary>
    public class UserArgument
    {
        public bool RequestInitialStateEvent { get; set; }
    }

    public SystemPowerCondition PowerCondition { get; }
    public Win32MessageArgument Message { get; }
    public byte[] Data { get; }

    internal AcDcPowerSourceEvent(SystemPowerCondition powerCondition, Win32MessageArgument message, byte[] data)
        : base("AcDcPowerSourceEvent", "AC/DC Power Source Event", new Guid("3b0c9f5e-6d1a-4f0e-9a57-1c2e8d4b7a60"))
    {
        // The message's own time is used, unlike SystemForegroundEvent, which stamps the time of
        // construction.
        OccurrenceTime = message.Time;
        PowerCondition = powerCondition;
        Message = message;
        Data = data;
    }
}
