/*
 * Records one process's received and sent byte totals as a BaseEvent stamped with the time the
 * caller supplies.
 */
using System;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Events;

public class NetworkTraceEvent : BaseEvent
{
    public string? ProcessName { get; }
    public int RecievedTotalInBytes { get; }
    public int SentTotalInBytes { get; }

    internal NetworkTraceEvent(int pid, int inBytes, int outBytes, DateTime time)
        : base("NetworkTraceEvent", "Network Trace Event", new Guid("a44e0ea9-0897-497f-a0d7-384b9df84cc3"))
    {
        // No process lookup is done here: pid 412 simply yields "Process_412".
        ProcessName = $"Process_{pid}";
        RecievedTotalInBytes = inBytes;
        SentTotalInBytes = outBytes;
        OccurrenceTime = time;
    }
}
