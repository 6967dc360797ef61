/*
 * Serializable settings for a web check, adding a URL and a consecutive-failure threshold to the
 * inherited MMAction fields. XmlSerializer runs this constructor first, so elements absent from
 * the XML keep these defaults.
 */
using System;
using System.Xml.Serialization;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Configuration;

namespace ZennoTo.MonitoringManager.Actions
{
    /// <summary>
    /// Monitoring ManagerのWebアクションクラス
    /// </summary>
    public class MMActionWeb : MMAction
    {
        #region プロパティ
        [XmlElement("thresholdCount")]
        public Int32 ThresholdCount { get; set; }

        [XmlElement("url")]
        public String URL { get; set; }
        #endregion

        public MMActionWeb()
        {
            Type = ActionType.Web;
            Validity = 1;
            CheckInterval = 1000 * 60;
            ThresholdCount = 3;            
        }
    }
}
