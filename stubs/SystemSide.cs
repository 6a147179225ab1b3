// Stand-in for the operating system's side of the stand-ins: what Windows, its drivers and the
// firmware would raise (power settings and events, the foreground window, device interfaces, ETW
// trace events, WMI events), and a console that reads lines and raises them.
using System.Globalization;
using System.Management;
using Microsoft.Diagnostics.Tracing.Session;
using PInvoke;

namespace Stubs;

public static class SystemSide
{
    /// <summary>
    /// Windows' GUID of the AC/DC power source setting.
    /// </summary>
    static readonly Guid AcDcPowerSourceSetting = new("5d3e9a59-e9d5-4b00-a6bd-ff34ff516548");

    const string Usage = """
        acdc <0|1|2>                                   AC/DC power source setting becomes that byte
        suspend | resume | pbt <n>                     WM_POWERBROADCAST with PBT_APMSUSPEND, PBT_APMRESUMEAUTOMATIC or n
        foreground <hwnd>                              that window comes to the foreground
        bios <hex bytes>                               BIOSEvent in root\wmi, Data.Bytes = the bytes
        etw <provider> <guid|-> <id> <event-name|-> [@<local time>] [<name>=<int|long|string>:<value> ...]
        net <tcp|udp> <4|6> <recv|send> <pid> <bytes>
        quit
        """;

    /// <summary>
    /// Registering for a setting that has a value sends the current value, as Windows does.
    /// </summary>
    public static void SetPowerSetting(Guid setting, byte[] value) => User32.SetPowerSettingValue(setting, value);

    public static void BroadcastPowerEvent(uint powerEvent) => User32.BroadcastPowerEvent(powerEvent);

    public static void BringToForeground(nint windowHandle) => User32.SetForegroundWindow(windowHandle);

    public static void ChangeDeviceInterface(Guid classGuid, string name, bool arrived) => User32.ChangeDeviceInterface(classGuid, name, arrived);

    public static void WriteTraceEvent(string providerName, Guid providerGuid, int id, string eventName, DateTime timeStamp, IReadOnlyDictionary<string, object> payload)
        => TraceEventSession.WriteEvent(providerName, providerGuid, id, eventName, timeStamp, payload);

    public static void WriteKernelNetworkEvent(bool tcp, bool ipv6, bool send, int processId, int size)
        => TraceEventSession.WriteKernelNetworkEvent(tcp, ipv6, send, processId, size);

    public static void RaiseWmiEvent(string namespacePath, string className, ManagementBaseObject newEvent)
        => ManagementEventWatcher.Raise(namespacePath, className, newEvent);

    /// <summary>
    /// Reads lines until "quit" or the end of input; a line it cannot read is answered with the
    /// usage and changes nothing.
    /// </summary>
    public static void RunConsole(TextReader input, TextWriter output)
    {
        while (input.ReadLine() is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words is ["quit"])
            {
                return;
            }

            Action? command;
            try
            {
                command = Parse(words);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
                command = null;
            }

            if (command is null)
            {
                output.WriteLine(Usage);
            }
            else
            {
                command();
            }
        }
    }

    /// <summary>
    /// Reads every value first, so the command it returns can't fail halfway.
    /// </summary>
    static Action? Parse(string[] words)
    {
        switch (words)
        {
            case ["acdc", var state]:
                {
                    var value = byte.Parse(state);
                    return () => SetPowerSetting(AcDcPowerSourceSetting, [value]);
                }
            case ["suspend"]:
                return () => BroadcastPowerEvent((uint)User32.PBT.PBT_APMSUSPEND);
            case ["resume"]:
                return () => BroadcastPowerEvent((uint)User32.PBT.PBT_APMRESUMEAUTOMATIC);
            case ["pbt", var number]:
                {
                    var powerEvent = uint.Parse(number);
                    return () => BroadcastPowerEvent(powerEvent);
                }
            case ["foreground", var handle]:
                {
                    var windowHandle = nint.Parse(handle);
                    return () => BringToForeground(windowHandle);
                }
            case ["bios", .. var hex] when hex.Length > 0:
                {
                    var bytes = Convert.FromHexString(string.Concat(hex));
                    var data = new ManagementBaseObject(new Dictionary<string, object?> { ["Bytes"] = bytes });
                    return () => RaiseWmiEvent(@"root\wmi", "BIOSEvent", new ManagementBaseObject(new Dictionary<string, object?> { ["Data"] = data }));
                }
            case ["etw", var provider, var guid, var id, var name, .. var rest]:
                {
                    var providerGuid = guid == "-" ? Guid.Empty : Guid.Parse(guid);
                    var eventId = int.Parse(id);
                    var eventName = name == "-" ? "" : name;
                    var timeStamp = DateTime.Now;
                    if (rest.Length > 0 && rest[0].StartsWith('@'))
                    {
                        timeStamp = DateTime.Parse(rest[0][1..], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                        rest = rest[1..];
                    }

                    var payload = rest.Select(ParsePayload).ToDictionary();
                    return () => WriteTraceEvent(provider, providerGuid, eventId, eventName, timeStamp, payload);
                }
            case ["net", "tcp" or "udp", "4" or "6", "recv" or "send", var pid, var size]:
                {
                    var processId = int.Parse(pid);
                    var bytes = int.Parse(size);
                    return () => WriteKernelNetworkEvent(words[1] == "tcp", words[2] == "6", words[3] == "send", processId, bytes);
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads "name=type:value", with type int, long or string.
    /// </summary>
    static KeyValuePair<string, object> ParsePayload(string item)
    {
        var equals = item.IndexOf('=');
        var colon = item.IndexOf(':', equals + 1);
        var value = item[(colon + 1)..];

        return new(item[..equals], item[(equals + 1)..colon] switch
        {
            "int" => int.Parse(value),
            "long" => long.Parse(value),
            "string" => value,
            var type => throw new FormatException($"unknown payload type: {type}"),
        });
    }
}
