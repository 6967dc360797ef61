/*
 * Watchdog-side recovery that starts a process, can wait for it, and then reports
 * RecoveryCompletion or RecoveryFailure through WatchdogGlobal.WriteResult. Both constructors fix
 * Name and Type and log the creation. The second also receives the result objects that the reports
 * are written into.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ServiceProcess;


using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Recoveries
{
    public class WSRecoveryProcessStart : WSRecovery
    {
        // コンストラクタ
        public WSRecoveryProcessStart(ref Log log)
            : base(ref log)
        {
            Name = "ProcessStart";
            Type = RecoveryType.ProcessStart;

            Log.Write(Log.ERROR, String.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}", Name, Type.ToString()), "WSRecoveryProcessStart::WSRecoveryProcessStart");
        }
        public WSRecoveryProcessStart(ResultGeneral result, ActionResult actionResult, ref Log log)
            : base(result, actionResult, ref log)
        {
            Name = "ProcessStart";
            Type = RecoveryType.ProcessStart;

            Log.Write(Log.ERROR, String.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}", Name, Type.ToString()), "WSRecoveryProcessStart::WSRecoveryProcessStart");
        }


        // メソッド
        public override void Recover(ArrayList infoList)
        {
            // A wrong item count, a non-string item, a failed start or a timeout all end in the
            // catch, which reports RecoveryFailure with the exception message.
            try
            {
                // infoListに入っている値
                // [0] 起動プロセス
                // [1] 引数
                // [2] 指定時間待機(ミリ秒)
                // [3] ウインドウスタイル(0:通常, 1:非表示)

                if (infoList.Count != 4)
                    throw new Exception("データが無効です。");

                // With UseShellExecute false, the first item must name an executable file, which
                // is started directly with the second item as its arguments. The window is hidden
                // regardless of the item values.
                ProcessStartInfo processStartInfo = new ProcessStartInfo((String)infoList[0], (String)infoList[1]);
                processStartInfo.UseShellExecute = false;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(processStartInfo))
                {
                    Log.Write(Log.ERROR, String.Format("{0} (Recovery Object) : Process has been started. : Process={1}, Argument={2}, WaitTime={3}ms, WindowStyle=Hidden", Name, (String)infoList[0], (String)infoList[1], (String)infoList[2]), "WSRecoveryProcessStart::Recover");

                    // A wait time of exactly "0" returns at once. Any other value is parsed as
                    // milliseconds, and a non-numeric one throws. A process still running after
                    // that long makes the recovery fail, and disposing the Process object only
                    // releases its handle, so that process keeps running.
                    if (String.Compare((String)infoList[2], "0") != 0 && !process.WaitForExit(Convert.ToInt32((String)infoList[2])))
                        throw new Exception("プロセスの待機時間がタイムアウトになりました。");
                }


                // The info text starts with Name and '|'; on failure the reason follows.
                String recoveryInfoToReturn = Name + '|';
                WatchdogGlobal.WriteResult(ActionResultType.RecoveryCompletion, 0L, recoveryInfoToReturn, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
            catch (Exception x)
            {
                Log.Write(Log.ERROR, String.Format("{0} (Recovery Object) : Error : {1}", Name, x.ToString()), "WSRecoveryProcessStart::Recover");

                String recoverInfoToReturn = Name + '|';
                recoverInfoToReturn += String.Format("理由: {0}", x.Message.Replace("\r\n", "\\r\\n"));
                WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0L, recoverInfoToReturn, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}
