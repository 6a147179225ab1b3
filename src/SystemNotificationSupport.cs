using Torritix.TechHub.Plugins.SystemNotification.Providers;

namespace Torritix.TechHub.Plugins.SystemNotification;

/// <summary>
/// The plug-in's service: it starts every default provider, counts their activations and hands
/// their events to the callers' listeners. Every provider runs in this process, whatever its
/// operation mode, so a provider's private message goes straight back to that provider.
/// </summary>
public class SystemNotificationSupport : ISystemNotificationSupport, IDisposable
{
    readonly Dictionary<Type, IEventNotificationProvider> _providers = [];
    readonly Dictionary<IEventNotificationProvider, int> _activeListenerCounts = [];
    readonly object _activationSync = new();

    readonly Dictionary<Guid, EventListener> _listeners = [];
    readonly List<(Delegate Callback, EventListener Listener)> _registeredListeners = [];
    readonly object _sync = new();
    bool _disposed;

    public SystemNotificationSupport()
    {
        var providerTypes = typeof(SystemNotificationSupport).Assembly.GetTypes()
            .Where(type => !type.IsAbstract
                && type.IsDefined(typeof(DefaultProviderAttribute), false)
                && typeof(IEventNotificationProvider).IsAssignableFrom(type));

        foreach (var type in providerTypes)
        {
            var provider = (IEventNotificationProvider)Activator.CreateInstance(type)!;
            provider.SetEventDeliveryDelegate((@event, userId) => Deliver(provider, @event, userId));
            provider.SetSendMessageDelegate(provider.OnPrivateMessageReceived);
            _providers.Add(provider.EventType, provider);
            provider.OnStart();
        }
    }

    /// <summary>
    /// Guid.Empty goes to every running listener of the provider; a user id to that user's
    /// listener alone, even before it runs.
    /// </summary>
    void Deliver(IEventNotificationProvider provider, BaseEvent? @event, Guid userId)
    {
        EventListener[] listeners;
        lock (_sync)
        {
            listeners = userId == Guid.Empty
                ? _listeners.Values.Where(listener => listener.Provider == provider && listener.IsRunning).ToArray()
                : _listeners.TryGetValue(userId, out var listener) ? [listener] : [];
        }

        foreach (var listener in listeners)
        {
            listener.Post(@event);
        }
    }

    public IEventListener GetEventListener<TEvent>(ISystemNotificationSupport.EventReceiveCallback<TEvent> userCallback, params object[] args) where TEvent : BaseEvent
    {
        if (!_providers.TryGetValue(typeof(TEvent), out var provider))
        {
            throw new ArgumentException($"no provider for {typeof(TEvent).Name}", nameof(TEvent));
        }

        var listener = new EventListener(this, provider, args, @event => userCallback((TEvent)@event!));

        // The listener is known before the provider hears of the user, so an initial event
        // delivered during registration reaches it.
        lock (_sync)
        {
            _listeners.Add(listener.UserId, listener);
        }

        try
        {
            provider.OnUserHandlerRegistration(listener.UserId, args);
        }
        catch
        {
            Remove(listener);
            throw;
        }

        return listener;
    }

    public void RegisterEvent<TEvent>(ISystemNotificationSupport.EventReceiveCallback<TEvent> userCallback, params object[] args) where TEvent : BaseEvent
    {
        var listener = (EventListener)GetEventListener(userCallback, args);
        listener.SetMaximumNumberOfCachedEvent(listener.Provider.DefaultMaximumCachedEventNumber);

        lock (_sync)
        {
            _registeredListeners.Add((userCallback, listener));
        }

        listener.RunAsync();
    }

    public void DeregisterEvent<TEvent>(ISystemNotificationSupport.EventReceiveCallback<TEvent> userCallback) where TEvent : BaseEvent
    {
        EventListener[] listeners;
        lock (_sync)
        {
            listeners = _registeredListeners.Where(entry => entry.Callback.Equals(userCallback)).Select(entry => entry.Listener).ToArray();
            _registeredListeners.RemoveAll(entry => entry.Callback.Equals(userCallback));
        }

        foreach (var listener in listeners)
        {
            listener.Dispose();
        }
    }

    /// <summary>
    /// The first running listener of a provider activates it.
    /// </summary>
    internal void Activate(EventListener listener)
    {
        lock (_activationSync)
        {
            _activeListenerCounts.TryGetValue(listener.Provider, out var count);
            if (count == 0)
            {
                listener.Provider.Activate();
            }

            _activeListenerCounts[listener.Provider] = count + 1;
        }

        listener.Provider.OnUserActivation(listener.UserId, listener.Arguments);
    }

    /// <summary>
    /// The last running listener of a provider to stop deactivates it.
    /// </summary>
    internal void Deactivate(EventListener listener)
    {
        listener.Provider.OnUserDeactivation(listener.UserId, listener.Arguments);

        lock (_activationSync)
        {
            var count = --_activeListenerCounts[listener.Provider];
            if (count == 0)
            {
                listener.Provider.Deactivate();
            }
        }
    }

    internal bool Remove(EventListener listener)
    {
        lock (_sync)
        {
            return _listeners.Remove(listener.UserId);
        }
    }

    public void Dispose()
    {
        EventListener[] listeners;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            listeners = [.. _listeners.Values];
        }

        foreach (var listener in listeners)
        {
            listener.Dispose();
        }

        foreach (var provider in _providers.Values)
        {
            provider.OnStop();
        }
    }
}
