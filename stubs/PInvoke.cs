// Stands in for the Windows user32/kernel32 interop layer on this machine: a managed message system
// (per-thread queues, windows, notifications, WinEvent hooks) with only the members the plug-in calls.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PInvoke;

/// <summary>
/// Simulates the user32 and kernel32 calls with static tables under one lock. Each thread's queue
/// is made on first use and keyed by its managed id. The internal system-side methods push handlers
/// into those queues, so that window procedures and hook callbacks run inside the owning thread's
/// GetMessage. A registration removed in the meantime is skipped there.
/// </summary>
public static class Kernel32
{
    /// <summary>Only a zero name (this process's module) is supported.</summary>
    public static nint GetModuleHandleByPtr(nint moduleName) =>
        moduleName == 0
            ? NativeLibrary.GetMainProgramHandle()
            : throw new NotSupportedException("only the module of this process (a zero name) is known here");

    /// <summary>
    /// Returns the managed thread id, not the operating-system thread id that the Windows function
    /// gives; the queues here are keyed by the same value, so PostThreadMessage with it still
    /// reaches the thread.
    /// </summary>
    public static uint GetCurrentThreadId() => (uint)Environment.CurrentManagedThreadId;
}

public static class User32
{
    public enum WindowMessage : uint
    {
        WM_POWERBROADCAST = 0x218,
    }

    public static class WindowMessages
    {
        public const uint WM_DESTROY = 0x2;
        public const uint WM_POWERBROADCAST = 0x218;
        public const uint WM_DEVICECHANGE = 0x219;
    }

    public enum PBT : uint
    {
        PBT_APMSUSPEND = 0x4,
        PBT_APMRESUMEAUTOMATIC = 0x12,
        PBT_POWERSETTINGCHANGE = 0x8013,
    }

    public static class EventType
    {
        public const uint EVENT_SYSTEM_FOREGROUND = 0x3;
    }

    public static class WindowObjectId
    {
        public const int CHILDID_SELF = 0;
    }

    [Flags]
    public enum WinEventFlag : uint
    {
        WINEVENT_OUTOFCONTEXT = 0,
    }

    public enum DEVICE_BROADCAST_TYPE : uint
    {
        DBT_DEVTYPE_DEVICEINTERFACE = 5,
    }

    public delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint eventThread, uint eventTime);

    public struct WNDCLASSEX
    {
        public nint instance;
        public nint wndProcFunc;
        public string? className;

        public static WNDCLASSEX Create() => default;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nuint LParam;
    }

    /// <summary>The payload starts at the offset of <see cref="Data"/> and is DataLength bytes long.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public byte Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public uint Size;
        public DEVICE_BROADCAST_TYPE DeviceType;
        public uint Reserved;
        public Guid ClassGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? Name;
    }

    const uint WM_QUIT = 0x12;
    const uint DBT_DEVICEARRIVAL = 0x8000;
    const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;

    const int ERROR_INVALID_HANDLE = 6;
    const int ERROR_INVALID_WINDOW_HANDLE = 1400;
    const int ERROR_CANNOT_FIND_WND_CLASS = 1407;
    const int ERROR_CLASS_ALREADY_EXISTS = 1410;
    const int ERROR_INVALID_THREAD_ID = 1444;

    delegate nint WindowProcedure(nint hWnd, uint msg, nuint wParam, nuint lParam);

    sealed class MessageQueue
    {
        public readonly Thread Owner = Thread.CurrentThread;
        public readonly Queue<MSG> Posted = new();
        // Sent messages and WinEvent callbacks, run inside GetMessage and never returned by it.
        public readonly Queue<Action> Sent = new();
        public int? QuitCode;
    }

    sealed record Window(nint Handle, WindowProcedure Procedure, MessageQueue Queue);
    sealed record PowerSettingRegistration(Window Window, Guid Setting);
    sealed record SuspendResumeRegistration(Window Window);
    sealed record DeviceRegistration(Window Window, Guid ClassGuid);
    sealed record WinEventHook(uint Min, uint Max, WinEventProc Proc, MessageQueue Owner);

    // _sync guards every dictionary below; each MessageQueue is guarded by locking itself.
    static readonly object _sync = new();
    static readonly Dictionary<uint, MessageQueue> _queues = new();
    static readonly Dictionary<string, ushort> _classAtoms = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<ushort, nint> _classProcedures = new();
    static readonly Dictionary<nint, Window> _windows = new();
    static readonly Dictionary<nint, object> _registrations = new();
    static readonly Dictionary<Guid, byte[]> _powerSettingValues = new();
    static nint _lastHandle = 0x10000;
    static ushort _lastAtom = 0xC000;

    [ThreadStatic]
    static MessageQueue? _currentQueue;

    public static ushort RegisterClassEx(ref WNDCLASSEX wc)
    {
        lock (_sync)
        {
            if (_classAtoms.ContainsKey(wc.className!))
            {
                return (ushort)Fail(ERROR_CLASS_ALREADY_EXISTS);
            }

            ushort atom = ++_lastAtom;
            _classAtoms.Add(wc.className!, atom);
            _classProcedures.Add(atom, wc.wndProcFunc);
            return atom;
        }
    }

    /// <summary>Creates a window owned by the calling thread; no creation messages are sent.</summary>
    public static nint CreateWindowEx(int exStyle, ushort classAtom, string? windowName, int style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param)
    {
        // Every argument except the class atom is ignored here, whereas Windows uses the name,
        // styles, size, parent and instance.
        nint procedurePointer;
        lock (_sync)
        {
            if (!_classProcedures.TryGetValue(classAtom, out procedurePointer))
            {
                return Fail(ERROR_CANNOT_FIND_WND_CLASS);
            }
        }

        // A pointer made from a managed delegate gives back that delegate, whose type may differ from ours.
        var function = Marshal.GetDelegateForFunctionPointer(procedurePointer, typeof(WindowProcedure));
        var procedure = function as WindowProcedure
            ?? (WindowProcedure)Delegate.CreateDelegate(typeof(WindowProcedure), function.Target, function.Method);
        var queue = CurrentQueue();
        lock (_sync)
        {
            nint handle = ++_lastHandle;
            _windows.Add(handle, new Window(handle, procedure, queue));
            return handle;
        }
    }

    /// <summary>
    /// Blocks until a message is posted to this thread (the plug-in asks for all of them); sent
    /// messages and WinEvent callbacks for this thread run meanwhile. Returns 0 for WM_QUIT.
    /// </summary>
    public static int GetMessage(out MSG msg, nint hwnd, uint min, uint max)
    {
        // The window handle and message range are ignored, unlike Windows, which filters by them;
        // -1 for an error is never returned here.
        var queue = CurrentQueue();
        while (true)
        {
            Action? sent;
            lock (queue)
            {
                if (!queue.Sent.TryDequeue(out sent))
                {
                    if (queue.Posted.TryDequeue(out msg))
                    {
                        return msg.Message == WM_QUIT ? 0 : 1;
                    }

                    // As on Windows, the quit request comes out once no posted message is left.
                    if (queue.QuitCode is int exitCode)
                    {
                        queue.QuitCode = null;
                        msg = new MSG { Message = WM_QUIT, WParam = unchecked((nuint)exitCode) };
                        return 0;
                    }

                    Monitor.Wait(queue);
                    continue;
                }
            }

            sent();
        }
    }

    /// <summary>There are no keyboard messages here, so nothing is ever translated.</summary>
    public static bool TranslateMessage(ref MSG msg) => false;

    public static nint DispatchMessage(ref MSG msg)
    {
        Window? window;
        lock (_sync)
        {
            _windows.TryGetValue(msg.Hwnd, out window);
        }

        return window is null ? 0 : window.Procedure(window.Handle, msg.Message, msg.WParam, msg.LParam);
    }

    /// <summary>
    /// Returns 0 for every message and does nothing, where Windows performs the default handling of
    /// the message.
    /// </summary>
    public static nint DefWindowProc(nint hWnd, uint msg, nuint wParam, nuint lParam) => 0;

    public static void PostQuitMessage(int exitCode)
    {
        var queue = CurrentQueue();
        lock (queue)
        {
            queue.QuitCode = exitCode;
            Monitor.PulseAll(queue);
        }
    }

    public static bool PostThreadMessage(uint threadId, uint msg, nuint wParam, nuint lParam)
    {
        MessageQueue? queue;
        lock (_sync)
        {
            _queues.TryGetValue(threadId, out queue);
        }

        if (queue is null || !queue.Owner.IsAlive)
        {
            Fail(ERROR_INVALID_THREAD_ID);
            return false;
        }

        lock (queue)
        {
            queue.Posted.Enqueue(new MSG { Message = msg, WParam = wParam, LParam = lParam });
            Monitor.PulseAll(queue);
        }

        return true;
    }

    /// <summary>
    /// When the setting already has a value, it is queued to the window at once; this call does not
    /// wait for the window to handle it.
    /// </summary>
    public static nint RegisterPowerSettingNotification(nint hwnd, ref Guid powerSettingGuid, int flags)
    {
        var setting = powerSettingGuid;
        lock (_sync)
        {
            if (!_windows.TryGetValue(hwnd, out var window))
            {
                return Fail(ERROR_INVALID_WINDOW_HANDLE);
            }

            nint handle = Register(new PowerSettingRegistration(window, setting));
            // Queued under the lock so that a later value cannot overtake the current one.
            if (_powerSettingValues.TryGetValue(setting, out var value))
            {
                SendPowerSetting(handle, window, setting, value, wait: false);
            }

            return handle;
        }
    }

    public static bool UnregisterPowerSettingNotification(nint handle) => Unregister<PowerSettingRegistration>(handle);

    public static nint RegisterSuspendResumeNotification(nint hwnd, int flags)
    {
        lock (_sync)
        {
            return _windows.TryGetValue(hwnd, out var window)
                ? Register(new SuspendResumeRegistration(window))
                : Fail(ERROR_INVALID_WINDOW_HANDLE);
        }
    }

    public static bool UnregisterSuspendResumeNotification(nint handle) => Unregister<SuspendResumeRegistration>(handle);

    /// <summary>The filter is read during the call; the caller may free it afterwards.</summary>
    public static nint RegisterDeviceNotification(nint hwnd, nint filterPointer, int flags)
    {
        // The filter is always read as a device-interface filter and only its class GUID is kept;
        // the flags are ignored, while Windows also accepts other filter types and flags.
        var filter = Marshal.PtrToStructure<DEV_BROADCAST_DEVICEINTERFACE>(filterPointer);

        lock (_sync)
        {
            return _windows.TryGetValue(hwnd, out var window)
                ? Register(new DeviceRegistration(window, filter.ClassGuid))
                : Fail(ERROR_INVALID_WINDOW_HANDLE);
        }
    }

    public static bool UnregisterDeviceNotification(nint handle) => Unregister<DeviceRegistration>(handle);

    /// <summary>The callback runs on the calling thread, inside its GetMessage.</summary>
    public static nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc winEventProc,
        uint processId, uint threadId, WinEventFlag flags)
    {
        // The module, process and thread arguments and the flags are ignored, so the hook sees
        // every foreground change raised here; on Windows nonzero process or thread ids narrow it.
        var owner = CurrentQueue();
        lock (_sync)
        {
            return Register(new WinEventHook(eventMin, eventMax, winEventProc, owner));
        }
    }

    public static bool UnhookWinEvent(nint handle) => Unregister<WinEventHook>(handle);

    // System-side hooks. Each one blocks until every target thread has handled its message, or has ended.

    internal static void SetPowerSettingValue(Guid setting, byte[] value)
    {
        var copy = (byte[])value.Clone();
        List<(nint Handle, PowerSettingRegistration Registration)> targets;
        lock (_sync)
        {
            _powerSettingValues[setting] = copy;
            targets = Registrations<PowerSettingRegistration>(r => r.Setting == setting);
        }

        foreach (var (handle, registration) in targets)
        {
            SendPowerSetting(handle, registration.Window, setting, copy, wait: true);
        }
    }

    internal static void BroadcastPowerEvent(uint pbt)
    {
        List<(nint Handle, SuspendResumeRegistration Registration)> targets;
        lock (_sync)
        {
            targets = Registrations<SuspendResumeRegistration>(_ => true);
        }

        foreach (var (handle, registration) in targets)
        {
            SendMessage(handle, registration.Window, WindowMessages.WM_POWERBROADCAST, pbt, null, wait: true);
        }
    }

    internal static void SetForegroundWindow(nint hwnd)
    {
        uint eventTime = unchecked((uint)Environment.TickCount);
        List<(nint Handle, WinEventHook Hook)> targets;
        uint eventThread = Kernel32.GetCurrentThreadId();
        lock (_sync)
        {
            targets = Registrations<WinEventHook>(h =>
                h.Min <= EventType.EVENT_SYSTEM_FOREGROUND && EventType.EVENT_SYSTEM_FOREGROUND <= h.Max);
        }

        foreach (var (handle, hook) in targets)
        {
            Deliver(hook.Owner, () =>
            {
                if (IsRegistered(handle))
                {
                    hook.Proc(handle, EventType.EVENT_SYSTEM_FOREGROUND, hwnd, WindowObjectId.CHILDID_SELF,
                        WindowObjectId.CHILDID_SELF, eventThread, eventTime);
                }
            }, wait: true);
        }
    }

    internal static void ChangeDeviceInterface(Guid classGuid, string name, bool arrived)
    {
        List<(nint Handle, DeviceRegistration Registration)> targets;
        lock (_sync)
        {
            targets = Registrations<DeviceRegistration>(r => r.ClassGuid == classGuid);
        }

        nint MakeLParam()
        {
            var device = new DEV_BROADCAST_DEVICEINTERFACE
            {
                Size = (uint)Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
                DeviceType = DEVICE_BROADCAST_TYPE.DBT_DEVTYPE_DEVICEINTERFACE,
                ClassGuid = classGuid,
                Name = name,
            };
            nint pointer = Marshal.AllocHGlobal((int)device.Size);
            Marshal.StructureToPtr(device, pointer, false);
            return pointer;
        }

        foreach (var (handle, registration) in targets)
        {
            SendMessage(handle, registration.Window, WindowMessages.WM_DEVICECHANGE,
                arrived ? DBT_DEVICEARRIVAL : DBT_DEVICEREMOVECOMPLETE, MakeLParam, wait: true);
        }
    }

    static void SendPowerSetting(nint handle, Window window, Guid setting, byte[] value, bool wait)
    {
        nint MakeLParam()
        {
            int dataOffset = (int)Marshal.OffsetOf<POWERBROADCAST_SETTING>(nameof(POWERBROADCAST_SETTING.Data));
            nint pointer = Marshal.AllocHGlobal(Math.Max(Marshal.SizeOf<POWERBROADCAST_SETTING>(), dataOffset + value.Length));
            Marshal.StructureToPtr(new POWERBROADCAST_SETTING { PowerSetting = setting, DataLength = (uint)value.Length }, pointer, false);
            Marshal.Copy(value, 0, pointer + dataOffset, value.Length);
            return pointer;
        }

        SendMessage(handle, window, WindowMessages.WM_POWERBROADCAST, (nuint)PBT.PBT_POWERSETTINGCHANGE, MakeLParam, wait);
    }

    /// <summary>
    /// Calls the window procedure on the window's thread while the registration is still live. The
    /// lParam memory is made and freed there, so it stays valid exactly while the message is handled.
    /// </summary>
    static void SendMessage(nint registration, Window window, uint message, nuint wParam, Func<nint>? makeLParam, bool wait) =>
        Deliver(window.Queue, () =>
        {
            if (!IsRegistered(registration))
            {
                return;
            }

            nint lParam = makeLParam?.Invoke() ?? 0;
            try
            {
                window.Procedure(window.Handle, message, wParam, (nuint)lParam);
            }
            finally
            {
                if (lParam != 0)
                {
                    Marshal.FreeHGlobal(lParam);
                }
            }
        }, wait);

    /// <summary>
    /// Runs the handler inside the target thread's GetMessage (directly when a waiting send comes from
    /// that same thread). A waiting send returns once it is handled or the target thread has ended.
    /// </summary>
    static void Deliver(MessageQueue target, Action handler, bool wait)
    {
        if (wait && target.Owner == Thread.CurrentThread)
        {
            handler();
            return;
        }

        if (!target.Owner.IsAlive)
        {
            return;
        }

        var done = new StrongBox<bool>();
        lock (target)
        {
            target.Sent.Enqueue(() =>
            {
                try
                {
                    handler();
                }
                finally
                {
                    lock (done)
                    {
                        done.Value = true;
                        Monitor.PulseAll(done);
                    }
                }
            });
            Monitor.PulseAll(target);
        }

        if (!wait)
        {
            return;
        }

        lock (done)
        {
            while (!done.Value && target.Owner.IsAlive)
            {
                Monitor.Wait(done, 100);
            }
        }
    }

    static MessageQueue CurrentQueue()
    {
        if (_currentQueue is null)
        {
            _currentQueue = new MessageQueue();
            lock (_sync)
            {
                // Replaces the queue of an ended thread whose id has been reused.
                _queues[Kernel32.GetCurrentThreadId()] = _currentQueue;
            }
        }

        return _currentQueue;
    }

    // The helpers below are called with _sync held.

    static nint Register(object registration)
    {
        nint handle = ++_lastHandle;
        _registrations.Add(handle, registration);
        return handle;
    }

    static List<(nint, T)> Registrations<T>(Func<T, bool> match) =>
        _registrations.Where(r => r.Value is T t && match(t)).Select(r => (r.Key, (T)r.Value)).ToList();

    static bool IsRegistered(nint handle)
    {
        lock (_sync)
        {
            return _registrations.ContainsKey(handle);
        }
    }

    static bool Unregister<T>(nint handle)
    {
        lock (_sync)
        {
            if (_registrations.TryGetValue(handle, out var registration) && registration is T)
            {
                _registrations.Remove(handle);
                return true;
            }
        }

        Fail(ERROR_INVALID_HANDLE);
        return false;
    }

    static nint Fail(int error)
    {
        Marshal.SetLastPInvokeError(error);
        return 0;
    }
}
