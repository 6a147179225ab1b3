/*
 * Lists effective power modes as an enum whose members take the default values 0 through 6 in
 * declaration order.
 */
namespace Torritix.TechHub.Plugins.SystemNotification.Events;

public enum EFFECTIVE_POWER_MODE
{
    EffectivePowerModeBatterySaver,
    EffectivePowerModeBetterBattery,
    EffectivePowerModeBalanced,
    EffectivePowerModeHighPerformance,
    EffectivePowerModeMaxPerformance,
    EffectivePowerModeGameMode,
    EffectivePowerModeMixedReality
}
