/*
 * Sends action and recovery results as mail on a separate background thread for each notification.
 * Notify only starts the thread; SendMail builds the subject and body from a ResultGeneral,
 * resolves the SMTP server and picks the logon method from MailSetting.SMTPAuth before connecting
 * and sending. MailSetting must be assigned before Notify is called. Every error, including DNS,
 * decryption and connection failures, is logged inside the thread and never reaches the caller.
 */
using System;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Notifiers;
using ZennoTo.WatchdogService.Global;
using TKMP;
using TKMP.Net;
using TKMP.Writer;
using System.Net;

namespace ZennoTo.WatchdogService.Notifiers
{
    /// <summary>
    /// Notifier をメール通知で行う NotifierMail クラス
    /// </summary>
    public class NotifierMail : Notifier
    {
        /// <summary>
        /// メール送信スレッド
        /// </summary>
        private Thread m_thread;

        /// <summary>
        /// メール送信設定
        /// </summary>
        public MMNotifierMail MailSetting { get; set; }

        /// <summary>
        /// NotifierMail クラスのコンストラクタ
        /// </summary>
        /// <param name="log">ログオブジェクト</param>
        public NotifierMail(ref Log log) : base(ref log)
        {
            // These values identify this notifier as the mail notifier of the watchdog service.
            this.Name = "Mail";
            this.Source = NotifierSource.WatchdogService;
            this.Type = NotifierType.Mail;
        }

        /// <summary>
        /// Notifier をメール通知で行う
        /// </summary>
        /// <param name="result">結果を含む ResultGeneral オブジェクト</param>
        public override void Notify(ResultGeneral result)
        {
            try
            {
                // Each call starts its own thread; m_thread only holds the most recently started
                // one.
                m_thread = new Thread(new ParameterizedThreadStart(this.SendMail));
                // Background threads do not keep the process alive, so a mail still sleeping or
                // sending at shutdown is dropped.
                m_thread.IsBackground = true;
                m_thread.Start(result);
            }
            catch (Exception ex)
            {
                this.Log.Write(Log.ERROR, string.Format("{0} (NotifierMail Object) : Error : {1}", this.Name, ex.ToString()), "NotifierMail::Notify");
            }
        }

        /// <summary>
        /// スレッドを使用したメール送信メソッド
        /// </summary>
        /// <param name="result">結果を含む ResultGeneral オブジェクト</param>
        private void SendMail(object result)
        {
            // The subject is declared outside the try so the catch can log it; it is still empty
            // if the failure happens before the subject is built.
            string subj = string.Empty;

            try
            {
                // The `as` cast yields null for any other object type, which ends the thread
                // quietly below.
                ResultGeneral resultGeneral = result as ResultGeneral;

                //結果が ResultGeneral オブジェクト以外ならメソッドを抜ける
                if (resultGeneral == null)
                {
                    return;
                }

                //結果が空欄なら、メソッドを抜ける
                if (resultGeneral.Response == ActionResultType.None)
                {
                    return;
                }

                MailWriter mail = new MailWriter();
                mail.FromAddress = this.MailSetting.MailFromAddress;
                string toAddress = this.MailSetting.MailToAddress;
                // Recipients are split on commas and semicolons, and empty pieces are dropped, so
                // "A,B;;C" gives three recipients. Spaces are kept: "A, B" gives "A" and " B".
                foreach (string addr in toAddress.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    mail.ToAddressList.Add(addr);
                    // Each recipient is also written as its own To header, not one combined
                    // header.
                    mail.Headers.Add("To", addr);
                }

                string body = "このメールはCrea Orreryからの通知メールです。\r\n\r\n";
                string status = string.Empty;

                //メールのヘッダー項目(件名)と本文の作成
                switch (resultGeneral.Response)
                {
                    //アクションタイプ
                    case ActionResultType.Success:
                    case ActionResultType.Failure:
                    case ActionResultType.CompleteFailure:
                    case ActionResultType.NotificationOnly:

                        // This maps the result type to the status word used in the subject and
                        // body; only the alert case also adds a banner to the body.
                        switch (resultGeneral.Response)
                        {
                            case ActionResultType.Success:
                                status = "成功";
                                break;
                            case ActionResultType.Failure:
                                status = "失敗";
                                break;
                            case ActionResultType.CompleteFailure:
                                status = "アラート";
                                body += "**************************************************************************\r\nアラートが発生しました。リカバリーが設定されていればリカバリーを行います。\r\n**************************************************************************\r\n\r\n";
                                break;
                            case ActionResultType.NotificationOnly:
                                status = "お知らせ";
                                break;
                        }

                        subj = string.Format("ZennoTo: アクション {0} {1}", resultGeneral.ActionName, status);

                        // Notification-only results skip the result line, and only Success appends
                        // the response time.
                        if (resultGeneral.Response != ActionResultType.NotificationOnly)
                        {
                            body += string.Format("結果: {0}", status);
                            if (resultGeneral.Response == ActionResultType.Success)
                            {
                                body += string.Format(" (応答時間: {0}ミリ秒)", resultGeneral.ResponseTime.ToString());
                            }
                            body += "\r\n";
                        }

                        // Information arrives with literal escape sequences, which become real
                        // line breaks here. The timestamp includes milliseconds.
                        body += string.Format("{0}\r\n\r\nサーバー: {1}\r\nアクション: {2} (タイプ: {3}, 方向: {4})\r\n実施日時: {5}",
                            resultGeneral.Information.Replace("\\r\\n", "\r\n"),
                            resultGeneral.ServerName,
                            resultGeneral.ActionName,
                            resultGeneral.ActionType.ToString(),
                            resultGeneral.ActionDirection.ToString(),
                            resultGeneral.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
                            );

                        break;
                    //リカバリータイプ
                    case ActionResultType.Recovery:
                    case ActionResultType.RecoveryFailure:
                    case ActionResultType.RecoveryCompletion:

                        {
                            // Information must hold "name|details". For "R1|a\\r\\nb", recName is
                            // "R1" and recInfo is "a", a line break, then "b". Without a '|',
                            // IndexOf returns -1, Substring throws, and the catch logs it with no
                            // mail sent.
                            int sep = resultGeneral.Information.IndexOf('|');
                            string recName = resultGeneral.Information.Substring(0, sep);
                            string recInfo = resultGeneral.Information.Substring(sep + 1).Replace("\\r\\n", "\r\n");

                            // リカバリーの開始・失敗・完了の最初のメールが合体しているため、それを解決
                            switch (resultGeneral.Response)
                            {
                                case ActionResultType.Recovery:
                                    // The start mail waits 3000 ms and the failure and completion
                                    // mails wait 4000 ms, so results notified at about the same
                                    // moment go out with the start mail about a second earlier.
                                    // Only this timing keeps that order.
                                    Thread.Sleep(3000);
                                    status = "開始";
                                    body += string.Format("{0}\r\n\r\n", recInfo);
                                    break;
                                case ActionResultType.RecoveryFailure:
                                    Thread.Sleep(4000);
                                    status = "失敗";
                                    body += string.Format("リカバリーが失敗しました。\r\n{0}\r\n\r\n", recInfo);
                                    break;
                                case ActionResultType.RecoveryCompletion:
                                    Thread.Sleep(4000);
                                    status = "完了";
                                    body += "リカバリーが完了しました。\r\n\r\n";
                                    break;
                             }

                            subj = string.Format("ZennoTo: リカバリー {0} {1}", recName, status);

                            body += string.Format("サーバー: {0}\r\nアクション: {1} (タイプ: {2}, 方向: {3})\r\nリカバリー: {4}\r\n実施日時: {5}", resultGeneral.ServerName,
                                resultGeneral.ActionName,
                                resultGeneral.ActionType.ToString(),
                                resultGeneral.ActionDirection.ToString(),
                                recName,
                                resultGeneral.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"));
                        }
                        break;

                    //サーバー応答なし
                    case ActionResultType.ServerNoResponse:
                        subj = string.Format("ZennoTo: サーバー {0} 応答なし", resultGeneral.ServerName);
                        // Assigning the body replaces the greeting line, so this mail contains
                        // only the banner text.
                        body = "**************************************************************************\r\n";
                        body += string.Format("一定時間、サーバー {0} からの応答がありません。\r\nサーバーの状態をご確認ください。\r\n", resultGeneral.ServerName);
                        body += "**************************************************************************";
                        break;
                }

                // A Response value not handled above leaves the subject empty and the body as the
                // greeting line alone.
                mail.Headers.Add("Subject", subj);
                mail.MainPart = new TextPart(body);

                //メール通知の送信
                IPAddress smtpServerAddress = Dns.GetHostEntry(this.MailSetting.SMTPServer).AddressList[0];
                // The SMTP and POP passwords are stored encrypted and are decrypted only when the
                // logon object is built.
                Cryptography encrypto = new Cryptography(ref WatchdogGlobal.g_log);

                ISmtpLogon logon = null;
                SmtpClient smtp = null;
                // SMTPAuth values 0 to 5 choose the logon. Any other value leaves smtp null, so
                // the Connect call throws and the error is logged.
                switch (this.MailSetting.SMTPAuth)
                {
                    //auth なし
                    case 0:
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort);
                        break;
                    //auth cram md5
                    case 1:
                        logon = new AuthCramMd5(this.MailSetting.SMTPAuthUser, encrypto.DecryptString(this.MailSetting.SMTPAuthPassword));
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort, logon);
                        break;
                    //auth login
                    case 2:
                        logon = new AuthLogin(this.MailSetting.SMTPAuthUser, encrypto.DecryptString(this.MailSetting.SMTPAuthPassword));
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort, logon);
                        break;
                    //auth plain
                    case 3:
                        logon = new AuthPlain(this.MailSetting.SMTPAuthUser, encrypto.DecryptString(this.MailSetting.SMTPAuthPassword));
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort, logon);
                        break;
                    //auth auto (デフォルト 表記のため)
                    case 4:
                        logon = new AuthAuto(this.MailSetting.SMTPAuthUser, encrypto.DecryptString(this.MailSetting.SMTPAuthPassword));
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort, logon);
                        break;
                    //POP before SMTP
                    case 5:
                        // For POP before SMTP, a POP client with the decrypted POP password is
                        // wrapped as the SMTP logon.
                        IPopLogon popLogon = new BasicPopLogon(this.MailSetting.POPUser, encrypto.DecryptString(this.MailSetting.POPPassword));
                        IPAddress popServerAddress = Dns.GetHostEntry(this.MailSetting.POPServer).AddressList[0];
                        PopClient popClient = new PopClient(popLogon, popServerAddress, this.MailSetting.POPPort);
                        logon = new PopBeforeSMTP(popClient);
                        smtp = new SmtpClient(smtpServerAddress, this.MailSetting.SMTPPort, logon);
                        break;
                }

                // A false result from Connect becomes an exception so that it is logged by the
                // same catch as other errors.
                if (!smtp.Connect())
                {
                    throw new Exception("Mail could not be sent.");
                }
                try
                {
                    smtp.SendMail(mail);
                }
                finally
                {
                    // The connection is closed even when SendMail throws; the exception still
                    // reaches the outer catch.
                    smtp.Close();
                }

                this.Log.Write(Log.ERROR, string.Format("{0} (NotifierMail Object) : Mail is sent. : Subject={1}", this.Name, subj), "NotifierMail::SendMail");
            }
            catch (Exception ex)
            {
                // There is no retry; a failed mail is only recorded in the log.
                this.Log.Write(Log.ERROR, string.Format("{0} (NotifierMail Object) : Error : Subject={1} : {2}", this.Name, subj, ex.ToString()), "NotifierMail::SendMail");
            }
        }
    }
}
