namespace ZennoTo.BaseComponents
{
	#region MMRecovery

	/// <summary>
	/// MMRecoveryクラスです。
	/// </summary>
	public abstract class MMRecovery
	{
		#region Public Properties

		/// <summary>
		/// リカバリーの名称を取得／設定します。
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// リカバリーの種類を取得／設定します。
		/// </summary>
		public RecoveryType Type { get; set; }

		#endregion
		#region Constructor

		/// <summary>
		/// MMRecoveryのコンストラクタです
		/// </summary>
		protected MMRecovery()
		{
		}

		#endregion
	}
	#endregion
}
