/*
 * xUnit tests that run the watchdog service in this process against one target server, localhost,
 * served by the PassiveAgent fixture. Each test judges the outcome from the result files. Watch
 * writes a server config holding the given action XML, starts a ServiceHost and polls until the
 * expected response appears. It stops the host in a finally block, so a failed wait does not leave
 * the service running. Failing builds a custom action around FailingCheck with thresholdCount 1,
 * so the tests vary only the recovery type and its pipe-separated information.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;

namespace WatchdogService.Tests
{
    /// <summary>
    /// An active service in this process and a passive one (PassiveAgent) on this machine's target port:
    /// the configuration hand-over, the passive results, and recoveries carried out on the target.
    /// </summary>
    [Collection("Passive")]
    public class AgentTests
    {
        /// <summary>
        /// Injected by xUnit for the Passive collection and shared by its tests; only the reboot
        /// test kills and restarts it.
        /// </summary>
        readonly PassiveAgent m_agent;

        public AgentTests(PassiveAgent agent)
        {
            m_agent = agent;
            // xUnit creates a new instance for every test, so Reset runs before each one.
            Harness.Reset();
        }

        static string Failing(string name, string recoveryType, string recoveryInformation)
        {
            return "<custom><name>" + name + "</name><checkInterval>5000</checkInterval><thresholdCount>1</thresholdCount>" +
                "<recoveryType>" + recoveryType + "</recoveryType><recoveryInformation>" + recoveryInformation + "</recoveryInformation>" +
                "<dll>" + Harness.Dll + "</dll><className>" + typeof(FailingCheck).FullName + "</className></custom>";
        }

        /// <summary>Runs the watchdog with one target server until the action's result is the given one.</summary>
        static ResultGeneral Watch(string action, string actions, ActionResultType expected, string os = "Windows", string extra = "")
        {
            // Removing the old result first keeps WaitForResult from succeeding on a result left
            // by an earlier test.
            File.Delete(Harness.ResultPath("localhost", action));
            Harness.WriteServerConfig(Harness.Target("localhost", actions, "<os>" + os + "</os>" + extra));
            ServiceHost host = new ServiceHost();
            try
            {
                host.Start();
                Assert.True(Harness.WaitForResult("localhost", action, expected, 40), action + " never gave " + expected);
                return Harness.Result("localhost", action);
            }
            finally
            {
                host.StopService();
            }
        }

        [Fact]
        public void ConfigurationIsHandedOverAndPassiveResultsLandAtTheWatchdog()
        {
            // All thresholds are 100, so the hardware check should pass. Success shows the passive
            // side ran the check and its result came back, and the action name in the shared
            // passive config shows the configuration was handed over.
            string hardware = "<hardware><name>AgentHardware</name><checkInterval>500</checkInterval>" +
                "<cpuThreshold>100</cpuThreshold><ramThreshold>100</ramThreshold><hddThreshold>100</hddThreshold></hardware>";
            ResultGeneral result = Watch("AgentHardware", hardware, ActionResultType.Success);
            Assert.Contains("CPU使用率", result.Information);
            Assert.Contains("AgentHardware", Harness.ReadShared(Harness.PassiveConfig));
        }

        [Fact]
        public void ProcessStartRecoveryRunsTheCommandOnTheTarget()
        {
            string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // ProcessStart information here has four fields, with touch and the marker path first;
            // the marker file existing afterwards shows the command ran on the target.
            Watch("RecoverProcess", Failing("RecoverProcess", "ProcessStart", "touch|" + marker + "|5000|1"), ActionResultType.RecoveryCompletion);
            Assert.True(File.Exists(marker));

            // With only two fields, the test expects RecoveryFailure whose information is the
            // recovery type, a pipe, and a reason text.
            ResultGeneral failed = Watch("RecoverProcessBad", Failing("RecoverProcessBad", "ProcessStart", "touch|" + marker), ActionResultType.RecoveryFailure, "Linux");
            Assert.Equal("ProcessStart|理由: データが無効です。", failed.Information);
        }

        [Fact]
        public void CustomRecoveryCompletesWhenRecoverReturnsTrueAndFailsOtherwise()
        {
            // Custom recovery information is the DLL path and the class full name. PassingRecovery
            // is expected to complete, and FailingRecovery to fail with the type-and-reason
            // prefix.
            Watch("RecoverCustom", Failing("RecoverCustom", "Custom", Harness.Dll + "|" + typeof(PassingRecovery).FullName), ActionResultType.RecoveryCompletion);
            ResultGeneral failed = Watch("RecoverCustomBad", Failing("RecoverCustomBad", "Custom", Harness.Dll + "|" + typeof(FailingRecovery).FullName), ActionResultType.RecoveryFailure);
            Assert.StartsWith("Custom|理由: ", failed.Information);
        }

        [Fact]
        public void ServiceRestartRecoveryFailsWithItsReasonWithoutAServiceController()
        {
            // Restarting the service cron is expected to end in RecoveryFailure with a reason, not
            // in completion.
            ResultGeneral failed = Watch("RecoverService", Failing("RecoverService", "ServiceRestart", "cron"), ActionResultType.RecoveryFailure);
            Assert.StartsWith("ServiceRestart|理由: ", failed.Information);
        }

        [Fact]
        public void PassiveServiceCarriesOutItsOwnRecovery()
        {
            string marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A process check for a process name that should not exist, carrying its own
            // ProcessStart recovery; completion and the marker file show that recovery ran.
            string process = "<process><name>AgentRecovers</name><checkInterval>5000</checkInterval><process>no-such-process</process>" +
                "<recoveryType>ProcessStart</recoveryType><recoveryInformation>touch|" + marker + "|5000|1</recoveryInformation></process>";
            Watch("AgentRecovers", process, ActionResultType.RecoveryCompletion);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void RebootRecoveryWaitsOnTheWatchdogAndIsReportedCompleteAfterTheTargetRestarts()
        {
            // The record file is deleted first, so its later existence and the -r -f it must
            // contain come from this run.
            string record = Environment.GetEnvironmentVariable("SHUTDOWN_RECORD");
            File.Delete(record);
            string log = Path.Combine(Harness.Bin, "WatchdogService_0001.log");
            // The log file is shared across tests, so existing waiting lines are counted first and
            // the test waits for at least two new ones.
            int waits = Regex.Matches(Harness.ReadShared(log), "Watchdog Service is waiting 2000ms for localhost").Count;
            File.Delete(Harness.ResultPath("localhost", "RecoverReboot"));
            // rebootWaitingTime 2000 matches the 2000ms in the log line being counted.
            Harness.WriteServerConfig(Harness.Target("localhost", Failing("RecoverReboot", "Reboot", ""), "<rebootWaitingTime>2000</rebootWaitingTime>"));
            ServiceHost host = new ServiceHost();
            try
            {
                host.Start();
                Assert.True(Harness.WaitFor(() => File.Exists(Harness.RebootRequest) && File.Exists(record), 40));
                Assert.True(Harness.WaitFor(() => Regex.Matches(Harness.ReadShared(log), "Watchdog Service is waiting 2000ms for localhost").Count >= waits + 2, 40));
            }
            finally
            {
                host.StopService();
            }
            Assert.Contains("-r -f", File.ReadAllText(record));
            // The log is also expected to record an exception on the action thread for the server.
            Assert.Contains("Action Thread Server Exception", Harness.ReadShared(log));

            // Killing and restarting the agent stands for the target coming back after the reboot.
            // The pending result must then turn into RecoveryCompletion with information Reboot|,
            // and the reboot request file must be gone.
            m_agent.Kill();
            m_agent.Start();
            Assert.True(Harness.WaitForResult("localhost", "RecoverReboot", ActionResultType.RecoveryCompletion, 30));
            Assert.Equal("Reboot|", Harness.Result("localhost", "RecoverReboot").Information);
            Assert.False(File.Exists(Harness.RebootRequest));
        }
    }
}
