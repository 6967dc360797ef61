/*
 * Runs the checks a passive service performs, directly in the test process, and confirms through
 * Check that each result file matches the result held in memory. It covers hardware thresholds,
 * failure escalation over repeated checks, event-log triggers and their rows in the ODBC database
 * named watchdog, an entry stamped to the whole second of the last check, and process counts. The
 * event-log tests rely on Mono's local event-log store, whose folder comes from
 * MONO_EVENTLOG_TYPE.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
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
        /// <summary>
        /// Runs one check, then reads back the result file named after the target server and action
        /// and requires the same response as the in-memory result.
        /// </summary>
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
            // Thresholds of 100 cannot be exceeded, so the check passes and still reports memory
            // usage in its text.
            WSActionHardware relaxed = new WSActionHardware("Hardware", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 2, 100, 100, 100);
            Assert.Equal(ActionResultType.Success, Check(relaxed));
            Assert.Contains("メモリ使用率", relaxed.Result.Information);

            WSActionHardware strict = new WSActionHardware("HardwareStrict", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 2, 0, 0, 0);
            // The same strict action is checked twice: the first breach gives Failure and the
            // second gives CompleteFailure, so the escalation depends on state the action keeps
            // between Do calls.
            Assert.Equal(ActionResultType.Failure, Check(strict));
            Assert.Contains("メモリ使用率が閾値を超えました。", strict.Result.Information);
            Assert.Contains("ディスク使用率が閾値を超えました。", strict.Result.Information);
            Assert.Equal(ActionResultType.CompleteFailure, Check(strict));
        }

        [Fact]
        public void EventLogEntryMatchingATriggerIsACompleteFailureOthersSucceedAndAllLandInTheDatabase()
        {
            Harness.Reset();
            // A source must be registered before WriteEntry can use it.
            if (!EventLog.SourceExists("WatchdogTest")) EventLog.CreateEventSource("WatchdogTest", "Application");
            WSActionEventLog action = new WSActionEventLog("EventLog", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                1, 1, 0, 1, 1, 1, "watchdog", null, null, 5, 5, 0, "WatchdogTest|disk failure|other|never");
            // The marker is added to both messages, so the database count finds only this run's
            // rows.
            string marker = Guid.NewGuid().ToString();

            // Waits more than a second so the new entry is stamped after the previous check, even
            // at whole-second resolution.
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
                // Both entries are stored, the one that matches the trigger and the one that does
                // not, so the count is 2.
                Assert.Equal(2L, Convert.ToInt64(command.ExecuteScalar()));
            }
        }

        [Fact]
        public void EventLogEntryStampedToTheWholeSecondOfTheLastCheckIsStillNew()
        {
            Harness.Reset();
            if (!EventLog.SourceExists("WatchdogTest")) EventLog.CreateEventSource("WatchdogTest", "Application");
            // Waits until the current millisecond is between 100 and 700, so the action is created
            // and the entry is stamped within the same wall-clock second.
            Assert.True(Harness.WaitFor(() => DateTime.Now.Millisecond >= 100 && DateTime.Now.Millisecond < 700, 2));
            WSActionEventLog action = new WSActionEventLog("EventLogSecond", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                1, 1, 0, 1, 1, 1, null, null, null, 5, 5, 0, "WatchdogTest|disk failure");
            DateTime second = DateTime.Now;
            // Drops the fraction of a second; for example, 12:00:05.350 becomes 12:00:05.000.
            second = second.AddTicks(-(second.Ticks % TimeSpan.TicksPerSecond));

            // Windows stamps an event to the whole second; Mono's own store keeps milliseconds, so the entry is put there as Windows stamps it
            string folder = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "Application");
            // The file is named one past the number of existing logs; with 3 present it is 4.log.
            // The time is written with 000 milliseconds and the text ends with a NUL character.
            File.WriteAllText(Path.Combine(folder, (Directory.GetFiles(folder, "*.log").Length + 1) + ".log"),
                "InstanceID: 0\nEntryType: 1\nSource: WatchdogTest\nCategory: 0\nTimeGenerated: " + second.ToString("yyyyMMddHHmmss") +
                "000\nReplacementStrings: 1\nDisk Failure later in the same second\0");
            Assert.Equal(ActionResultType.CompleteFailure, Check(action));
        }

        [Fact]
        public void ProcessSucceedsWithEnoughProcessesAndFailsWithTooFew()
        {
            Harness.Reset();
            string name = Process.GetCurrentProcess().ProcessName;
            // The test process itself is running, so a minimum of 1 is met.
            WSActionProcess enough = new WSActionProcess("Process", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, name, 1);
            Assert.Equal(ActionResultType.Success, Check(enough));
            // This one gives the name with an .exe suffix and requires 1000 processes; a single
            // check already gives CompleteFailure here, unlike the hardware check.
            WSActionProcess tooFew = new WSActionProcess("ProcessTooFew", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, name + ".exe", 1000);
            Assert.Equal(ActionResultType.CompleteFailure, Check(tooFew));
        }
    }
}
