/*
 * Describes a custom recovery by a DLL path and a class name. WSAction's Passive path passes these
 * on in that order, and its Active path puts the DLL path in the recovery text.
 */
using System;

namespace ZennoTo.MonitoringManager.Recoveries
{
	#region MMRecoveryCustom

	/// <summary>
	/// MMRecoveryCustomクラスです。
	/// </summary>
	public class MMRecoveryCustom : BaseComponents.MMRecovery
	{
		#region Public Properties

		/// <summary>
		/// DLLのパスを取得／設定します
		/// </summary>
		public string DLL { get; set; }

		/// <summary>
		/// クラスの名称を取得／設定します。
		/// </summary>
		public string ClassName { get; set; }

		#endregion
		#region Constructor

		/// <summary>
		/// MMRecoveryCustomのコンストラクタです
		/// </summary>
		public MMRecoveryCustom()
		{
			this.Name = "Custom";
			this.Type = BaseComponents.RecoveryType.Custom;
		}

		#endregion
	}
	#endregion
}
