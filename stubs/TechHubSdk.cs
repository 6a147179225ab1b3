// Stand-in for the TechHub SDK (the maker's own library, not served): only the members the
// plug-in calls. The log writes "LEVEL message" lines to standard error.
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Trace(string message);
        IDtpLog Trace(Exception exception, string message);
        IDtpLog Error(string message);
    }

    public class StandardErrorLog : IDtpLog
    {
        IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {message}");
            return this;
        }

        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");
        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Trace(Exception exception, string message) => Write("TRACE", $"{message}: {exception}");
        public IDtpLog Error(string message) => Write("ERROR", message);
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>
    /// Runs the given action once, on the first Dispose.
    /// </summary>
    public class Disposable(Action onDispose) : IDisposable
    {
        Action? _onDispose = onDispose;

        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Waits for the semaphore; disposing the result releases it.
        /// </summary>
        public static Disposable DisposableWait(this SemaphoreSlim semaphore)
        {
            semaphore.Wait();
            return new Disposable(() => semaphore.Release());
        }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Calls every handler, even when an earlier one throws; a throw is written to standard error.
        /// </summary>
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            foreach (var single in handler?.GetInvocationList() ?? [])
            {
                try
                {
                    ((EventHandler<T>)single)(sender, args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"ERROR event handler threw: {e}");
                }
            }
        }
    }
}
