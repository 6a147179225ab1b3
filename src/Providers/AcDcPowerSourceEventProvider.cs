using Torritix.TechHub.Plugins.SystemNotification.Events;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

using PInvoke;

using static PInvoke.User32.WindowMessage;

using System;
using System.Diagnostics;

namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

[DefaultProvider]
internal class AcDcPowerSourceEventProvider : InitialEventProvider<AcDcPowerSourceEvent>
{
    /// <summary>
    /// WPARAM value of WM_POWERBROADCAST that signals a power setting change; every other power
    /// broadcast is ignored.
    /// </summary>
    const int PBT_POWERSETTINGCHANGE = 0x8013;

    readonly IDtpLog _log = Shared.Log;

    protected Guid PowerSettingGuid => PowerSettingGuids.AcdcPowerSourceGuid;

    // Static core manager for Win32 messages
    Win32EventCore _win32EventCore => Win32EventCore.Instance;

    /// <summary>
    /// Only a change to the AC/DC source setting with a first data byte of 0 or 1 becomes an event;
    /// anything else is logged and dropped.
    /// </summary>
    void MessageProcessor(object sender, Win32MessageArgument msg, Guid psId, byte[] psData)
    {
        // decode power setting change
        if ((int)msg.WParam != PBT_POWERSETTINGCHANGE)
            return;

        // filter interested information GUID
        if (psId != PowerSettingGuid)
        {
            _log.Trace($"the power-setting GUID is not the interested one: {psId}");
            return;
        }

        // get raw data
        if (psData.Length == 0)
        {
            _log.Error("the power-setting data is missing");
            return;
        }

        // Only the first byte is read. 0 and 1 map directly onto SystemPowerCondition, and any
        // larger value is rejected before the cast.
        byte rawState = psData[0];
        if (rawState >= 2)
        {
            _log.Error($"invalid value of power-setting data: {rawState}");
            return;
        }

        // create and deliver event
        _log.Debug($"{nameof(AcDcPowerSourceEvent)} is to be delivered: raw state = {rawState}");

        var evt = new AcDcPowerSourceEvent((AcDcPowerSourceEvent.SystemPowerCondition)rawState, msg, psData);
        OnEventDelivery(evt);
    }

    /// <summary>
    /// Accepts no arguments, or exactly one UserArgument that asks for an initial-state event; any
    /// other shape throws.
    /// </summary>
    public override void OnUserHandlerRegistration(Guid userId, object[] args)
    {
        bool requestInitialState;
        if (args is not null && args.Length == 1 && args[0] is AcDcPowerSourceEvent.UserArgument userArgument)
        {
            requestInitialState = userArgument.RequestInitialStateEvent;
        }
        else if (args is null || args.Length == 0)
        {
            requestInitialState = false;
        }
        else
        {
            throw new ArgumentException($"register {nameof(AcDcPowerSourceEvent)} requires none or one argument of type UserArgument>");
        }

        OnUserAdded(userId, requestInitialState);
    }

    public override void OnUserHandlerDeregistration(Guid userId, object[] __) => OnUserRemoved(userId);

    public override void Activate()
    {
        // Attaching the handler and registering the GUID under the core's lock keeps these two
        // steps from interleaving with another provider's changes.
        lock (_win32EventCore.Sync)
        {
            // hook the message procedure
            _win32EventCore.OnWin32MessagesReceived += this.BaseMessageProcessor;

            // announce the interested power setting GUID to the core
            _win32EventCore.RegisterPowerSettingNotification(PowerSettingGuid);
        }
    }

    /// <summary>
    /// This reverses Activate under the same lock, removing the handler and the registration
    /// together.
    /// </summary>
    public override void Deactivate()
    {
        lock (_win32EventCore.Sync)
        {
            // unhook the message procedure
            _win32EventCore.OnWin32MessagesReceived -= this.BaseMessageProcessor;

            // un-announce the power setting GUID
            _win32EventCore.DeregisterPowerSettingNotification(PowerSettingGuid);
        }
    }

    /// <summary>
    /// The LParam is unpacked only for WM_POWERBROADCAST with PBT_POWERSETTINGCHANGE, since other
    /// messages and power broadcasts carry no power-setting structure.
    /// </summary>
    void BaseMessageProcessor(object sender, Win32MessageArgument msg)
    {
        if (msg.Message != (uint)WM_POWERBROADCAST || (int)msg.WParam != PBT_POWERSETTINGCHANGE)
            return;

        // unpack data struct from argument
        Win32EventCore.ExtractPowerSettingData((nint)msg.LParam, out var data, out var psData);

        // proceed to specific provider processor
        MessageProcessor(sender, msg, data.PowerSetting, psData);
    }

    /// <summary>
    /// Exit is called on the shared core, which is also reached from other providers through
    /// Instance.
    /// </summary>
    public override void OnStop()
    {
        base.OnStop();

        // tell the core to release
        _win32EventCore.Exit();
    }
}
