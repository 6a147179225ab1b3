using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Torritix.TechHub.Plugins.SystemNotification.Events;
using static PInvoke.User32;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

/// <summary>
/// A suspend-resume notification provider implementation
/// </summary>
[DefaultProvider]
[UserProcess(OperationMode.Worker)]
internal class SuspendResumeNotificationProvider : BaseEventNotificationProvider<SuspendResumeNotificationEvent>
{
    private static Win32EventCore _win32EventCore => Win32EventCore.Instance;

    /// <summary>
    /// a process to handle messages Win32EventCore sent, which is responsible to filter and transmit Suspend-Resume messages
    /// to the Provider management, which may the other user processes.
    /// </summary>
    /// <param name="sender">the sender of messages</param>
    /// <param name="msg">incoming message</param>
    private void MessageProcessor(object? sender, Win32MessageArgument msg)
    {
        // Power broadcasts are the only messages this provider handles; every other window message
        // raised by the shared core is ignored here.
        if (msg.Message is not WindowMessages.WM_POWERBROADCAST)
        {
            return;
        }

        SuspendResumeNotificationEvent.SuspendResumeType type;
        // WParam carries the power event code. Only automatic resume is mapped, so other resume
        // notifications produce no event.
        switch ((uint)msg.WParam)
        {
            case (uint)PBT.PBT_APMSUSPEND:
                type = SuspendResumeNotificationEvent.SuspendResumeType.Suspend;
                break;
            case (uint)PBT.PBT_APMRESUMEAUTOMATIC:
                type = SuspendResumeNotificationEvent.SuspendResumeType.Resume;
                break;
            default:
                {
                    // message we don't care
                    return;
                }
        }

        // forward to the manager
        SendPrivateMessage(JsonConvert.SerializeObject(new InterMessage(msg, type)));
    }

    /// <summary>
    /// The raw message travels with the mapped type as JSON, so the receiving process can rebuild
    /// the event without the window handle.
    /// </summary>
    private record InterMessage(Win32MessageArgument win32Msg, SuspendResumeNotificationEvent.SuspendResumeType type);

    /// <summary>
    /// Gets called when the provider receives a private message from the DTP manager
    /// </summary>
    /// <remarks>
    /// Provider may send a private message to the manager via <see cref="BaseService.SendPrivateMessage"/>.
    /// </remarks>
    /// <param name="message">the incoming message</param>
    public override void OnPrivateMessageReceived(string message)
    {
        // A message that deserializes to null throws on the next line; the sender always
        // serializes a non-null record, so this relies on both sides using this record.
        InterMessage? interMsg = JsonConvert.DeserializeObject<InterMessage>(message);
        SuspendResumeNotificationEvent evt = new(interMsg!.type, interMsg!.win32Msg);
        DeliverEvent(evt);
    }

    /// <summary>
    /// Gets called when activation is requested by the DTP manager
    /// </summary>
    public override void Activate()
    {
        // Registration waits for the hidden window first, so this can throw before the handler is
        // attached and no half-subscribed state remains.
        _win32EventCore.RegisterSuspendResumeNotification();
        _win32EventCore.OnWin32MessagesReceived += MessageProcessor;
    }

    /// <summary>
    /// Gets called when deactivation is requested by the DTP manager
    /// </summary>
    public override void Deactivate()
    {
        // Only one suspend-resume handle exists per process; it is counted, so it stays until the
        // last subscriber in this process deregisters.
        _win32EventCore.DeregisterSuspendResumeNotification();
        _win32EventCore.OnWin32MessagesReceived -= MessageProcessor;
    }

    /// <summary>
    /// Gets executed when the provider is requested to stop.
    /// </summary>
    public override void OnStop()
    {
        // Exit only runs once per process; later calls from other providers return early.
        base.OnStop();

        // release the win32 resources Win32EventCore holds for this process
        _win32EventCore.Exit();
    }
}
