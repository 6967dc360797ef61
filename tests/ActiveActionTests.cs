/*
 * xUnit tests that run each kind of watchdog check once per Do call against real loopback
 * resources: a TCP listener, an HttpListener, a database source and a test DLL. Every check goes
 * through Check, so each asserted response also proves that the response held in memory and the
 * one read back from the result file agree. Each test calls Harness.Reset first. The last test
 * builds its action through MMAction.CreateAction instead of a constructor.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Actions;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Recoveries;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService.Global;

namespace WatchdogService.Tests
{
    /// <summary>The watchdog's own checks, each writing &lt;server&gt;_&lt;action&gt;.result.</summary>
    public class ActiveActionTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is then released. It is only
        /// likely, not reserved, to be free when used.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Returns the response read back from the result file after asserting it equals
        /// action.Result.Response, so a mismatch between the two fails the test here.
        /// </summary>
        static ActionResultType Check(WSAction action)
        {
            action.Do();
            ResultGeneral result = Harness.Result(action.TargetServer.Name, action.Name);
            Assert.Equal(action.Result.Response, result.Response);
            return result.Response;
        }

        [Fact]
        public void PingAnswersForThisMachineAndReportsATargetWithoutNameOrAddressAsNotificationOnly()
        {
            Harness.Reset();
            // Threshold 3, interval 1000. The local machine must answer, and the result
            // information is expected to name the loopback address.
            WSActionPing ping = new WSActionPing("Ping", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 3);
            Assert.Equal(ActionResultType.Success, Check(ping));
            Assert.Contains("127.0.0.1", Harness.Result("localhost", "Ping").Information);

            // A target with neither name nor address cannot be reached at all; the test expects
            // NotificationOnly for it rather than Failure.
            MMTargetServer nowhere = new MMTargetServer { Name = null, IPAddress = null };
            WSActionPing lost = new WSActionPing("PingNowhere", 1000, new MMRecoveryNone(), nowhere, ref WatchdogGlobal.g_log, 3);
            Assert.Equal(ActionResultType.NotificationOnly, Check(lost));
        }

        [Fact]
        public void PortSucceedsWhenOpenAndCountsFailuresUpToCompleteFailureThenStartsAgain()
        {
            Harness.Reset();
            // Listening on IPAddress.Any lets the localhost target reach the port whichever local
            // address it resolves to.
            TcpListener listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Threshold count 2. Once the listener stops, the test expects Failure, then
            // CompleteFailure on the second miss, then Failure again, so the failure count starts
            // over after reaching the threshold.
            WSActionPort check = new WSActionPort("Port", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, 2, port);
            Assert.Equal(ActionResultType.Success, Check(check));
            Assert.Contains(port.ToString(), Harness.Result("localhost", "Port").Information);

            listener.Stop();
            Assert.Equal(ActionResultType.Failure, Check(check));
            Assert.Equal(ActionResultType.CompleteFailure, Check(check));
            Assert.Equal(ActionResultType.Failure, Check(check));

            // "localhost" has no IPv6 address here: the configured one is used
            TcpListener listenerV6 = new TcpListener(IPAddress.IPv6Loopback, 0);
            listenerV6.Start();
            // The listener is bound only to IPv6 loopback, so success shows that the check
            // connected to ::1 over IPv6.
            MMTargetServer v6 = new MMTargetServer { Name = "localhost", IPAddress = "::1", IPAddressType = (int)TargetServerIPAddressType.IPv6 };
            WSActionPort checkV6 = new WSActionPort("PortV6", 1000, new MMRecoveryNone(), v6, ref WatchdogGlobal.g_log, 2, ((IPEndPoint)listenerV6.LocalEndpoint).Port);
            Assert.Equal(ActionResultType.Success, Check(checkV6));
            listenerV6.Stop();
        }

        [Fact]
        public void WebSucceedsOnAnAnsweringUrlAndFailsOnARefusedOne()
        {
            Harness.Reset();
            // HttpListener needs a concrete port in its prefix, so a free one is found first
            // instead of using port 0.
            int port = FreePort();
            using (HttpListener http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // Serves exactly one request on a pool thread and closes the response with its
                // default 200 status, which the web check must count as success.
                ThreadPool.QueueUserWorkItem(_ => { HttpListenerContext context = http.GetContext(); context.Response.Close(); });
                WSActionWeb web = new WSActionWeb("Web", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                    ActionDirection.Active, 3, "http://127.0.0.1:" + port + "/");
                Assert.Equal(ActionResultType.Success, Check(web));
            }
            // No listener is on the freshly freed port, so the connection is refused; with
            // threshold 3, the first miss is reported as Failure, not CompleteFailure.
            WSActionWeb refused = new WSActionWeb("WebRefused", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                ActionDirection.Active, 3, "http://127.0.0.1:" + FreePort() + "/");
            Assert.Equal(ActionResultType.Failure, Check(refused));
        }

        [Fact]
        public void DatabaseConnectsReadsAnExistingTableAndFailsOnAMissingOne()
        {
            Harness.Reset();
            // Arguments follow the order CreateAction uses: DSN watchdog, null user and password,
            // then connection-only flag, table, and both timeouts of 5. Only the name, flag and
            // table vary.
            Func<string, int, string, WSActionDatabase> database = (name, connectionOnly, table) => new WSActionDatabase(name, 1000,
                new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log, ActionDirection.Active, 3, "watchdog", null, null,
                connectionOnly, table, 5, 5);
            // OnlyConnection needs no table, so null is passed. Flag 0 makes the check use the
            // named table, and a missing table fails with its name in the information.
            Assert.Equal(ActionResultType.Success, Check(database("DbConnection", (int)DatabaseConnectionOnly.OnlyConnection, null)));
            Assert.Equal(ActionResultType.Success, Check(database("DbTable", 0, "wd_check")));
            Assert.Equal(ActionResultType.Failure, Check(database("DbMissing", 0, "wd_missing")));
            Assert.Contains("wd_missing", Harness.Result("localhost", "DbMissing").Information);
        }

        [Fact]
        public void CustomRunsTheDllsDoAndCountsFailures()
        {
            Harness.Reset();
            // The check class is loaded from Harness.Dll by full type name. With threshold 2, the
            // failing class gives Failure and then CompleteFailure.
            WSActionCustom passing = new WSActionCustom("Custom", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                ActionDirection.Active, 2, Harness.Dll, typeof(PassingCheck).FullName);
            Assert.Equal(ActionResultType.Success, Check(passing));
            WSActionCustom failing = new WSActionCustom("CustomFailing", 1000, new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log,
                ActionDirection.Active, 2, Harness.Dll, typeof(FailingCheck).FullName);
            Assert.Equal(ActionResultType.Failure, Check(failing));
            Assert.Equal(ActionResultType.CompleteFailure, Check(failing));
        }

        [Fact]
        public void CreateActionBuildsTheWebActionAndNothingForAnInvalidOne()
        {
            Harness.Reset();
            // Neither Validity nor Type is set, so the test relies on a new MMActionWeb having a
            // non-zero Validity and Type Web.
            MMActionWeb web = new MMActionWeb { Name = "Web", URL = "http://127.0.0.1/", ThresholdCount = 4 };
            WSActionWeb action = Assert.IsType<WSActionWeb>(web.CreateAction(new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log));
            Assert.Equal("http://127.0.0.1/", action.URL);
            Assert.Equal(4, action.ThresholdCount);

            web.Validity = 0;
            Assert.Null(web.CreateAction(new MMRecoveryNone(), Harness.Localhost(), ref WatchdogGlobal.g_log));
        }
    }
}
