/*
 * Monitoring-side settings for an active ping check; XmlSerializer keeps the constructor's
 * defaults for any element absent from the XML.
 */
using System;
using System.Xml.Serialization;

using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions
{
	public class MMActionPing : MMAction
	{
        // プロパティ
        [XmlElement("thresholdCount")]
		public int ThresholdCount { get; set; }


        // コンストラクタ
		public MMActionPing()
		{
            Type = ActionType.Ping;

			Validity = 1;
			CheckInterval = 60000;
			Direction = ActionDirection.Active;

            ThresholdCount = 3;
		}
	}
}
