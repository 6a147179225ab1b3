/*
 * Reads a named payload field of a trace event as T, returning default(T) instead of throwing.
 * Unboxing needs the exact type, so an int payload read as long also yields 0. Errors are logged
 * only when a log is passed.
 */
using System;

using Torritix.TechHub.Sdk.Common.Utilities.Logging;

using Microsoft.Diagnostics.Tracing;

namespace Torritix.TechHub.Plugins.SystemNotification.ETW.Providers
{
    public static class ModernStandbyTraceEventProviderExtensions
    {
        public static T GetPayloadOrDefaultByName<T>(this TraceEvent data, string name, IDtpLog log = null)
        {
            try
            {
                return (T)data.PayloadByName(name);
            }
            catch (Exception ex)
            {
                log?.Debug(ex, $"Throw when requesting for \"{name}\"");
                return default;
            }
        }
    }
}
