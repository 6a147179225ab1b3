/*
 * Feeds one caller's callback from a queue guarded by a lock and monitor. The owner's Post adds
 * events, and Listen waits for one, waits out the delay and then calls the callback outside the
 * lock. Run does this on the caller's thread and RunAsync on a long-running task. Start sets the
 * running flag before the owner activates the provider, and Stop clears it, wakes every wait and
 * deactivates. Dispose also removes the listener and, if the owner still held it, deregisters the
 * user from the provider.
 */
using Torritix.TechHub.Plugins.SystemNotification.Providers;

namespace Torritix.TechHub.Plugins.SystemNotification;

/// <summary>
/// One caller's listener: it holds the events waiting for the callback and calls the callback on
/// the thread that runs it.
/// </summary>
internal class EventListener : IEventListener
{
    readonly SystemNotificationSupport _owner;
    readonly Action<BaseEvent?> _callback;
    readonly Queue<BaseEvent?> _events = new();
    readonly object _sync = new();
    /// <summary>
    /// Starts at one, so by default at most one event waits; a limit of zero makes Post drop every
    /// event.
    /// </summary>
    uint _maximumCachedEvents = 1;
    TimeSpan _delayInterval = TimeSpan.Zero;
    bool _running;

    public Guid UserId { get; } = Guid.NewGuid();
    public IEventNotificationProvider Provider { get; }
    public object[] Arguments { get; }

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                return _running;
            }
        }
    }

    internal EventListener(SystemNotificationSupport owner, IEventNotificationProvider provider, object[] arguments, Action<BaseEvent?> callback)
    {
        _owner = owner;
        Provider = provider;
        Arguments = arguments;
        _callback = callback;
    }

    public void Run()
    {
        Start();
        Listen();
    }

    public Task RunAsync()
    {
        Start();
        return Task.Factory.StartNew(Listen, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// The listener counts as running before the provider is activated, so an event sent during
    /// activation is kept.
    /// </summary>
    void Start()
    {
        lock (_sync)
        {
            _running = true;
        }

        try
        {
            _owner.Activate(this);
        }
        catch
        {
            lock (_sync)
            {
                _running = false;
            }

            throw;
        }
    }

    void Listen()
    {
        while (true)
        {
            BaseEvent? @event;
            lock (_sync)
            {
                // Loops because PulseAll wakes every waiter, and Stop wakes it too; the flag and
                // the count are checked again on each wake.
                while (_running && _events.Count == 0)
                {
                    Monitor.Wait(_sync);
                }

                if (!_running)
                {
                    return;
                }

                @event = _events.Dequeue();

                // The callback is made the delay after the event is taken; Stop ends the wait.
                var due = DateTime.UtcNow + _delayInterval;
                while (_running && DateTime.UtcNow < due)
                {
                    // A Post during the delay also wakes this wait, so the remaining time is
                    // recomputed on each pass; a zero delay skips the loop.
                    Monitor.Wait(_sync, due - DateTime.UtcNow);
                }

                // An event already dequeued is discarded when Stop comes during the delay.
                if (!_running)
                {
                    return;
                }
            }

            // Called outside the lock so a slow callback doesn't block Post or Stop; events posted
            // meanwhile queue up to the limit.
            _callback(@event);
        }
    }

    /// <summary>
    /// An event arriving when the cache is full is dropped.
    /// </summary>
    internal void Post(BaseEvent? @event)
    {
        lock (_sync)
        {
            if (_events.Count >= _maximumCachedEvents)
            {
                Shared.Log.Debug($"event dropped, {_events.Count} already cached: {@event?.Name}");
                return;
            }

            _events.Enqueue(@event);
            Monitor.PulseAll(_sync);
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            // A listener that never ran, or was already stopped, returns here, so Dispose doesn't
            // decrement the owner's activation count.
            if (!_running)
            {
                return;
            }

            _running = false;
            Monitor.PulseAll(_sync);
        }

        _owner.Deactivate(this);
    }

    public void SetDelayInterval(TimeSpan delayInterval)
    {
        lock (_sync)
        {
            _delayInterval = delayInterval;
        }
    }

    public void SetMaximumNumberOfCachedEvent(uint maxNumber)
    {
        lock (_sync)
        {
            _maximumCachedEvents = maxNumber;
        }
    }

    public void Dispose()
    {
        Stop();

        if (_owner.Remove(this))
        {
            Provider.OnUserHandlerDeregistration(UserId, Arguments);
        }
    }
}
