/*
 * Monitoring-side settings for a recovery that starts a process. The constructor fixes Name and
 * Type; the target OS, command, argument, wait time, window style and credentials are set
 * afterward.
 */
using System;

using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService;
using ZennoTo.WatchdogService.Global;
using ZennoTo.MonitoringManager.Configuration;

namespace ZennoTo.MonitoringManager.Recoveries
{
    public class MMRecoveryProcessStart : MMRecovery
    {
        // プロパティ
        public TargetServerOSType OSType { get; set; }
        public String Process { get; set; }
        public String Argument { get; set; }
        public String WaitTime { get; set; }
        public String WindowStyle { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
        public String Domain { get; set; }


        // コンストラクタ
        public MMRecoveryProcessStart()
        {
            // This is the same Name that the watchdog-side WSRecoveryProcessStart gives itself.
            Name = "ProcessStart";
            Type = RecoveryType.ProcessStart;
        }
    }
}
