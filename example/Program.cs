// The host's part: loads the plug-in, registers for every event kind, prints what arrives, and
// hands standard input to the stand-in system's console.
using Stubs;
using Torritix.TechHub.Plugins.SystemNotification;
using Torritix.TechHub.Plugins.SystemNotification.ETW.Events;
using Torritix.TechHub.Plugins.SystemNotification.Events;

using var plugin = new SystemNotificationSupport();

static void Print(BaseEvent e) => Console.WriteLine($"{e.GetType().Name}: {e}");

plugin.RegisterEvent<AcDcPowerSourceEvent>(Print, new AcDcPowerSourceEvent.UserArgument { RequestInitialStateEvent = true });
plugin.RegisterEvent<BiosEvent>(Print);
plugin.RegisterEvent<SuspendResumeNotificationEvent>(Print);
plugin.RegisterEvent<SystemForegroundEvent>(Print);
plugin.RegisterEvent<ModernStandbyTraceEvent>(Print);
plugin.RegisterEvent<NetworkTraceEvent>(Print);
plugin.RegisterEvent<SleepStudyTraceEvent>(Print);

SystemSide.RunConsole(Console.In, Console.Out);
