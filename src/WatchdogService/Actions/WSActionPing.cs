/*
 * Pings the target server once per run and reports the outcome through WatchdogGlobal.WriteResult.
 * The host name is tried first, and the stored IP address only if that attempt throws a
 * PingException. A successful reply clears the counter of consecutive failures and reports the
 * round-trip time. Any other status raises the counter, and the failure that reaches
 * ThresholdCount is reported as a complete failure and restarts the count. Unexpected exceptions
 * are reported as notification-only without touching the counter.
 */
namespace ZennoTo.WatchdogService.Actions
{
    #region ヘッダ部

    using System;
    using System.Net.NetworkInformation;
    using System.Threading;

    using ElneBex;

    using ZennoTo.BaseComponents;
    using ZennoTo.MonitoringManager.Configuration;
    using ZennoTo.WatchdogService.Global;
    using static ZennoTo.WatchdogService.Global.WatchdogGlobal;

    #endregion

    /// <summary>
    /// PINGによる死活監視を行うための機能を管理・処理するためのクラスです。
    /// </summary>
    public class WSActionPing : WSAction
    {
        /// <summary>
        /// Pingの動作で使用する機能を管理するインスタンス
        /// </summary>
        private Ping m_ping;

        /// <summary>
        /// 連続して失敗した数
        /// </summary>
        private int m_internalThresholdCount;

        /// <summary>
        /// エラーと判断する連続失敗数を取得または設定します。
        /// </summary>
        public int ThresholdCount { get; set; }

        /// <summary>
        /// 指定されたアクティビティ間隔で設定された Ping の動作を行うためのスレッドを作成します。
        /// </summary>
        /// <param name="name">監視のアクティビティの名前。</param>
        /// <param name="checkInterval">監視のアクティビティ間隔 (ミリ秒) 。</param>
        /// <param name="recovery">復旧処理で使用するキーを保持したインスタンス。</param>
        /// <param name="server">監視対象のサーバの情報。</param>
        /// <param name="log">ログファイルに関する情報を保持するインスタンス。</param>
        /// <param name="thresholdCount">エラーと判断する数。</param>
        public WSActionPing(string name, int checkInterval, MMRecovery recovery, MMTargetServer server, ref Log log, int thresholdCount) 
            : base(name, checkInterval, recovery, server, ref log)
        {
            this.Type = ActionType.Ping; // 監視の種類
            this.Direction = ActionDirection.Active;

            this.Result.ActionType = this.Type;
            this.Result.ActionDirection = this.Direction;

            this.ThresholdCount = thresholdCount;

            // One Ping object is created per action and reused by every call to Do.
            m_ping = new Ping();

            m_internalThresholdCount = 0;
        }

        /// <summary>
        /// 監視の動作を行います。
        /// </summary>
        public override void Do()
        {
            try
            {

                // ------------------------------------------------
                // PING コマンドで応答確認
                // ------------------------------------------------
                this.Log.Write((int)LogType.Reserve, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Pinging...", this.Name, this.TargetServer.Name), "WSActionPing::Do");

                PingReply reply = null;

                try
                {
                    // Ping.Send throws PingException when the request cannot be sent, for example
                    // when the name cannot be resolved. A timeout or an unreachable host comes
                    // back as a reply with a non-success status instead.
                    reply = m_ping.Send(this.TargetServer.Name);
                }
                catch (PingException e)
                {
                    this.Log.Write((int)LogType.Reserve, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Ping Error by Server Name : {2}", this.Name, this.TargetServer.Name, e.ToString()), "WSActionPing::Do");
                    // The fallback is not wrapped, so if the address also throws, the exception
                    // reaches the general handler below.
                    reply = m_ping.Send(this.TargetServer.IPAddress);
                }

                // Only IPStatus.Success counts as a reply. TimedOut and every other status count
                // as a failure.
                if (reply.Status == IPStatus.Success)
                {
                    m_internalThresholdCount = 0;

                    string info;

                    // Options can be null, so the TTL is logged and reported only when it is
                    // present.
                    if (reply.Options != null)
                    {
                        this.Log.Write((int)LogType.Notify, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Reply from {2} : Bytes={3}, Time={4}ms, TTL={5}", this.Name, this.TargetServer.Name, reply.Address.ToString(), reply.Buffer.Length.ToString(), reply.RoundtripTime.ToString(), reply.Options.Ttl.ToString()), "WSActionPing::Do");
                        info = string.Format("{0} からの応答: {1}バイト, 時間 {2}ms, TTL {3}", reply.Address.ToString(), reply.Buffer.Length.ToString(), reply.RoundtripTime.ToString(), reply.Options.Ttl.ToString());
                    }
                    else
                    {
                        this.Log.Write((int)LogType.Notify, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Reply from {2} : Bytes={3}, Time={4}ms", this.Name, this.TargetServer.Name, reply.Address.ToString(), reply.Buffer.Length.ToString(), reply.RoundtripTime.ToString()), "WSActionPing::Do");
                        info = string.Format("{0} からの応答: {1}バイト, 時間 {2}ms", reply.Address.ToString(), reply.Buffer.Length.ToString(), reply.RoundtripTime.ToString());
                    }

                    // RoundtripTime in milliseconds becomes the response time. Failures below
                    // report 0.
                    WatchdogGlobal.WriteResult(ActionResultType.Success, reply.RoundtripTime, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                }
                else // エラー時
                {
                    m_internalThresholdCount++;

                    this.Log.Write((int)LogType.Notify, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : No Reply : {2} : Failure Count={3} of {4}", this.Name, this.TargetServer.Name, reply.Status.ToString(), m_internalThresholdCount.ToString(), this.ThresholdCount.ToString()), "WSActionPing::Do");

                    // The doubled backslashes put the literal text backslash-r-n into the string,
                    // matching the escaping applied to the status text, so the information stays
                    // on one line.
                    string info = string.Format("理由: {0}\\r\\n連続失敗数: {1} (アラート閾値: {2})", reply.Status.ToString().Replace("\r\n", @"\r\n"), m_internalThresholdCount.ToString(), this.ThresholdCount.ToString());

                    // With ThresholdCount 3, the first and second non-success replies in a row
                    // report Failure. The third reports CompleteFailure and sets the counter back
                    // to 0, so the next failure counts as one again.
                    if (m_internalThresholdCount != this.ThresholdCount)
                    {
                        WatchdogGlobal.WriteResult(ActionResultType.Failure, 0, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                    }
                    else
                    {
                        m_internalThresholdCount = 0;
                        WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                // An abort is only logged. The runtime raises it again when this block ends, so
                // the thread still stops and no result is written here.
                this.Log.Write((int)LogType.Notify, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}", this.Name, this.TargetServer.Name, e.ToString()), "WSActionPing::Do");
            }
            catch (Exception e)
            {
                // Covers exceptions outside the reply check, such as the fallback ping throwing.
                // They are reported as notification-only and the counter keeps its value.
                this.Log.Write((int)LogType.Notify, string.Format("{0} (Ping Object) in {1} (TargetServer Object) : Error : {2}", this.Name, this.TargetServer.Name, e.ToString()), "WSActionPing::Do");

                string info = string.Format("実行時エラー: {0}", e.Message.Replace("\r\n", @"\r\n"));

                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}
