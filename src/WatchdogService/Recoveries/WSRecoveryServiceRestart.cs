/*
 * Restarts one Windows service through ServiceController, taking the service name as the single
 * element of infoList. If the service is running and can be stopped, Recover stops it and waits up
 * to 30 seconds for Stopped, then starts it. Success writes a RecoveryCompletion result. Any
 * exception, including a bad infoList or a timeout, writes a RecoveryFailure result with the
 * message.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using System.Xml.Serialization;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;

namespace ZennoTo.WatchdogService.Recoveries
{
	#region WSRecoveryServiceRestart

	/// <summary>
	/// WSRecoveryServiceRestartクラスです。
	/// </summary>
	public class WSRecoveryServiceRestart : BaseComponents.WSRecovery
	{
		#region Constructor

        /// <summary>
        /// WSRecoveryServiceRestart
        /// </summary>
        /// <param name="log"></param>
        public WSRecoveryServiceRestart(ref Log log)
            : base(ref log)
        {
            this.Name = "ServiceRestart";
            this.Type = RecoveryType.ServiceRestart;
            // ログ
            this.Log.Write(Log.ERROR,
                string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}",
                this.Name, this.Type.ToString()), "WSRecoveryServiceRestart::WSRecoveryServiceRestart");
        }

        /// <summary>
        /// WSRecoveryServiceRestart
        /// </summary>
        /// <param name="result">リザルトファイルの構造</param>
        /// <param name="actionResult">ActionResultテーブルの構造体</param>
        public WSRecoveryServiceRestart(ResultGeneral result, ActionResult actionResult, ref Log log)
            : base(result, actionResult, ref log)
        {
            this.Name = "ServiceRestart";
            this.Type = RecoveryType.ServiceRestart;
            // ログ
            this.Log.Write(Log.ERROR,
                string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}",
                this.Name, this.Type.ToString()), "WSRecoveryServiceRestart::WSRecoveryServiceRestart");
        }

		#endregion
		#region Public Method

		/// <summary>
		/// リカバリー処理を実行します。
		/// </summary>
		/// <param name="infoList">リカバリーに関連する情報</param>
		public override void Recover(ArrayList infoList)
		{
			// A count other than one is turned into an exception, so it ends in the same
			// RecoveryFailure path as runtime errors; a null list fails the same way through the
			// Count access.
			try
			{
				// 引数チェック
				if (infoList.Count != 1)
				{
                    // 引数エラー
                    throw new Exception("データが無効です。");
				}

                // The element must be a string; any other type throws InvalidCastException inside
                // the try.
                using (ServiceController sc = new ServiceController((string)infoList[0]))
                {
                    // A stop already under way is waited out rather than requested again.
                    if (sc.Status == ServiceControllerStatus.Stopped ||
                        sc.Status == ServiceControllerStatus.StopPending)
                    {
                        // 停止中なら停止を待ってから起動する (30秒で停止しない時は例外でリカバリー失敗)
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        sc.Start();
                    }
                    else
                    {
                        // When the service cannot be stopped, Start is called on it as it is. On a
                        // running service that call throws, and the recovery is recorded as
                        // failed.
                        if (sc.CanStop)
                        {
                            sc.Stop();
                            // If Stopped is not reached within 30 seconds, WaitForStatus throws
                            // and Start is not attempted.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        sc.Start();
                    }
                }

				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Recovery Object) : Service has been started. : ServiceName={1}",
					this.Name, (string)infoList[0]), "WSRecoveryServiceRestart::Recover");

				// WriteResult()
				string recoveryInfo = this.Name + "|";
                // The success text is the recovery name and '|' with no description.
                Global.WatchdogGlobal.WriteResult(ActionResultType.RecoveryCompletion, 0,
                    recoveryInfo, this.Result, this.ActionResult, ref Global.WatchdogGlobal.g_log);
			}
			catch (Exception ex)
			{
				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Recovery Object) : Error : {1}",
					this.Name, ex.ToString()), "WSRecoveryServiceRestart::Recover");

				// WriteResult()
				string recoveryInfo = this.Name + "|";
				recoveryInfo += string.Format("理由: {0}", ex.Message.Replace("\r\n", "\\r\\n"));
                Global.WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
                    recoveryInfo, this.Result, this.ActionResult, ref Global.WatchdogGlobal.g_log);
			}
		}

		#endregion
	}
	#endregion
}
