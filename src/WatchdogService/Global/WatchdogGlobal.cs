/*
 * Shares process-wide state among the monitoring actions: the log, the service mode, the
 * notification level, mail settings, and the peer service's name, address and port. Every action
 * calls WriteResult after each check. It decides whether the result should trigger a notification,
 * fills in the result's outcome fields, and then writes it locally or sends it to the peer
 * depending on the mode. The fields are read on every call, so changes made while the service runs
 * affect the next result.
 */
namespace ZennoTo.WatchdogService.Global
{
    #region ヘッダ部

    using System;
    using System.Net.Sockets;

    using ElneBex;

    using ZennoTo.BaseComponents;
    using ZennoTo.Interop;
    using ZennoTo.MonitoringManager.Actions;
    using ZennoTo.MonitoringManager.Configuration;
    using ZennoTo.MonitoringManager.Notifiers;
    using ZennoTo.WatchdogService.Actions;
    using ZennoTo.WatchdogService.DataTransfer;
    using ZennoTo.WatchdogService.Notifiers;
    using ZennoTo.WatchdogService.Recoveries;
    
    #endregion

    /// <summary>
    /// Watchdog Service で使用する大域変数を保持するクラスです。
    /// </summary>
    static class WatchdogGlobal
    {
        /// <summary>
        /// ログレベル
        /// </summary>
        public enum LogType
        {
            Normal = 1,
            Notify = 1,
            Reserve = 3
        }

        #region 大域変数

        /// <summary>
        /// ログ制御
        /// </summary>
        public static Log g_log;

        /// <summary>
        /// Watchdog Service の Mode
        /// </summary>
        public static ActionDirection g_serviceActionDirection;

        /// <summary>
        /// 通知レベル
        /// </summary>
        public static int g_notifierLevel = 0;

        /// <summary>
        /// 通知方法 (メール通知) の利用設定
        /// </summary>
        public static int g_mailEnabled = (int)FlagType.Disable;

        /// <summary>
        /// メール通知に関する機能を管理するインスタンス
        /// </summary>
        public static NotifierMail g_notifierMail;

        /// <summary>
        /// Watchdog Service 名 (Name or IPAdd)
        /// </summary>
        public static string g_watchdogServiceName = null;

        /// <summary>
        /// Watchdog Service の IPAddress
        /// </summary>
        public static string g_watchdogServiceIPAddress = null;

        /// <summary>
        /// Watchdog Service の IP アドレスの種類
        /// </summary>
        public static int g_watchdogServiceIPAddressType = 0;

        /// <summary>
        /// Watchdog Service の バインドポート
        /// </summary>
        public static int g_watchdogServicePort = 9200;

        /// <summary>
        /// EOF検査用
        /// </summary>
        public static byte[] g_bytesEOFSHA;

        /// <summary>
        /// EOF検査用
        /// </summary>
        public static string g_stringEOFSHA;

        #endregion

        #region 関数

        /// <summary>
        /// 判定結果を書き込みます。
        /// </summary>
        /// <param name="type">判定の結果</param>
        /// <param name="responseTime">応答速度</param>
        /// <param name="info">string.format形式の文字列</param>
        /// <param name="result">書き込む情報を保持するインスタンス</param>
        /// <param name="actionResult">Watchdog Service 内で監視の結果を出力する機能を管理・処理するインスタンス</param>
        /// <param name="log">ログ制御</param>
        public static void WriteResult(ActionResultType type, long responseTime, string info, ResultGeneral result, ActionResult actionResult, ref Log log)
        {
            try
            {
                // The notification flag depends on both outcome and level. A success is flagged
                // only at the Notify level, and a plain failure at the Error or Notify level. A
                // complete failure or any other outcome, such as notification-only, is always
                // flagged.
                switch (type)
                {
                    case ActionResultType.Success:
                        // For example, at any level other than Notify, a successful ping is
                        // recorded with notification disabled.
                        if (g_notifierLevel == (int)NotifierLevel.Notify)
                        {
                            result.Notifier = (int)FlagType.Enable;
                        }
                        else
                        {
                            result.Notifier = (int)FlagType.Disable;
                        }
                        break;

                    case ActionResultType.Failure:
                        if (g_notifierLevel == (int)NotifierLevel.Error || g_notifierLevel == (int)NotifierLevel.Notify)
                        {
                            result.Notifier = (int)FlagType.Enable;
                        }
                        else
                        {
                            result.Notifier = (int)FlagType.Disable;
                        }
                        break;

                    case ActionResultType.CompleteFailure:
                        result.Notifier = (int)FlagType.Enable;
                        break;

                    default:
                        result.Notifier = (int)FlagType.Enable;
                        break;
                }

                // The same result object is overwritten on every call, so its fields describe the
                // latest check. LastUpdate uses local time.
                result.Response = type;
                result.ResponseTime = responseTime;
                result.Information = info;
                result.LastUpdate = DateTime.Now;

                // Active mode (the watchdog itself) writes the result through the action's own
                // output, and Passive mode sends it to the peer service. Any other mode leaves the
                // filled result unwritten.
                if (g_serviceActionDirection == ActionDirection.Active)
                {
                    actionResult.WriteResult(result);
                }
                else if (g_serviceActionDirection == ActionDirection.Passive)
                {
                    // A new DataSender is built for each result from the current global values,
                    // and it receives the global log rather than the log passed in.
                    DataSender dataSender = new DataSender(g_watchdogServiceName, g_watchdogServiceIPAddress, g_watchdogServiceIPAddressType, g_watchdogServicePort, ref g_log);
                    dataSender.SendActionResult(result);
                }
            }
            catch (ObjectDisposedException e)
            {
                // Socket errors and any other failure are logged with the action and server names
                // and then swallowed, so a failed write never propagates to the calling action.
                log.Write((int)LogType.Notify, string.Format(@"{0} (Action Object) in {1} (TargetServer Object) : WriteResult : Socket has been closed. : {2}", result.ActionName, result.ServerName, e.ToString()), "WatchdogGlobal::WriteResult");
            }
            catch (SocketException e)
            {
                log.Write((int)LogType.Notify, string.Format(@"{0} (Action Object) in {1} (TargetServer Object) : WriteResult : Socket Error : {2}", result.ActionName, result.ServerName, e.ToString()), "WatchdogGlobal::WriteResult");
            }
            catch (Exception e)
            {
                log.Write((int)LogType.Notify, string.Format(@"{0} (Action Object) in {1} (TargetServer Object) : WriteResult : Error : {2}", result.ActionName, result.ServerName, e.ToString()), "WatchdogGlobal::WriteResult");
            }
        }

        #endregion
    }
}
