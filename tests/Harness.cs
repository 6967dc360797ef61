/*
 * Shared test support: fixed paths under the common application-data folder, polling helpers that
 * wait for result files, builders that write server.config as raw XML, and an agent that runs a
 * passive service in its own process. The static constructor runs once before the first Harness
 * member is used. It builds the service and copies this test assembly into the action and recovery
 * folders, so those folders hold the check and recovery classes defined below. Tests call Reset
 * first because every test shares the same WatchdogGlobal static fields, files and ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.WatchdogService.Global;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WatchdogService.Tests
{
    /// <summary>Paths and waits shared by the tests; WatchdogGlobal is set up once, as the service does.</summary>
    static class Harness
    {
        /// <summary>
        /// WatchdogPort is written into every server.config as the watchdog's own port; TargetPort
        /// must match the "Port=9201" line that PassiveAgent waits for in the log.
        /// </summary>
        public const int WatchdogPort = 19200;
        public const int TargetPort = 9201;
        static readonly string Data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string ResultFolder = Path.Combine(Data, "Obtelio/ZennoTo/result");
        public static readonly string ServerConfig = Path.Combine(Data, "Northwind/ZennoTo/server.config");
        public static readonly string NotifierConfig = Path.Combine(Data, "Obtelio/ZennoTo/notifier.config");
        public static readonly string PassiveConfig = Path.Combine(Data, "ExampleVendor/ExampleProduct/passive_server.config");
        public static readonly string RebootRequest = Path.Combine(Data, "Obtelio/ZennoTo/reboot.request");
        public static readonly string ActionFolder = Path.Combine(Data, "Crea/ZennoTo/action");
        public static readonly string RecoveryFolder = Path.Combine(Data, "ExampleVendor/ExampleProduct/recovery");
        public static readonly string Bin = Path.GetDirectoryName(typeof(Harness).Assembly.Location);
        public static readonly string Dll = Path.GetFileName(typeof(Harness).Assembly.Location);

        /// <summary>
        /// Runs once per test run, before any Harness member is first used.
        /// </summary>
        static Harness()
        {
            // The instance is discarded; only the side effects of constructing it are needed.
            new global::WatchdogService.WatchdogService();
            foreach (string folder in new[] { ActionFolder, RecoveryFolder })
            {
                Directory.CreateDirectory(folder);
                // Overwrites any earlier copy, so a second run does not fail on an existing file.
                File.Copy(typeof(Harness).Assembly.Location, Path.Combine(folder, Dll), true);
            }
        }

        /// <summary>
        /// Restores the globals that tests change, and removes notifier.config so no leftover
        /// setting carries into the next test.
        /// </summary>
        public static void Reset()
        {
            WatchdogGlobal.g_serviceActionDirection = ActionDirection.Active;
            WatchdogGlobal.g_notifierLevel = 0;
            WatchdogGlobal.g_mailEnabled = 0;
            File.Delete(NotifierConfig);
        }

        public static MMTargetServer Localhost(string name = "localhost")
        {
            return new MMTargetServer { Name = name, IPAddress = "127.0.0.1" };
        }

        public static string ResultPath(string server, string action)
        {
            return Path.Combine(ResultFolder, server + "_" + action + ".result");
        }

        public static ResultGeneral Result(string server, string action)
        {
            return ReadXml<ResultGeneral>(ResultPath(server, action));
        }

        /// <summary>Reads a result file without locking it, so that the service's next write does not fail.</summary>
        public static T ReadXml<T>(string path) where T : class
        {
            try
            {
                // The read-write and delete sharing lets the service replace or delete the file
                // while the test holds it open.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Reads a file that the service may be writing, without locking it (a locked log stops the service's logging).</summary>
        public static string ReadShared(string path)
        {
            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException) { return ""; }
        }

        /// <summary>
        /// The condition is tested before the deadline, so a condition that is already true returns
        /// true even with zero seconds; otherwise it polls every 50 ms, about 200 times for 10
        /// seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static bool WaitForResult(string server, string action, ActionResultType response, int seconds)
        {
            // A result counts only once its file parses and holds the expected response; a missing
            // or half-written file gives null and the wait goes on.
            return WaitFor(() => { ResultGeneral r = Result(server, action); return r != null && r.Response == response; }, seconds);
        }

        /// <summary>Writes server.config: this machine's watchdog on WatchdogPort and the given target servers.</summary>
        public static void WriteServerConfig(string targets, int control = 0)
        {
            // pollingInterval is 500. targets is inserted as raw XML after the watchdogService
            // element, and control is written as a number.
            string xml = "<configuration><watchdogService><name>localhost</name><ipAddress>127.0.0.1</ipAddress>" +
                "<port>" + WatchdogPort + "</port><pollingInterval>500</pollingInterval><control>" + control + "</control></watchdogService>" +
                targets + "</configuration>";
            Directory.CreateDirectory(Path.GetDirectoryName(ServerConfig));
            File.WriteAllText(ServerConfig, xml);
            File.SetLastWriteTime(ServerConfig, DateTime.Now);
        }

        /// <summary>
        /// Neither name nor extra is escaped; extra is raw XML placed before actionList, and every
        /// target listens on TargetPort at 127.0.0.1.
        /// </summary>
        public static string Target(string name, string actions, string extra = "")
        {
            return "<targetServer><name>" + name + "</name><ipAddress>127.0.0.1</ipAddress><port>" + TargetPort + "</port>" +
                extra + "<actionList>" + actions + "</actionList></targetServer>";
        }
    }

    /// <summary>The service as the host starts and stops it.</summary>
    class ServiceHost : global::WatchdogService.WatchdogService
    {
        /// <summary>
        /// OnStart and OnStop are protected, so these public wrappers let tests drive the service
        /// the way its host would.
        /// </summary>
        public void Start(params string[] args) { OnStart(args); }
        public void StopService() { OnStop(); }
    }

    /// <summary>
    /// These classes have fixed outcomes. The static constructor copies this assembly into the
    /// action and recovery folders, so these types are available from there.
    /// </summary>
    public class PassingCheck { public bool Do() { return true; } }
    public class FailingCheck { public bool Do() { return false; } }
    public class PassingRecovery { public bool Recover() { return true; } }
    public class FailingRecovery { public bool Recover() { return false; } }

    /// <summary>A passive service (the agent on a target server) in its own process under mono-service.</summary>
    public class PassiveAgent : IDisposable
    {
        /// <summary>
        /// Each agent gets a fresh copy of the build output here, so the child process writes its
        /// lock file and log apart from the test run.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "watchdog-passive");
        Process m_process;

        public PassiveAgent()
        {
            // Set before Start, so the child process inherits it.
            Environment.SetEnvironmentVariable("SHUTDOWN_RECORD", Path.Combine(Path.GetTempPath(), "watchdog-shutdown.record"));
            File.Delete(Harness.PassiveConfig);
            File.Delete(Harness.RebootRequest);
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
            Directory.CreateDirectory(m_dir);
            foreach (string file in Directory.GetFiles(Harness.Bin))
            {
                // Copies only .dll, .exe and .config files; other files in the build folder are
                // left out.
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".config"))
                    File.Copy(file, Path.Combine(m_dir, Path.GetFileName(file)));
            }
            Start();
        }

        public string Log
        {
            get { return Harness.ReadShared(Path.Combine(m_dir, "WatchdogService_0001.log")); }
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "-l:passive.lock --no-daemon WatchdogService.exe passive");
            info.WorkingDirectory = m_dir;
            info.UseShellExecute = false;
            // Counts the "listening" lines already in the log, so that after a Kill a new Start
            // waits for a new line and not an old one. For example, with one line from the first
            // run, it waits until there are two.
            int started = Regex.Matches(Log, "DataReceiverTargetServer is listening. : Port=9201").Count;
            m_process = Process.Start(info);
            // The log is passed as the assertion message, so a start that times out after 30
            // seconds shows what the service wrote.
            Assert.True(Harness.WaitFor(() => Regex.Matches(Log, "DataReceiverTargetServer is listening. : Port=9201").Count > started, 30), Log);
        }

        public void Kill()
        {
            m_process.Kill();
            m_process.WaitForExit();
            // Killing the process leaves behind the lock file named by -l; it is deleted so that a
            // later Start begins with no stale lock.
            File.Delete(Path.Combine(m_dir, "passive.lock"));
        }

        public void Dispose()
        {
            Kill();
        }
    }

    /// <summary>
    /// Tests marked with the "Passive" collection share one PassiveAgent, created before the first
    /// of them and disposed after the last, which kills the process.
    /// </summary>
    [CollectionDefinition("Passive")]
    public class PassiveCollection : ICollectionFixture<PassiveAgent> { }
}
