using Torritix.TechHub.Plugins.SystemNotification.Providers;

namespace Torritix.TechHub.Plugins.SystemNotification;

public interface ISystemNotificationSupport
{
    /// <summary>
    /// Callbacks receive the concrete event type requested through TEvent.
    /// </summary>
    delegate void EventReceiveCallback<TEvent>(TEvent e) where TEvent : BaseEvent;

    /// <summary>
    /// Get an event <see cref="IEventListener"/> for event TEvent
    /// </summary>
    /// <typeparam name="TEvent">
    /// An event the caller wants to handle. It must be inherited from type <see cref="BaseEvent"/>.
    /// </typeparam>
    /// <param name="userCallback">The callback user wants as the handler.</param>
    /// <param name="args">arguments to create a specific variant <see cref="BaseEvent"/> if there are more than one
    /// event created by the <see cref="BaseEvent"/> factory.</param>
    IEventListener GetEventListener<TEvent>(EventReceiveCallback<TEvent> userCallback, params object[] args) where TEvent : BaseEvent;

    /// <summary>
    /// Register for events specified by <typeparamref name="TEvent"></typeparamref>.
    /// </summary>
    /// <typeparam name="TEvent">Event types which is inherited from <see cref="BaseEvent"/></typeparam>
    /// <param name="userCallback">Event receive callback to receive events</param>
    void RegisterEvent<TEvent>(EventReceiveCallback<TEvent> userCallback, params object[] args) where TEvent : BaseEvent;

    /// <summary>
    /// Deregister for an event
    /// </summary>
    /// <typeparam name="TEvent">Event type</typeparam>
    /// <param name="userCallback">Event receive callback to receive events</param>
    void DeregisterEvent<TEvent>(EventReceiveCallback<TEvent> userCallback) where TEvent : BaseEvent;
}
