using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PInvoke;
using static PInvoke.User32;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

/// <summary>
/// A foreground-event provider implementation
/// </summary>
/// <remarks>
/// The system may swap tasks from one to another, this provider can tell client applications
/// when this happens. The event, SystemForegroundEvent, is delivered with the window handle
/// being changed for task being changed.
///
/// This provider is decorated with OperationMode.Exclusive, because it doesn't need to run in
/// any worker process. Instead it monitors the system events in a Exclusive process.
/// </remarks>
[DefaultProvider]
[UserProcess(OperationMode.Exclusive)]
internal class SystemForegroundEventProvider : BaseEventNotificationProvider<SystemForegroundEvent>
{
    /// <summary>
    /// Logging goes through the shared log because the callback runs on the core's message thread,
    /// not on the caller's.
    /// </summary>
    private readonly IDtpLog _log = Shared.Log;
    /// <summary>
    /// The delegate is kept in a field so it stays reachable while native code holds the hook
    /// callback; a temporary delegate could be collected and the hook would call freed code.
    /// </summary>
    private readonly WinEventProc _winEventCallbackDelegate;

    private Win32EventCore _win32EventCore => Win32EventCore.Instance;

    /// <summary>
    /// Handle EVENT_SYSTEM_FOREGROUND event and notify the event to the upper user program.
    /// </summary>
    /// <remarks>
    /// See https://learn.microsoft.com/en-us/windows/win32/winauto/event-constants for all Windows events
    /// </remarks>
    /// <param name="objectId">when objectId and childId are CHILDID_SELF [0], the event is for only the window. Otherwise the event is for an object within the window.
    /// <para>For example, EVENT_OBJECT_LIVEREGIONCHANGED events, which are fired only on hwnd elements that
    /// contain one or more text with the LiveSetting property set to something other than off can come from within
    /// a window. So, the object ID contains the identifier of the text within the object.
    /// 
    /// For more details see: https://learn.microsoft.com/en-us/windows/win32/winauto/allocation-of-ids
    /// </para>
    /// </param>
    private void WinEventCallback(
        nint windowHandleEventHook,
        uint eventType,
        nint windowHandle,
        int objectId,
        int childId,
        uint eventThread,
        uint eventTime
    )
    {
        // The hook range already limits events to foreground changes; the object and child checks
        // drop events raised for objects inside a window.
        if (
            eventType is not User32.EventType.EVENT_SYSTEM_FOREGROUND
            || objectId is not WindowObjectId.CHILDID_SELF
            || childId is not 0
        )
        {
            // not the event we care
            return;
        }

        // new foreground window
        DeliverEvent(new SystemForegroundEvent(windowHandle, default));
    }

    nint _winEventHookHandle = IntPtr.Zero;

    public SystemForegroundEventProvider()
    {
        _winEventCallbackDelegate = WinEventCallback;
    }

    /// <summary>
    /// Gets called when activation is requested by the DTP manager
    /// </summary>
    public override void Activate()
    {
        // The signal is left to the collector, because a batch that runs after the timeout still
        // sets it.
        AutoResetEvent signal = new(false);

        // An out-of-context hook delivers callbacks to the thread that installed it, so the hook
        // is set on the core's message thread, which pumps messages.
        _win32EventCore.PostBatch(() =>
        {
            // this function may take seconds, but we don't care it, we have 5 seconds to do this.
            _winEventHookHandle = User32.SetWinEventHook(
                User32.EventType.EVENT_SYSTEM_FOREGROUND,
                User32.EventType.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero,
                _winEventCallbackDelegate,
                0,
                0,
                WinEventFlag.WINEVENT_OUTOFCONTEXT
            );
            // The last Win32 error is read right after the call and on the same thread, before any
            // other native call can overwrite it.
            if (_winEventHookHandle == IntPtr.Zero)
            {
                _log.Error($"failed to SetWinEventHook: {Marshal.GetLastWin32Error()}");
            }

            // The signal is set even on failure, so the waiter returns at once instead of waiting
            // the full timeout.
            signal.Set();
        }
        );

        // Five seconds is the limit; on timeout the batch may still run later, so the unhook is
        // queued behind it before this method throws.
        if (!signal.WaitOne(TimeSpan.FromSeconds(5)) || _winEventHookHandle == IntPtr.Zero)
        {
            Deactivate();
            throw new DtpException("failed to SetWinEventHook");
        }
    }

    /// <summary>
    /// Gets called when deactivation is requested by the DTP manager
    /// </summary>
    public override void Deactivate()
    {
        // Unhooking is queued on the message thread that owns the hook, and the call does not wait
        // for it to finish.
        _win32EventCore.PostBatch(() =>
        {
            if (_winEventHookHandle != IntPtr.Zero)
            {
                User32.UnhookWinEvent(_winEventHookHandle);
            }
        });
    }

    /// <summary>
    /// Gets executed when the provider is requested to stop.
    /// </summary>
    public override void OnStop()
    {
        base.OnStop();

        // release the win32 resources Win32EventCore holds for this process
        _win32EventCore.Exit();
    }
}
