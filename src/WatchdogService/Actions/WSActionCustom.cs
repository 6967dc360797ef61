/*
 * Runs a user-supplied check from a DLL in the action folder under the common application data
 * directory, and turns its boolean answer into an action result. Do loads the assembly, finds the
 * named class in a module with the same name as the DLL, creates it with its parameterless
 * constructor and calls its public Do method. Consecutive false answers are counted in
 * m_internalThresholdCount; reaching ThresholdCount writes an alert result and restarts the count.
 * Exceptions are written as notification-only results and leave the count unchanged.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Actions
{
    /// <summary>
    /// サーバーのカスタムアクションを表す WSActionCustom クラス
    /// </summary>
    public class WSActionCustom : WSAction
    {
        /// <summary>
        /// しきい値カウント
        /// </summary>
        int m_internalThresholdCount;

        /// <summary>
        /// しきい値カウント (致命的アクションを取るまで何回目か)
        /// </summary>
        public int ThresholdCount { get; set; }

        /// <summary>
        /// DLL 名
        /// </summary>
        public string DLL { get; set; }

        /// <summary>
        /// クラス名
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// WSActionCustom クラスのコンストラクタ
        /// </summary>
        /// <param name="name">アクションの名前</param>
        /// <param name="checkInterval">アクションの走行間隔時間</param>
        /// <param name="recovery">リカバリー行為を表すオブジェクト</param>
        /// <param name="server">このオブジェクトを所属させる TargetServer</param>
        /// <param name="log">ログオブジェクト</param>
        /// <param name="direction">アクションの動作方向</param>
        /// <param name="thresholdCount">連続失敗が何回に達したらアラートとみなすか</param>
        /// <param name="dll">DLL 名</param>
        /// <param name="className">クラス名</param>
        public WSActionCustom(string name, int checkInterval, MMRecovery recovery, ZennoTo.MonitoringManager.Configuration.MMTargetServer server, ref Log log, 
            ActionDirection direction, int thresholdCount, string dll, string className) : base(name, checkInterval, recovery, server, ref log)
        {
            //結果に入れるアクションの情報
            this.Type = ActionType.Custom;
            this.Direction = direction;
            // The type and direction are copied into Result here, so every result this action
            // writes carries them.
            this.Result.ActionType = this.Type;
            this.Result.ActionDirection = this.Direction;

            this.ThresholdCount = thresholdCount;
            this.DLL = dll;
            this.ClassName = className;
            // The counter starts at zero, so the first failed run reports "1 of ThresholdCount".
            this.m_internalThresholdCount = 0;
        }

        /// <summary>
        /// アクションの処理を行うメソッド
        /// </summary>
        public override void Do()
        {
            try
            {
                this.Log.Write(Log.INFORM,
                    string.Format("{0} (Cutom Object) in {1} (TargetServer Object) : Custom Action Starting...", this.Name, this.TargetServer.Name), "WSActionCustom::Do");
                Stopwatch sw = new Stopwatch();
                // The stopwatch starts before the assembly is loaded, so the success response time
                // includes loading, reflection, instantiation and the call itself.
                sw.Start();

                //アセンブリを読み込む
                String dllFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Crea\\ZennoTo\\action\\" + this.DLL);
                // A missing or unloadable file throws here and is reported through the general
                // catch as NotificationOnly.
                Assembly asm = Assembly.LoadFrom(dllFilePath);

                //モジュールを読み込む※DLL 名を指定する
                Module m = asm.GetModule(this.DLL);

                //クラスのメソッドを使って dll を叩く。戻ってくるブール値で成否を判定する
                System.Type t = m.GetType(this.ClassName);
                // If the module or class is not found, the null result makes this call throw; the
                // exception lands in the general catch and does not count toward the threshold.
                MethodInfo method = t.GetMethod("Do");
                object o = Activator.CreateInstance(t);
                // Activator needs a public parameterless constructor. The return value must be a
                // boxed bool or the cast throws. An exception inside the loaded Do reaches the
                // catch wrapped in a TargetInvocationException, so ex.Message holds the wrapper's
                // text.
                bool bln = (bool)method.Invoke(o, null);

                sw.Stop();

                // Success clears the counter, so only consecutive failures can reach the alert
                // threshold.
                if (bln)
                {
                    //成功
                    //しきい値カウントをリセットする
                    m_internalThresholdCount = 0;
                    this.Log.Write(Log.ERROR,
                        string.Format("{0} (Cutom Object) in {1} (TargetServer Object) : DLL={2} : Custom Action succeeded.", 
                            this.Name, 
                            this.TargetServer.Name, 
                            this.DLL), "WSActionCustom::Do");
                    // The doubled backslashes produce a literal backslash-r-backslash-n sequence,
                    // which the mail notifier turns back into a real line break.
                    string s = string.Format("DLL: {0}\\r\\nカスタムアクションが成功しました。", this.DLL);
                    WatchdogGlobal.WriteResult(ActionResultType.Success, sw.ElapsedMilliseconds, s, 
                        this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                }
                else
                {
                    //失敗
                    //しきい値カウントをカウントアップする
                    m_internalThresholdCount++;
                    this.Log.Write(Log.ERROR,
                        string.Format("{0} (Cutom Object) in {1} (TargetServer Object) : DLL={2} : Custom Action failed. : Failure Count={3} of {4}",
                            this.Name, 
                            this.TargetServer.Name,
                            this.DLL,
                            this.m_internalThresholdCount.ToString(),
                            this.ThresholdCount.ToString()),
                        "WSActionCustom::Do");

                    // Written with literal escape sequences, like the success text, so the stored
                    // information stays on one line.
                    string s = string.Format("DLL: {0}\\r\\nカスタムアクションが失敗しました。\\r\\n連続失敗数: {1} (アラート閾値: {2})", this.DLL,
                            this.m_internalThresholdCount.ToString(),
                            this.ThresholdCount.ToString());

                    // The count must equal ThresholdCount exactly. With ThresholdCount 3, failures
                    // 1 and 2 write Failure and failure 3 writes CompleteFailure. The count then
                    // resets, so failure 4 starts again at 1.
                    if (m_internalThresholdCount != this.ThresholdCount)
                    {
                        // Failure results record 0 as the response time; only success passes the
                        // measured time.
                        WatchdogGlobal.WriteResult(ActionResultType.Failure, 0, s, 
                            this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                    }
                    else
                    {
                        //しきい値カウントをリセットする
                        m_internalThresholdCount = 0;

                        WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0, s, 
                            this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                    }
                }
            }
            catch (ThreadAbortException tae)
            {
                // After this catch block the runtime rethrows a ThreadAbortException, so an
                // aborted run ends here without writing a result.
                this.Log.Write(Log.ERROR,
                    string.Format("{0} (Cutom Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}", this.Name, this.TargetServer.Name, tae.ToString()), "WSActionCustom::Do");
            }
            catch (Exception ex)
            {
                this.Log.Write(Log.ERROR,
                    string.Format("{0} (Cutom Object) in {1} (TargetServer Object) : Error : {2}", this.Name, this.TargetServer.Name, ex.ToString()), "WSActionCustom::Do");

                // Real line breaks in the message become literal escape sequences, matching the
                // one-line format of the other results.
                string s = string.Format("実行時エラー: {0}", ex.Message.Replace("\r\n", "\\r\\n"));
                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, s, 
                    this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }

    /// <summary>
    /// サーバー例外の種別を表す ServerException クラス
    /// </summary>
    class ServerException : SystemException
    {
        public ServerException()
        {
        }

        public ServerException(string message) : base(message)
        {
        }
    }
}
