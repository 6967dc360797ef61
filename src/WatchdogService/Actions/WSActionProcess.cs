/*
 * Checks on the local machine whether at least Number processes named Process are running, and
 * records the outcome through WatchdogGlobal.WriteResult. The constructor passes the common
 * settings to WSAction and fixes the action as a passive Process check. Do performs one check per
 * call and strips a trailing .exe from the name before the lookup. It reports Success,
 * CompleteFailure or, when an exception occurs, NotificationOnly.
 */
using System;
using System.Threading;
using System.Diagnostics;
using ElneBex;
using ZennoTo.Interop;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Actions
{
    /// <summary>
    /// プロセスアクション(WS側)
    /// </summary>
    public class WSActionProcess : WSAction
    {
        //--------------------------------------------------
        // プロパティ
        //--------------------------------------------------

        /// <summary>
        /// プロセス名
        /// </summary>
        public string Process { get; set; }

        /// <summary>
        /// プロセス数
        /// </summary>
        public int Number { get; set; }


        //--------------------------------------------------
        // メソッド
        //--------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">名称</param>
        /// <param name="checkInterval">起動間隔(秒数)</param>
        /// <param name="recovery">リカバリーオブジェクト</param>
        /// <param name="server">ターゲットサーバオブジェクト</param>
        /// <param name="log">ログオブジェクト</param>
        /// <param name="process">プロセス名</param>
        /// <param name="number">プロセス数</param>
        public WSActionProcess(string name, int checkInterval, MMRecovery recovery, MMTargetServer server, ref ElneBex.Log log, string process, int number)
            : base(name, checkInterval, recovery, server, ref log)
        {
            // Type and Direction are also copied into Result so the results written by Do carry
            // this action's kind and direction.
            Type = ActionType.Process;
            Direction = ActionDirection.Passive;
            Result.ActionType = Type;
            Result.ActionDirection = Direction;
            Process = process;
            Number = number;
        }


        /// <summary>
        /// アクション実行
        /// </summary>
        public override void Do()
        {
            try
            {
                Log.Write(Log.INFORM, string.Format("{0} (Process Object) in {1} (TargetServer Object) : Active Process Checking...", Name, TargetServer.Name), "WSActionProcess::Do");

                // The stopwatch spans only name normalisation and the process lookup; its
                // milliseconds are reported only for Success, while failures report 0.
                Stopwatch sw = new Stopwatch();
                sw.Start();

                string stringProcessName = Process;
                // GetProcessesByName takes a name without extension. A name ending in .exe in any
                // letter case is lowercased and every ".exe" in it is removed, e.g. "Worker.EXE"
                // becomes "worker"; names shorter than 4 characters are used as given.
                if (Process.Length >= 4)
                {
                    if (String.Compare(Process.Substring(Process.Length - 4, 4), ".exe", true) == 0)
                    {
                        // ".exe" を除去
                        stringProcessName = Process.ToLower().Replace(".exe", "");
                    }
                }
                Process[] aProcess = System.Diagnostics.Process.GetProcessesByName(stringProcessName);
                int nNumberOfProcesses = aProcess.Length;

                sw.Stop();

                // Number is a minimum: with Number 2, two or more running processes pass and one
                // fails, and Number 0 always passes; both outcomes are logged at ERROR so they
                // appear under the default level.
                if (nNumberOfProcesses >= Number)
                {
                    Log.Write(Log.ERROR, string.Format("{0} (Process Object) in {1} (TargetServer Object) : Process={2}, ProcessNumber={3} : Number of active processes is enough. : Current Number Of Processes={4}", Name, TargetServer.Name, Process, Number.ToString(), nNumberOfProcesses.ToString()), "WSActionProcess::Do");
                    // In this verbatim-escaped literal, \\r\\n is the four characters backslash r
                    // backslash n, not a line break, matching how the exception path escapes real
                    // CRLFs.
                    string stringInfo = string.Format("プロセス: {0} ({1} 以上)\\r\\nプロセスは正常に起動しています。 (現在のプロセス数: {2})", Process, Number.ToString(), nNumberOfProcesses.ToString());
                    WatchdogGlobal.WriteResult(ActionResultType.Success, sw.ElapsedMilliseconds, stringInfo, Result, ActionResult, ref WatchdogGlobal.g_log);
                }
                else
                {
                    Log.Write(Log.ERROR, string.Format("{0} (Process Object) in {1} (TargetServer Object) : Process={2}, ProcessNumber={3} : Number of active processes is not enough. : Current Number Of Processes={4}", Name, TargetServer.Name, Process, Number.ToString(), nNumberOfProcesses.ToString()), "WSActionProcess::Do");
                    string stringInfo = string.Format("プロセス: {0} ({1} 以上)\\r\\n理由: プロセス数が不足しています。 (現在のプロセス数: {2})", Process, Number.ToString(), nNumberOfProcesses.ToString());
                    WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0, stringInfo, Result, ActionResult, ref WatchdogGlobal.g_log);
                }
            }
            catch(ThreadAbortException te)
            {
                // On .NET Framework a ThreadAbortException is raised again at the end of this
                // catch, so only the log line is written and no result is recorded.
                Log.Write(Log.ERROR, string.Format("{0} (Process Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}", Name, TargetServer.Name, te.ToString()), "WSActionProcess::Do");
            }
            catch(Exception e)
            {
                Log.Write(Log.ERROR, string.Format("{0} (Process Object) in {1} (TargetServer Object) : Error : {2}", Name, TargetServer.Name, e.ToString()), "WSActionProcess::Do");
                // CRLF pairs in the exception message become the same escaped \r\n text used in
                // the literals above.
                string stringInfo = string.Format("プロセス: {0} ({1} 以上)\\r\\n実行時エラー: {2}", Process, Number.ToString(), e.Message.Replace("\r\n", "\\r\\n"));
                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, stringInfo, Result, ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}
