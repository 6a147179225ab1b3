/*
 * Holds a single static log, which writes level-tagged lines to standard error.
 */
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Plugins.SystemNotification;

internal static class Shared
{
    public static IDtpLog Log { get; } = new StandardErrorLog();
}
