/*
 * Runs one dedicated background thread that creates a message-only hidden window and pumps its
 * Win32 message queue, raising OnWin32MessagesReceived for each message the window procedure
 * receives. The whole process shares one instance through Instance. Registration methods first
 * wait in SyncHiddenWindowCreation until that thread has reported whether the window exists. They
 * then bind power-setting, suspend-resume or device notifications to the window, counting
 * references per key so that repeated registrations share one OS handle. PostBatch queues actions
 * and wakes the thread so they run there, and Exit queues a cancellation the same way.
 */
using System.Runtime.InteropServices;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using PInvoke;
using static PInvoke.User32;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

public class Win32EventCore
{
    /// <summary>
    /// Raised from WindowProc on the listener thread with Instance as sender, so handlers run on
    /// that thread and hold up the message pump while they run.
    /// </summary>
    public event EventHandler<Win32MessageArgument>? OnWin32MessagesReceived;

    private readonly IDtpLog _log;
    /// <summary>
    /// Stays null until ListenMessage has tried to create the window, then records true or false;
    /// SyncHiddenWindowCreation uses the null state to tell "not yet" apart from "failed".
    /// </summary>
    private bool? _hiddenWindowIsReady = null;
    /// <summary>
    /// Set on the listener thread under _hiddenWindowCreationSync; PostBatch posts its wake-up
    /// message to this thread id.
    /// </summary>
    private uint? _hiddenWindowThreadId = null;

    /// <summary>
    /// Pairs the OS handle from a notification registration with the number of outstanding Register
    /// calls for the same GUID; the handle is released only when the count returns to 0.
    /// </summary>
    class NotificationRegistration
    {
        public nint Handle;
        public int RefCount;
    }

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nuint wParam, nuint lParam);

    /// <summary>
    /// Kept in a field so the delegate stays referenced by the singleton, because the native
    /// function pointer taken from it in CreateHiddenWindow does not keep it alive on its own.
    /// </summary>
    private readonly WndProcDelegate _wndProcDelegate = WindowProc;

    /// <summary>
    /// Static because the window class points at it; it reaches the singleton through Instance and
    /// raises the event for every message, WM_DESTROY included, before deciding the return value.
    /// </summary>
    static nint WindowProc(nint handle, uint message, nuint wParam, nuint lParam)
    {
        Shared.Log.Trace($"enter WindowProc({message})");

        // raise event to anyone who is interested in it
        Instance.OnWin32MessagesReceived.SafeInvoke(Instance,
            new Win32MessageArgument(message, wParam, lParam, DateTime.UtcNow));

        // PostQuitMessage makes GetMessage return 0, which ends the loop in ListenMessage.
        if (message is WindowMessages.WM_DESTROY)
        {
            User32.PostQuitMessage(0);

            return IntPtr.Zero;
        }

        // All other messages get default processing; event handlers cannot change what is returned
        // to Windows.
        return User32.DefWindowProc(handle, message, wParam, lParam);
    }

    /// <summary>
    /// The first access constructs the instance, and with it starts the listener thread.
    /// </summary>
    public static Win32EventCore Instance => _lazyInstance.Value;

    private static readonly Lazy<Win32EventCore> _lazyInstance = new(() => new Win32EventCore());

    nint _hiddenWindowHandle = IntPtr.Zero;
    readonly object _hiddenWindowCreationSync = new();

    /// <summary>
    /// Locked on itself; PostBatch enqueues from any thread, and only the listener thread dequeues.
    /// </summary>
    readonly Queue<Action> _batchQueue = new();
    /// <summary>
    /// Cancelled from a batch queued by Exit and checked by both loops in ListenMessage.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// On any failure it logs and returns with _hiddenWindowHandle still zero, which ListenMessage
    /// then reports as not ready.
    /// </summary>
    void CreateHiddenWindow()
    {
        // A null module name yields the handle of the process executable.
        nint hinst = Kernel32.GetModuleHandleByPtr(IntPtr.Zero);

        if (hinst == IntPtr.Zero)
        {
            var errCode = Marshal.GetLastPInvokeError();
            _log.Error($"{GetType().Name}: failed to get module handle ({errCode})");

            return;
        }

        _log.Trace($"module handle (from GetModuleHandle): {hinst}");

        var wc = WNDCLASSEX.Create();

        wc.instance = hinst;
        wc.wndProcFunc = Marshal.GetFunctionPointerForDelegate(_wndProcDelegate);
        wc.className = "Torritix.TechHub.SystemNotification";

        // Returns 0 on failure, for example when this class name is already registered in the
        // process.
        var classAtom = User32.RegisterClassEx(ref wc);
        if (classAtom == 0)
        {
            var errCode = Marshal.GetLastPInvokeError();
            _log.Error($"{GetType().Name}: failed to register class ({errCode})");

            return;
        }

        _log.Trace("success in registering class");

        // Window message only needs HWND_MESSAGE as parent
        _hiddenWindowHandle = User32.CreateWindowEx(
            0,
            classAtom,
            wc.className,
            0,
            0,
            0,
            0,
            0,
            new IntPtr(-3),
            IntPtr.Zero, // no menu
            wc.instance,
            IntPtr.Zero // pointer not needed
        );
    }

    /// <summary>
    /// Creates the window on this thread because Windows delivers a window's messages to the thread
    /// that created it, then publishes the outcome to waiters and pumps messages.
    /// </summary>
    void ListenMessage()
    {
        CreateHiddenWindow();

        lock (_hiddenWindowCreationSync)
        {
            // The thread id and the ready flag are written under the same lock, so a waiter that
            // sees the flag also sees the id.
            _hiddenWindowThreadId = Kernel32.GetCurrentThreadId();
            _hiddenWindowIsReady = _hiddenWindowHandle != IntPtr.Zero;

            int errCode = Marshal.GetLastPInvokeError();
            if (_hiddenWindowIsReady == false)
            {
                _log.Error($"{GetType().Name}: failed to create hidden window ({errCode})");
            }
            else
            {
                _log.Debug($"window handle: {_hiddenWindowHandle}");
            }

            // notify the rest of waiters, the window is ready
            Monitor.PulseAll(_hiddenWindowCreationSync);
        }

        // GetMessage returns 0 after WM_QUIT and -1 on error, so the loop stops on either, as well
        // as on cancellation.
        while (!_cts.Token.IsCancellationRequested && User32.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            // Batch wake-ups are posted to the thread with no window, so DispatchMessage would not
            // route them to WindowProc; they are handled here instead.
            if (msg.Message == WM_USER_BATCH)
            {
                // One wake-up drains the whole queue: if two batches are queued before the first
                // message is handled, that message runs both and the second message finds the
                // queue empty and breaks at once.
                while (!_cts.Token.IsCancellationRequested)
                {
                    Action? nextBatch;

                    // The lock covers only the dequeue, and the batch runs outside it, so a batch
                    // can itself call PostBatch without blocking on _batchQueue.
                    lock (_batchQueue)
                    {
                        if (!_batchQueue.TryDequeue(out nextBatch))
                        {
                            break;
                        }
                    }

                    // Once a batch cancels _cts, the batches still in the queue are not run.
                    nextBatch();
                }
            }
            else
            {
                _log.Trace($"got message: {msg.Message}");

                // Window messages go through TranslateMessage and then DispatchMessage, which
                // calls WindowProc.
                User32.TranslateMessage(ref msg);
                User32.DispatchMessage(ref msg);
            }
        }

        _log.Debug("message dispatching loop is done");
    }

    readonly Thread _listenerThread;

    /// <summary>
    /// Reached only through _lazyInstance; the thread is a background thread, so it does not keep
    /// the process alive.
    /// </summary>
    private Win32EventCore()
    {
        _log = Shared.Log;

        // It must have a dedicated thread because the hidden window needs a message thread to work
        _listenerThread = new Thread(ListenMessage)
        {
            IsBackground = true,
            Name = "Win32MessageLoop",
        };

        _listenerThread.Start();
    }

    /// <summary>
    /// Checks the flag under the lock before waiting, so a PulseAll sent before this call is not
    /// missed; it throws TimeoutException both after 5 seconds without a pulse and when creation
    /// failed.
    /// </summary>
    private void SyncHiddenWindowCreation()
    {
        lock (_hiddenWindowCreationSync)
        {
            if (_hiddenWindowIsReady == null)
            {
                // wait till hidden window is ready
                if (!Monitor.Wait(_hiddenWindowCreationSync, TimeSpan.FromSeconds(5)))
                {
                    throw new TimeoutException("hidden window creation is timed out");
                }
            }

            // check if it's ready
            if (_hiddenWindowIsReady is false)
            {
                throw new TimeoutException("hidden window cannot be created");
            }
        }
    }

    Dictionary<Guid, NotificationRegistration> _powerSettingRegistrations = new Dictionary<Guid, NotificationRegistration>();

    /// <summary>
    /// The first registration of a GUID calls the OS and stores its handle with count 1, while
    /// later calls only raise the count. For example, two registrations and one deregistration keep
    /// the subscription, and a second deregistration removes it. If the OS call fails, nothing is
    /// stored, so a later call tries again.
    /// </summary>
    public void RegisterPowerSettingNotification(Guid powerSettingId)
    {
        // hidden window is required, we must sync here
        SyncHiddenWindowCreation();

        lock (_powerSettingRegistrations)
        {
            if (_powerSettingRegistrations.TryGetValue(powerSettingId, out var registration))
            {
                registration.RefCount++;
                _log.Debug($"power setting of GUID has been registered {registration.RefCount} times:  {powerSettingId}");

                // fast return
                return;
            }

            // underlaying layer accept only GUID variable which is mutatable
            var runtimeId = powerSettingId;
            var res = User32.RegisterPowerSettingNotification(_hiddenWindowHandle, ref runtimeId, 0);
            if (res == IntPtr.Zero)
            {
                var errCode = Marshal.GetLastPInvokeError();
                throw new DtpException($"failed to register power setting GUID: {powerSettingId} with error ({errCode})");
            }

            _powerSettingRegistrations.Add(powerSettingId, new NotificationRegistration()
            {
                Handle = res,
                RefCount = 1,
            });
        }
    }

    /// <summary>
    /// Does not wait for the window; an unknown GUID is logged rather than thrown.
    /// </summary>
    public void DeregisterPowerSettingNotification(Guid powerSettingId)
    {
        lock (_powerSettingRegistrations)
        {
            if (_powerSettingRegistrations.TryGetValue(powerSettingId, out var registration))
            {
                registration.RefCount--;

                if (registration.RefCount == 0)
                {
                    // NOTE: unlike RegisterPowerSettingNotification, it unregister by the registered handle
                    User32.UnregisterPowerSettingNotification(registration.Handle);
                    _powerSettingRegistrations.Remove(powerSettingId);
                }
            }
            else
            {
                _log.Error($"cannot unregister the power setting GUID which hasn't been registered: {powerSettingId}");
            }
        }
    }

    /// <summary>
    /// Reads the POWERBROADCAST_SETTING header, then copies DataLength bytes starting at the Data
    /// field's offset, since the payload has variable length; for DataLength 4 it copies 4 bytes
    /// from pointer plus that offset.
    /// </summary>
    internal static void ExtractPowerSettingData(nint pointer, out POWERBROADCAST_SETTING ps, out byte[] data)
    {
        if (pointer == IntPtr.Zero)
        {
            throw new ArgumentNullException(nameof(pointer));
        }

        ps = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(pointer);
        data = new byte[ps.DataLength];
        int offset = (int)Marshal.OffsetOf<POWERBROADCAST_SETTING>("Data");
        Marshal.Copy(pointer + offset, data, 0, (int)ps.DataLength);
    }

    /// <summary>
    /// In the code shown, guards only _isExited in Exit.
    /// </summary>
    public object Sync = new object();

    /// <summary>
    /// A zero handle means suspend-resume notifications are not registered; _suspendResumeRegCount
    /// counts the outstanding registrations.
    /// </summary>
    nint _suspendResumeRegHandle;
    int _suspendResumeRegCount;

    readonly object _suspendResumeRegSync = new object();

    public void RegisterSuspendResumeNotification()
    {
        // hidden window is required, we must sync here
        SyncHiddenWindowCreation();

        lock (_suspendResumeRegSync)
        {
            // Repeated registrations share one handle, which the last deregistration removes.
            if (_suspendResumeRegHandle != IntPtr.Zero)
            {
                _suspendResumeRegCount++;
                return;
            }
            _suspendResumeRegHandle = User32.RegisterSuspendResumeNotification(_hiddenWindowHandle, 0);
            if (_suspendResumeRegHandle == IntPtr.Zero)
            {
                throw new DtpException("failed to register suspend-resume notification");
            }
            _suspendResumeRegCount = 1;
        }
    }

    public void DeregisterSuspendResumeNotification()
    {
        lock (_suspendResumeRegSync)
        {
            // With no handle it returns without touching the count; otherwise it decrements, and
            // with a count of 2 the first call leaves 1 and returns, while the second reaches 0
            // and unregisters.
            if (_suspendResumeRegHandle == IntPtr.Zero || --_suspendResumeRegCount > 0)
            {
                return;
            }
            if (!User32.UnregisterSuspendResumeNotification(_suspendResumeRegHandle))
            {
                _log.Error("failed to unregister suspend-resume notification");
            }
            // Reset even when unregistering fails, so the next Register asks the OS for a fresh
            // handle.
            _suspendResumeRegHandle = 0;
        }
    }

    Dictionary<Guid, NotificationRegistration> _deviceNotificationRegistrations = new();

    /// <summary>
    /// Builds a DEV_BROADCAST_DEVICEINTERFACE filter for classGuid in unmanaged memory, using the
    /// same reference counting as power settings; the finally frees the buffer whether registration
    /// succeeds or throws.
    /// </summary>
    public void RegisterDeviceNotification(Guid classGuid)
    {
        // hidden window is required, we must sync here
        SyncHiddenWindowCreation();

        lock (_deviceNotificationRegistrations)
        {
            if (_deviceNotificationRegistrations.TryGetValue(classGuid, out var registration))
            {
                registration.RefCount++;
                _log.Debug($"class GUID has been registered {registration.RefCount} times:  {classGuid}");

                // fast return
                return;
            }

            DEV_BROADCAST_DEVICEINTERFACE devInterface = default;
            devInterface.Size = (uint)Marshal.SizeOf(devInterface);
            devInterface.DeviceType = DEVICE_BROADCAST_TYPE.DBT_DEVTYPE_DEVICEINTERFACE;
            devInterface.ClassGuid = classGuid;

            var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(devInterface));
            try
            {
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure to release.
                Marshal.StructureToPtr(devInterface, dataPtr, false);

                var res = User32.RegisterDeviceNotification(_hiddenWindowHandle, dataPtr, 0);
                if (res == IntPtr.Zero)
                {
                    throw new DtpException($"failed to register class GUID: {classGuid}");
                }

                _deviceNotificationRegistrations.Add(classGuid, new NotificationRegistration()
                {
                    Handle = res,
                    RefCount = 1,
                });
            }
            finally
            {
                Marshal.FreeHGlobal(dataPtr);
            }
        }
    }

    /// <summary>
    /// Mirrors DeregisterPowerSettingNotification for device-interface registrations.
    /// </summary>
    public void DeregisterDeviceNotification(Guid classGuid)
    {
        lock (_deviceNotificationRegistrations)
        {
            if (_deviceNotificationRegistrations.TryGetValue(classGuid, out var registration))
            {
                registration.RefCount--;

                if (registration.RefCount == 0)
                {
                    // NOTE: unlike RegisterPowerSettingNotification, it unregister by the registered handle
                    User32.UnregisterDeviceNotification(registration.Handle);
                    _deviceNotificationRegistrations.Remove(classGuid);
                }
            }
            else
            {
                _log.Error($"cannot unregister the class GUID which hasn't been registered: {classGuid}");
            }
        }
    }

    /// <summary>
    /// Post a batch to be run on background message dispatching thread
    /// </summary>
    /// <param name="batch">what to run on background thread</param>
    public void PostBatch(Action batch)
    {
        // The batch is enqueued before the wake-up is posted, so the listener thread finds it when
        // it handles the message.
        lock (_batchQueue)
        {
            _batchQueue.Enqueue(batch);
        }

        // Waits because _hiddenWindowThreadId is only valid once the listener thread has published
        // it.
        SyncHiddenWindowCreation();

        // The post goes to the thread, not the window.
        User32.PostThreadMessage(_hiddenWindowThreadId!.Value, WM_USER_BATCH, 0, 0);
    }

    /// <summary>
    /// Only the first call proceeds, because later ones see _isExited. The cancellation runs as a
    /// batch on the listener thread, after batches already queued, and the Join waits at most one
    /// second with its result ignored.
    /// </summary>
    public void Exit()
    {
        lock (Sync)
        {
            if (_isExited)
            {
                return;
            }

            _isExited = true;
        }

        PostBatch(() =>
        {
            _cts.Cancel();
        });

        _listenerThread?.Join(TimeSpan.FromSeconds(1));
    }

    bool _isExited;

    /// <summary>
    /// Message id that PostBatch posts and that ListenMessage treats as "drain the batch queue".
    /// </summary>
    const int WM_USER_BATCH = 1024;
}
