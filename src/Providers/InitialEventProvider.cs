namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

/// <summary>
/// Keeps the latest event, so a user that asks for it at registration gets the current state at
/// once. Events arrive on the message thread and users on the caller's, so both take the lock.
/// </summary>
internal abstract class InitialEventProvider<TEvent> : BaseEventNotificationProvider<TEvent> where TEvent : BaseEvent
{
    readonly object _sync = new();
    readonly HashSet<Guid> _users = [];
    TEvent? _latestEvent;

    protected void OnEventDelivery(TEvent @event)
    {
        lock (_sync)
        {
            _latestEvent = @event;
            DeliverEvent(@event);
        }
    }

    protected void OnUserAdded(Guid userId, bool requestInitialState)
    {
        lock (_sync)
        {
            _users.Add(userId);

            if (requestInitialState && _latestEvent is not null)
            {
                DeliverEvent(_latestEvent, userId);
            }
        }
    }

    protected void OnUserRemoved(Guid userId)
    {
        lock (_sync)
        {
            _users.Remove(userId);

            if (_users.Count == 0)
            {
                _latestEvent = null;
            }
        }
    }
}
