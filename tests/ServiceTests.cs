/*
 * Drives the active service the way mono-service does: OnStart, the polling loop over
 * server.config, then OnStop. Each test writes server.config with ping and port actions against
 * localhost and waits for their result files. The first test also checks that the watchdog result
 * is rewritten and that result files older than the cutoff are deleted. The second test rewrites
 * the config to show it is reloaded, and that setting control to 1 stops the checks. OnStop runs
 * in finally blocks so a failing test does not leave the loop running into the next one.
 */
using System;
using System.IO;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;

namespace WatchdogService.Tests
{
    /// <summary>The active service as mono-service runs it: OnStart, its loop over server.config, OnStop.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// {0} becomes a prefix, so each test's action names are unique. The port action probes
        /// WatchdogPort, and nothing else in these tests listens on that port.
        /// </summary>
        static readonly string Actions =
            "<ping><name>{0}Ping</name><checkInterval>500</checkInterval></ping>" +
            "<port><name>{0}Port</name><checkInterval>500</checkInterval><portNumber>" + Harness.WatchdogPort + "</portNumber></port>";

        static WatchdogResultGeneral ReadWatchdogResult()
        {
            WatchdogResult file = new WatchdogResult();
            // WatchdogResult supplies the folder and file name; a missing or partly written file
            // reads as null.
            return Harness.ReadXml<WatchdogResultGeneral>(Path.Combine(file.FolderPath, file.FileName));
        }

        [Fact]
        public void StartRunsTheActiveActionsWritesWatchdogResultAndDeletesOldResults()
        {
            Harness.Reset();
            Directory.CreateDirectory(Harness.ResultFolder);
            string old = Path.Combine(Harness.ResultFolder, "old_Gone.result");
            string recent = Path.Combine(Harness.ResultFolder, "recent_Kept.result");
            File.WriteAllText(old, "");
            // The 31-day-old file must be deleted and the 29-day-old one kept, so the age cutoff
            // lies between the two.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            File.WriteAllText(recent, "");
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
            File.Delete(Harness.ResultPath("localhost", "SvcPing"));
            File.Delete(Harness.ResultPath("localhost", "SvcPort"));
            Harness.WriteServerConfig(Harness.Target("localhost", string.Format(Actions, "Svc")));

            ServiceHost host = new ServiceHost();
            try
            {
                host.Start();
                Assert.True(Harness.WaitForResult("localhost", "SvcPing", ActionResultType.Success, 20));
                Assert.True(Harness.WaitForResult("localhost", "SvcPort", ActionResultType.Success, 20));
                WatchdogResultGeneral first = null;
                Assert.True(Harness.WaitFor(() => (first = ReadWatchdogResult()) != null, 10));
                // A LastUpdate later than the first read shows that the service rewrites the
                // watchdog result on each pass, not just once.
                Assert.True(Harness.WaitFor(() => { WatchdogResultGeneral next = ReadWatchdogResult(); return next != null && next.LastUpdate > first.LastUpdate; }, 10));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                host.StopService();
            }
        }

        [Fact]
        public void ChangedConfigIsReloadedAndUnControlledStopsTheChecks()
        {
            Harness.Reset();
            Harness.WriteServerConfig(Harness.Target("localhost", string.Format(Actions, "Before")));
            File.Delete(Harness.ResultPath("localhost", "AfterPing"));
            ServiceHost host = new ServiceHost();
            try
            {
                host.Start();
                Assert.True(Harness.WaitForResult("localhost", "BeforePing", ActionResultType.Success, 20));

                Harness.WriteServerConfig(Harness.Target("localhost", string.Format(Actions, "After")));
                Assert.True(Harness.WaitForResult("localhost", "AfterPing", ActionResultType.Success, 20));

                // Control 1 keeps the same actions but should set the watchdog Status to 1 and
                // stop the checks.
                Harness.WriteServerConfig(Harness.Target("localhost", string.Format(Actions, "After")), 1);
                Assert.True(Harness.WaitFor(() => { WatchdogResultGeneral result = ReadWatchdogResult(); return result != null && result.Status == 1; }, 10));
                DateTime stopped = File.GetLastWriteTime(Harness.ResultPath("localhost", "AfterPing"));
                // Two seconds is four 500 ms check intervals; an unchanged write time shows that
                // no further AfterPing result was written.
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(stopped, File.GetLastWriteTime(Harness.ResultPath("localhost", "AfterPing")));
            }
            finally
            {
                host.StopService();
            }
        }
    }
}
