/*
 * Listens on a real-time ETW session for one sleep study provider, turns each matching event's
 * payload into a SleepStudyTraceEvent and hands it to the base class delivery delegate. Activate
 * builds the session and starts a background thread that blocks in Source.Process. DisposeSession,
 * reached from Deactivate or OnStop, undoes these steps.
 */
using Torritix.TechHub.Plugins.SystemNotification.Providers;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using System;
using Torritix.TechHub.Sdk.Common.Utilities;
using static Torritix.TechHub.Plugins.SystemNotification.Providers.IEventNotificationProvider;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using System.Threading;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Providers;

[DefaultProvider]
internal class SleepStudyTraceEventProvider : BaseEventNotificationProvider<SleepStudyTraceEvent>
{
    public Guid PowerSleepStudyGuid = new Guid("30caae83-8eb3-4b59-b67e-e688f6f92e56");
    public const string PowerSleepStudy = "Microsoft.Windows.Power.SleepStudy";
    public const string PowerSleepStudyTargetEventName = "SleepStudyTopOffenders";

    readonly IDtpLog _log = Shared.Log;
    TraceEventSession? _session;

    void OnTraceEvent(TraceEvent eventData)
    {
        // Dynamic.All fires for every event the session decodes, so anything not matching both
        // this event name and this provider name is dropped.
        if (!(eventData.EventName == PowerSleepStudyTargetEventName && eventData.ProviderName == PowerSleepStudy))
        {
            return;
        }

        // Each field is read from the payload by name, while eventTime comes from the trace
        // record's own timestamp.
        var e = new SleepStudyTraceEvent(
            new SleepStudyTraceEvent.TopOffender(
                name: eventData.GetPayloadOrDefaultByName<string>("name"),
                eventTime: eventData.TimeStamp,
                type: eventData.GetPayloadOrDefaultByName<int>("type"),
                activeTimeInHundredNs: eventData.GetPayloadOrDefaultByName<long>("activeTimeInHundredNs"),
                segmentDurationInUs: eventData.GetPayloadOrDefaultByName<long>("segmentDurationInUs"),
                csSessionId: eventData.GetPayloadOrDefaultByName<long>("csSessionId")));

        _log.Debug($"TopOffender got:\n{e}");

        // With no user id given, DeliverEvent passes Guid.Empty to the delegate.
        DeliverEvent(e);
    }

    public override void Activate()
    {
        void ConstructSession()
        {
            // With the Create option, TraceEvent replaces any existing session of the same name
            // instead of failing.
            _session = new TraceEventSession(
                sessionName: "DtpSleepStudySession",
                options: TraceEventSessionOptions.Create);

            _session.EnableProvider(PowerSleepStudyGuid, TraceEventLevel.Verbose);

            _session.Source.Dynamic.All += OnTraceEvent;

            // Process blocks until the session is stopped, so it runs on its own thread to let
            // Activate return. Marking the thread as background keeps it from holding the process
            // open.
            new Thread(new ThreadStart(() =>
            {
                try
                {
                    _session.Source.Process();
                }
                catch (Exception e)
                {
                    // Any exception is logged and ends the thread, after which no more events
                    // arrive.
                    _log.Error($"exception in the process of ETW TraceEventSession").Debug(e);
                }
            }))
            { IsBackground = true, Name = "EtwSession_SleepStudy" }.Start();
        }

        ConstructSession();
    }

    void DisposeSession()
    {
        if (_session is null)
            return;

        // The handler is detached before the source and session are disposed, so no callback
        // reaches OnTraceEvent while they are being torn down.
        _session.Source.Dynamic.All -= OnTraceEvent;
        _session.DisableProvider(PowerSleepStudyGuid);
        _session.Source.Dispose();
        _session.Dispose();
        // Setting _session to null makes a second call, such as OnStop after Deactivate, return
        // early.
        _session = null;
    }

    public override void Deactivate()
    {
        DisposeSession();
    }

    public override void OnStop()
    {
        DisposeSession();
    }
}
