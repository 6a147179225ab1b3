/*
 * Wraps one set of per-application energy readings, split by hardware component, as a BaseEvent
 * with a fixed name, description and GUID.
 */
namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Events;

using System;

public class EnergyEstimationTraceEvent : BaseEvent
{
    public string AppName;
    public DateTime EventTime;
    public ulong CpuEnergy;
    public ulong SocEnergy;
    public ulong DisplayEnergy;
    public ulong DiskEnergy;
    public ulong NetworkEnergy;
    public ulong MbbEnergy;

    /// <summary>
    /// The constructor is internal, so only this assembly can create these events. It copies each
    /// argument into the matching public field unchanged.
    /// </summary>
    internal EnergyEstimationTraceEvent(
            string appName,
            DateTime eventTime,
            ulong cpuEnergy,
            ulong socEnergy,
            ulong displayEnergy,
            ulong diskEnergy,
            ulong networkEnergy,
            ulong mbbEnergy) : base("EnergyEstimationTraceEvent", "Energy Estimation Engine (E3) Trace Event", new Guid("05864432-2355-40f4-8677-0eea5344a174"))
    {
        // OccurrenceTime is the UTC time this object was built. It is kept apart from EventTime,
        // which holds whatever time the caller passed in.
        OccurrenceTime = DateTime.UtcNow;
        AppName = appName;
        EventTime = eventTime;
        CpuEnergy = cpuEnergy;
        SocEnergy = socEnergy;
        DisplayEnergy = displayEnergy;
        DiskEnergy = diskEnergy;
        NetworkEnergy = networkEnergy;
        MbbEnergy = mbbEnergy;
    }
}
