/*
 * Checks which results get a notification flag, and the mail that carries them. The flag is tested
 * twice against the same level-by-outcome table: once by calling WriteResult directly, and once by
 * sending results over TCP from a DataSender to a DataReceiverWatchdogService. The mail notifier
 * is then sent to a FakeMailServer with SMTP authentication and with POP-before-SMTP logons. A
 * last test follows one result end to end: it is received, written as a result file and mailed.
 * Each test resets the shared globals first, and each receiver uses its own port because listeners
 * are never stopped.
 */
using System;
using System.IO;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Notifiers;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Global;

namespace WatchdogService.Tests
{
    /// <summary>Which results are flagged for notification, and the mail that carries them.</summary>
    public class NotificationTests
    {
        /// <summary>
        /// The column order of Expected follows this array. For example, Expected[1, 1] is 1, so a
        /// Failure is flagged at level 1 but not at level 0.
        /// </summary>
        static readonly ActionResultType[] Outcomes = { ActionResultType.Success, ActionResultType.Failure, ActionResultType.CompleteFailure, ActionResultType.Recovery };

        // Level 0: complete failures and other outcomes; 1: failures too; 2: successes too.
        static readonly int[,] Expected = { { 0, 0, 1, 1 }, { 0, 1, 1, 1 }, { 1, 1, 1, 1 } };

        /// <summary>
        /// Gives every result the same server, a Web type and the Passive direction, so only the
        /// action, the outcome and the text differ.
        /// </summary>
        static ResultGeneral NewResult(string action, ActionResultType type, string information)
        {
            return new ResultGeneral
            {
                ServerName = "localhost", ActionName = action, ActionType = ActionType.Web, ActionDirection = ActionDirection.Passive,
                Response = type, ResponseTime = 12, Information = information, LastUpdate = DateTime.Now
            };
        }

        static MMNotifierMail MailSetting(FakeMailServer server, int auth)
        {
            // Passwords are stored encrypted with the service's own Cryptography. The fake server
            // records them in plain text, so the logon assertions also show that the notifier
            // decrypts them.
            Cryptography cryptography = new Cryptography(ref WatchdogGlobal.g_log);
            // Two recipients are separated by a semicolon; the SMTP test expects both to be
            // delivered.
            return new MMNotifierMail
            {
                MailFromAddress = "watchdog@localhost", MailToAddress = "ops@localhost;boss@localhost", SMTPServer = "127.0.0.1",
                SMTPPort = server.SmtpPort, SMTPAuth = auth, SMTPAuthUser = "smtpuser", SMTPAuthPassword = cryptography.EncryptString("smtppass"),
                POPServer = "127.0.0.1", POPPort = server.PopPort, POPUser = "popuser", POPPassword = cryptography.EncryptString("poppass")
            };
        }

        [Fact]
        public void WriteResultFlagsByOutcomeAndLevel()
        {
            Harness.Reset();
            for (int level = 0; level <= 2; level++)
            {
                WatchdogGlobal.g_notifierLevel = level;
                for (int i = 0; i < Outcomes.Length; i++)
                {
                    // Starts from None, so any Notifier value on the result must have been set by
                    // WriteResult itself.
                    ResultGeneral result = NewResult("Flag", ActionResultType.None, null);
                    WatchdogGlobal.WriteResult(Outcomes[i], 5, "info", result, new ActionResult(), ref WatchdogGlobal.g_log);
                    Assert.Equal(Expected[level, i], result.Notifier);
                    // The same "Flag" file is overwritten on every pass, and it is read back at
                    // once to compare the written flag with the one in memory.
                    ResultGeneral written = Harness.Result("localhost", "Flag");
                    Assert.Equal(Outcomes[i], written.Response);
                    Assert.Equal(Expected[level, i], written.Notifier);
                }
            }
        }

        [Fact]
        public void ReceivedResultsAreFlaggedByTheSameRule()
        {
            Harness.Reset();
            const int port = 19301;
            // Each test that receives data listens on its own port, because listeners from earlier
            // tests are never closed.
            new DataReceiverWatchdogService(ref WatchdogGlobal.g_log).ListenV4(port);
            for (int level = 0; level <= 2; level++)
            {
                WatchdogGlobal.g_notifierLevel = level;
                for (int i = 0; i < Outcomes.Length; i++)
                {
                    // The name is unique per level and outcome, for example "Received12" for level
                    // 1 and CompleteFailure, so no earlier file can satisfy the wait.
                    string action = "Received" + level + i;
                    File.Delete(Harness.ResultPath("localhost", action));
                    new DataSender("localhost", "127.0.0.1", 0, port, ref WatchdogGlobal.g_log).SendActionResult(NewResult(action, Outcomes[i], "info"));
                    Assert.True(Harness.WaitFor(() => Harness.Result("localhost", action) != null, 10));
                    Assert.Equal(Expected[level, i], Harness.Result("localhost", action).Notifier);
                }
            }
        }

        [Fact]
        public void ActionResultIsMailedWithSmtpAuthentication()
        {
            Harness.Reset();
            using (FakeMailServer server = new FakeMailServer())
            {
                // Auth value 2 is the setting for which the fake server expects a single SMTP AUTH
                // logon; 5 below expects a POP logon instead.
                WatchdogGlobal.g_notifierMail.MailSetting = MailSetting(server, 2);
                // The string is verbatim, so \r\n are literal backslash characters; the body
                // assertion shows the notifier turns them into real line breaks.
                WatchdogGlobal.g_notifierMail.Notify(NewResult("Web", ActionResultType.Failure, @"URL: http://127.0.0.1/\r\n理由: refused"));

                // Waits up to 20 seconds because the message may arrive after Notify returns.
                Assert.True(Harness.WaitFor(() => server.Messages.Count == 1, 20));
                Assert.Equal(new[] { "SMTP smtpuser smtppass" }, server.Logons);
                Assert.Equal(2, server.Recipients.Count);
                Assert.Equal("ZennoTo: アクション Web 失敗", server.Messages[0].Subject);
                // Carriage returns are removed so the body check does not depend on line endings.
                string body = server.Messages[0].TextBody.Replace("\r", "");
                Assert.Contains("結果: 失敗\nURL: http://127.0.0.1/\n理由: refused", body);
                Assert.Contains("アクション: Web (タイプ: Web, 方向: Passive)", body);
            }
        }

        [Fact]
        public void RecoveryResultIsMailedWithPopBeforeSmtp()
        {
            Harness.Reset();
            using (FakeMailServer server = new FakeMailServer())
            {
                WatchdogGlobal.g_notifierMail.MailSetting = MailSetting(server, 5);
                // The text before the pipe is the recovery name, which appears in the subject; the
                // text after it is the message carried in the body.
                WatchdogGlobal.g_notifierMail.Notify(NewResult("Web", ActionResultType.Recovery, "Reboot|OSの再起動を行います。"));

                Assert.True(Harness.WaitFor(() => server.Messages.Count == 1, 20));
                Assert.Equal(new[] { "POP popuser poppass" }, server.Logons);
                Assert.Equal("ZennoTo: リカバリー Reboot 開始", server.Messages[0].Subject);
                Assert.Contains("OSの再起動を行います。", server.Messages[0].TextBody);
                Assert.Contains("リカバリー: Reboot", server.Messages[0].TextBody);
            }
        }

        [Fact]
        public void ResultSentToTheReceiverLandsAsAResultFileAndIsMailed()
        {
            Harness.Reset();
            const int port = 19302;
            new DataReceiverWatchdogService(ref WatchdogGlobal.g_log).ListenV4(port);
            using (FakeMailServer server = new FakeMailServer())
            {
                WatchdogGlobal.g_notifierMail.MailSetting = MailSetting(server, 0);
                // Mail is turned on only in this test, so the receiver both writes the file and
                // sends the mail.
                WatchdogGlobal.g_mailEnabled = (int)FlagType.Enable;
                File.Delete(Harness.ResultPath("localhost", "Sent"));
                new DataSender("localhost", "127.0.0.1", 0, port, ref WatchdogGlobal.g_log)
                    .SendActionResult(NewResult("Sent", ActionResultType.CompleteFailure, "ends with a pipe|"));

                Assert.True(Harness.WaitFor(() => Harness.Result("localhost", "Sent") != null, 10));
                ResultGeneral written = Harness.Result("localhost", "Sent");
                Assert.Equal(ActionResultType.CompleteFailure, written.Response);
                Assert.Equal("ends with a pipe|", written.Information);
                Assert.True(Harness.WaitFor(() => server.Messages.Count == 1, 20));
                // A CompleteFailure is mailed with the アラート subject, not 失敗.
                Assert.Equal("ZennoTo: アクション Sent アラート", server.Messages[0].Subject);
            }
        }
    }
}
