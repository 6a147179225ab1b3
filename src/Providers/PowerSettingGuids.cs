/*
 * Holds two power-setting GUIDs as static fields, in the Guid form that
 * Win32EventCore.RegisterPowerSettingNotification accepts.
 */
namespace Torritix.TechHub.Plugins.SystemNotification.Providers;

internal class PowerSettingGuids
{
    public static Guid LidStateChangedGuid = new Guid("ba3e0f4d-b817-4094-a2d1-d56379e6a0f3");

    public static Guid AcdcPowerSourceGuid = new Guid("5d3e9a59-e9d5-4b00-a6bd-ff34ff516548");
}
