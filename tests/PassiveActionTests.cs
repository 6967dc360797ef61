using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.Threading;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Recoveries;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService.Global;

namespace WatchdogService.Tests
{
    /// <summary>The checks a passive service runs on its own machine (results written here, as on the watchdog).</summary>
    public class PassiveActionTests
    {
        static ActionResultType Check(WSAction action)
        {
            action.Do();
            Assert.Equal(action.Result.Response, Harness.Result(action.TargetServer.Name, action.Name).Response);
            return action.Result.Response;
        }

        [Fact]
        public void HardwarePassesUnderItsThresholdsAndReachesCompleteFailureAboveThem()
        {
            Harness.Reset();
            WSActionHardware relaxed = new WSActionHardware("Hardware", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 2, 100, 100, 100);
            Assert.Equal(ActionResultType.Success, Check(relaxed));
            Assert.Contains("メモリ使用率", relaxed.Result.Information);

            WSActionHardware strict = new WSActionHardware("HardwareStrict", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 2, 0, 0, 0);
            Assert.Equal(ActionResultType.Failure, Check(strict));
            Assert.Contains("メモリ使用率が閾値を超えました。", strict.Result.Information);
            Assert.Contains("ディスク使用率が閾値を超えました。", strict.Result.Information);
            Assert.Equal(ActionResultType.CompleteFailure, Check(strict));
        }

        [Fact]
        public void EventLogEntryMatchingATriggerIsACompleteFailureOthersSucceedAndAllLandInTheDatabase()
        {
            Harness.Reset();
            if (!EventLog.SourceExists("WatchdogTest")) EventLog.CreateEventSource("WatchdogTest", "Application");
            WSActionEventLog action = new WSActionEventLog("EventLog", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                1, 1, 0, 1, 1, 1, "watchdog", null, null, 5, 5, 0, "WatchdogTest|disk failure|other|never");
            string marker = Guid.NewGuid().ToString();

            Thread.Sleep(1100);
            EventLog.WriteEntry("WatchdogTest", "Disk Failure on sda " + marker, EventLogEntryType.Error);
            Assert.Equal(ActionResultType.CompleteFailure, Check(action));
            Assert.Contains("ソース: WatchdogTest", action.Result.Information);

            Thread.Sleep(1100);
            EventLog.WriteEntry("WatchdogTest", "all quiet " + marker, EventLogEntryType.Warning);
            Assert.Equal(ActionResultType.Success, Check(action));

            using (OdbcConnection connection = new OdbcConnection("DSN=watchdog"))
            {
                connection.Open();
                OdbcCommand command = new OdbcCommand("SELECT COUNT(*) FROM EVENTLOG_APPLICATION WHERE Message LIKE ?", connection);
                command.Parameters.AddWithValue("marker", "%" + marker);
                Assert.Equal(2L, Convert.ToInt64(command.ExecuteScalar()));
            }
        }

        [Fact]
        public void ProcessSucceedsWithEnoughProcessesAndFailsWithTooFew()
        {
            Harness.Reset();
            string name = Process.GetCurrentProcess().ProcessName;
            WSActionProcess enough = new WSActionProcess("Process", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, name, 1);
            Assert.Equal(ActionResultType.Success, Check(enough));
            WSActionProcess tooFew = new WSActionProcess("ProcessTooFew", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, name + ".exe", 1000);
            Assert.Equal(ActionResultType.CompleteFailure, Check(tooFew));
        }
    }
}
