/*
 * Checks one URL on each run by sending an HTTP request and reports every outcome through
 * WatchdogGlobal.WriteResult. A response counts as success and clears the counter of consecutive
 * failures. Any exception from the request raises the counter, and the failure that reaches
 * ThresholdCount is reported as a complete failure and restarts the count. Errors raised while
 * building the request are reported as notification-only and leave the counter alone.
 */
namespace ZennoTo.WatchdogService.Actions
{
    #region ヘッダ部

    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Cache;
    using System.Threading;

    using ElneBex;

    using ZennoTo.BaseComponents;
    using ZennoTo.MonitoringManager.Configuration;
    using ZennoTo.WatchdogService.Global;
    using static ZennoTo.WatchdogService.Global.WatchdogGlobal;

    #endregion

    /// <summary>
    /// Webの監視を行うための機能を管理・処理するためのクラスです。
    /// </summary>
    public class WSActionWeb : WSAction
    {
        /// <summary>
        /// 連続して失敗した数
        /// </summary>
        private int m_internalThresholdCount;

        /// <summary>
        /// エラーと判断する連続失敗数を取得または設定します。
        /// </summary>
        public int ThresholdCount { get; set; }

        /// <summary>
        /// 監視対象のURLを取得または設定します。
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// 指定されたアクティビティ間隔で設定された Web を監視するためのスレッドを作成します。
        /// </summary>
        /// <param name="name">監視のアクティビティの名前。</param>
        /// <param name="checkInterval">監視のアクティビティ間隔 (ミリ秒) 。</param>
        /// <param name="recovery">復旧処理で使用するキーを保持したインスタンス。</param>
        /// <param name="server">監視対象のサーバの情報。</param>
        /// <param name="log">ログファイルに関する情報を保持するインスタンス。</param>
        /// <param name="direction">動作の方向。</param>
        /// <param name="thresholdCount">エラーと判断する数。</param>
        /// <param name="url">URL。</param>
        public WSActionWeb(string name, int checkInterval, MMRecovery recovery, MMTargetServer server,  ref Log log, ActionDirection direction, int thresholdCount, string url) 
            : base(name, checkInterval, recovery, server, ref log)
        {
            this.Type = ActionType.Web; // 監視の種類
            this.Direction = direction;

            // The shared Result object is stamped once with type and direction so that every
            // written result carries them. WriteResult later fills in the outcome fields on this
            // same object.
            this.Result.ActionType = this.Type;
            this.Result.ActionDirection = this.Direction;

            this.ThresholdCount = thresholdCount;

            this.URL = url;
            // The counter is the only state kept between calls to Do.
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
                // Web アクセス
                // ------------------------------------------------
                this.Log.Write((int)LogType.Reserve, string.Format("{0} (Web Object) in {1} (TargetServer Object) : Web Accessing...", this.Name, this.TargetServer.Name), "WSActionWeb::Do");

                // HttpWebRequestの作成
                HttpWebRequest httpWeb = (HttpWebRequest)HttpWebRequest.Create(this.URL);

                // 要求に関連付けられている、ネットワーク認証要求
                httpWeb.Credentials = CredentialCache.DefaultCredentials;
                // 要求に関連付けられているキャッシュの動作
                // NoCacheNoStore makes each check reach the server instead of being answered from
                // a local cache. The logged IsFromCache value shows whether that held.
                httpWeb.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

                // GetResponse throws a WebException for error status codes such as 404 or 500 as
                // well as for network failures, so all of these count as failures in the catch
                // below.
                try
                {
                    // The stopwatch covers the request, the log line and closing the response. Its
                    // elapsed milliseconds become the reported response time.
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    // 要求に対する応答を返すWebResponseを取得
                    HttpWebResponse httpRes = (HttpWebResponse)httpWeb.GetResponse();
                    this.Log.Write((int)LogType.Reserve, string.Format("{0} (Web Object) in {1} (TargetServer Object) : Cache={2}", this.Name, this.TargetServer.Name, httpRes.IsFromCache.ToString()), "WSActionWeb::Do");
                    // The body is never read. Only getting a successful response matters, and
                    // closing it releases the connection.
                    httpRes.Close();

                    stopWatch.Stop();

                    m_internalThresholdCount = 0;

                    this.Log.Write((int)LogType.Notify, string.Format("{0} (Web Object) in {1} (TargetServer Object) : URL={2} : Access succeeded.", this.Name, this.TargetServer.Name, this.URL), "WSActionWeb::Do");

                    // Because the string is verbatim, the info holds the literal characters
                    // backslash, r, n instead of a real line break, which keeps it on one line.
                    string info = string.Format(@"URL: {0}\r\n正常に応答しました。", this.URL);

                    WatchdogGlobal.WriteResult(ActionResultType.Success, stopWatch.ElapsedMilliseconds, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    // An error status comes with its response inside the exception: closing it
                    // releases the connection for the next check.
                    WebException webException = e as WebException;
                    if (webException != null && webException.Response != null)
                    {
                        webException.Response.Close();
                    }

                    m_internalThresholdCount++;

                    this.Log.Write((int)LogType.Notify, string.Format("{0} (Web Object) in {1} (TargetServer Object) : URL={2} : Error : {3}", this.Name, this.TargetServer.Name, this.URL, e.ToString()), "WSActionWeb::Do");
                    this.Log.Write((int)LogType.Notify, string.Format("{0} (Web Object) in {1} (TargetServer Object) : URL={2} : Access failed. : Failure Count={3} of {4}", this.Name, this.TargetServer.Name, this.URL, m_internalThresholdCount.ToString(), this.ThresholdCount.ToString()), "WSActionWeb::Do");

                    // Real line breaks in the exception message are turned into the same literal
                    // backslash-r-n text as the rest of the string.
                    string info = string.Format(@"URL: {0}\r\n理由: {1}\r\n連続失敗数: {2} (アラート閾値: {3})", this.URL, e.Message.Replace("\r\n", @"\r\n"), m_internalThresholdCount.ToString(), this.ThresholdCount.ToString());

                    // With ThresholdCount 3, failures one and two report Failure. The third
                    // reports CompleteFailure and resets the counter, so a fourth failure in a row
                    // starts again at one.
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
                // An abort is only logged. The runtime raises it again at the end of this block,
                // so the thread still ends without writing a result here.
                this.Log.Write((int)LogType.Notify, string.Format("{0} (Web Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}", this.Name, this.TargetServer.Name, e.ToString()), "WSActionWeb::Do");
            }
            catch (Exception e)
            {
                // Reached when building the request fails, for example on an invalid URL in
                // HttpWebRequest.Create. The result is notification-only and the failure counter
                // keeps its value.
                this.Log.Write((int)LogType.Notify, string.Format("{0} (Web Object) in {1} (TargetServer Object) : Error : {2}", this.Name, this.TargetServer.Name, e.ToString()), "WSActionWeb::Do");

                string info = string.Format(@"URL: {0}\r\n実行時エラー: {1}", this.URL, e.Message.Replace("\r\n", @"\r\n"));

                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, info, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}
