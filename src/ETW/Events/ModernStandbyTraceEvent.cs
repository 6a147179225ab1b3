/*
 * Holds the figures for one modern standby session as a BaseEvent with a fixed name, description
 * and GUID. Every value is supplied by the caller and stored without being checked.
 */
namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Events;

using System;

public class ModernStandbyTraceEvent : BaseEvent
{
    public DateTime StartTime { get; }
    public DateTime StopTime { get; }
    public string EnterReason { get; }
    public string ExitReason { get; }
    /// <summary>
    /// Duration is stored as given and not computed from StartTime and StopTime, so nothing checks
    /// that the three agree.
    /// </summary>
    public TimeSpan Duration { get; }
    public uint SwDrips { get; }
    public uint HwDrips { get; }
    public long ScenarioInstanceIdV2 { get; }
    public uint EnergyChangeRate { get; }

    internal ModernStandbyTraceEvent(
        DateTime startTime,
        DateTime stopTime,
        string enterReason,
        string exitReason,
        TimeSpan duration,
        uint swDrips,
        uint hwDrips,
        long scenarioInstanceIdV2,
        uint energyChangeRate) : base("ModernStandbyTraceEvent", "Modern Standby Trace Event", new Guid("eb2fb717-2fb3-4695-b665-b5ee7d55e9d1"))
    {
        // OccurrenceTime records when this object was created in UTC, not when the session started
        // or stopped. The get-only properties make the event fixed once the constructor returns.
        OccurrenceTime = DateTime.UtcNow;
        this.StartTime = startTime;
        this.StopTime = stopTime;
        EnterReason = enterReason;
        ExitReason = exitReason;
        Duration = duration;
        SwDrips = swDrips;
        HwDrips = hwDrips;
        ScenarioInstanceIdV2 = scenarioInstanceIdV2;
        EnergyChangeRate = energyChangeRate;
    }
}
