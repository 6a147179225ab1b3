namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

/// <summary>
/// Represents the operation mode of processes which provider runs in.
/// </summary>
internal enum OperationMode
{
    /// <summary>
    /// The value 0 matches Default, so an unset mode means Standalone.
    /// </summary>
    Standalone = 0, // this is default
    Worker,
    Exclusive,
    Default = Standalone
}
