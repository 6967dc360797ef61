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
    public class MMAction
    {
        #region プロパティ
        [XmlIgnore]
        public string Name { get; set; }

        [XmlIgnore]
        public ActionType Type { get; set; }

        [XmlIgnore]
        public ActionDirection Direction { get; set; }

        [XmlIgnore]
        public MMRecovery Recovery { get; set; }

        [XmlElement("validity")]
        public Int32 Validity { get; set; }

        [XmlElement("checkInterval")]
        public Int32 CheckInterval { get; set; }

        #endregion

        public WatchdogAction CreateAction(MMTargetServer server, ref ElneBex.Log log)
        {
            if (Validity == 0) { return null; }

            switch (Type)
            {
                case ActionType.ProcessRun:
                    return new WSActionProcessRun(Name, CheckInterval, Recovery, server, ref log, ((MMActionProcessRun)this).SearchWord);
                case ActionType.ServiceRun:
                    return new WSActionServiceRun(Name, CheckInterval, Recovery, server, ref log, ((MMActionServiceRun)this).SearchWord);
                case ActionType.Database:
                    return new WSActionDatabase(Name, CheckInterval, Recovery, server, ref log, Direction, ((MMActionDatabase)this).ThresholdCount,
                                                ((MMActionDatabase)this).DSN, ((MMActionDatabase)this).User, ((MMActionDatabase)this).Password,
                                                ((MMActionDatabase)this).ConnectionOnly, ((MMActionDatabase)this).Table,
                                                ((MMActionDatabase)this).ConnectionTimeout, ((MMActionDatabase)this).CommandTimeout);
                case ActionType.Hardware:
                    return new WSActionHardware(Name, CheckInterval, Recovery, server, ref log, ((MMActionHardware)this).ThresholdCount,
                                                ((MMActionHardware)this).CPUThreshold, ((MMActionHardware)this).RAMThreshold, ((MMActionHardware)this).HDDThreshold);
                case ActionType.Web:
                    return new WSActionWeb(Name, CheckInterval, Recovery, server, ref log, Direction, ((MMActionWeb)this).ThresholdCount, ((MMActionWeb)this).URL);
                default:
                    return null;
            }
        }
    }
}
