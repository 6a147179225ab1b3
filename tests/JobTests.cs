using System.Collections.Concurrent;
using System.Management;
using System.Runtime.InteropServices;
using PInvoke;
using Stubs;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Plugins.SystemNotification.Providers;
using Torritix.TechHub.Sdk.Exceptions;
using static Torritix.TechHub.Plugins.SystemNotification.Events.AcDcPowerSourceEvent;

namespace SystemNotification.Tests;

/// <summary>
/// One test a job, numbered as in DESIGN.md.
/// </summary>
[Collection(PluginCollection.Name)]
public class JobTests(PluginFixture fixture)
{
    /// <summary>
    /// Must equal the Guid SystemSide uses for the AC/DC setting, because setting it is what makes
    /// the AC/DC provider report a change.
    /// </summary>
    internal static readonly Guid AcDcPowerSource = new("5d3e9a59-e9d5-4b00-a6bd-ff34ff516548");
    internal const string KernelPower = "Microsoft-Windows-Kernel-Power";
    internal const string SleepStudy = "Microsoft.Windows.Power.SleepStudy";
    internal static readonly Guid SleepStudyGuid = new("30caae83-8eb3-4b59-b67e-e688f6f92e56");

    readonly SystemNotificationSupport _plugin = fixture.Plugin;

    /// <summary>
    /// Builds the nested shape the BIOS provider reads: an outer object whose Data is an embedded
    /// object whose Bytes holds the buffer. It is raised in root\wmi as BIOSEvent, so only watchers
    /// on that scope and class get it.
    /// </summary>
    internal static void RaiseBiosEvent(params byte[] bytes)
    {
        var data = new ManagementBaseObject(new Dictionary<string, object?> { ["Bytes"] = bytes });
        SystemSide.RaiseWmiEvent(@"root\wmi", "BIOSEvent", new ManagementBaseObject(new Dictionary<string, object?> { ["Data"] = data }));
    }

    [Fact]
    public void PowerSourceChangeToDc()
    {
        // Sets AC (0) before registering, so the value sent at registration is known rather than
        // left over from an earlier test on the shared plug-in.
        SystemSide.SetPowerSetting(AcDcPowerSource, [0]);
        using var received = new Received<AcDcPowerSourceEvent>(_plugin);
        // Registering for the setting sends its current value first, as Windows does.
        Assert.Equal(SystemPowerCondition.PoAc, received.Next().PowerCondition);

        SystemSide.SetPowerSetting(AcDcPowerSource, [1]);

        Assert.Equal(SystemPowerCondition.PoDc, received.Next().PowerCondition);
    }

    [Fact]
    public void BiosEventsFromOneNotificationInOrder()
    {
        using var received = new Received<BiosEvent>(_plugin);

        // Each event: a count of 16-bit words, then that many words starting with the type.
        RaiseBiosEvent(0x02, 0x00, 0x10, 0x00, 0xAA, 0xBB, 0x03, 0x00, 0x20, 0x00, 0x01, 0x02, 0x03, 0x04);

        // Traced through the bytes: 02 00 is a little-endian count of 2 words, so the first event
        // is 10 00 AA BB with type 0x0010. Then 03 00 gives 3 words, so the second event is 20 00
        // 01 02 03 04.
        var first = received.Next();
        var second = received.Next();
        Assert.Equal((BiosEvent.EventType)0x10, first.Type);
        Assert.Equal([0x10, 0x00, 0xAA, 0xBB], first.Data);
        Assert.Equal((BiosEvent.EventType)0x20, second.Type);
        Assert.Equal([0x20, 0x00, 0x01, 0x02, 0x03, 0x04], second.Data);
        // Both events come from one WMI notification, so they carry the same occurrence time.
        Assert.Equal(first.OccurrenceTime, second.OccurrenceTime);
    }

    [Fact]
    public void SuspendAndResume()
    {
        using var received = new Received<SuspendResumeNotificationEvent>(_plugin);

        SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);
        SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMRESUMEAUTOMATIC);

        // Both broadcasts are sent before reading, so this also checks that the delivery order is
        // kept.
        var suspend = received.Next();
        Assert.Equal(SuspendResumeNotificationEvent.SuspendResumeType.Suspend, suspend.Type);
        // WParam carries the PBT code that was broadcast.
        Assert.Equal((nuint)User32.PBT.PBT_APMSUSPEND, suspend.Message.WParam);
        Assert.Equal(SuspendResumeNotificationEvent.SuspendResumeType.Resume, received.Next().Type);

        // Another user of the shared registration leaving keeps the provider's notifications.
        Win32EventCore.Instance.RegisterSuspendResumeNotification();
        Win32EventCore.Instance.DeregisterSuspendResumeNotification();
        // If the extra deregistration had dropped the core's registration, this suspend would not
        // arrive and Next would get nothing.
        SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);
        Assert.Equal(SuspendResumeNotificationEvent.SuspendResumeType.Suspend, received.Next().Type);
    }

    [Fact]
    public void ForegroundWindowChange()
    {
        // Activation times out while the message thread is busy; the hook batch then runs late.
        using (var busy = new ManualResetEventSlim())
        using (var late = _plugin.GetEventListener<SystemForegroundEvent>(_ => { }))
        {
            // The posted batch blocks the message thread until busy is set, so the activation that
            // Run needs cannot complete and Run throws instead.
            Win32EventCore.Instance.PostBatch(busy.Wait);
            Assert.Throws<DtpException>(late.Run);
            // Busy is set only after the throw has been checked; setting it earlier could let the
            // activation succeed in time.
            busy.Set();
        }

        // A new registration made after the late batch must still receive foreground changes.
        using var received = new Received<SystemForegroundEvent>(_plugin);

        SystemSide.BringToForeground(0x4242);

        Assert.Equal(0x4242, received.Next().WindowHandle);
    }

    [Fact]
    public void ModernStandbySession()
    {
        using var received = new Received<ModernStandbyTraceEvent>(_plugin);
        var start = new DateTime(2026, 12, 1, 1, 0, 0, DateTimeKind.Local);

        var e = RuleTests.StandbyCycle(start, sleep: TimeSpan.FromMinutes(5), screenOff: TimeSpan.FromMinutes(1),
            scenario: TimeSpan.FromMinutes(6), capacityAtStart: 1000, capacityAtEnd: 900, received);

        Assert.Equal("Lid", e.EnterReason);
        Assert.Equal("PowerButton", e.ExitReason);
        Assert.Equal(start.ToUniversalTime(), e.StartTime);
        Assert.Equal(start.AddMinutes(5).ToUniversalTime(), e.StopTime);
        // Duration follows the 5-minute sleep, not the 6-minute scenario.
        Assert.Equal(TimeSpan.FromMinutes(5), e.Duration);
        // Drips are 3 of 5 minutes, hardware drips half of that; 100 units over 5 minutes is 1200 an hour.
        Assert.Equal(60u, e.SwDrips);
        Assert.Equal(30u, e.HwDrips);
        Assert.Equal(1200u, e.EnergyChangeRate);
        Assert.Equal(42, e.ScenarioInstanceIdV2);

        // The scenario may stop before the exit event comes; the session waits for it.
        var exitLast = RuleTests.StandbyCycle(start.AddHours(1), sleep: TimeSpan.FromMinutes(5), screenOff: TimeSpan.FromMinutes(1),
            scenario: TimeSpan.FromMinutes(6), capacityAtStart: 1000, capacityAtEnd: 900, received, exitLast: true);
        Assert.Equal(("PowerButton", TimeSpan.FromMinutes(5)), (exitLast.ExitReason, exitLast.Duration));
    }

    [Fact]
    public void NetworkBytesPerProcess()
    {
        using var received = new Received<NetworkTraceEvent>(_plugin);

        SystemSide.WriteKernelNetworkEvent(tcp: true, ipv6: false, send: false, processId: 1234, size: 500);
        SystemSide.WriteKernelNetworkEvent(tcp: false, ipv6: true, send: true, processId: 1234, size: 300);

        var receive = received.Next();
        var send = received.Next();
        // Each kernel event becomes its own event with one direction filled. The protocol and IP
        // version don't change the totals, and the process is named by its id.
        Assert.Equal(("Process_1234", 500, 0), (receive.ProcessName, receive.RecievedTotalInBytes, receive.SentTotalInBytes));
        Assert.Equal(("Process_1234", 0, 300), (send.ProcessName, send.RecievedTotalInBytes, send.SentTotalInBytes));
    }

    [Fact]
    public void SleepStudyTopOffender()
    {
        using var received = new Received<SleepStudyTraceEvent>(_plugin);
        var time = new DateTime(2026, 12, 2, 3, 4, 5, DateTimeKind.Local);

        RuleTests.WriteTopOffender("SleepStudyTopOffenders", "audiodg.exe", time);

        var offender = received.Next().Offender;
        // Record equality compares every field, so the local time must come back unchanged.
        Assert.Equal(new SleepStudyTraceEvent.TopOffender("audiodg.exe", time, 2, 50_000_000, 600_000_000, 7), offender);
    }

    [Fact]
    public void RunBlocksAndCallsBackOnTheCallingThread_RunAsyncEndsAfterStop()
    {
        int callbackThread = 0;
        IEventListener listener = null!;
        // Stopping from inside the callback is what lets Run return after the first delivered
        // event.
        listener = _plugin.GetEventListener<SystemForegroundEvent>(_ =>
        {
            callbackThread = Environment.CurrentManagedThreadId;
            listener.Stop();
        });
        using var returned = new ManualResetEventSlim();
        // Run blocks, so another thread raises events until it returns.
        var raiser = Task.Run(() =>
        {
            // An event raised before Run activates the listener would be missed, so the raiser
            // repeats every 50 ms until Run has returned.
            while (!returned.Wait(50))
                SystemSide.BringToForeground(1);
        });

        listener.Run();
        returned.Set();
        raiser.Wait();
        listener.Dispose();
        // Equal ids show that Run invokes the callback on the thread that called it.
        Assert.Equal(Environment.CurrentManagedThreadId, callbackThread);

        IEventListener asyncListener = null!;
        asyncListener = _plugin.GetEventListener<SystemForegroundEvent>(_ => asyncListener.Stop());
        var task = asyncListener.RunAsync();
        // RunAsync returns before any event arrives, and its task completes only once the callback
        // stops the listener.
        Assert.False(task.IsCompleted);
        SystemSide.BringToForeground(2);
        Assert.True(task.Wait(TimeSpan.FromSeconds(5)));
        asyncListener.Dispose();
    }

    [Fact]
    public void NothingReachesADeregisteredCallback()
    {
        var calls = new BlockingCollection<SuspendResumeNotificationEvent>();
        ISystemNotificationSupport.EventReceiveCallback<SuspendResumeNotificationEvent> callback = calls.Add;
        _plugin.RegisterEvent(callback);
        SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);
        Assert.True(calls.TryTake(out _, TimeSpan.FromSeconds(5)));

        // DeregisterEvent matches entries by Delegate.Equals, and passing the same delegate
        // instance that was registered is what makes the match.
        _plugin.DeregisterEvent(callback);
        using var other = new Received<SuspendResumeNotificationEvent>(_plugin);
        SystemSide.BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);

        // Waiting until the other listener has its event shows that the suspend was dispatched
        // before calls is checked for emptiness.
        other.Next();
        Assert.Empty(calls);
    }

    [Fact]
    public void DeviceInterfaceArrival()
    {
        // A fresh class Guid ensures that no other registration matches this device interface.
        var deviceClass = Guid.NewGuid();
        var arrivals = new BlockingCollection<Guid>();
        EventHandler<Win32MessageArgument> handler = (_, msg) =>
        {
            // The structure is valid only while the message is handled.
            if (msg.Message == User32.WindowMessages.WM_DEVICECHANGE && msg.WParam == 0x8000)
                arrivals.Add(Marshal.PtrToStructure<User32.DEV_BROADCAST_DEVICEINTERFACE>((nint)msg.LParam).ClassGuid);
        };
        // The handler is attached before registering, so the arrival cannot slip by between the
        // two steps.
        Win32EventCore.Instance.OnWin32MessagesReceived += handler;
        Win32EventCore.Instance.RegisterDeviceNotification(deviceClass);

        SystemSide.ChangeDeviceInterface(deviceClass, @"\\?\USB#VID_1234", arrived: true);

        Win32EventCore.Instance.DeregisterDeviceNotification(deviceClass);
        Win32EventCore.Instance.OnWin32MessagesReceived -= handler;
        // The handler may run on another thread, so the test waits up to 5 seconds for it.
        Assert.True(arrivals.TryTake(out var arrived, TimeSpan.FromSeconds(5)));
        Assert.Equal(deviceClass, arrived);
    }
}
