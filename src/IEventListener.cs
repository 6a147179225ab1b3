namespace Torritix.TechHub.Plugins.SystemNotification;

/// <summary>
/// Implementations must be disposed to release provider subscriptions.
/// </summary>
public interface IEventListener : IDisposable
{
    /// <summary>
    /// Starts listening for events from the provider on current thread. This method blocks the current thread. 
    /// </summary>
    void Run();

    /// <summary>
    /// Starts listening for events from the provider on a separate thread.
    /// </summary>
    /// <returns>a task for this call</returns>
    Task RunAsync();

    /// <summary>
    /// Stops listening for events from providers
    /// </summary>
    void Stop();

    /// <summary>
    /// make listener apply defalt delay interval for its callback
    /// a Default value is 0, no delay, call whenever an event of interest occurs
    /// </summary>
    /// <param name="delayInterval">delayed interval for a callback</param>
    void SetDelayInterval(TimeSpan delayInterval);

    /// <summary>
    /// Set the maximum number of events will be cached
    /// when user callback is set to non-blocking mode. Default value is 1.
    /// </summary>
    /// <remarks>
    /// if max number is 0, all arriving events will be rejected.
    ///
    /// either *blocking* or *non-blocking callback* will be used in the listener
    /// depends on which one of them is set.
    /// *blocking callback* wins if both are set.
    /// </remarks>
    /// <param name="maxNumber">
    /// A value indicates how many events to be cached. It should be larger than 0.
    /// Default value is 1.
    /// </param>
    void SetMaximumNumberOfCachedEvent(uint maxNumber);
}
