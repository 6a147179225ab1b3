using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using System.Runtime.CompilerServices;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

[DefaultProvider]
internal class BiosEventProvider : BaseEventNotificationProvider<BiosEvent>
{
    /// <summary>
    /// Stays null if Activate fails; Deactivate dereferences it without a check.
    /// </summary>
    private ManagementEventWatcher? _biosEventWatcher;
    protected readonly IDtpLog _log = Shared.Log;

    public override void Activate()
    {
        try
        {
            // use WMI to watch for BIOS events
            _biosEventWatcher = new ManagementEventWatcher(
                new ManagementScope(@"root\wmi"),
                new WqlEventQuery("SELECT * FROM BIOSEvent"));

            // subscribe bios event and start async watch
            _biosEventWatcher.EventArrived += BiosEventArrived;
            _biosEventWatcher.Start();
        }
        catch (Exception ex)
        {
            _log.Error($"failed to enable bios event watcher: {ex}");
        }
    }

    public override void Deactivate()
    {
        // unsubscribe bios event and stop async watch
        _biosEventWatcher!.EventArrived -= BiosEventArrived;
        _biosEventWatcher.Stop();
        _biosEventWatcher.Dispose();
        _biosEventWatcher = null;
    }

    private void BiosEventArrived(object sender, EventArrivedEventArgs e)
    {
        // Starts empty so the catch can log whatever bytes were read, even when parsing fails
        // partway through.
        List<byte> rawDataBytes = [];
        try
        {
            if (e.NewEvent["Data"] is not ManagementBaseObject dataProperty)
            {
                _log.Error("Unable to get Data property from BIOSEvent WMI class");
                return;
            }

            if (dataProperty["Bytes"] is not byte[] bytes)
            {
                _log.Error("Unable to get Bytes property from BIOSEvent WMI class");
                return;
            }

            rawDataBytes = bytes.ToList();
            HandleRawData(bytes);
        }
        catch (Exception ex)
        {
            _log
                .Error("Failed to parse BIOSEvent data")
                .Trace(ex, $"Raw data from BIOSEvent WMI class : [{string.Join(",", rawDataBytes)}]");
        }
    }

    // On some systems the raw data contain multiple BIOS events, this means that just casting will not suffice
    // Here we iterate the byte array for each event ( 2 + raw data length ) and parse them accordingly
    private void HandleRawData(byte[] rawDataBytes)
    {
        // All events found in one WMI notification share a single occurrence time.
        DateTime occurrenceTime = DateTime.UtcNow;
        ParseBiosEvents(rawDataBytes, occurrenceTime).ForEach(e => DeliverEvent(e));
    }

    // In order to ensure order, we are doing a non-standard recursion here to ensure we return the events in the right order
    // Usually recursions are done in to the order of base => child => grandchild, in other words our responses are usually 
    //": this Request => response for next request + this request". 
    // However, this function has a different behavior where when we generate the first event
    // inside ParseBiosEvents -- we generate the rest of the events (recursively) and then return 
    // ":  this Request + response for next requests" so we get the correct order.
    private List<BiosEvent> ParseBiosEvents(byte[] rawData, DateTime occurrenceTime)
    {
        // Fetch the number of raw data bytes
        var rawDataLength = BitConverter.ToUInt16(rawData, 0) * 2;
        // Fetch the next location where the 'EventId' information is located
        var nextEventIdLocation = rawDataLength + 2;

        // Return empty if there are no more events
        if (rawDataLength <= 0)
            return [];


        // The event type is the first UInt16 after the count, and the slice passed along includes
        // those type bytes. A count that runs past the end of the buffer throws, and the caller's
        // catch logs it.
        var biosEvents = new List<BiosEvent>
        {
            new ((BiosEvent.EventType)BitConverter.ToUInt16(rawData, 2), rawData[2..nextEventIdLocation]) { OccurrenceTime = occurrenceTime }
        };

        // Recurse to get the next events
        if (rawData[nextEventIdLocation..].Length != 0)
        {
            // A trailing buffer shorter than two bytes makes ToUInt16 throw in the recursive call,
            // so no events are delivered for the whole notification.
            biosEvents.AddRange(ParseBiosEvents(rawData[nextEventIdLocation..rawData.Length], occurrenceTime));
        }

        return biosEvents;
    }
}
