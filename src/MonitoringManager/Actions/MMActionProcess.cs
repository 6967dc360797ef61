using System;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions {
	/// <summary>
	/// 監視アクティブ エージェント-プロセスクラス
	/// </summary>
	public class MMActionProcess : MMAction {
		/// <summary>
		/// プロセス名
		/// </summary>
		[XmlElement("process")]
		public string Process { get; set; }
		/// <summary>
		/// 最小 プロセス数
		/// </summary>
		[XmlElement("number")]
		public int Number { get; set; }

		/// <summary>
		/// プロセスクラスの新しいインスタンスを生成します
		/// </summary>
		public MMActionProcess() {
			this.Type = ActionType.Process;
			this.Validity = 1;
			this.CheckInterval = (1000 * 60);
			this.Direction = ActionDirection.Passive;
			this.Number = 1;
		}
	}
}
