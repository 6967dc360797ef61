/*
 * Checks a database through ODBC on each call to Do: it opens a connection to the configured DSN
 * and, unless ConnectionOnly is set, runs a SELECT over a whole table. The outcome goes to
 * WatchdogGlobal.WriteResult in one of three forms: Success with the elapsed time, Failure, or
 * CompleteFailure once the consecutive-failure count equals ThresholdCount. The counter lives in
 * the instance, so it carries over between calls to Do on the same object; it is reset on success
 * or after a CompleteFailure. Errors outside the connection step are reported as NotificationOnly
 * and leave the counter alone.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Data;
using System.Data.Odbc;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Actions
{
    public class WSActionDatabase : WSAction
    {
        /// <summary>
        /// Counts consecutive failures since the last success or CompleteFailure; it is compared
        /// with ThresholdCount after each failed check.
        /// </summary>
        private int m_internalThresholdCount;

        #region プロパティ
        public int ThresholdCount { get; set; }
        public string DSN { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Zero means the table query runs; any other value means only opening the connection is
        /// checked.
        /// </summary>
        public int ConnectionOnly { get; set; }
        public string Table { get; set; }
        public int ConnectionTimeout { get; set; }
        public int CommandTimeout { get; set; }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WSActionDatabase(string name, int checkInterval, MMRecovery recovery, MonitoringManager.Configuration.MMTargetServer server, ref Log log,
                                ActionDirection direction, int thresholdCount, string dsn, string user, string password, int connectionOnly,
                                string table, int connectionTimeout, int commandTimeout)
                                : base(name, checkInterval, recovery, server, ref log)
        {
            Type = ActionType.Database;
            Direction = direction;
            Result.ActionType = Type;
            Result.ActionDirection = Direction;

            ThresholdCount = thresholdCount;
            DSN = dsn;
            User = user;
            Password = password;
            ConnectionOnly = connectionOnly;
            Table = table;
            ConnectionTimeout = connectionTimeout;
            CommandTimeout = commandTimeout;
            m_internalThresholdCount = 0;
        }

        public override void Do()
        {
            // Label used in every log line and detail text, so a reader can tell which kind of
            // check ran.
            string checkItem = ConnectionOnly == 0 ? Table : "Connection Only";

            try
            {
                Log.Write(Log.INFORM, string.Format("{0} (Database Object) in {1} (TargetServer Object) : Database Accessing...",
                                            Name, TargetServer.Name), "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();
                builder.Dsn = DSN;

                //設定されている場合のみ プロパティ"uid", "pwd"を追加する
                if (string.IsNullOrEmpty(User) == false) { builder.Add("Uid", this.User); }
                // The stored password is decrypted just before use. A decryption error here is
                // outside the inner try, so it ends in the outer handler as NotificationOnly and
                // does not advance the failure counter.
                if (string.IsNullOrEmpty(Password) == false) 
                { 
                    Cryptography enc = new Cryptography(ref WatchdogGlobal.g_log);
                    builder.Add("Pwd", enc.DecryptString(this.Password)); 
                }

                try
                {
                    //処理時間計測開始
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    // Connection and command failures thrown inside this block, including
                    // timeouts, count as check failures in the handler below.
                    using (OdbcConnection con = new OdbcConnection(builder.ConnectionString))
                    {
                        //ConnectionTimeoutを設定
                        con.ConnectionTimeout = ConnectionTimeout;

                        //Open失敗時に例外発生
                        con.Open();

                        //ConnectionOnlyが有効の場合、ここで終了
                        //無効の場合は、テーブルから全レコードを見に行く
                        if (ConnectionOnly == 0)
                        {
                            //テーブル名に別のSQL文を紛れ込ませない
                            if (this.Table != null && (this.Table.IndexOfAny(new char[] { ';', '\'' }) >= 0 ||
                                this.Table.Contains("--") || this.Table.Contains("/*")))
                            {
                                // This is thrown inside the inner try, so a rejected table name
                                // counts as a failed check toward the threshold, not as a runtime
                                // error.
                                throw new ArgumentException("Invalid table name.");
                            }

                            //OdbcCommandの作成
                            OdbcCommand newCommand = new OdbcCommand();
                            //CommandにSELECT文を指定
                            newCommand.Connection = con;
                            // CommandTimeout, set below, bounds this query separately from
                            // ConnectionTimeout, which applies to Open.
                            newCommand.CommandText = "SELECT * FROM " + this.Table + ";";
                            newCommand.CommandType = CommandType.Text;
                            //CommandTimeoutを設定
                            newCommand.CommandTimeout = CommandTimeout;
                            //実行
                            newCommand.ExecuteNonQuery();
                        }
                    }

                    stopWatch.Stop();

                    //OK
                    //連続失敗カウンタをクリア
                    m_internalThresholdCount = 0;

                    Log.Write(Log.ERROR, string.Format("{0} (Database Object) in {1} (TargetServer Object) : DSN={2} ({3}) : Access succeeded.",
                                                Name, TargetServer.Name, DSN, checkItem), "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    // The verbatim @"\r\n" inserts the four characters backslash, r, backslash, n
                    // rather than a line break, so the detail text contains no real line break.
                    string detail = "DSN: " + string.Format("{0} ({1})", DSN, checkItem) + @"\r\n" + "正常に応答しました。";
                    WatchdogGlobal.WriteResult(ActionResultType.Success, stopWatch.ElapsedMilliseconds, detail,
                                               Result, ActionResult, ref WatchdogGlobal.g_log);
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    //NOT OK
                    //連続失敗カウンタを加える
                    m_internalThresholdCount++;

                    // The filter lets ThreadAbortException bypass this handler and reach the outer
                    // one, which only logs it.
                    Log.Write(Log.ERROR, string.Format("{0} (Database Object) in {1} (TargetServer Object) : DSN={2} ({3}) : Error : {4}",
                                                Name, TargetServer.Name, DSN, checkItem, e.ToString()), "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    Log.Write(Log.ERROR, string.Format("{0} (Database Object) in {1} (TargetServer Object) : DSN={2} ({3}) : Access failed. : Failure Count={4} of {5}",
                                                Name, TargetServer.Name, DSN, checkItem, m_internalThresholdCount.ToString(), ThresholdCount.ToString()),
                                                "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                    // Real line breaks in the exception message are turned into the same literal
                    // \r\n sequence. Worked example with ThresholdCount 3: the first and second
                    // failures write Failure. The third equals 3, so it writes CompleteFailure and
                    // resets the counter to 0. A fourth consecutive failure starts over at 1 and
                    // writes Failure again.
                    string detail = string.Format("DSN: {0} ({1})", DSN, checkItem) + @"\r\n" + string.Format("理由: {0}", e.Message.Replace("\r\n", @"\r\n")) + @"\r\n" + string.Format("連続失敗数: {0} (アラート閾値: {1})", m_internalThresholdCount.ToString(), ThresholdCount.ToString());

                    //もし、カウントが到達していなければ
                    if (m_internalThresholdCount != ThresholdCount)
                    {
                        //アクション失敗通知を行う
                        WatchdogGlobal.WriteResult(ActionResultType.Failure, 0, detail, Result, ActionResult, ref WatchdogGlobal.g_log);
                    }
                    else
                    {
                        //カウントが到達したので、再起動を行う
                        //↑だから、連続失敗カウンタをクリア！次回は再起動ではなく、まずアクション失敗通知
                        m_internalThresholdCount = 0;

                        //アクション完全失敗通知を行う
                        WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0, detail, Result, ActionResult, ref WatchdogGlobal.g_log);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                // An aborted thread writes no result and leaves the counter unchanged.
                Log.Write(Log.ERROR, string.Format("{0} (Database Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}",
                                            Name, TargetServer.Name, e.ToString()), "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            catch (Exception e)
            {
                Log.Write(Log.ERROR, string.Format("{0} (Database Object) in {1} (TargetServer Object) : Error : {2}",
                                            Name, TargetServer.Name, e.ToString()), "WSActionDatabase::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                string detail = string.Format("DSN: {0} ({1})", DSN, checkItem) + @"\r\n" + string.Format("実行時エラー: {0}", e.Message.Replace("\r\n", @"\r\n"));

                // Errors reaching here, such as from building the connection string or decrypting,
                // are written as NotificationOnly with elapsed time 0 and no change to the
                // counter.
                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, detail, Result, ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}
