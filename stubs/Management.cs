// Stand-in for WMI event watching (System.Management) on this machine: only the members the
// plug-in calls. Events come from the system side (SystemSide.RaiseWmiEvent).
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementScope(string path)
{
    internal string Path { get; } = path;
}

public class WqlEventQuery
{
    internal string ClassName { get; }

    /// <summary>
    /// Only the form "SELECT * FROM &lt;class&gt;" is understood.
    /// </summary>
    public WqlEventQuery(string query)
    {
        var match = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        ClassName = match.Success ? match.Groups[1].Value : throw new ArgumentException($"unsupported query: {query}");
    }
}

/// <summary>
/// Reading a property the object doesn't have throws, as WMI does.
/// </summary>
public class ManagementBaseObject(IDictionary<string, object?> properties)
{
    readonly Dictionary<string, object?> _properties = new(properties, StringComparer.OrdinalIgnoreCase);

    public object? this[string propertyName] => _properties[propertyName];
}

public class EventArrivedEventArgs(ManagementBaseObject newEvent) : EventArgs
{
    public ManagementBaseObject NewEvent { get; } = newEvent;
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

public class ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) : IDisposable
{
    static readonly List<ManagementEventWatcher> _startedWatchers = [];

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        lock (_startedWatchers)
        {
            if (!_startedWatchers.Contains(this))
                _startedWatchers.Add(this);
        }
    }

    public void Stop()
    {
        lock (_startedWatchers)
            _startedWatchers.Remove(this);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Every started watcher whose scope and query class match gets EventArrived on a thread-pool thread.
    /// </summary>
    internal static void Raise(string namespacePath, string className, ManagementBaseObject newEvent)
    {
        lock (_startedWatchers)
        {
            foreach (var watcher in _startedWatchers.Where(w =>
                string.Equals(w._scope.Path, namespacePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(w._query.ClassName, className, StringComparison.OrdinalIgnoreCase)))
            {
                ThreadPool.QueueUserWorkItem(_ => watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs(newEvent)));
            }
        }
    }

    readonly ManagementScope _scope = scope;
    readonly WqlEventQuery _query = query;
}
