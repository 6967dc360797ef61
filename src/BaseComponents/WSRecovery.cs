using System;
using System.Collections;
using System.Data.SqlClient;
using ElneBex;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.BaseComponents
{
	#region WSRecovery

	/// <summary>
	/// WSRecoveryクラスです。
	/// </summary>
	public abstract class WSRecovery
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

		/// <summary>
		/// リザルトファイルの構造体を取得／設定します。
		/// </summary>
        public ResultGeneral Result { get; set; }

		/// <summary>
		/// ActionResultテーブルの構造体を取得／設定します。
		/// </summary>
        public ActionResult ActionResult { get; set; }

		/// <summary>
		/// ログ出力クラスを取得／設定します。
		/// </summary>
        public Log Log { get; set; }

		#endregion
		#region Constructor

		/// <summary>
		/// WSRecoveryのコンストラクタです。
		/// </summary>
		/// <param name="log">ログ出力クラス</param>
		public WSRecovery(ref Log log)
		{
			this.Result = new ResultGeneral();
			this.ActionResult = new ActionResult();
			this.Log = log;
		}

		/// <summary>
		/// WSRecoveryのコンストラクタです。
		/// </summary>
		/// <param name="result">リザルトファイルの構造体</param>
		/// <param name="actionResult">ActionResultテーブルの構造体</param>
		/// <param name="log">ログ出力クラス</param>
		public WSRecovery(ResultGeneral result, ActionResult actionResult, ref Log log)
		{
			this.Result = result;
			this.ActionResult = actionResult;
			this.Log = log;
		}

		/// <summary>
		/// WSRecoveryのコンストラクタです。
		/// </summary>
		/// <param name="name">リカバリーの名称</param>
		/// <param name="type">リカバリーの種類</param>
		/// <param name="result">リザルトファイルの構造体</param>
		/// <param name="actionResult">ActionResultテーブルの構造体</param>
		/// <param name="log">ログ出力クラス</param>
		public WSRecovery(string name, RecoveryType type, ResultGeneral result, ActionResult actionResult, ref Log log)
		{
            this.Name = name;
			this.Type = type;
			this.Result = result;
			this.ActionResult = actionResult;
			this.Log = log;
            this.Log.Write(Log.ERROR,
                string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}",
                this.Name, this.Type.ToString()), "WSRecovery::WSRecovery");
		}

		#endregion
		#region Public Method

		/// <summary>
		/// リカバリー処理を実行します。
		/// </summary>
		/// <param name="infoList">リカバリーに関連する情報</param>
		public abstract void Recover(ArrayList infoList);

		#endregion
	}
	#endregion
}
