/*
 * Reboot recovery settings with no properties of their own; the constructor only fixes Name and
 * Type.
 */
using System;

using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Recoveries
{
    public class MMRecoveryReboot : MMRecovery
    {
        // コンストラクタ
        public MMRecoveryReboot()
        {
            Name = "Reboot";
            Type = RecoveryType.Reboot;
        }
    }
}
