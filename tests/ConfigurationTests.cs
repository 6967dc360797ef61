/*
 * xUnit tests for reading and writing the XML configuration files, the rotating log, and the two
 * encryption layers. Configuration tests write into a fresh temp folder and set FolderPath to it
 * before ReadSettings or WriteSettings, so no shared configuration is read or changed. Log tests
 * point a Log at a temp folder through a log.conf written on the spot.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Actions;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Global;

namespace WatchdogService.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// A GUID name keeps tests and earlier runs apart; the folder is not removed afterwards.
        /// </summary>
        static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ServerConfigFillsDefaultsReplacesBadValuesCleansNamesAndSplitsRecoveryInformation()
        {
            Harness.Reset();
            string folder = TempFolder();
            // Each bad value has an expected replacement. Watchdog port 70000 becomes 9200, target
            // port 70000 becomes 9201, control 5 becomes Refuse, checkInterval 0 becomes 60000 and
            // thresholdCount -1 becomes 3, while the missing rebootWaitingTime reads as 300000.
            File.WriteAllText(Path.Combine(folder, "server.config"),
                "<configuration><watchdogService><name>wd</name><port>70000</port><control>5</control></watchdogService>" +
                "<targetServer><name>web_01/a</name><port>70000</port><actionList>" +
                "<ping><name>P:ing</name><checkInterval>0</checkInterval><thresholdCount>-1</thresholdCount>" +
                "<recoveryType>ProcessStart</recoveryType><recoveryInformation>cmd|a\\|b|1000|1</recoveryInformation></ping>" +
                "</actionList></targetServer></configuration>");

            MMServerConfiguration config = new MMServerConfiguration(ref WatchdogGlobal.g_log);
            config.FolderPath = folder;
            config.ReadSettings();

            Assert.Equal(9200, config.WatchdogService.Port);
            Assert.Equal((int)WatchdogServiceControl.Refuse, config.WatchdogService.Control);
            // The key web01a shows the server name web_01/a is stored with its underscore and
            // slash removed; the action name P:ing likewise loses its colon.
            MMTargetServer server = config.ServerInfo["web01a"];
            Assert.Equal(9201, server.Port);
            Assert.Equal(300000, server.RebootWaitingTime);
            MMActionPing ping = (MMActionPing)server.ActionList[0];
            Assert.Equal("Ping", ping.Name);
            Assert.Equal(60000, ping.CheckInterval);
            Assert.Equal(3, ping.ThresholdCount);
            // A backslash escapes a pipe, so cmd|a\|b|1000|1 splits into four fields, with a|b
            // kept whole.
            Assert.Equal(new object[] { "cmd", "a|b", "1000", "1" }, ping.RecoveryInfoList.ToArray());
        }

        [Fact]
        public void NotifierConfigWrittenWithBadValuesIsReadBackWithDefaults()
        {
            Harness.Reset();
            string folder = TempFolder();
            // The written object holds out-of-range values. After reading back, MailEnabled 7 is
            // Disable, Level 5 is 0 and SMTP port 70000 is 25, while the valid address survives
            // unchanged.
            MMNotifierConfiguration written = new MMNotifierConfiguration(ref WatchdogGlobal.g_log);
            written.FolderPath = folder;
            written.NotifierSetting.MailEnabled = 7;
            written.NotifierSetting.Level = 5;
            written.NotifierMail.SMTPPort = 70000;
            written.NotifierMail.MailToAddress = "ops@localhost";
            written.WriteSettings();

            MMNotifierConfiguration read = new MMNotifierConfiguration(ref WatchdogGlobal.g_log);
            read.FolderPath = folder;
            read.ReadSettings();

            Assert.Equal((int)FlagType.Disable, read.NotifierSetting.MailEnabled);
            Assert.Equal(0, read.NotifierSetting.Level);
            Assert.Equal(25, read.NotifierMail.SMTPPort);
            Assert.Equal("ops@localhost", read.NotifierMail.MailToAddress);
        }

        [Fact]
        public void LogKeepsLinesAtOrBelowItsLevelAndRotatesAtMaxFileSize()
        {
            string folder = TempFolder();
            string conf = Path.Combine(folder, "log.conf");
            // At level 1, the INFORM line is expected to be dropped and the ERROR line kept.
            // maxFileSize 300 is small enough that a dozen lines force a new file.
            File.WriteAllText(conf, "<log><directory>" + folder + "</directory><fileBasedName>t</fileBasedName>" +
                "<level>1</level><maxFileSize>300</maxFileSize></log>");
            Log log = new Log("test-log");
            Assert.True(log.ReadConfig(conf));

            log.Write(Log.INFORM, "detail line");
            // The third argument is expected after the message in parentheses.
            log.Write(Log.ERROR, "error line", "Test::Write");
            string first = File.ReadAllText(Path.Combine(folder, "t_0001.log"));
            Assert.DoesNotContain("detail line", first);
            Assert.Contains("error line (Test::Write)", first);

            // Ten more error lines go past 300 bytes, so writing moves on to t_0002.log, and
            // t_0001.log is expected never to reach the limit.
            for (int i = 0; i < 10; i++) log.Write(Log.ERROR, "filling the file up to its maximum size");
            Assert.True(File.Exists(Path.Combine(folder, "t_0002.log")));
            Assert.True(new FileInfo(Path.Combine(folder, "t_0001.log")).Length < 300);
        }

        [Fact]
        public void LogReleasesItsMutexWhenTheFileCannotBeWritten()
        {
            string folder = TempFolder();
            string conf = Path.Combine(folder, "log.conf");
            File.WriteAllText(conf, "<log><directory>" + folder + "</directory><fileBasedName>t</fileBasedName></log>");
            Log log = new Log(Guid.NewGuid().ToString());
            Assert.True(log.ReadConfig(conf));
            string file = Path.Combine(folder, "t_0001.log");

            // A directory in place of the log file makes both writes fail. If a failed write kept
            // the log's lock, the write from another thread would block and Join would time out
            // after 5000 ms.
            Directory.CreateDirectory(file);
            log.Write(Log.ERROR, "lost line");
            log.Write(Log.ERROR, "lost line", "Test::Write");
            Directory.Delete(file);

            Thread other = new Thread(() => log.Write(Log.ERROR, "line from another thread")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
            Assert.Contains("line from another thread", File.ReadAllText(file));
        }

        [Fact]
        public void CryptographyRoundTrip()
        {
            Harness.Reset();
            Cryptography cryptography = new Cryptography(ref WatchdogGlobal.g_log);
            // A non-ASCII character and a pipe check that the round trip keeps UTF-8 text and the
            // separator character.
            string encrypted = cryptography.EncryptString("pässword|1");
            Assert.NotEqual("pässword|1", encrypted);
            Assert.Equal("pässword|1", cryptography.DecryptString(encrypted));
            // Input that is not Base64 decrypts to an empty string instead of throwing.
            Assert.Equal(string.Empty, cryptography.DecryptString("not base64"));
        }

        [Fact]
        public void CryptographyProtocolRoundTripKeepsPipesAndBackslashesInsideAndAtTheEndOfFields()
        {
            Harness.Reset();
            CryptographyProtocol protocol = new CryptographyProtocol(ref WatchdogGlobal.g_log);

            ProtocolData config = new ProtocolData();
            config.Version = "v1.0.0";
            config.DataType = (int)ProtocolData.DataTypes.PassiveServerConfig;
            // A pipe inside a field, and a field ending in a backslash followed by another field,
            // are the cases where escaping could make a field boundary be lost or misread.
            config.InfoList.Add("a|b");
            config.InfoList.Add("C:\\dir\\");
            config.InfoList.Add("next");
            ProtocolData action = new ProtocolData();
            action.Version = "v1.0.0";
            action.DataType = (int)ProtocolData.DataTypes.MMAction;
            action.ActionType = ActionType.Process;
            // The last field itself ends with a pipe.
            foreach (string info in new[] { "server", "action", "1", "7", "0", "Reboot|" }) action.InfoList.Add(info);

            foreach (ProtocolData sent in new[] { config, action })
            {
                byte[] bytes;
                // Both messages must encrypt and decrypt successfully and come back with the same
                // data type, action type, and fields in the same order.
                Assert.True(protocol.EncryptProtocolData(sent, out bytes));
                ProtocolData received;
                Assert.True(protocol.DecryptProtocolData(bytes, out received));
                Assert.Equal(sent.DataType, received.DataType);
                Assert.Equal(sent.ActionType, received.ActionType);
                Assert.Equal(sent.InfoList.ToArray(), received.InfoList.ToArray());
            }
        }
    }
}
