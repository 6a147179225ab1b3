/*
 * Carries one window message's number, wParam, lParam and UTC time from WindowProc to
 * OnWin32MessagesReceived handlers; the JsonConstructor lets Newtonsoft.Json rebuild it from
 * serialized JSON.
 */
using Newtonsoft.Json;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

public class Win32MessageArgument : EventArgs
{
    public uint Message { get; }

    public nuint WParam { get; }

    public nuint LParam { get; }

    /// <summary>
    /// The time that the message was posted
    /// </summary>
    public DateTime Time { get; }

    [JsonConstructor]
    internal Win32MessageArgument(uint message, nuint wparam, nuint lparam, DateTime time)
    {
        this.Message = message;
        this.WParam = wparam;
        this.LParam = lparam;
        this.Time = time;
    }
}
