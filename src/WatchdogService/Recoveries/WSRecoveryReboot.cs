/*
 * Carries out a reboot recovery in this process: Recover starts shutdown.exe to force a restart.
 * When the service runs in Passive direction, it also writes a handover record naming the
 * recovery, server and action to the file reboot.request. The infoList argument is not read. Any
 * exception is logged and written as a RecoveryFailure result; success writes no result here.
 */
using System;
using System.Collections;
using System.Diagnostics;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;

namespace ZennoTo.WatchdogService.Recoveries
{
	#region WSRecoveryReboot

	/// <summary>
	/// WSRecoveryRebootクラスです。
	/// </summary>
	public class WSRecoveryReboot : BaseComponents.WSRecovery
	{
		#region Constructor

        /// <summary>
        /// WSRecoveryReboot
        /// </summary>
        /// <param name="log"></param>
        public WSRecoveryReboot(ref Log log)
            : base(ref log)
        {
            // The log-only constructor works on the fresh Result and ActionResult made by the base
            // class. The other constructor shares the caller's objects, so results land on the
            // caller's records.
            this.Name = "Reboot";
            this.Type = RecoveryType.Reboot;
            // ログ
            this.Log.Write(Log.ERROR,
                string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}",
                this.Name, this.Type.ToString()), "WSRecoveryReboot::WSRecoveryReboot");
        }

        /// <summary>
        /// WSRecoveryReboot
        /// </summary>
        /// <param name="result">リザルトファイルの構造</param>
        /// <param name="actionResult">ActionResultテーブルの構造体</param>
        public WSRecoveryReboot(ResultGeneral result, ActionResult actionResult, ref Log log)
            : base(result, actionResult, ref log)
        {
            this.Name = "Reboot";
            this.Type = RecoveryType.Reboot;
            // ログ
            this.Log.Write(Log.ERROR,
                string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}",
                this.Name, this.Type.ToString()), "WSRecoveryReboot::WSRecoveryReboot");
        }

		#endregion
		#region Public Method

		/// <summary>
		/// リカバリー処理を実行します。
		/// </summary>
		/// <param name="infoList">リカバリーに関連する情報</param>
		public override void Recover(ArrayList infoList)
		{
			try
			{
                // The -r and -f switches ask Windows to restart and to force running applications
                // to close.
                ProcessStartInfo psi = new ProcessStartInfo("shutdown.exe", @"-r -f");
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Process.Start does not wait for the shutdown, so the logging and handover below
                // run while the restart is pending.
                Process.Start(psi);

				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Recovery Object) : Server will be rebooted.",
					this.Name), "WSRecoveryReboot::Recover");

                // Active-Passiveの場合
                if (Global.WatchdogGlobal.g_serviceActionDirection == ActionDirection.Passive)
                {
                    // 引継ぎ情報作成
                    RecoveryHandoverGeneral handover = new RecoveryHandoverGeneral();
                    // Action identity is copied from the Result the constructor received. With the
                    // log-only constructor, these fields hold whatever a new ResultGeneral holds.
                    handover.RecoveryName = this.Name;
                    handover.ServerName = this.Result.ServerName;
                    handover.ActionName = this.Result.ActionName;
                    handover.ActionType = this.Result.ActionType;
                    handover.ActionDirection = this.Result.ActionDirection;
                    handover.LastUpdate = DateTime.Now;

                    // 引継ぎ情報書き込み
                    RecoveryHandover writer = new RecoveryHandover();
                    writer.FileName = "reboot.request";
                    writer.WriteRecoveryHandover(handover);
                }
			}
			catch (Exception ex)
			{
				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Recovery Object) : Error : {1}",
					this.Name, ex.ToString()), "WSRecoveryReboot::Recover");

				// WriteResult()
				string recoveryInfo = this.Name + "|";
				// CRLF in the message becomes literal backslash sequences, keeping the reason on
				// one line.
				recoveryInfo += string.Format("理由: {0}", ex.Message.Replace("\r\n", "\\r\\n"));
                Global.WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
                    recoveryInfo, this.Result, this.ActionResult, ref Global.WatchdogGlobal.g_log);
			}
		}

		#endregion
	}
	#endregion
}
