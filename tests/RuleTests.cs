/*
 * Tests the plug-in's rules by having the SystemSide stubs play the system's part (power settings,
 * power broadcasts, Kernel-Power and SleepStudy trace events, foreground changes, device interface
 * changes) and reading what the listeners pass on through Received. Every test uses the one
 * plug-in from the shared fixture, and listeners are disposed at the end of each test. Because
 * parallel runs are turned off, one test's stub input never reaches another test's listeners.
 * StandbyCycle and WriteTopOffender build the trace sequences that the standby and SleepStudy
 * checks feed in.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using PInvoke;
using Stubs;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Plugins.SystemNotification.Providers;
using static SystemNotification.Tests.JobTests;
using static Torritix.TechHub.Plugins.SystemNotification.Events.AcDcPowerSourceEvent;

namespace SystemNotification.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
[Collection(PluginCollection.Name)]
public class RuleTests(PluginFixture fixture)
{
    /// <summary>
    /// A second power setting. Its change must not show up as an AC/DC event.
    /// </summary>
    static readonly Guid LidState = new("ba3e0f4d-b817-4094-a2d1-d56379e6a0f3");
    /// <summary>
    /// How long the cache test waits on its own signals. Received uses the same limit.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    readonly SystemNotificationSupport _plugin = fixture.Plugin;

    /// <summary>
    /// The cast drops any fractional microsecond. For example, 20 minutes becomes 1,200,000,000.
    /// </summary>
    static long Us(TimeSpan span) => (long)span.TotalMicroseconds;

    /// <summary>
    /// Kernel-Power 506, 515, 507 and 516 of one standby session (516 before 507 when exitLast), and the event they make.
    /// </summary>
    internal static ModernStandbyTraceEvent StandbyCycle(DateTime start, TimeSpan sleep, TimeSpan screenOff, TimeSpan scenario,
        int capacityAtStart, int capacityAtEnd, Received<ModernStandbyTraceEvent> received, bool exitLast = false)
    {
        // 516 is stamped at start plus the scenario span, so the session's end comes from the
        // scenario and not from the sleep length.
        void Stop() => SystemSide.WriteTraceEvent(KernelPower, Guid.Empty, 516, "", start + scenario, new Dictionary<string, object>());
        SystemSide.WriteTraceEvent(KernelPower, Guid.Empty, 506, "", start, new Dictionary<string, object> { ["Reason"] = "Lid" });
        SystemSide.WriteTraceEvent(KernelPower, Guid.Empty, 515, "", start, new Dictionary<string, object>());
        // With exitLast, 516 comes before 507, so the resulting event still has to carry the 507
        // data that arrives last.
        if (exitLast)
            Stop();
        // DRIPS residencies are fixed at 3 and 1.5 minutes, and only the durations and capacities
        // vary by call.
        SystemSide.WriteTraceEvent(KernelPower, Guid.Empty, 507, "", start + sleep, new Dictionary<string, object>
        {
            ["Reason"] = "PowerButton",
            ["SleepDurationInUs"] = Us(sleep),
            ["ScreenOffDurationInUs"] = Us(screenOff),
            ["DripsResidencyInUs"] = Us(TimeSpan.FromMinutes(3)),
            ["HwDripsResidencyInUs"] = Us(TimeSpan.FromMinutes(1.5)),
            ["SleepEnergyCapacityAtStart"] = capacityAtStart,
            ["SleepEnergyCapacityAtEnd"] = capacityAtEnd,
            ["ScenarioInstanceIdV2"] = 42L,
        });
        if (!exitLast)
            Stop();
        // Blocks for up to five seconds and throws a TimeoutException if the session produced no
        // event.
        return received.Next();
    }

    /// <summary>
    /// Each call writes SleepStudy event 1 with 5 seconds of activity (50,000,000
    /// hundred-nanosecond units) in a 600-second segment. Only the event name, process name and
    /// time differ.
    /// </summary>
    internal static void WriteTopOffender(string eventName, string name, DateTime time) =>
        SystemSide.WriteTraceEvent(SleepStudy, SleepStudyGuid, 1, eventName, time, new Dictionary<string, object>
        {
            ["name"] = name,
            ["type"] = 2,
            ["activeTimeInHundredNs"] = 50_000_000L,
            ["segmentDurationInUs"] = 600_000_000L,
            ["csSessionId"] = 7L,
        });

    [Fact]
    public void AcDc_InitialStateOnlyWhenAsked_OnlyValidSourceChanges()
    {
        // State byte 0 is set before any listener exists. The first listener still receives PoAc
        // for it.
        SystemSide.SetPowerSetting(AcDcPowerSource, [0]);
        using var first = new Received<AcDcPowerSourceEvent>(_plugin);
        Assert.Equal(SystemPowerCondition.PoAc, first.Next().PowerCondition);

        // Only the listener that passes RequestInitialStateEvent gets the current state now. The
        // next event notAsking sees is the change at 126.
        using var asking = new Received<AcDcPowerSourceEvent>(_plugin, new UserArgument { RequestInitialStateEvent = true });
        using var notAsking = new Received<AcDcPowerSourceEvent>(_plugin);
        Assert.Equal(SystemPowerCondition.PoAc, asking.Next().PowerCondition);

        // Neither a state byte of 2 nor another power setting's change is an event.
        Win32EventCore.Instance.RegisterPowerSettingNotification(LidState);
        SystemSide.SetPowerSetting(AcDcPowerSource, [2]);
        SystemSide.SetPowerSetting(LidState, [1]);
        Win32EventCore.Instance.DeregisterPowerSettingNotification(LidState);
        SystemSide.SetPowerSetting(AcDcPowerSource, [1]);

        // PoDc being next proves that byte 2 and the lid change produced nothing in between.
        Assert.Equal(SystemPowerCondition.PoDc, first.Next().PowerCondition);
        Assert.Equal(SystemPowerCondition.PoDc, notAsking.Next().PowerCondition);
    }

    [Fact]
    public void Registration_WithoutProviderOrWithWrongArgument_Throws()
    {
        // No provider argument is given for this trace event, and "wrong" is not a UserArgument.
        // Both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => _plugin.GetEventListener<EnergyEstimationTraceEvent>(_ => { }));
        Assert.Throws<ArgumentException>(() => _plugin.GetEventListener<AcDcPowerSourceEvent>(_ => { }, "wrong"));
    }

    [Fact]
    public void SuspendResume_OtherPowerEventIsIgnored_AcDcDoesNotThrow()
    {
        using var acDc = new Received<AcDcPowerSourceEvent>(_plugin);
        using var received = new Received<SuspendResumeNotificationEvent>(_plugin);
        // Console.Error is captured so the test can check that the AC/DC listener logs no "threw"
        // while it sees a broadcast it does not handle.
        var standardError = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        try
        {
            // Power event 7 is not a suspend, so the first Next must return the suspend from the
            // following line.
            SystemSide.BroadcastPowerEvent(7);
            SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);
        }
        finally
        {
            // Restored in finally, so a failing broadcast cannot leave the writer redirected for
            // later tests.
            Console.SetError(standardError);
        }

        Assert.Equal(SuspendResumeNotificationEvent.SuspendResumeType.Suspend, received.Next().Type);
        Assert.DoesNotContain("threw", error.ToString());
    }

    [Fact]
    public void ModernStandby_LongSleepRisingCapacityAndZeroActiveTime()
    {
        using var received = new Received<ModernStandbyTraceEvent>(_plugin);
        // Fixed local times keep the trace timestamps the same on every run.
        var start = new DateTime(2026, 12, 3, 1, 0, 0, DateTimeKind.Local);

        // From 10 minutes of sleep on, active time is the scenario span less screen-off time.
        var longSleep = StandbyCycle(start, sleep: TimeSpan.FromMinutes(20), screenOff: TimeSpan.FromMinutes(15),
            scenario: TimeSpan.FromMinutes(60), capacityAtStart: 800, capacityAtEnd: 900, received);
        // The 60-minute scenario less 15 minutes of screen-off time gives 45.
        Assert.Equal(TimeSpan.FromMinutes(45), longSleep.Duration);
        // 3 and 1.5 minutes of the 45-minute duration, as whole percents rounded down (6.67 and
        // 3.33), give 6 and 3.
        Assert.Equal((6u, 3u), (longSleep.SwDrips, longSleep.HwDrips));
        // Capacity rose from 800 to 900, so the expected rate is 0.
        Assert.Equal(0u, longSleep.EnergyChangeRate);

        // Two hours later keeps this session apart from the first. Zero sleep is under the
        // 10-minute mark.
        var noActiveTime = StandbyCycle(start.AddHours(2), sleep: TimeSpan.Zero, screenOff: TimeSpan.Zero,
            scenario: TimeSpan.FromMinutes(1), capacityAtStart: 1000, capacityAtEnd: 900, received);
        Assert.Equal(TimeSpan.Zero, noActiveTime.Duration);
        Assert.Equal((0u, 0u, 0u), (noActiveTime.SwDrips, noActiveTime.HwDrips, noActiveTime.EnergyChangeRate));
    }

    [Fact]
    public void Bios_CountPastTheEndGivesNoEvent()
    {
        using var received = new Received<BiosEvent>(_plugin);

        // This first raise produces no event, so Next returns the type from the second raise.
        RaiseBiosEvent(0x05, 0x00, 0x01, 0x00);
        RaiseBiosEvent(0x01, 0x00, 0x30, 0x00);

        Assert.Equal((BiosEvent.EventType)0x30, received.Next().Type);
    }

    [Fact]
    public void SleepStudy_OtherEventNameIsIgnored()
    {
        using var received = new Received<SleepStudyTraceEvent>(_plugin);

        // Only the SleepStudyTopOffenders name turns into an event.
        WriteTopOffender("SleepStudyOtherEvent", "other.exe", DateTime.Now);
        WriteTopOffender("SleepStudyTopOffenders", "audiodg.exe", DateTime.Now);

        Assert.Equal("audiodg.exe", received.Next().Offender.Name);
    }

    [Fact]
    public void Listener_CacheLimitsAndDelay()
    {
        // This listener caches up to 100 events and must see all four handles.
        using var all = new Received<SystemForegroundEvent>(_plugin);

        // A cache of 0 means the callback never runs, so rejected must stay empty.
        var rejected = new BlockingCollection<nint>();
        using var noCache = _plugin.GetEventListener<SystemForegroundEvent>(e => rejected.Add(e.WindowHandle));
        noCache.SetMaximumNumberOfCachedEvent(0);
        noCache.RunAsync();

        // The default cache holds one event while the callback is busy; the rest are dropped.
        var handled = new BlockingCollection<nint>();
        using var busy = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var oneCached = _plugin.GetEventListener<SystemForegroundEvent>(e =>
        {
            handled.Add(e.WindowHandle);
            busy.Set();
            release.Wait();
        });
        oneCached.RunAsync();

        // Trace: handle 1 is taken and the callback blocks. Handle 2 fills the one cache slot and
        // 3 is dropped. After release, 2 runs, and 4 arrives later into an empty cache.
        SystemSide.BringToForeground(1);
        Assert.True(busy.Wait(Timeout));
        SystemSide.BringToForeground(2);
        SystemSide.BringToForeground(3);
        release.Set();
        Assert.True(handled.TryTake(out var handle, Timeout) && handle == 1);
        Assert.True(handled.TryTake(out handle, Timeout) && handle == 2);
        SystemSide.BringToForeground(4);
        Assert.True(handled.TryTake(out handle, Timeout) && handle == 4);

        Assert.Equal([1, 2, 3, 4], Enumerable.Range(0, 4).Select(_ => all.Next().WindowHandle));
        Assert.Empty(rejected);

        // Timing starts before RunAsync, so called minus raisedAt measures from the moment of the
        // foreground change.
        var clock = Stopwatch.StartNew();
        var calledAt = new BlockingCollection<TimeSpan>();
        using var delayed = _plugin.GetEventListener<SystemForegroundEvent>(_ => calledAt.Add(clock.Elapsed));
        delayed.SetDelayInterval(TimeSpan.FromMilliseconds(300));
        delayed.RunAsync();
        var raisedAt = clock.Elapsed;
        SystemSide.BringToForeground(5);
        Assert.True(calledAt.TryTake(out var called, Timeout));
        // With a 300 ms delay, the callback runs no sooner than 300 ms after the change.
        Assert.True(called - raisedAt >= TimeSpan.FromMilliseconds(300));
    }

    [Fact]
    public void Win32EventCore_DeviceRegistrationsAreCounted()
    {
        var counted = Guid.NewGuid();
        var other = Guid.NewGuid();
        var arrivals = new List<Guid>();
        // The handler reads the class GUID from LParam on WM_DEVICECHANGE. The lock guards the
        // list because the check below reads it on the test thread.
        EventHandler<Win32MessageArgument> handler = (_, msg) =>
        {
            if (msg.Message == User32.WindowMessages.WM_DEVICECHANGE)
                lock (arrivals)
                    arrivals.Add(System.Runtime.InteropServices.Marshal.PtrToStructure<User32.DEV_BROADCAST_DEVICEINTERFACE>((nint)msg.LParam).ClassGuid);
        };
        var core = Win32EventCore.Instance;
        core.OnWin32MessagesReceived += handler;
        // counted is registered twice, so one deregistration leaves it registered and "first" is
        // delivered. After the second one, "second" is not.
        core.RegisterDeviceNotification(counted);
        core.RegisterDeviceNotification(counted);
        core.RegisterDeviceNotification(other);

        core.DeregisterDeviceNotification(counted);
        SystemSide.ChangeDeviceInterface(counted, "first", arrived: true);
        core.DeregisterDeviceNotification(counted);
        SystemSide.ChangeDeviceInterface(counted, "second", arrived: true);
        SystemSide.ChangeDeviceInterface(other, "third", arrived: true);

        core.DeregisterDeviceNotification(other);
        core.OnWin32MessagesReceived -= handler;
        lock (arrivals)
            Assert.Equal([counted, other], arrivals);
    }
}
