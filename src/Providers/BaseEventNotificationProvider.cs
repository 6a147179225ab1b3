using System;
using System.Linq;
using System.Reflection;

using static Torritix.TechHub.Plugins.SystemNotification.Providers.IEventNotificationProvider;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

/// <summary>
/// Base for every notification source: it checks the cache limit, reads the operation mode from an
/// attribute, and forwards events through delegates set by the server.
/// </summary>
internal abstract class BaseEventNotificationProvider<TEvent> : IEventNotificationProvider where TEvent : BaseEvent
{
    public virtual OperationMode UserProcessOperationMode { get; }

    public virtual Type EventType => typeof(TEvent);

    // Provides basic definition for all event providers.
    protected BaseEventNotificationProvider()
    {
        // This calls a virtual property from the constructor, so an override is evaluated before
        // the derived constructor has run and must not depend on derived fields.
        if (DefaultMaximumCachedEventNumber == 0)
            throw new ArgumentException("bad implementation in " + GetType().Name + ": DefaultMaximumCachedEventNumber must not be zero");

        // Set the operation as defined or standalone.
        var userProcessAttrib = GetType()
            .GetCustomAttributes(false)
            .Where(attr => attr is UserProcessAttribute)
            .Cast<UserProcessAttribute>()
            .FirstOrDefault();

        // With no UserProcess attribute the mode is Standalone. A cast to an undefined enum value
        // fails construction rather than being stored.
        UserProcessOperationMode = userProcessAttrib is not null
            ? userProcessAttrib.Mode is var mode && Enum.IsDefined(mode)
                    ? userProcessAttrib.Mode
                    : throw new ArgumentException($"illegal value for {nameof(UserProcessAttribute)}: {mode}")
            : OperationMode.Standalone;
    }

    /// <summary>
    /// Override to change the cache size; zero is rejected in the constructor.
    /// </summary>
    public virtual uint DefaultMaximumCachedEventNumber => 10u;

    // provides virtual lifetime management
    public virtual void OnStart() { }
    public virtual void OnStop() { }

    // provides virtual activation/deactivation
    // This function should start the core functionality for gathering the respective event/update/action/threshold values.
    public virtual void Activate() { }

    // This function should stop the gathering of all event, updates, or side-effects
    public virtual void Deactivate() { }

    // provides virtual handler management
    public virtual void OnUserHandlerRegistration(Guid userId, object[] userArgs) { }
    public virtual void OnUserHandlerDeregistration(Guid userId, object[] userArgs) { }
    public virtual void OnUserActivation(Guid userId, object[] userArguments) { }
    public virtual void OnUserDeactivation(Guid userId, object[] userArguments) { }
    public virtual void OnPrivateMessageReceived(string message)
    {

    }

    // access stored delegate object for event transfer to IEventNotificationServer
    EventDeliveryDelegate? _eventDeliveryDelegate;
    /// <summary>
    /// Until a delegate is set, DeliverEvent and SendPrivateMessage do nothing and their input is
    /// dropped without notice.
    /// </summary>
    public void SetEventDeliveryDelegate(EventDeliveryDelegate del) => _eventDeliveryDelegate = del;

    SendPrivateMessageDelegate? _sendPrivateMessageDelegate;

    public void SetSendMessageDelegate(SendPrivateMessageDelegate del) => _sendPrivateMessageDelegate = del;

    /// <summary>
    /// Guid.Empty marks an event that is not addressed to a particular user.
    /// </summary>
    protected void DeliverEvent(TEvent? @event) => DeliverEvent(@event, Guid.Empty);
    // API for an event to submit itself to IEventNotificationServer
    protected void DeliverEvent(TEvent? @event, Guid userId) => _eventDeliveryDelegate?.Invoke(@event, userId);
    protected void SendPrivateMessage(String message) => _sendPrivateMessageDelegate?.Invoke(message);
}

/// <summary>
/// Not inherited, so a subclass of an attributed provider falls back to Standalone unless it
/// carries the attribute itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal class UserProcessAttribute : Attribute
{
    public OperationMode Mode;

    public UserProcessAttribute(OperationMode mode)
    {
        Mode = mode;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal class DefaultProviderAttribute : Attribute
{
}
