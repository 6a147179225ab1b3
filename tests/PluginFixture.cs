using System.Collections.Concurrent;
using Torritix.TechHub.Plugins.SystemNotification;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemNotification.Tests;

/// <summary>
/// One plug-in for the whole run: Win32EventCore is one per process and its Exit is final.
/// </summary>
public sealed class PluginFixture : IDisposable
{
    public SystemNotificationSupport Plugin { get; } = new();

    public void Dispose() => Plugin.Dispose();
}

[CollectionDefinition(Name)]
public class PluginCollection : ICollectionFixture<PluginFixture>
{
    public const string Name = "plug-in";
}

/// <summary>
/// A running listener that keeps what it receives.
/// </summary>
sealed class Received<TEvent> : IDisposable where TEvent : BaseEvent
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    readonly BlockingCollection<TEvent> _events = [];
    readonly IEventListener _listener;

    public Received(SystemNotificationSupport plugin, params object[] args)
    {
        _listener = plugin.GetEventListener<TEvent>(_events.Add, args);
        _listener.SetMaximumNumberOfCachedEvent(100);
        _listener.RunAsync();
    }

    public TEvent Next() => _events.TryTake(out var e, Timeout) ? e : throw new TimeoutException($"no {typeof(TEvent).Name}");

    public void Dispose() => _listener.Dispose();
}
