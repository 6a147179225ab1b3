using System;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

// defines the naming required for implementing event Providers in the event notification system
internal interface IEventNotificationProvider
{
    /// <summary>
    /// Should be the event type the provider delivers; the base class returns its TEvent.
    /// </summary>
    public Type EventType { get; }

    public OperationMode UserProcessOperationMode { get; }

    // Provides virtual lifetime management
    void OnStart();
    void OnStop();

    // Provides virtual activation/deactivation
    void Activate();
    void Deactivate();

    // Provides virtual handler management
    void OnUserHandlerRegistration(Guid userId, object[] userArguments);
    void OnUserHandlerDeregistration(Guid userId, object[] userArguments);
    void OnUserActivation(Guid userId, object[] userArguments);
    void OnUserDeactivation(Guid userId, object[] userArguments);
    /// <summary>
    /// Number of events to keep cached for this provider; the base class requires it to be
    /// non-zero.
    /// </summary>
    uint DefaultMaximumCachedEventNumber { get; }
    public void OnPrivateMessageReceived(string message) { }

    /// <summary>
    /// A null event may be passed through; the userId selects a single recipient, and Guid.Empty
    /// marks no particular user.
    /// </summary>
    public delegate void EventDeliveryDelegate(BaseEvent? @event, Guid userId);
    public delegate void SendPrivateMessageDelegate(string message);
    void SetEventDeliveryDelegate(EventDeliveryDelegate @delegate);
    void SetSendMessageDelegate(SendPrivateMessageDelegate @delegate);
}
