/*
 * Watches modern standby cycles through a real-time ETW session and turns each completed cycle
 * into one ModernStandbyTraceEvent. Activate chooses a handler by OS build. From build 22000 on,
 * it listens to Kernel-Power events 506/507 plus SleepStudy events 8/9. Before that, it listens to
 * Kernel-Power 506, 507, 515 and 516. A background thread pumps the session. Each handler stores
 * its piece of the cycle in shared fields under _lock. Once both reasons and both scenario times
 * are set, PackAndDeliver computes the derived figures and delivers one event, and ResetAttributes
 * clears the fields for the next cycle. Deactivate and OnStop both tear the session down through
 * DisposeSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Plugins.SystemNotification.Providers;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Providers
{
    /// <summary>
    /// <para>
    /// Provider to enable ETW session to receive events from Microsoft Kernel Power about
    /// modern standby, used by SystemNotificationSupport plugin.
    /// </para>
    /// <br />
    /// <para>Ref 1: https://github.com/Microsoft/perfview/blob/master/src/PerfView/KernelAndClrEventPipeProviders.md </para>
    /// </summary>
    [DefaultProvider]
    internal class ModernStandbyTraceEventProvider : BaseEventNotificationProvider<ModernStandbyTraceEvent>
    {
        /// <summary>
        /// Serializes the handlers' updates to the per-cycle fields below; the completion check,
        /// the delivery and the reset all run under it, so no other event can change a field
        /// between delivery and reset.
        /// </summary>
        private object _lock = new object();
        private readonly IDtpLog _log = Shared.Log;

        /// <summary>
        /// Maps the numeric Reason payload of events 506/507 to readable text, for when the event
        /// gives no string form of the reason. Keys run from 0 to 54 without gaps; GetReason is the
        /// only reader.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> CsEnterExitReason = new Dictionary<int, string>
        {
            { 0, "Unknown" },
            { 1, "Power Button" },
            { 2, "Remote Connection" },
            { 3, "SC_MONITORPOWER" },
            { 4, "User Input" },
            { 5, "AC/DC Display Burst" },
            { 6, "User Display Burst" },
            { 7, "PoSetSystemState" },
            { 8, "SetThreadExecutionState" },
            { 9, "Full Wake" },
            { 10, "Session Unlock" },
            { 11, "Screen Off Request" },
            { 12, "Idle Timeout" },
            { 13, "Policy Change" },
            { 14, "Sleep Button" },
            { 15, "Lid" },
            { 16, "Battery Count Change" },
            { 17, "Grace Period" },
            { 18, "Graphics PnP Operation" },
            { 19, "Dynamic Partitioning" },
            { 20, "Sleep, Hibernate, or Shutdown" },
            { 21, "System Idle Timeout" },
            { 22, "Proximity Sensor" },
            { 23, "Thermal Standby" },
            { 24, "Resume PDC" },
            { 25, "Resume from Hibernate" },
            { 26, "Terminal Arrival/Departure" },
            { 27, "PDC Signal" },
            { 28, "AC/DC Display Burst Suppressed" },
            { 29, "Transition to System Sleep State S4/S5" },
            { 30, "Winrt" },
            { 31, "Input Keyboard" },
            { 32, "Input Mouse" },
            { 33, "Input Touchpad" },
            { 34, "Input Pen" },
            { 35, "Input Accelerometer" },
            { 36, "Input Hid Device" },
            { 37, "Input User Present" },
            { 38, "Input Session Switch" },
            { 39, "Input Initialization" },
            { 40, "PDC Signal: Windows Mobile Power Notification" },
            { 41, "PDC Signal: Windows Mobile Shell" },
            { 42, "PDC Signal: Hey Cortana" },
            { 43, "PDC Signal: Holographic Shell" },
            { 44, "PDC Signal: Windows Biometric Framework Fingerprint" },
            { 45, "Directed DRIPS: Device-S4" },
            { 46, "Monitor Dim" },
            { 47, "Builtin Panel" },
            { 48, "Display Required Undim" },
            { 49, "Battery Count Change Suppressed" },
            { 50, "Transition From Sleep" },
            { 51, "Terminal Initialization" },
            { 52, "PDC Signal: Sensor - Human Presence Detected" },
            { 53, "Battery PreCritical" },
            { 54, "Input Touch" },
        };

        /// <summary>
        /// Kernel-Power event IDs. 506 and 507 carry the enter and exit reasons of a standby
        /// session. 515 and 516 mark scenario start and stop, and Activate enables them only before
        /// build 22000.
        /// </summary>
        public const string KernelPower = "Microsoft-Windows-Kernel-Power";
        public const int CSEnterReasonEventID = 506;
        public const int CSExitReasonEventID = 507;
        public const int SpmScenarioStart = 515;
        public const int SpmScenarioStop = 516;

        /// <summary>
        /// From build 22000 on, the SleepStudy scenario start/stop events replace Kernel-Power
        /// 515/516 as the source of the scenario times.
        /// </summary>
        public const string SleepStudy = "Microsoft-Windows-SleepStudy";
        public const int ScenarioStartReason = 8;
        public const int ScenarioStopReason = 9;

        /// <summary>
        /// Payload field read by both reason parsers.
        /// </summary>
        private const string ReasonPayloadName = "Reason";

        /// <summary>
        /// Fallback text for a reason id that is not numeric or not in the table; it equals the
        /// text for key 0.
        /// </summary>
        private const string CsDefaultReason = "Unknown";

        /// <summary>
        /// First build number of Windows 11
        /// </summary>
        private const int FirstBuildVersionOfWin11 = 22000;

        /// <summary>
        /// Set by Activate and cleared by DisposeSession; null means no session is running, which
        /// makes DisposeSession return at once.
        /// </summary>
        private TraceEventSession _session = null;

        /// <summary>
        /// Per-cycle timestamps. default(DateTime) means "not yet received", and the completion
        /// check relies on that for both scenario times. _sessionStartTime is not part of that
        /// check.
        /// </summary>
        private DateTime _sessionStartTime;
        private DateTime _sessionStopTime;
        private DateTime _scenarioStartTime;
        private DateTime _scenarioStopTime;

        /// <summary>
        /// Durations taken from the exit event (507), converted from microseconds; zero until that
        /// event arrives.
        /// </summary>
        private TimeSpan _sleepDuration;
        private TimeSpan _screenOffDuration;
        private TimeSpan _dripsResidencyTime;
        private TimeSpan _hwDripsResidencyTime;

        /// <summary>
        /// Empty until the matching reason event arrives. The completion check treats an empty
        /// reason as missing.
        /// </summary>
        private string _enterReason = string.Empty;
        private string _exitReason = string.Empty;

        /// <summary>
        /// Battery capacity drop across the sleep, from event 507; zero when the capacity did not
        /// fall.
        /// </summary>
        private uint _energyChange;

        private long _scenarioInstanceIdV2;

        /// <summary>
        /// Parses the id and looks it up in the table. A non-numeric id, or one outside 0–54, gives
        /// "Unknown". For example, "15" gives "Lid" and "99" gives "Unknown".
        /// </summary>
        private string GetReason(string reasonId) => int.TryParse(reasonId, out int r) && CsEnterExitReason.TryGetValue(r, out var reason) ? reason : CsDefaultReason;

        /// <summary>
        /// Returns every per-cycle field to its initial value so the next cycle starts empty;
        /// called right after each delivery.
        /// </summary>
        private void ResetAttributes()
        {
            _sessionStartTime = default;
            _sessionStopTime = default;
            _scenarioStartTime = default;
            _scenarioStopTime = default;
            _sleepDuration = TimeSpan.Zero;
            _screenOffDuration = TimeSpan.Zero;
            _dripsResidencyTime = TimeSpan.Zero;
            _hwDripsResidencyTime = TimeSpan.Zero;
            _enterReason = string.Empty;
            _exitReason = string.Empty;
            _energyChange = 0;
            _scenarioInstanceIdV2 = 0;
        }

        /// <summary>
        /// Takes the reason as text from the event. If that is blank, it falls back to the raw
        /// numeric payload mapped through the table. It sets no timestamp: the pre-Windows 11
        /// handler records the session start itself after calling this.
        /// </summary>
        private void CsEnterReasonEventParser(TraceEvent data)
        {
            // A non-blank result here is used as is, without the table lookup.
            _enterReason = data.PayloadStringByName(ReasonPayloadName);

            if (string.IsNullOrWhiteSpace(_enterReason))
            {
                _enterReason = GetReason(data.PayloadByName(ReasonPayloadName).ToString());
            }

            _log.Debug($"Get CSEnterReason event, reason when entering => {_enterReason}, keyword => 0x{data.Keywords:X}");
        }

        /// <summary>
        /// Handles event 507. It records the exit time and reason, using the same fallback as the
        /// enter parser. It then records the sleep, screen-off and DRIPS durations, the energy drop
        /// and the scenario instance id. A missing or differently typed payload field reads as zero
        /// through GetPayloadOrDefaultByName.
        /// </summary>
        private void CsExitReasonEventParser(TraceEvent data)
        {
            // TimeSpan ticks are 100 ns, so one microsecond is 10 ticks. For example, 2,000,000 µs
            // becomes 20,000,000 ticks, which is 2 seconds.
            static TimeSpan UsToTimeSpan(long us) => new(us * 10);  // one us = 10 clock units

            // On both OS paths the exit event's own timestamp becomes the session stop time.
            _sessionStopTime = data.TimeStamp;
            _exitReason = data.PayloadStringByName(ReasonPayloadName);

            if (string.IsNullOrWhiteSpace(_exitReason))
            {
                _exitReason = GetReason(data.PayloadByName(ReasonPayloadName).ToString());
            }

            _log.Debug($"Get CSExitReason event, reason when exiting => {_exitReason}, keyword => 0x{data.Keywords:X}");

            _sleepDuration = UsToTimeSpan(data.GetPayloadOrDefaultByName<long>("SleepDurationInUs"));
            _screenOffDuration = UsToTimeSpan(data.GetPayloadOrDefaultByName<long>("ScreenOffDurationInUs"));
            _dripsResidencyTime = UsToTimeSpan(data.GetPayloadOrDefaultByName<long>("DripsResidencyInUs"));
            _hwDripsResidencyTime = UsToTimeSpan(data.GetPayloadOrDefaultByName<long>("HwDripsResidencyInUs"));

            // Read as int; a payload of any other type reads as 0 here.
            int eStart = data.GetPayloadOrDefaultByName<int>("SleepEnergyCapacityAtStart");
            int eEnd = data.GetPayloadOrDefaultByName<int>("SleepEnergyCapacityAtEnd");

            // Only a drop counts. Start 40,000 and end 39,500 give 500, while a rise or no change
            // gives 0, so the unsigned cast never receives a negative value.
            _energyChange = (uint)(eStart > eEnd ? eStart - eEnd : 0); // pack _energyChange as uint value here.
            // Read as long; like the other reads, it becomes 0 if the field is absent or typed
            // differently.
            _scenarioInstanceIdV2 = data.GetPayloadOrDefaultByName<long>("ScenarioInstanceIdV2");
        }

        /// <summary>
        /// Builds and delivers the event from the collected fields. The caller holds _lock, has
        /// checked that both reasons and both scenario times are set, and resets the fields
        /// afterward.
        /// </summary>
        private void PackAndDeliver()
        {
            _log.Debug($"PackAndDeliver - all modern standby events are ready.");
            _log.Trace($"\t _sessionStartTime => {_sessionStartTime}");
            _log.Trace($"\t _sessionStopTime => {_sessionStopTime}");
            _log.Trace($"\t _scenarioStartTime => {_scenarioStartTime}");
            _log.Trace($"\t _scenarioStopTime => {_scenarioStopTime}");
            _log.Trace($"\t _screenOffDuration => {_screenOffDuration.TotalSeconds}");
            _log.Trace($"\t _dripsResidencyTime => {_dripsResidencyTime.TotalSeconds}");
            _log.Trace($"\t _hwDripsResidencyTime => {_hwDripsResidencyTime.TotalSeconds}");

            // For a sleep under 10 minutes, the active time is the sleep duration itself.
            // Otherwise it is the scenario length minus the screen-off time. For example, a
            // 5-minute sleep gives 5 minutes, and a 2-hour scenario with 30 minutes of screen off
            // gives 90 minutes.
            TimeSpan activeTime = (_sleepDuration.TotalMinutes < 10) ? _sleepDuration : _scenarioStopTime.Subtract(_scenarioStartTime).Subtract(_screenOffDuration);

            uint dripsResidencyInPercentageTime = 0;
            uint hwDripsResidencyInPercentageTime = 0;
            uint aggregatedBatteryConsumptionRateMwh = 0;

            // Guards the divisions. A zero or negative active time, for example a scenario stop
            // earlier than its start, leaves all three figures at 0 and reports the time as zero.
            if (activeTime > TimeSpan.Zero)
            {
                // Residency as a whole percentage of active time, truncated by the cast: 45
                // minutes of DRIPS over 60 active minutes gives 75.
                dripsResidencyInPercentageTime = (uint)((100 * _dripsResidencyTime.TotalMilliseconds) / activeTime.TotalMilliseconds);
                hwDripsResidencyInPercentageTime = (uint)((100 * _hwDripsResidencyTime.TotalMilliseconds) / activeTime.TotalMilliseconds);
                // Scales the energy drop to a per-hour rate, since 3600 × 1000 is one hour in
                // milliseconds. For example, a drop of 500 over 30 minutes (1,800,000 ms) gives
                // 500 × 3,600,000 / 1,800,000 = 1000.
                aggregatedBatteryConsumptionRateMwh = (uint)Math.Round((_energyChange * 3600d * 1000d) / activeTime.TotalMilliseconds);
            }
            else
            {
                activeTime = TimeSpan.Zero;
            }

            // Session times are converted to UTC only here. The fields keep the form in which the
            // handlers captured them.
            var modernStandByEvent = new ModernStandbyTraceEvent(
                                            _sessionStartTime.ToUniversalTime(),
                                            _sessionStopTime.ToUniversalTime(),
                                            _enterReason,
                                            _exitReason,
                                            activeTime,
                                            dripsResidencyInPercentageTime,
                                            hwDripsResidencyInPercentageTime,
                                            _scenarioInstanceIdV2,
                                            aggregatedBatteryConsumptionRateMwh);

            _log.Debug($"ModernStandbyData got:\n{modernStandByEvent}");
            // Runs on the ETW processing thread while _lock is still held.
            DeliverEvent(modernStandByEvent);
        }

        /// <summary>
        /// <para>event parser for Microsoft-Windows-Kernel-Power provider, Windows 11. </para>
        /// <para>Ref: https://github.com/microsoft/PerfView/blob/master/src/PerfView/KernelAndClrEventPipeProviders.md#Kernel </para>
        /// <para>Ref: https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/sleep-study-guide </para>
        /// <para>Verbose=5 : get event ID 506 and 507 for modern standby CS_ENTER/CS_EXIT, get event ID 8 and 9 of Microsoft-Windows-SleepStudy provider </para>
        /// </summary>
        /// <param name="eventData"></param>
        private void OnTraceEventWindowsEleven(TraceEvent eventData)
        {
            // Events from any other provider are dropped before taking the lock.
            if ((eventData is null)
                || !(eventData.ProviderName.Equals(KernelPower) || eventData.ProviderName.Equals(SleepStudy)))
            {
                return;
            }

            // Events may arrive in any order. Each one fills its own fields, and whichever event
            // completes the set triggers delivery.
            lock (_lock)
            {
                // handle event 506
                #region CS_ENTER_REASON
                if ((int)eventData.ID == CSEnterReasonEventID && eventData.ProviderName.Equals(KernelPower))
                {
                    CsEnterReasonEventParser(eventData);
                }
                #endregion CS_ENTER_REASON

                // handle event 507
                #region CS_Exit_Reason
                else if ((int)eventData.ID == CSExitReasonEventID && eventData.ProviderName.Equals(KernelPower))
                {
                    CsExitReasonEventParser(eventData);
                }
                #endregion CS_Exit_Reason

                #region CS_SCENARIO_START
                else if ((eventData.ID == (TraceEventID)ScenarioStartReason) && eventData.ProviderName.Equals(SleepStudy))
                {
                    try
                    {
                        // CurrentSystemTime is a FILETIME, and FromFileTime turns it into local
                        // time. It sets both the session and the scenario start, because on this
                        // path event 506 records no time. An out-of-range value throws and is
                        // logged, and both fields keep their previous values.
                        _sessionStartTime = _scenarioStartTime = DateTime.FromFileTime(eventData.GetPayloadOrDefaultByName<long>("CurrentSystemTime"));
                        _log.Debug($"{nameof(OnTraceEventWindowsEleven)} - Get ScenarioStartTime event, Timestamp: {_sessionStartTime.ToLongDateString()}:{_sessionStartTime.ToLongTimeString()}");
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Error when parsing FileTime to DateTime").Debug(ex);
                    }
                }
                #endregion CS_SCENARIO_START

                #region CS_SCENARIO_STOP
                else if ((eventData.ID == (TraceEventID)ScenarioStopReason) && eventData.ProviderName.Equals(SleepStudy))
                {
                    // The scenario stop uses the event's timestamp, not a payload time.
                    _scenarioStopTime = eventData.TimeStamp;
                    _log.Debug($"{nameof(OnTraceEventWindowsEleven)} - Get ScenarioStopTime event, Timestamp: {_scenarioStopTime.ToLongDateString()}:{_scenarioStopTime.ToLongTimeString()}");
                }
                #endregion CS_SCENARIO_STOP

                // check if finished receiving events, if so pack data up and deliver
                if (!string.IsNullOrEmpty(_enterReason) && !string.IsNullOrEmpty(_exitReason) && _scenarioStartTime != default && _scenarioStopTime != default)
                {
                    PackAndDeliver();
                    ResetAttributes();
                }
            }
        }

        /// <summary>
        /// event parser for Microsoft-Windows-Kernel-Power provider before Windows 11
        /// </summary>
        /// <param name="eventData"></param>
        private void OnTraceEvent(TraceEvent eventData)
        {
            // Same flow as the Windows 11 handler, except that every piece comes from Kernel-Power
            // and the null/provider check runs inside the lock.
            lock (_lock)
            {
                if (eventData is null || !eventData.ProviderName.Equals(KernelPower))
                {
                    return;
                }

                // handle event 506
                #region CS_ENTER_REASON
                if ((int)eventData.ID == CSEnterReasonEventID && eventData.ProviderName.Equals(KernelPower))
                {
                    CsEnterReasonEventParser(eventData);

                    // Before Windows 11, the session start is the enter event's own timestamp.
                    _sessionStartTime = eventData.TimeStamp;
                }
                #endregion CS_ENTER_REASON

                // handle event 507
                #region CS_Exit_Reason
                else if ((int)eventData.ID == CSExitReasonEventID && eventData.ProviderName.Equals(KernelPower))
                {
                    CsExitReasonEventParser(eventData);
                }
                #endregion CS_Exit_Reason

                #region CS_SCENARIO_START
                else if ((int)eventData.ID == SpmScenarioStart && eventData.ProviderName.Equals(KernelPower))
                {
                    // Event 515 supplies the scenario start that the Windows 11 path takes from
                    // SleepStudy event 8.
                    _scenarioStartTime = eventData.TimeStamp;
                    _log.Debug("Get SpmScenarioStart event, Timestamp: " + _scenarioStartTime.ToLongDateString() + ":" + _scenarioStartTime.ToLongTimeString());
                }
                #endregion CS_SCENARIO_START

                #region CS_SCENARIO_STOP
                else if ((int)eventData.ID == SpmScenarioStop && eventData.ProviderName.Equals(KernelPower))
                {
                    // Event 516 likewise replaces SleepStudy event 9 for the scenario stop.
                    _scenarioStopTime = eventData.TimeStamp;
                    _log.Debug("Get SpmScenarioStop event, Timestamp: " + _scenarioStopTime.ToLongDateString() + ":" + _scenarioStopTime.ToLongTimeString());
                }
                #endregion CS_SCENARIO_STOP

                // check if finished receiving events, if so pack data up and deliver
                if (!string.IsNullOrEmpty(_enterReason) && !string.IsNullOrEmpty(_exitReason) && _scenarioStartTime != default && _scenarioStopTime != default)
                {
                    PackAndDeliver();
                    ResetAttributes();
                }
            }
        }

        /// <summary>
        /// Activate the provider. It will start ETW session to monitor modern standby
        /// </summary>
        public override void Activate()
        {
            void ConstructSession()
            {
                // A new session is created on each Activate under a fixed name.
                _session = new TraceEventSession("DtpMsbSession", TraceEventSessionOptions.Create);

                // Build 22000 or later selects the SleepStudy-based handler. DisposeSession
                // repeats this exact test to detach the matching handler, so the two must stay in
                // step.
                if (Environment.OSVersion.Version.Build >= FirstBuildVersionOfWin11)
                {
                    // All keywords at Verbose level, narrowed to the listed event IDs by the
                    // filter options.
                    _session.EnableProvider(KernelPower, TraceEventLevel.Verbose, ulong.MaxValue,
                        new() { EventIDsToEnable = new List<int>() { CSEnterReasonEventID, CSExitReasonEventID } });
                    _session.EnableProvider(SleepStudy, TraceEventLevel.Verbose, ulong.MaxValue,
                        new() { EventIDsToEnable = new List<int>() { ScenarioStartReason, ScenarioStopReason } });
                    // Dynamic.All raises every event the session receives, so the handlers filter
                    // by provider and ID themselves.
                    _session.Source.Dynamic.All += OnTraceEventWindowsEleven;
                }
                else
                {
                    _session.EnableProvider(KernelPower, TraceEventLevel.Verbose, ulong.MaxValue,
                        new() { EventIDsToEnable = new List<int>() { CSEnterReasonEventID, CSExitReasonEventID, SpmScenarioStart, SpmScenarioStop } });
                    _session.Source.Dynamic.All += OnTraceEvent;
                }

                // Source.Process blocks while the session runs, so it runs on a background thread
                // that does not keep the process alive. If it throws, the exception is logged, the
                // thread ends, and no further events are handled.
                Thread processThread = new(() =>
                {
                    try
                    {
                        _session.Source.Process();
                    }
                    catch (Exception e)
                    {
                        _log.Error("exception in the process of ETW TraceEventSession").Debug(e);
                    }
                })
                {
                    IsBackground = true,
                    Name = "EtwSession_MSB"
                };
                processThread.Start();
            }

            ConstructSession();
        }

        /// <summary>
        /// Detaches the handler picked by the same build test as Activate, disables the providers,
        /// disposes the source and the session, and clears the field. A second call therefore
        /// returns at once; both Deactivate and OnStop route here.
        /// </summary>
        private void DisposeSession()
        {
            if (_session is null)
            {
                return;
            }

            if (Environment.OSVersion.Version.Build >= FirstBuildVersionOfWin11)
            {
                _session.Source.Dynamic.All -= OnTraceEventWindowsEleven;
                // SleepStudy is enabled only on the Windows 11 path, so it is disabled only there;
                // Kernel-Power is disabled on both paths below.
                _session.DisableProvider(SleepStudy);
            }
            else
            {
                _session.Source.Dynamic.All -= OnTraceEvent;
            }

            _session.DisableProvider(KernelPower);
            _session.Source.Dispose();
            _session.Dispose();
            _session = null;
        }

        /// <summary>
        /// Deactivate the provider. It will stop ETW session.
        /// </summary>
        public override void Deactivate()
        {
            DisposeSession();
        }

        /// <summary>
        /// dispose monitoring threads and free managed/un-managed resources
        /// </summary>
        public override void OnStop()
        {
            DisposeSession();
        }
    }
}
