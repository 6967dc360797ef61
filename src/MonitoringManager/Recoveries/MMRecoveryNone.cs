/*
 * Recovery setting for the "None" recovery type; it adds no fields and only fixes Name and Type in
 * its constructor.
 */
using System;
using ZennoTo.Interop;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Configuration;

namespace ZennoTo.MonitoringManager.Recoveries
{
    /// <summary>
    /// Monitoring ManagerのNoneリカバリクラス
    /// </summary>
    public class MMRecoveryNone : MMRecovery
    {
        public MMRecoveryNone()
        {
            Name = "None";
            Type = RecoveryType.None;
        }        
    }
}
