using System;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions
{
	/// <summary>
	/// アクション(カスタム監視) (DLL内のクラスで監視する)
	/// </summary>
	public class MMActionCustom : MMAction
	{
		[XmlElement("thresholdCount")]
		public int ThresholdCount
		{
			get;
			set;
		}

		[XmlElement("dll")]
		public string DLL
		{
			get;
			set;
		}

		[XmlElement("className")]
		public string ClassName
		{
			get;
			set;
		}

		/// <summary>
		/// Initializes a new instance of the Custom Action class.
		/// </summary>
		public MMActionCustom()
		{
			Type = ActionType.Custom;
			Validity = 1;
			CheckInterval = 60000;
			ThresholdCount = 3;
		}
	}
}
