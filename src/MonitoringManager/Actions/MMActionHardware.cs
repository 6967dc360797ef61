/*
 * Monitoring-side settings for a passive hardware check, serialized to XML under the element names
 * given; the constructor supplies their defaults.
 */
using System;
using System.Xml.Serialization;

using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions
{
	public class MMActionHardware : MMAction
	{
        // プロパティ
        [XmlElement("thresholdCount")]
		public int ThresholdCount { get; set; }
        
		[XmlElement("cpuThreshold")]
		public int CPUThreshold { get; set; }
        
		[XmlElement("ramThreshold")]
		public int RAMThreshold { get; set; }
        
		[XmlElement("hddThreshold")]
		public int HDDThreshold { get; set; }
        

        // コンストラクタ
        public MMActionHardware()
        {
            // XmlSerializer runs this constructor before it reads elements, so any element missing
            // from the XML keeps these values.
            Type = ActionType.Hardware;

            Validity = 1;
            CheckInterval = 60000;
            Direction = ActionDirection.Passive;

            ThresholdCount = 3;
            CPUThreshold = 80;
            RAMThreshold = 80;
            HDDThreshold = 80;
        }
	}
}
