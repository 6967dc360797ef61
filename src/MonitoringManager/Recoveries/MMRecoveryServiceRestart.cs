/*
 * Describes a service-restart recovery on the monitoring-manager side: the constructor fixes its
 * name and recovery type, and ServiceName holds the service to restart.
 */
using System;
using ZennoTo.Interop;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Recoveries
{
    /// <summary>
    /// サービス再起動リカバリー(MM側)
    /// </summary>
    public class MMRecoveryServiceRestart : MMRecovery
    {
        //--------------------------------------------------
        // プロパティ
        //--------------------------------------------------

        /// <summary>
        /// サービス名
        /// </summary>
        public string ServiceName { get; set; }


        //--------------------------------------------------
        // メソッド
        //--------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MMRecoveryServiceRestart()
        {
            // Name and Type are set together so the object identifies as a ServiceRestart
            // recovery.
            Name = "ServiceRestart";
            Type = RecoveryType.ServiceRestart;
        }
    }
}
