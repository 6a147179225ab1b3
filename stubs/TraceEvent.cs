// Stands in for ETW trace sessions (the TraceEvent library's session API) on this machine:
// only the members the plug-in calls. Events come from the internal hooks on TraceEventSession.

using System.Globalization;

using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing
{
    public enum TraceEventID { }

    public enum TraceEventKeyword : ulong { }

    public enum TraceEventLevel
    {
        Verbose = 5,
    }

    public sealed class TraceEventProviderOptions
    {
        public IList<int>? EventIDsToEnable { get; set; }
    }

    public class TraceEvent
    {
        private readonly Dictionary<string, object>? _payload;

        internal TraceEvent(string providerName, string eventName, TraceEventID id, DateTime timeStamp, IReadOnlyDictionary<string, object>? payload)
        {
            ProviderName = providerName;
            EventName = eventName;
            ID = id;
            TimeStamp = timeStamp;
            _payload = payload is null ? null : new Dictionary<string, object>(payload);
        }

        public string ProviderName { get; }

        public string EventName { get; }

        public TraceEventID ID { get; }

        public DateTime TimeStamp { get; }

        // The write hooks carry no keywords, so every event reports none.
        public TraceEventKeyword Keywords => default;

        public object? PayloadByName(string name) =>
            _payload is not null && _payload.TryGetValue(name, out var value) ? value : null;

        public string? PayloadStringByName(string name) =>
            PayloadByName(name) is { } value ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
    }

    public sealed class TraceEventSource : IDisposable
    {
        // Dispatches waiting for Process; guarded by locking the queue itself.
        private readonly Queue<Action> _pending = new();
        private bool _closed;

        internal TraceEventSource()
        {
        }

        public DynamicTraceEventParser Dynamic { get; } = new();

        public KernelTraceEventParser Kernel { get; } = new();

        internal void Post(Action dispatch)
        {
            lock (_pending)
            {
                if (_closed)
                {
                    return;
                }

                _pending.Enqueue(dispatch);
                Monitor.Pulse(_pending);
            }
        }

        /// <summary>Runs handlers on the calling thread until the source is closed.</summary>
        public void Process()
        {
            while (true)
            {
                Action dispatch;
                lock (_pending)
                {
                    while (_pending.Count == 0 && !_closed)
                    {
                        Monitor.Wait(_pending);
                    }

                    if (_closed)
                    {
                        return;
                    }

                    dispatch = _pending.Dequeue();
                }

                // Handlers run outside the lock, so they may write events or stop the session.
                dispatch();
            }
        }

        public void Dispose()
        {
            lock (_pending)
            {
                _closed = true;
                _pending.Clear();
                Monitor.PulseAll(_pending);
            }
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class DynamicTraceEventParser
    {
        internal DynamicTraceEventParser()
        {
        }

        public event Action<TraceEvent>? All;

        // The handler list is read when the event is dispatched, not when it is written.
        internal Action Bind(TraceEvent data) => () => All?.Invoke(data);
    }

    public sealed class KernelTraceEventParser
    {
        internal const string ProviderName = "Windows Kernel";

        internal KernelTraceEventParser()
        {
        }

        [Flags]
        public enum Keywords
        {
            NetworkTCPIP = 0x10000,
        }

        public event Action<TcpIpTraceData>? TcpIpRecv;
        public event Action<TcpIpV6TraceData>? TcpIpRecvIPV6;
        public event Action<UdpIpTraceData>? UdpIpRecv;
        public event Action<UpdIpV6TraceData>? UdpIpRecvIPV6;
        public event Action<TcpIpSendTraceData>? TcpIpSend;
        public event Action<TcpIpV6SendTraceData>? TcpIpSendIPV6;
        public event Action<UdpIpTraceData>? UdpIpSend;
        public event Action<UpdIpV6TraceData>? UdpIpSendIPV6;

        internal Action Bind(bool tcp, bool ipv6, bool send, int processId, int size, DateTime timeStamp) => (tcp, ipv6, send) switch
        {
            (true, false, false) => () => TcpIpRecv?.Invoke(new(nameof(TcpIpRecv), timeStamp, processId, size)),
            (true, true, false) => () => TcpIpRecvIPV6?.Invoke(new(nameof(TcpIpRecvIPV6), timeStamp, processId, size)),
            (false, false, false) => () => UdpIpRecv?.Invoke(new(nameof(UdpIpRecv), timeStamp, processId, size)),
            (false, true, false) => () => UdpIpRecvIPV6?.Invoke(new(nameof(UdpIpRecvIPV6), timeStamp, processId, size)),
            (true, false, true) => () => TcpIpSend?.Invoke(new(nameof(TcpIpSend), timeStamp, processId, size)),
            (true, true, true) => () => TcpIpSendIPV6?.Invoke(new(nameof(TcpIpSendIPV6), timeStamp, processId, size)),
            (false, false, true) => () => UdpIpSend?.Invoke(new(nameof(UdpIpSend), timeStamp, processId, size)),
            (false, true, true) => () => UdpIpSendIPV6?.Invoke(new(nameof(UdpIpSendIPV6), timeStamp, processId, size)),
        };
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    /// <summary>
    /// A kernel TCP/IP or UDP/IP event: the process and the bytes it sent or received.
    /// </summary>
    public abstract class IpTraceData : TraceEvent
    {
        private protected IpTraceData(string eventName, DateTime timeStamp, int processId, int size)
            : base(KernelTraceEventParser.ProviderName, eventName, default, timeStamp, null) => (ProcessID, this.size) = (processId, size);

        public int ProcessID { get; }

        public int size { get; }
    }

    public sealed class TcpIpTraceData : IpTraceData
    {
        internal TcpIpTraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }

    public sealed class TcpIpV6TraceData : IpTraceData
    {
        internal TcpIpV6TraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }

    public sealed class UdpIpTraceData : IpTraceData
    {
        internal UdpIpTraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }

    public sealed class UpdIpV6TraceData : IpTraceData
    {
        internal UpdIpV6TraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }

    public sealed class TcpIpSendTraceData : IpTraceData
    {
        internal TcpIpSendTraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }

    public sealed class TcpIpV6SendTraceData : IpTraceData
    {
        internal TcpIpV6SendTraceData(string eventName, DateTime timeStamp, int processId, int size) : base(eventName, timeStamp, processId, size) { }
    }
}

namespace Microsoft.Diagnostics.Tracing.Session
{
    public enum TraceEventSessionOptions
    {
        Create = 1,
    }

    public sealed class TraceEventSession : IDisposable
    {
        // Session names are machine-wide; this lock guards the registry and every session's
        // provider tables, so a write never races an enable, disable or stop.
        private static readonly object _machineLock = new();
        private static readonly Dictionary<string, TraceEventSession> _liveSessions = new(StringComparer.OrdinalIgnoreCase);

        private readonly string _name;
        // A null id set means every event of that provider.
        private readonly Dictionary<string, HashSet<int>?> _providersByName = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, HashSet<int>?> _providersByGuid = new();
        private KernelTraceEventParser.Keywords _kernelKeywords;

        public TraceEventSession(string sessionName, TraceEventSessionOptions options)
        {
            _name = sessionName;
            lock (_machineLock)
            {
                // Create stops a live session of the same name first.
                _liveSessions.GetValueOrDefault(sessionName)?.Stop(noThrow: true);

                _liveSessions[sessionName] = this;
            }
        }

        public TraceEventSource Source { get; } = new();

        // Level and keywords are accepted but not used: the write hooks carry neither.
        public void EnableProvider(string providerName, TraceEventLevel level, ulong matchAnyKeywords, TraceEventProviderOptions? options) =>
            Enable(_providersByName, providerName, options?.EventIDsToEnable);

        /// <summary>
        /// As in the name overload, the level is not used, so events of every level reach the
        /// session; ETW itself drops events above the level that was enabled.
        /// </summary>
        public void EnableProvider(Guid providerGuid, TraceEventLevel level) =>
            Enable(_providersByGuid, providerGuid, null);

        public void EnableKernelProvider(KernelTraceEventParser.Keywords flags)
        {
            lock (_machineLock)
            {
                _kernelKeywords = flags;
            }
        }

        public void DisableProvider(string providerName)
        {
            lock (_machineLock)
            {
                _providersByName.Remove(providerName);
            }
        }

        public void DisableProvider(Guid providerGuid)
        {
            lock (_machineLock)
            {
                _providersByGuid.Remove(providerGuid);
            }
        }

        // Stopping cannot fail here, so noThrow changes nothing.
        public void Stop(bool noThrow)
        {
            lock (_machineLock)
            {
                if (_liveSessions.TryGetValue(_name, out var live) && live == this)
                {
                    _liveSessions.Remove(_name);
                }

            }

            Source.Dispose();
        }

        public void Dispose() => Stop(noThrow: true);

        /// <summary>
        /// Delivers a provider event to every live session that enabled the provider by name or
        /// GUID, and, when that session listed event ids, only for those ids.
        /// </summary>
        internal static void WriteEvent(string providerName, Guid providerGuid, int id, string eventName, DateTime timeStamp, IReadOnlyDictionary<string, object> payload)
        {
            // ETW reports local time; an unspecified kind is taken as already local.
            var localTime = timeStamp.Kind == DateTimeKind.Utc ? timeStamp.ToLocalTime() : DateTime.SpecifyKind(timeStamp, DateTimeKind.Local);
            var data = new TraceEvent(providerName, eventName, (TraceEventID)id, localTime, payload);

            lock (_machineLock)
            {
                foreach (var session in _liveSessions.Values)
                {
                    if (Allows(session._providersByName, providerName, id) || Allows(session._providersByGuid, providerGuid, id))
                    {
                        session.Source.Post(session.Source.Dynamic.Bind(data));
                    }
                }
            }
        }

        /// <summary>Delivers a TCP/UDP receive or send to every live session with the NetworkTCPIP keyword.</summary>
        internal static void WriteKernelNetworkEvent(bool tcp, bool ipv6, bool send, int processId, int size)
        {
            var timeStamp = DateTime.Now;
            lock (_machineLock)
            {
                foreach (var session in _liveSessions.Values)
                {
                    if (session._kernelKeywords.HasFlag(KernelTraceEventParser.Keywords.NetworkTCPIP))
                    {
                        session.Source.Post(session.Source.Kernel.Bind(tcp, ipv6, send, processId, size, timeStamp));
                    }
                }
            }
        }

        private static bool Allows<TKey>(Dictionary<TKey, HashSet<int>?> providers, TKey key, int id) where TKey : notnull =>
            providers.TryGetValue(key, out var ids) && (ids is null || ids.Contains(id));

        private void Enable<TKey>(Dictionary<TKey, HashSet<int>?> providers, TKey key, IList<int>? eventIds) where TKey : notnull
        {
            lock (_machineLock)
            {
                providers[key] = eventIds is null ? null : new HashSet<int>(eventIds);
            }
        }
    }
}
