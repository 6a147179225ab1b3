/*
 * Wraps one TopOffender record from a sleep study as a BaseEvent with a fixed name, description
 * and GUID, stamped when it is created.
 */
using System;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Events;

public class SleepStudyTraceEvent : BaseEvent
{
    /// <summary>
    /// The property is get-only, but the offender it holds has public writable fields, so its
    /// contents can still change after construction.
    /// </summary>
    public TopOffender Offender { get; }

    internal SleepStudyTraceEvent(TopOffender offender) :
        base("SleepStudyTraceEvent", "SleepStudy Trace Event", new Guid("5562e8d0-5268-476b-baa7-f998da4356e4"))
    {
        // OccurrenceTime is the creation time in UTC, while Offender.EventTime keeps the time
        // passed in with the offender.
        OccurrenceTime = DateTime.UtcNow;
        Offender = offender;
    }

    // https://learn.microsoft.com/en-us/windows-hardware/test/weg/instrumenting-your-code-with-etw?tabs=c%2523#define-an-event-tracing-for-windows-provider
    public record TopOffender
    {
        /// <summary>
        /// TopOffender is a record, so two instances are equal when all six fields match, including
        /// Name and EventTime.
        /// </summary>
        public string Name;
        public DateTime EventTime;
        public int Type;
        public long ActiveTimeInHundredNs;
        public long SegmentDurationInUs;
        public long CsSessionId;

        public TopOffender(
            string name,
            DateTime eventTime,
            int type,
            long activeTimeInHundredNs,
            long segmentDurationInUs,
            long csSessionId
            )
        {
            Name = name;
            EventTime = eventTime;
            Type = type;
            ActiveTimeInHundredNs = activeTimeInHundredNs;
            SegmentDurationInUs = segmentDurationInUs;
            CsSessionId = csSessionId;
        }
    }
}
