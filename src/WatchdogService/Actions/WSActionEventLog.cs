/*
 * Checks the local Application, Security and System event logs for new entries and can turn a
 * matching entry into a recovery request. Each Do call reads entries stamped after m_baseDateTime
 * and keeps the enabled levels. It logs the kept entries and compares them with source/string
 * pairs that AnalyzeThisRecoveryTriggerInfo parsed from RecoveryTriggerInformation during
 * construction. It then moves m_baseDateTime to the time the scan began and writes a Success or
 * CompleteFailure result. When a DSN is set, it also inserts the kept entries into one ODBC table
 * per log.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Data;
using System.Data.Odbc;

using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService;
using ZennoTo.WatchdogService.Global;
using ZennoTo.MonitoringManager.Configuration;

namespace ZennoTo.WatchdogService.Actions
{
    public class WSActionEventLog : WSAction
    {
        // プロパティ
        public int EventError { get; set; }
        public int EventWarning { get; set; }
        public int EventInformation { get; set; }

        public int LogApplication { get; set; } 
        public int LogSecurity { get; set; }
        public int LogSystem { get; set; }

        /// <summary>
        /// An empty DSN turns off the database copy. User and Password are added to the connection
        /// only when non-empty. Password is kept in the form that Cryptography.DecryptString takes.
        /// </summary>
        public String DSN { get; set; }
        public String User { get; set; }
        public String Password { get; set; }
        /// <summary>
        /// These two go straight to OdbcConnection.ConnectionTimeout and
        /// OdbcCommand.CommandTimeout, which count seconds.
        /// </summary>
        public int ConnectionTimeout { get; set; }
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Number of minutes before construction from which the first Do call starts reading
        /// entries.
        /// </summary>
        public int InitialTimeSpan { get; set; }

        /// <summary>
        /// Source and message-text values separated by '|', read in pairs by
        /// AnalyzeThisRecoveryTriggerInfo and Do.
        /// </summary>
        public String RecoveryTriggerInformation { get; set; }


        // プライベート変数
        private DateTime m_baseDateTime;


        // この型に固有な変数 
        private ArrayList m__recoveryTriggerInfoList;
        /// <summary>
        /// Entries alternate source, string, source, string, so entries 0 and 1 form the first
        /// pair. Do walks this wrapper under its SyncRoot.
        /// </summary>
        private ArrayList m_recoveryTriggerInfoList;
        /// <summary>
        /// Source and string of the last pair that matched; they are used only in the
        /// CompleteFailure result and its log line.
        /// </summary>
        private String m_recoveryTriggerSource;
        private String m_recoveryTriggerString;


        // コンストラクタ
        public WSActionEventLog(String name, int checkInterval,
                        MMRecovery recovery, MMTargetServer server, ref Log log,
                        int eventError, int eventWarning, int eventInformation,
                        int logApplication, int logSecurity, int logSystem,
                        String dsn, String user, String password,
                        int connectionTimeout, int commandTimeout,
                        int initialTimeSpan, String recoveryTriggerInformation)
            : base(name, checkInterval, recovery, server, ref log)
        {
            // この型のアクション種類設定
            Type = ActionType.EventLog;

            // この型のアクションタイプ設定
            Direction = ActionDirection.Passive;

            // この型のアクション結果種類と方向の設定
            Result.ActionType = Type;
            Result.ActionDirection = Direction;

            // この型のプロパティ設定
            EventError = eventError;
            EventWarning = eventWarning;
            EventInformation = eventInformation;

            LogApplication = logApplication;
            LogSecurity = logSecurity;
            LogSystem = logSystem;

            DSN = dsn;
            User = user;
            Password = password;
            ConnectionTimeout = connectionTimeout;
            CommandTimeout = commandTimeout;

            // この型のプライベート変数設定
            InitialTimeSpan = initialTimeSpan;
            RecoveryTriggerInformation = recoveryTriggerInformation;
            // Example: with InitialTimeSpan 10 and construction at 12:00, the first Do reports
            // entries stamped after 11:50. Each later call starts where the previous scan began.
            m_baseDateTime = DateTime.Now.AddMinutes(-1 * InitialTimeSpan);

            // この型の固有の変数の初期化
            m__recoveryTriggerInfoList = new ArrayList();
            // The wrapper does not make enumeration thread-safe, so Do still locks SyncRoot while
            // it walks the list. For instance, SrcA|disk|SrcB parses to three entries, and the
            // odd-count check below empties the whole list, so no trigger can match.
            m_recoveryTriggerInfoList = ArrayList.Synchronized(m__recoveryTriggerInfoList);

            // 文字列から回復実行のきっかけとなるイベントログの情報のリストを作成
            AnalyzeThisRecoveryTriggerInfo();

            // ソースと文字列がペアになっていないときは一度リストをクリアする
            if (m_recoveryTriggerInfoList.Count % 2 != 0)
                m_recoveryTriggerInfoList.Clear();
        }


        // メソッド
        public override void Do()
        {
            // Any exception other than a thread abort ends the run in the last catch, which writes
            // a NotificationOnly result. If that happens before the base time is moved, the next
            // run rereads the same window.
            try
            {
                Log.Write(Log.INFORM, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : EventLog Checking... : Base Date Time={2}", Name, TargetServer.Name, m_baseDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff")), "WSActionEventLog::Do");


                // logList and eventList are parallel: index i of each holds the log name and the
                // entry of the same kept event, and the insert loop depends on that.
                ArrayList logList = new ArrayList();
                ArrayList eventList = new ArrayList();


                // アクション処理時間計測開始時間
                Stopwatch actionStopwatch = new Stopwatch();
                actionStopwatch.Start();


                // ローカルのイベントログ一覧を取得
                EventLog[] allEventLogs = EventLog.GetEventLogs();

                // Taken before the scan, so the next window starts where this scan began. Entries
                // stamped while the scan runs also fall inside the next window.
                DateTime nextBaseDateTime = DateTime.Now;

                bool isHappened = false;

                // Only logs named exactly Application, Security or System (case-sensitive) whose
                // switch is 1 are read. This also means the INSERT loop below always finds a table
                // prefix.
                foreach (EventLog theEventLog in allEventLogs)
                {
                    // 設定でチェックを無しとしているログはスキップ
                    if (!((LogApplication == 1 && String.Compare(theEventLog.Log, "Application") == 0) ||
                          (LogSecurity == 1 && String.Compare(theEventLog.Log, "Security") == 0) ||
                          (LogSystem == 1 && String.Compare(theEventLog.Log, "System") == 0)))
                        continue;


                    // 指定したログ一覧中のすべてのイベントログに対して、発生した時刻の差を取る
                    foreach (EventLogEntry eventLogEntry in theEventLog.Entries)
                    {
                        // メソッド呼び出し日時(＝設定が無効になった日時)前に発生したイベントログは無視
                        // 秒単位の発生日時は、その秒の終わりまでに発生したものとして比べる
                        DateTime timeGenerated = eventLogEntry.TimeGenerated;
                        // Example: with a base of 12:00:00.500, an entry stamped 12:00:00 is
                        // compared as 12:00:01 and kept. One stamped 11:59:59 is compared as
                        // 12:00:00 and skipped. An entry with a sub-second part is compared
                        // unchanged.
                        if (timeGenerated.Ticks % TimeSpan.TicksPerSecond == 0)
                            timeGenerated = timeGenerated.AddSeconds(1);
                        // An entry at or before the base time counts as already seen. The level
                        // filter that follows counts FailureAudit as Error and SuccessAudit as
                        // Information.
                        if (DateTime.Compare(m_baseDateTime, timeGenerated) >= 0)
                            continue;


                        // 設定より監視対象外のイベントログは無視
                        if (!((EventError == 1 && (eventLogEntry.EntryType == EventLogEntryType.Error || eventLogEntry.EntryType == EventLogEntryType.FailureAudit)) ||
                              (EventWarning == 1 && eventLogEntry.EntryType == EventLogEntryType.Warning) ||
                              (EventInformation == 1 && (eventLogEntry.EntryType == EventLogEntryType.Information || eventLogEntry.EntryType == EventLogEntryType.SuccessAudit))))
                            continue;


                        Log.Write(Log.INFORM, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : Log={2}, Level={3}, Date and Time={4}, Source={5}, Event ID={6}, Task Category={7}, User={8}, Computer={9}, Message={10}", Name, TargetServer.Name, theEventLog.Log, eventLogEntry.EntryType.ToString(), eventLogEntry.TimeGenerated.ToString("yyyy/MM/dd HH:mm:ss"), eventLogEntry.Source, eventLogEntry.InstanceId.ToString(), eventLogEntry.Category, eventLogEntry.UserName, eventLogEntry.MachineName, eventLogEntry.Message), "WSActionEventLog::Do");


                        // SQL文作成時に便利なので、ログ種類とそのログを一まとめにして配列に保持しておく
                        logList.Add(theEventLog.Log);
                        eventList.Add(eventLogEntry);


                        // この型に固有の作業
                        if (m_recoveryTriggerInfoList.Count > 0)
                        {
                            // Count is checked outside the lock only as a shortcut. The lock is
                            // held for the whole pair walk, so the list cannot change between a
                            // source and its string.
                            lock (m_recoveryTriggerInfoList.SyncRoot)
                            {
                                String sourceTemp = String.Empty;
                                String stringTemp = String.Empty;
                                // cntTemp counts from 1, so odd positions hold a source and even
                                // positions close a pair.
                                int cntTemp = 0;

                                // 回復実行先トリガ情報のパースしたものから取ってきて比較を行う
                                // ソース情報と文字列情報一組に対し、ログの情報を比較する
                                foreach (String recoveryTriggerInfo in m_recoveryTriggerInfoList)
                                {
                                    cntTemp++;

                                    // The two-character text \r\n in a trigger value stands for a
                                    // line break and is turned into a real CRLF before it is
                                    // compared with the event.
                                    if (cntTemp % 2 != 0)
                                        sourceTemp = recoveryTriggerInfo.Replace("\\r\\n", "\r\n");
                                    else
                                    {
                                        // ソース情報と文字列情報双方ともあるパターン
                                        stringTemp = recoveryTriggerInfo.Replace("\\r\\n", "\r\n");


                                        // The source comparison is exact and case-sensitive, while
                                        // the message search ignores case under the current
                                        // culture. break leaves only this pair loop, so later kept
                                        // entries are still checked, and the last match in scan
                                        // order is the one reported.
                                        if (!String.IsNullOrEmpty(sourceTemp))
                                        {
                                            // ログのソースと、ソース情報の値とで一致し、かつログメッセージ中やメッセージ自体に文字列情報のパターンとマッチするものがあれば
                                            if (String.Compare(sourceTemp, eventLogEntry.Source) == 0 &&
                                                eventLogEntry.Message.IndexOf(stringTemp, StringComparison.CurrentCultureIgnoreCase) != -1)
                                            {
                                                // 回復実行フラグを立てて
                                                // 発生したログ情報を複数記録する必要はないので、最新の発生したログ情報のみ記録しておく(直ぐに回復に入るため)
                                                isHappened = true;
                                                m_recoveryTriggerSource = sourceTemp;
                                                m_recoveryTriggerString = stringTemp;

                                                // もうループは必要ないので、ループ文を抜ける
                                                break;
                                            }


                                            // A pair whose source is set but does not match skips
                                            // the source-free test below and moves on to the next
                                            // pair.
                                            continue;
                                        }


                                        // ログのソースは無視、ログメッセージ中やメッセージ自体に文字列情報のパターンとマッチするものがあれば
                                        if (eventLogEntry.Message.IndexOf(stringTemp, StringComparison.CurrentCultureIgnoreCase) != -1)
                                        {
                                            // 回復実行フラグを立てて
                                            // 発生したログ情報を複数記録する必要はないので、最新の発生したログ情報のみ記録しておく(直ぐに回復に入るため)
                                            isHappened = true;
                                            // The source was empty here, so the pair matches any
                                            // source and m_recoveryTriggerSource becomes empty.
                                            // Example: |timeout fires for any kept entry whose
                                            // message contains timeout in any case.
                                            m_recoveryTriggerSource = sourceTemp;
                                            m_recoveryTriggerString = stringTemp;

                                            // もうループは必要ないので、ループ文を抜ける
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // アクション処理時間計測終了
                actionStopwatch.Stop();


                // 時間を確定
                m_baseDateTime = nextBaseDateTime;


                // 回復に入る時は成功として処理が終わる
                // 回復に入らない時は検査実行結果として記録
                if (!isHappened)
                {
                    Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : EventLog checking is done. : Next Base Date Time={2}", Name, TargetServer.Name, m_baseDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff")), "WSActionEventLog::Do");

                    string str = "イベントログを確認しました。";
                    // A Success result carries the scan time in milliseconds.
                    WatchdogGlobal.WriteResult(ActionResultType.Success, actionStopwatch.ElapsedMilliseconds, str, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                }
                else
                {
                    Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : Recovery will be started. : Next Base Date Time={2} : Source={3}, String={4}", Name, TargetServer.Name, m_baseDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff"), m_recoveryTriggerSource, m_recoveryTriggerString), "WSActionEventLog::Do");

                    // The \\r\\n here produces literal backslash text, not a line break, the same
                    // escaped form used for messages below. The elapsed time is reported as 0.
                    string str = String.Format("ソース: {0}\\r\\n文字列: {1}", m_recoveryTriggerSource, m_recoveryTriggerString);
                    WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0L, str, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                }


                // 指定ログ用DBへ書き込む機能
                if (!String.IsNullOrEmpty(DSN) && logList.Count > 0)
                {
                    // Runs only when at least one entry was kept. m_baseDateTime has already
                    // moved, so entries that fail to reach the database are not offered again by
                    // later runs.
                    OdbcConnectionStringBuilder odbcBuilder = new OdbcConnectionStringBuilder();
                    odbcBuilder.Dsn = DSN;

                    if (!String.IsNullOrEmpty(User))
                        odbcBuilder.Add("Uid", User);

                    if (!String.IsNullOrEmpty(Password))
                    {
                        Cryptography cryptography = new Cryptography(ref WatchdogGlobal.g_log);

                        // The password is decrypted again on every run that reaches the database.
                        odbcBuilder.Add("Pwd", cryptography.DecryptString(Password));
                    }

                    try
                    {
                        using (OdbcConnection odbcConnection = new OdbcConnection(odbcBuilder.ConnectionString))
                        {
                            // Set before Open, which is when a connection timeout applies.
                            odbcConnection.ConnectionTimeout = ConnectionTimeout;

                            odbcConnection.Open();

                            // ODBC接続文字列とSQLTransactionを組み合わせてSQLCommandを生成
                            OdbcCommand odbcCommand = new OdbcCommand();
                            // One command object is reused for the three CREATE TABLE statements
                            // and every INSERT, so its text and parameters are overwritten each
                            // time.
                            odbcCommand.Connection = odbcConnection;
                            odbcCommand.CommandType = CommandType.Text;
                            odbcCommand.CommandTimeout = CommandTimeout;


                            // テーブルの存在確認が上手く行かないみたいで、
                            // テーブルが存在しているのにエラーが発生するので無理矢理テーブルを作成し、もしエラーが起きたら取りあえず作成中止としている
                            try
                            {
                                odbcCommand.CommandText = "CREATE TABLE EVENTLOG_APPLICATION (\r\n" +
                                                            "[Level] nvarchar(30),\r\n" +
                                                            "[DateAndTime] nvarchar(30),\r\n" +
                                                            "[Source] nvarchar(100),\r\n" +
                                                            "[EventID] nvarchar(30),\r\n" +
                                                            "[TaskCategory] nvarchar(100),\r\n" +
                                                            "[User] nvarchar(100),\r\n" +
                                                            "[Computer] nvarchar(100),\r\n" +
                                                            "[Message] nvarchar(2000));";
                                odbcCommand.ExecuteNonQuery();
                            }
                            catch (Exception x)
                            {
                                Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : Table Creation Error : {3}", Name, TargetServer.Name, DSN, x.ToString()), "WSActionEventLog::Do");
                            }

                            // テーブルの存在確認が上手く行かないみたいで、
                            // テーブルが存在しているのにエラーが発生するので無理矢理テーブルを作成し、もしエラーが起きたら取りあえず作成中止としている
                            try
                            {
                                odbcCommand.CommandText = "CREATE TABLE EVENTLOG_SECURITY (\r\n" +
                                                            "[Level] nvarchar(30),\r\n" +
                                                            "[DateAndTime] nvarchar(30),\r\n" +
                                                            "[Source] nvarchar(100),\r\n" +
                                                            "[EventID] nvarchar(30),\r\n" +
                                                            "[TaskCategory] nvarchar(100),\r\n" +
                                                            "[User] nvarchar(100),\r\n" +
                                                            "[Computer] nvarchar(100),\r\n" +
                                                            "[Message] nvarchar(2000));";
                                odbcCommand.ExecuteNonQuery();
                            }
                            catch (Exception x)
                            {
                                Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : Table Creation Error : {3}", Name, TargetServer.Name, DSN, x.ToString()), "WSActionEventLog::Do");
                            }

                            // テーブルの存在確認が上手く行かないみたいで、
                            // テーブルが存在しているのにエラーが発生するので無理矢理テーブルを作成し、もしエラーが起きたら取りあえず作成中止としている
                            try
                            {
                                odbcCommand.CommandText = "CREATE TABLE EVENTLOG_SYSTEM (\r\n" +
                                                            "[Level] nvarchar(30),\r\n" +
                                                            "[DateAndTime] nvarchar(30),\r\n" +
                                                            "[Source] nvarchar(100),\r\n" +
                                                            "[EventID] nvarchar(30),\r\n" +
                                                            "[TaskCategory] nvarchar(100),\r\n" +
                                                            "[User] nvarchar(100),\r\n" +
                                                            "[Computer] nvarchar(100),\r\n" +
                                                            "[Message] nvarchar(2000));";
                                odbcCommand.ExecuteNonQuery();
                            }
                            catch (Exception x)
                            {
                                Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : Table Creation Error : {3}", Name, TargetServer.Name, DSN, x.ToString()), "WSActionEventLog::Do");
                            }


                            // Walks the two parallel lists in step. Both are filled together in
                            // the scan, so they have the same length.
                            IEnumerator iLogName = logList.GetEnumerator();
                            IEnumerator iLog = eventList.GetEnumerator();

                            String sqlTemp;
                            EventLogEntry theEventLogEntryTemp;

                            while (iLogName.MoveNext() && iLog.MoveNext())
                            {
                                sqlTemp = String.Empty;

                                if (String.Compare((String)iLogName.Current, "Application") == 0)
                                    sqlTemp = "INSERT INTO EVENTLOG_APPLICATION VALUES (";
                                else if (String.Compare((String)iLogName.Current, "Security") == 0)
                                    sqlTemp = "INSERT INTO EVENTLOG_SECURITY VALUES (";
                                else if (String.Compare((String)iLogName.Current, "System") == 0)
                                    sqlTemp = "INSERT INTO EVENTLOG_SYSTEM VALUES (";

                                theEventLogEntryTemp = iLog.Current as EventLogEntry;

                                // ODBC binds ? placeholders by position and ignores parameter
                                // names. The AddWithValue calls below must therefore stay in the
                                // table's column order: Level, DateAndTime, Source, EventID,
                                // TaskCategory, User, Computer, Message.
                                sqlTemp += "?, ?, ?, ?, ?, ?, ?, ?);";

                                // Clear drops the previous row's values; without it the parameter
                                // count would grow past the eight placeholders.
                                odbcCommand.Parameters.Clear();
                                odbcCommand.Parameters.AddWithValue("Level", theEventLogEntryTemp.EntryType.ToString());
                                odbcCommand.Parameters.AddWithValue("DateAndTime", theEventLogEntryTemp.TimeGenerated.ToString("yyyy/MM/dd HH:mm:ss"));
                                // Text columns are cut to their nvarchar widths of 100 or 2000
                                // characters by ModifyToSQLString.
                                odbcCommand.Parameters.AddWithValue("Source", ModifyToSQLString(theEventLogEntryTemp.Source, 100));
                                odbcCommand.Parameters.AddWithValue("EventID", theEventLogEntryTemp.InstanceId.ToString());
                                odbcCommand.Parameters.AddWithValue("TaskCategory", ModifyToSQLString(theEventLogEntryTemp.Category, 100));
                                odbcCommand.Parameters.AddWithValue("User", ModifyToSQLString(theEventLogEntryTemp.UserName, 100));
                                odbcCommand.Parameters.AddWithValue("Computer", ModifyToSQLString(theEventLogEntryTemp.MachineName, 100));
                                odbcCommand.Parameters.AddWithValue("Message", ModifyToSQLString(theEventLogEntryTemp.Message, 2000));

                                // A failed row is logged and skipped, and the remaining rows are
                                // still inserted.
                                try
                                {
                                    odbcCommand.CommandText = sqlTemp;
                                    odbcCommand.ExecuteNonQuery();
                                }
                                catch (Exception x)
                                {
                                    Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : Data Insertion Error : {3} : {4}", Name, TargetServer.Name, DSN, sqlTemp, x.ToString()), "WSActionEventLog::Do");
                                }
                            }
                        }

                        // Written once the connection is closed, even when some rows failed.
                        Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : EventLog is inserted into database.", Name, TargetServer.Name, DSN), "WSActionEventLog::Do");
                    }
                    catch (Exception x)
                    {
                        Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : DSN={2} : Database Error : {3}", Name, TargetServer.Name, DSN, x.ToString()), "WSActionEventLog::Do");

                        // Line breaks in the message become literal \r\n text. This
                        // NotificationOnly result is written in addition to the Success or
                        // CompleteFailure result written above.
                        string str = String.Format("実行時エラー: {0}", x.Message.Replace("\r\n", "\\r\\n"));
                        WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0L, str, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                    }
                }


                // 取得したイベントログを解放
                foreach (EventLog theEventLog in allEventLogs)
                    theEventLog.Dispose();
            }
            catch (ThreadAbortException x)
            {
                // An abort writes no result. The runtime raises ThreadAbortException again at the
                // end of this catch block.
                Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}", Name, TargetServer.Name, x.ToString()), "WSActionEventLog::Do");
            }
            catch (Exception x)
            {
                Log.Write(Log.ERROR, String.Format("{0} (EventLog Object) in {1} (TargetServer Object) : Error : {2}", Name, TargetServer.Name, x.ToString()), "WSActionEventLog::Do");

                string str = String.Format("実行時エラー: {0}", x.Message.Replace("\r\n", "\\r\\n"));
                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0L, str, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
        }

        /// <summary>
        /// Splits RecoveryTriggerInformation at each '|'. A piece ending in a backslash had an
        /// escaped pipe, so that backslash is dropped and the piece is held with a '|' until the
        /// next piece completes the item. Example: MySrc|disk\|full gives MySrc and disk|full. An
        /// empty piece is kept as an empty entry, which is how a pair without a source is written,
        /// as in |timeout. Null or empty input leaves the list empty.
        /// </summary>
        private void AnalyzeThisRecoveryTriggerInfo()
        {
            if (String.IsNullOrEmpty(RecoveryTriggerInformation))
                return;


            m_recoveryTriggerInfoList.Clear();

            int indexSep = 0;
            String recoveryTriggerInfoTemp = String.Empty;

            // The loop exits only through the breaks below. A trailing '|' leaves an empty last
            // piece, which adds nothing.
            while (indexSep <= RecoveryTriggerInformation.Length)
            {
                int indexFound = RecoveryTriggerInformation.IndexOf('|', indexSep);

                if (indexFound != -1)
                {
                    String recoveryTriggerInfo = RecoveryTriggerInformation.Substring(indexSep, indexFound - indexSep);

                    // Only the last character is tested; unlike CryptographyProtocol, this format
                    // has no doubled-backslash rule.
                    if (!String.IsNullOrEmpty(recoveryTriggerInfo) &&
                        String.Compare(recoveryTriggerInfo.Substring(recoveryTriggerInfo.Length - 1, 1), "\\") == 0)
                    {
                        recoveryTriggerInfo = recoveryTriggerInfo.Remove(recoveryTriggerInfo.Length - 1);

                        recoveryTriggerInfoTemp += recoveryTriggerInfo;
                        recoveryTriggerInfoTemp += "|";
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(recoveryTriggerInfoTemp))
                        {
                            m_recoveryTriggerInfoList.Add(recoveryTriggerInfoTemp + recoveryTriggerInfo);
                            recoveryTriggerInfoTemp = String.Empty;
                        }
                        else
                            m_recoveryTriggerInfoList.Add(recoveryTriggerInfo);
                    }
                }
                else
                {
                    // The last piece runs to the end of the text and is joined to any held piece.
                    String recoveryTriggerInfo = RecoveryTriggerInformation.Substring(indexSep, RecoveryTriggerInformation.Length - indexSep);
                    recoveryTriggerInfo = recoveryTriggerInfo.Replace("\\|", "|");

                    if (!String.IsNullOrEmpty(recoveryTriggerInfoTemp))
                        m_recoveryTriggerInfoList.Add(recoveryTriggerInfoTemp + recoveryTriggerInfo);
                    else
                    {
                        if (String.IsNullOrEmpty(recoveryTriggerInfo))
                            break;

                        m_recoveryTriggerInfoList.Add(recoveryTriggerInfo);
                    }

                    break;
                }

                indexSep = indexFound + 1;
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input and otherwise at most the first
        /// newLength characters. For example, a 2500-character message is cut to 2000, and a null
        /// value becomes an empty string, so the parameter never gets null.
        /// </summary>
        private String ModifyToSQLString(String original, int newLength)
        {
            String result = String.Empty;

            if (!String.IsNullOrEmpty(original))
            {
                result = original;

                if (result.Length > newLength)
                    result = result.Remove(newLength);
            }

            return result;
        }
    }
}
