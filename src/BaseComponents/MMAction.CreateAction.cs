/*
 * Turns a configured Monitoring Manager action into the watchdog's runnable action. A disabled
 * action (Validity 0) yields null. Otherwise Type picks which WS action class to build, and each
 * subclass's own settings are read by casting this to the matching MM subclass. Every built action
 * also gets the name, check interval, recovery, target server and log.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService;
using ZennoTo.MonitoringManager.Actions;
using ZennoTo.MonitoringManager.Configuration;


namespace ZennoTo.BaseComponents
{
    /// <summary>
    /// Monitoring Managerのマスタ基本アクションクラス
    /// </summary>
    public partial class MMAction
    {
        public WSAction CreateAction(MMRecovery recovery, MMTargetServer server, ref ElneBex.Log log)
        {
            // Validity is checked before Type, so a disabled action of any type gives null.
            if (Validity == 0) { return null; }

            // Each case casts this to the subclass named by Type; if Type and the real subclass
            // disagree, the cast throws InvalidCastException.
            switch (Type)
            {
                case ActionType.Process:
                    return new WSActionProcess(Name, CheckInterval, recovery, server, ref log, ((MMActionProcess)this).Process, ((MMActionProcess)this).Number);
                case ActionType.Database:
                    return new WSActionDatabase(Name, CheckInterval, recovery, server, ref log, Direction, ((MMActionDatabase)this).ThresholdCount,
                                                ((MMActionDatabase)this).DSN, ((MMActionDatabase)this).User, ((MMActionDatabase)this).Password,
                                                ((MMActionDatabase)this).ConnectionOnly, ((MMActionDatabase)this).Table,
                                                ((MMActionDatabase)this).ConnectionTimeout, ((MMActionDatabase)this).CommandTimeout);
                case ActionType.Hardware:
                    return new WSActionHardware(Name, CheckInterval, recovery, server, ref log, ((MMActionHardware)this).ThresholdCount,
                                                ((MMActionHardware)this).CPUThreshold, ((MMActionHardware)this).RAMThreshold, ((MMActionHardware)this).HDDThreshold);
                case ActionType.Web:
                    return new WSActionWeb(Name, CheckInterval, recovery, server, ref log, Direction, ((MMActionWeb)this).ThresholdCount, ((MMActionWeb)this).URL);
                // Any other ActionType value also gives null, the same as a disabled action.
                default:
                    return null;
            }
        }
    }
}
