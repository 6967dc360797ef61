/*
 * Runs a Windows service whose single background thread polls three files on a fixed interval: the
 * log settings, the notifier settings and the target server configuration. Each file is reread
 * only when its last write time changes. When the server configuration changes, every per-server
 * monitor is stopped and cleared, then rebuilt from the file, with one thread per target server
 * that has actions. In active mode the service listens for watchdog data and pushes each target
 * server its own configuration on short-lived threads. Started with the "passive" argument, it
 * instead reads its configuration from the common application data folder, listens on its own
 * target server port and reports a finished reboot recovery. The four per-server hashtables share
 * integer keys, and the admin thread and the server threads coordinate through ManualResetEvents
 * and the m_serverStopRequest flag.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Reflection;
using System.Globalization;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService.Configuration;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Global;
using ZennoTo.WatchdogService.Notifiers;
using ZennoTo.WatchdogService.Recoveries;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Actions;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Recoveries;

namespace WatchdogService
{
	/// <summary>
	/// OnStart launches the administration thread that does all the work. OnStop and OnShutdown
	/// signal that thread, wait up to five seconds for it, and abort it only if it is still running
	/// after that.
	/// </summary>
	public class WatchdogService : ServiceBase
	{
		//Thread Variables of the Target Server Administration
		private Thread m_threadTSAdmin;
		/// <summary>
		/// Set by OnStart and cleared by OnStop/OnShutdown. The administration thread also clears
		/// it when it dies from an abort or an exception, so a later stop does not wait on an end
		/// event that will never be set.
		/// </summary>
		private bool m_threadTSAdminAlive;
		/// <summary>
		/// The administration loop uses this event as its wait handle, with the polling interval as
		/// the timeout. Setting it both wakes the loop early and ends it after the current pass.
		/// </summary>
		private ManualResetEvent m_eventThreadTSAdminStopRequest;
		/// <summary>
		/// Set only after the loop has stopped every server check. OnStop waits on it to know that
		/// shutdown of the monitors has finished.
		/// </summary>
		private ManualResetEvent m_eventThreadTSAdminEnd;
		
		//ManagementWatchdogServer Variables
		private WatchdogResultGeneral m_watchdogResultGeneral;
		/// <summary>
		/// Writes m_watchdogResultGeneral on every pass. Its FolderPath is also the folder from
		/// which stale *.result files are purged.
		/// </summary>
		private WatchdogResult m_watchdogResult;
		private MMServerConfiguration m_serverConfig;
		/// <summary>
		/// Starts at the default DateTime value, so the first comparison with a real file time
		/// differs and the configuration is read on the first pass.
		/// </summary>
		private DateTime m_serverConfigLastUpdate;
		/// <summary>
		/// Keyed by target server name and never emptied. A server that drops out of the
		/// configuration stays here, so an uncontrolled or empty configuration can still be pushed
		/// to it.
		/// </summary>
		private Hashtable m_passiveServers;
		
		//Target Server Management Variables
		private Hashtable m_serverFaultEvents;
		/// <summary>
		/// Setting one of these events ends the reboot wait of the matching StartServerChecked
		/// thread.
		/// </summary>
		private Hashtable m_serverRebootWaitingCompletionEvents;
		/// <summary>
		/// m_servers, m_serverThreads, m_serverFaultEvents and
		/// m_serverRebootWaitingCompletionEvents all use the same keys, 0 up to m_serverId - 1. All
		/// four are filled together and cleared together.
		/// </summary>
		private Hashtable m_servers;
		private Hashtable m_serverThreads;
		
		/// <summary>
		/// The next key to hand out. It advances only for servers that have at least one action.
		/// For example, with three configured servers where the second has no actions, the first
		/// and third get keys 0 and 1.
		/// </summary>
		private int m_serverId;
		/// <summary>
		/// Must be true before the fault events are set. StartServerChecked then treats the wake-up
		/// as a stop request rather than a fault.
		/// </summary>
		private bool m_serverStopRequest;
		
		/// <summary>
		/// The listener is opened once per process. Later configuration reads only compare the port
		/// against m_initialWatchdogServicePort.
		/// </summary>
		private bool m_receiverWatchdogServiceStart;
		private int m_initialWatchdogServicePort;//a changed port takes effect at the next start
		/// <summary>
		/// Makes ReportRebootCompletion do its work at most once per process, on the first read
		/// where the watchdog name or address is known.
		/// </summary>
		private bool m_rebootCompletionChecked;
		
		//Notifier Variables
		private MMNotifierConfiguration m_notifierConfig;
		/// <summary>
		/// Same change-detection role as m_serverConfigLastUpdate, but for the notifier
		/// configuration file.
		/// </summary>
		private DateTime m_notifierConfigLastUpdate;
		
		private IContainer components;
		
		/// <summary>
		/// The global log is created and configured first, because every object built afterwards
		/// receives it by ref.
		/// </summary>
		public WatchdogService ()
		{
			InitializeComponent();
			// The identifier string is passed through unchanged to the log object.
			WatchdogGlobal.g_log = new ElneBex.Log("Global\\{0827D5A2-B634-4a1e-B23A-61E7F3FC80C4}");
			// The log settings file sits in the folder of the executing assembly; the
			// administration loop rereads the same path on every pass.
			WatchdogGlobal.g_log.ReadConfig(Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 
				"watchdog_log.conf"));
			
			// Active is the default direction. OnStart switches to Passive only when the "passive"
			// argument is present.
			WatchdogGlobal.g_serviceActionDirection = ActionDirection.Active;
			WatchdogGlobal.g_notifierMail = new NotifierMail(ref WatchdogGlobal.g_log);
			
			// A SHA-256 digest is 32 bytes, so the hex form below is 64 characters long.
			SHA256 sha256 = new SHA256Managed();
			WatchdogGlobal.g_bytesEOFSHA = sha256.ComputeHash(
				Encoding.ASCII.GetBytes("<End of Data Transfer>"));
			// BitConverter yields uppercase pairs joined by dashes, for example "AB-0C-..".
			// Lowercasing and removing the dashes turns that into "ab0c..". Both forms are kept in
			// globals for other components to compare against.
			WatchdogGlobal.g_stringEOFSHA = BitConverter.ToString(
				WatchdogGlobal.g_bytesEOFSHA).ToLower().Replace("-", "");
			
			// The thread is created here but started in OnStart. A Thread object can be started
			// only once, so OnStart must not run on this instance a second time.
			m_threadTSAdmin = new Thread(new ThreadStart(AdministerTargetServer));
			m_threadTSAdminAlive = false;
			m_eventThreadTSAdminStopRequest = new ManualResetEvent(false);
			m_eventThreadTSAdminEnd = new ManualResetEvent(false);
			
			m_watchdogResultGeneral = new WatchdogResultGeneral();
			m_watchdogResult = new WatchdogResult();
			// Folder and file name come from the configuration object's own defaults unless
			// OnStart overrides them for passive mode.
			m_serverConfig = new MMServerConfiguration(ref WatchdogGlobal.g_log);
			m_passiveServers = new Hashtable();
			
			m_serverFaultEvents = new Hashtable();
			m_serverRebootWaitingCompletionEvents = new Hashtable();
			m_servers = new Hashtable();
			m_serverThreads = new Hashtable();
			m_serverId = 0;
			m_serverStopRequest = false;
			
			m_receiverWatchdogServiceStart = false;
			
			m_notifierConfig = new MMNotifierConfiguration(ref WatchdogGlobal.g_log);
		}
		
		/// <summary>
		/// Must finish quickly for the service controller, so all monitoring is handed to the
		/// administration thread.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			//Passive mode: the agent on a target server, configured by the watchdog
			if (Array.IndexOf(args, "passive") >= 0) {
				WatchdogGlobal.g_serviceActionDirection = ActionDirection.Passive;
				// In passive mode the configuration is read from a folder under the machine-wide
				// application data folder rather than from the default location.
				m_serverConfig.FolderPath = Path.Combine(Environment.GetFolderPath(
					Environment.SpecialFolder.CommonApplicationData), @"ExampleVendor\ExampleProduct");
				m_serverConfig.FileName = "passive_server.config";
				// Creates the folder if it is missing and does nothing when it already exists.
				Directory.CreateDirectory(m_serverConfig.FolderPath);
			}
			
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Watchdog Service START");
			WatchdogGlobal.g_log.WriteVersion();
			
			// A background thread does not keep the process alive if the service ends without a
			// clean stop.
			m_threadTSAdmin.IsBackground = true;
			m_threadTSAdmin.Start();
			
			// Marks the thread as live so OnStop and OnShutdown know there is something to signal
			// and wait for.
			m_threadTSAdminAlive = true;
			m_eventThreadTSAdminStopRequest.Reset();
			m_eventThreadTSAdminEnd.Reset();
			
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Target Server Administration Thread is started.",
						   "WatchdogService::OnStart");
		}
		
		/// <summary>
		/// Signals the administration loop, then waits up to 5000 ms for it to confirm that all
		/// server checks are stopped. After a timeout it waits 20 ms more, then aborts the thread
		/// if it is still alive.
		/// </summary>
		protected override void OnStop()
		{
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Watchdog Service END REQUEST");
			
			// False when OnStart never ran or the thread has already died, so there is no end
			// event to wait for.
			if (m_threadTSAdminAlive) {
				m_eventThreadTSAdminStopRequest.Set();
				// The second argument is exitContext. Passing false waits without leaving the
				// synchronization context.
				if (!m_eventThreadTSAdminEnd.WaitOne(5000, false)) {
					WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Target Server Administration Thread Stop Timeout",
						   "WatchdogService::OnStop");
					
					// Gives the thread a last short moment to finish on its own before IsAlive
					// decides whether to abort it.
					Thread.Sleep(20);
					if (m_threadTSAdmin.IsAlive) {
						m_threadTSAdmin.Abort();
					}
				}
				// Cleared whether the thread ended on its own or was aborted.
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"Target Server Administration Thread is stopped.",
					"WatchdogService::OnStop");
			} else {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"Target Server Administration Thread cannot be stopped because it has not been started.",
					"WatchdogService::OnStop");
			}
			
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Watchdog Service END");
		}
		
		/// <summary>
		/// Runs only because InitializeComponent sets CanShutdown. It uses the same signal, wait
		/// and abort sequence as OnStop.
		/// </summary>
		protected override void OnShutdown()
		{
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "SYSTEM SHUTDOWN REQUEST");
			
			// Skipped when the thread was never started or has already ended by itself.
			if (m_threadTSAdminAlive) {
				m_eventThreadTSAdminStopRequest.Set();
				// Waits at most 5000 ms, so a hung pass cannot hold up system shutdown for longer
				// than that plus the 20 ms below.
				if (!m_eventThreadTSAdminEnd.WaitOne(5000, false)) {
					WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Target Server Administration Thread Stop Timeout",
						   "WatchdogService::OnShutdown");
					
					Thread.Sleep(20);
					if (m_threadTSAdmin.IsAlive) {
						m_threadTSAdmin.Abort();
					}
				}
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"Target Server Administration Thread is stopped.",
					"WatchdogService::OnShutdown");
			} else {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"Target Server Administration Thread cannot be stopped because it has not been started.",
					"WatchdogService::OnShutdown");
			}
			
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						   "Watchdog Service END");
		}
		
		/// <summary>
		/// Each pass rereads the log and notifier settings. When the server configuration file
		/// changed, the pass clears and rebuilds the monitors, then writes the general result as a
		/// heartbeat and purges old result files. The wait at the end of each pass doubles as the
		/// stop check.
		/// </summary>
		private void AdministerTargetServer()
		{
			try {
				do {
					// Rereading on every pass lets log setting edits take effect without
					// restarting the service.
					WatchdogGlobal.g_log.ReadConfig(Path.Combine(
						Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), 
						"watchdog_log.conf"));
					ReadNotifierConfig();
					// Monitors are rebuilt only after a changed configuration was handled, and
					// SetAllServersAndStartAllServersChecked runs only if clearing succeeded.
					// ConfigReadLastUpdate therefore records the last handled change, while
					// LastUpdate below records every pass.
					if (ReadServerConfig()) {
						if (StopAllServersCheckedAndClear()) {
							SetAllServersAndStartAllServersChecked();
						}
						m_watchdogResultGeneral.ConfigReadLastUpdate = DateTime.Now;
					}
					m_watchdogResultGeneral.LastUpdate = DateTime.Now;
					
					// Written on every pass whether or not anything changed, so LastUpdate
					// advances by one polling interval each time.
					m_watchdogResult.WriteResult(m_watchdogResultGeneral);
					// Runs after LastUpdate is refreshed, because the 30-day cutoff is measured
					// from it.
					DeleteOldActionResults();
				} while (!m_eventThreadTSAdminStopRequest.WaitOne(
						m_serverConfig.WatchdogService.PollingInterval, false));
				
				// Reached only after the stop event was set. PollingInterval is read again for
				// every wait, so a changed interval applies from the next wait. The monitors are
				// stopped but the tables are kept, then the end event releases OnStop.
				StopAllServersChecked();
				m_eventThreadTSAdminEnd.Set();
			} catch (ThreadAbortException e) {
				// The end event is not set on this path. Clearing the flag tells a later OnStop
				// not to wait for it.
				m_threadTSAdminAlive = false; 
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					   String.Format("Target Server Administration Thread is aborted. : {0}", 
					   	e.ToString()),
					   "WatchdogService::AdministerTargetServer");
			} catch (Exception e) {
				// Any other failure ends the loop for good. No further configuration changes are
				// picked up until the service is restarted.
				m_threadTSAdminAlive = false; 
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					   String.Format("Target Server Administration Thread Error : {0}", 
					   	e.ToString()),
					   "WatchdogService::AdministerTargetServer");
			}
		}
		
		/// <summary>
		/// Returns true when the file's write time differs from the last one seen, even if parsing
		/// then failed. In that case the notifier settings already loaded stay in place. Returns
		/// false when the time is unchanged or when the file information cannot be read.
		/// </summary>
		private bool ReadNotifierConfig()
		{
			try {
				FileInfo finfo = new FileInfo(Path.Combine(
					m_notifierConfig.FolderPath, m_notifierConfig.FileName));
				// An exact inequality test is used, so a file whose write time moves backwards,
				// such as a restored copy, also triggers a reread.
				if (DateTime.Compare(m_notifierConfigLastUpdate, finfo.LastWriteTime) != 0) {
					// The time is recorded before parsing, so a file that fails to parse is not
					// retried until it is written again.
					m_notifierConfigLastUpdate = finfo.LastWriteTime;
					try {
						m_notifierConfig.ReadSettings();
					} catch (Exception e) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							String.Format("Error : {0}", e.ToString()),
							"WatchdogService::ReadNotifierConfig");
					}
					
					// Check Notifier setting
					String notifierTypeString = String.Empty;
					// Builds a readable list of enabled channels. For example, Mail and Popup
					// enabled gives "Mail, Popup, ", and the trailing ", " is trimmed below.
					if (m_notifierConfig.NotifierSetting.MailEnabled == (int)(FlagType.Enable)) {
						notifierTypeString += "Mail, ";
					}
					if (m_notifierConfig.NotifierSetting.BalloonEnabled == (int)(FlagType.Enable)) {
						notifierTypeString += "Balloon, ";
					}
					if (m_notifierConfig.NotifierSetting.PopupEnabled == (int)(FlagType.Enable)) {
						notifierTypeString += "Popup, ";
					}
					if (notifierTypeString.Length != 0) {
						// Removing the last two characters drops the trailing ", ", leaving "Mail,
						// Popup".
						notifierTypeString = notifierTypeString.Remove(notifierTypeString.Length - 2);
					}
					else {
						// No channel enabled leaves the string empty, and the log shows "None"
						// instead of a blank.
						notifierTypeString = "None";
					}
					WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						String.Format("Notifier Configuration : Setting : Type={0}, Level={1}",
							notifierTypeString,
							m_notifierConfig.NotifierSetting.Level.ToString()),
						"WatchdogService::ReadNotifierConfig");
					
					// Published to globals so notifier code elsewhere sees the new enable flag and
					// level without holding this object.
					WatchdogGlobal.g_mailEnabled = m_notifierConfig.NotifierSetting.MailEnabled;
					WatchdogGlobal.g_notifierLevel = m_notifierConfig.NotifierSetting.Level;
					
					if (m_notifierConfig.NotifierSetting.MailEnabled == (int)(FlagType.Enable)) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal),
							String.Format("Notifier Configuration : Mail : " +
								"MailFromAddress={0}, MailToAddress={1}, " +
								"SMTPServer={2}, SMTPPort={3}, SMTPAuth={4}, SMTPAuthUser={5}, " + 
								"POPServer={6}, POPPort={7}, POPUser={8}",
								m_notifierConfig.NotifierMail.MailFromAddress,
								m_notifierConfig.NotifierMail.MailToAddress,
								m_notifierConfig.NotifierMail.SMTPServer,
								m_notifierConfig.NotifierMail.SMTPPort.ToString(),
								m_notifierConfig.NotifierMail.SMTPAuth.ToString(),
								m_notifierConfig.NotifierMail.SMTPAuthUser,
								m_notifierConfig.NotifierMail.POPServer,
								m_notifierConfig.NotifierMail.POPPort.ToString(),
								m_notifierConfig.NotifierMail.POPUser),
							"WatchdogService::ReadNotifierConfig");
						
						// Mail settings are handed over only while mail is enabled. Disabling mail
						// leaves the previous settings on g_notifierMail, with g_mailEnabled
						// marking them off.
						WatchdogGlobal.g_notifierMail.MailSetting = m_notifierConfig.NotifierMail;
					}
					
					return true;
				}
				return false;
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::ReadNotifierConfig");
				return false;
			}
		}
		
		//Get server configuration info from the server configuration file
		private bool ReadServerConfig()
		{
			try {
				FileInfo finfo = new FileInfo(Path.Combine(
					m_serverConfig.FolderPath, m_serverConfig.FileName));
				
				// Same rule as the notifier read: any change of write time triggers a reread, and
				// the time is stored before parsing.
				if (DateTime.Compare(m_serverConfigLastUpdate, finfo.LastWriteTime) != 0) {
					m_serverConfigLastUpdate = finfo.LastWriteTime;
					try {
						// A parse failure is only logged. The code below continues with whatever
						// the configuration object now holds.
						m_serverConfig.ReadSettings();
					} catch (Exception e) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							String.Format("Error : {0}", e.ToString()),
							"WatchdogService::ReadServerConfig");
					}
					
					//Check watchdog service
					WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						String.Format("Server Configuration : Watchdog Service : " +
							"Name={0}, IPAddress={1}, IPAddressType={2}, Port={3}, PollingInterval={4}ms, Control={5}",
							m_serverConfig.WatchdogService.Name,
							m_serverConfig.WatchdogService.IPAddress,
							m_serverConfig.WatchdogService.IPAddressType.ToString(),
							m_serverConfig.WatchdogService.Port.ToString(),
							m_serverConfig.WatchdogService.PollingInterval.ToString(),
							m_serverConfig.WatchdogService.Control.ToString()),
						"WatchdogService::ReadServerConfig");
					
					//Passive mode listens on this target server's port and sends its results to the watchdog
					int listenPort = m_serverConfig.WatchdogService.Port;
					// In passive mode the port comes from the first target server entry, which is
					// normally the only one in a pushed passive configuration. With no entry, the
					// default Port of a new MMTargetServer is used.
					if (WatchdogGlobal.g_serviceActionDirection == ActionDirection.Passive) {
						listenPort = new MMTargetServer().Port;
						foreach (MMTargetServer serverinfo in m_serverConfig.ServerInfo.Values) {
							listenPort = serverinfo.Port;
							break;
						}
						// These globals give passive-side code the watchdog's address.
						// ReportRebootCompletion needs either the name or the address to be set
						// here.
						WatchdogGlobal.g_watchdogServiceName = m_serverConfig.WatchdogService.Name;
						WatchdogGlobal.g_watchdogServiceIPAddress = m_serverConfig.WatchdogService.IPAddress;
						WatchdogGlobal.g_watchdogServiceIPAddressType = m_serverConfig.WatchdogService.IPAddressType;
						WatchdogGlobal.g_watchdogServicePort = m_serverConfig.WatchdogService.Port;
						// Called on every changed passive configuration, but it acts only on the
						// first call that has a watchdog name or address.
						ReportRebootCompletion();
					}
					
					// Each receiver listens on both IPv4 and IPv6 at the same port. Which receiver
					// class is used depends only on the service direction.
					if (!m_receiverWatchdogServiceStart) {
						if (WatchdogGlobal.g_serviceActionDirection == ActionDirection.Passive) {
							DataReceiverTargetServer receiver = new DataReceiverTargetServer(
								ref WatchdogGlobal.g_log);
							receiver.ListenV4(listenPort);
							receiver.ListenV6(listenPort);
						} else {
							DataReceiverWatchdogService receiver = new DataReceiverWatchdogService(
			                	ref WatchdogGlobal.g_log);
							receiver.ListenV4(listenPort);
							receiver.ListenV6(listenPort);
						}
						m_receiverWatchdogServiceStart = true;
						m_initialWatchdogServicePort = listenPort;
					}
					else if (m_initialWatchdogServicePort != listenPort) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
						String.Format("Server Configuration : Watchdog Service : " +
							"Changed port is available in the next Watchdog Service startup. : " + 
							"Currenet Port={0}",
							m_initialWatchdogServicePort),
						"WatchdogService::ReadServerConfig");
					}
					
					//Keep every target server by name, carrying over the port it was last reached on
					foreach (MMTargetServer serverinfo in m_serverConfig.ServerInfo.Values) {
						// Names match case-insensitively, so "web01" already tracked and "WEB01"
						// in the new configuration count as the same server. The loop breaks right
						// after Remove, because changing a Hashtable while enumerating its Keys
						// would invalidate the enumerator.
						foreach (String name in m_passiveServers.Keys) {
							if (name.ToUpper() == serverinfo.Name.ToUpper()) {
								MMTargetServer oldinfo = ((MMTargetServer)(m_passiveServers[name]));
								// Carrying OldPort forward keeps addressing an agent on the port
								// it first listened on. A passive listener keeps its port until it
								// restarts, even after its configured port changes.
								serverinfo.OldPort = oldinfo.OldPort;
								m_passiveServers.Remove(name);
								break;
							}
						}
						// OldPort -1 means nothing was carried over, so the server is new and
						// starts with its configured Port. For example, a server first seen on
						// 5000 keeps OldPort 5000 after its Port is changed to 6000.
						if (serverinfo.OldPort == -1) {
							serverinfo.OldPort = serverinfo.Port;
						}
						// Hashtable.Add throws on a duplicate key. The removal above prevents this
						// for names already tracked, and any throw ends the read through the outer
						// catch.
						m_passiveServers.Add(serverinfo.Name, serverinfo);
					}
					
					//Set Watchdog Service Status (Control)
					m_watchdogResultGeneral.Status = m_serverConfig.WatchdogService.Control;
					// Uncontrolled means no monitors are built. Every tracked server, including
					// any no longer configured, is sent the current watchdog settings on its own
					// background thread, and then the method returns.
					if (m_serverConfig.WatchdogService.Control == (int)(WatchdogServiceControl.UnControlled)) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							"Watchdog Service will stop to monitor.",
							"WatchdogService::ReadServerConfig");
						
						//Send Data (MMServerConfiguration) to every known Target Server
						foreach (MMTargetServer serverinfo in m_passiveServers.Values) {
							// Each push gets a fresh configuration holding the shared watchdog
							// settings plus only this one server, so the agent sees just its own
							// entry.
							MMServerConfiguration passiveServerConfig = new MMServerConfiguration(ref WatchdogGlobal.g_log);
							passiveServerConfig.WatchdogService = m_serverConfig.WatchdogService;
							passiveServerConfig.AddServerInfo(serverinfo);
							try {
								Thread threadSendPSConfig = new Thread(new ParameterizedThreadStart(
									SendPassiveServerConfig));
								threadSendPSConfig.IsBackground = true;
								threadSendPSConfig.Start(passiveServerConfig);
							} catch (Exception e) {
								WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
									String.Format("Server Configuration : Watchdog Service : Passive Server Config Thread Error : {0}", 
										e.ToString()),
									"WatchdogService::ReadServerConfig");
							}
						}
							
						return true;
					}
					
					// With no target servers configured, the previously known servers still
					// receive the current watchdog settings, each with its own last known entry.
					if (m_serverConfig.ServerInfo.Count == 0) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							"Server Configuration : No Target Server",
							"WatchdogService::ReadServerConfig");
						
						//Send Data (MMServerConfiguration) to every known Target Server
						foreach (MMTargetServer serverinfo in m_passiveServers.Values) {
							MMServerConfiguration passiveServerConfig = new MMServerConfiguration(ref WatchdogGlobal.g_log);
							passiveServerConfig.WatchdogService = m_serverConfig.WatchdogService;
							passiveServerConfig.AddServerInfo(serverinfo);
							try {
								Thread threadSendPSConfig = new Thread(new ParameterizedThreadStart(
									SendPassiveServerConfig));
								threadSendPSConfig.IsBackground = true;
								threadSendPSConfig.Start(passiveServerConfig);
							} catch (Exception e) {
								WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
									String.Format("Server Configuration : No Target Server : Passive Server Config Thread Error : {0}", 
										e.ToString()),
									"WatchdogService::ReadServerConfig");
							}
						}
						
						return true;
					}
					
					// Each configured server is logged, sent its own configuration, and then has
					// its actions logged.
					foreach (MMTargetServer serverinfo in m_serverConfig.ServerInfo.Values) {
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							String.Format("Server Configuration : Target Server : " +
								"Name={0}, IPAddress={1}, IPAddressType={2}, Port={3}, Type={4}, OSType={5}, RebootWaitingTime={6}ms, OldPort={7}",
								serverinfo.Name,
								serverinfo.IPAddress,
								serverinfo.IPAddressType.ToString(),
								serverinfo.Port.ToString(),
								serverinfo.Type.ToString(),
								serverinfo.OSType.ToString(),
								serverinfo.RebootWaitingTime.ToString(),
								serverinfo.OldPort.ToString()),
							"WatchdogService::ReadServerConfig");
						
						//Send Data (MMServerConfiguration) to the Target Server 
						//	with its Action list
						MMServerConfiguration serverConfig = new MMServerConfiguration(ref WatchdogGlobal.g_log);
						serverConfig.WatchdogService = m_serverConfig.WatchdogService;
						serverConfig.AddServerInfo(serverinfo);
						// Sending runs on a background thread so a slow or unreachable agent
						// cannot stall the administration loop. Only a failure to create or start
						// the thread is caught here.
						try {
							Thread threadSendPSConfig = new Thread(new ParameterizedThreadStart(
								SendPassiveServerConfig));
							threadSendPSConfig.IsBackground = true;
							threadSendPSConfig.Start(serverConfig);
						} catch (Exception e) {
							WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
								String.Format("Server Configuration : {0} (Target Server) : Passive Server Config Thread Error : {1}", 
									serverinfo.Name,
									e.ToString()),
								"WatchdogService::ReadServerConfig");
						}
						
						// The configuration is pushed before this check, so servers without
						// actions still receive it. They are only left out of the action log.
						if (serverinfo.ActionList.Count == 0) {
							WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
								String.Format("Server Configuration : {0} (Target Server) Action : No Action", 
									serverinfo.Name),
								"WatchdogService::ReadServerConfig");
							continue;
						}
						
						// The action list is enumerated under its SyncRoot. Code that also locks
						// this root cannot change the list in the middle of this loop.
						lock (serverinfo.ActionList.SyncRoot) {
							foreach (MMAction action in serverinfo.ActionList) {
								// Each known action type is cast to its concrete class to log its
								// extra fields. A type not listed here produces no log line.
								switch (action.Type) {
								case ActionType.Ping:
									MMActionPing ping = (MMActionPing)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											ping.ThresholdCount.ToString()),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Port:
									MMActionPort port = (MMActionPort)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}, PortNumber={9}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											port.ThresholdCount.ToString(),
											port.PortNumber.ToString()),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Web:
									MMActionWeb web = (MMActionWeb)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}, URL={9}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											web.ThresholdCount.ToString(),
											web.URL),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Database:
									MMActionDatabase database = (MMActionDatabase)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}, DSN={9}, User={10}, ConnectionOnly={11}, Table={12}, " +
											"ConnectionTimeout={13}s, CommandTimeout={14}s",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											database.ThresholdCount.ToString(),
											database.DSN,
											database.User,
											database.ConnectionOnly.ToString(),
											database.Table,
											database.ConnectionTimeout.ToString(),
											database.CommandTimeout.ToString()),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Hardware:
									MMActionHardware hardware = (MMActionHardware)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}, CPUThreshold={9}, RAMThreshold={10}, HDDThreshold={11}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											hardware.ThresholdCount.ToString(),
											hardware.CPUThreshold.ToString(),
											hardware.RAMThreshold.ToString(),
											hardware.HDDThreshold.ToString()),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.EventLog:
									MMActionEventLog eventLog = (MMActionEventLog)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, EventError={8}, EventWarning={9}, EventInformation={10}, " +
											"LogApplication={11}, LogSecurity={12}, LogSystem={13}, DSN={14}, User={15}, " + 
											"ConnectionTimeout={16}s, CommandTimeout={17}s, InitialTimeSpan={18}m, " +
											"RecoveryTriggerInformation={19}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											eventLog.EventError.ToString(),
											eventLog.EventWarning.ToString(),
											eventLog.EventInformation.ToString(),
											eventLog.LogApplication.ToString(),
											eventLog.LogSecurity.ToString(),
											eventLog.LogSystem.ToString(),
											eventLog.DSN,
											eventLog.User,
											eventLog.ConnectionTimeout.ToString(),
											eventLog.CommandTimeout.ToString(),
											eventLog.InitialTimeSpan.ToString(),
											eventLog.RecoveryTriggerInformation),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Process:
									MMActionProcess process = (MMActionProcess)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, Process={8}, Number={9}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											process.Process,
											process.Number.ToString()),
										"WatchdogService::ReadServerConfig");
									break;
								case ActionType.Custom:
									MMActionCustom custom = (MMActionCustom)action;
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("Server Configuration : {0} (Target Server) Action : " +
											"Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, " +
											"LastUpdate={7}, ThresholdCount={8}, DLL={9}, ClassName={10}",
											serverinfo.Name,
											action.Type.ToString(),
											action.Name,
											action.Validity.ToString(),
											action.CheckInterval.ToString(),
											action.Direction.ToString(),
											action.Recovery,
											action.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff"),
											custom.ThresholdCount.ToString(),
											custom.DLL,
											custom.ClassName),
										"WatchdogService::ReadServerConfig");
									break;
								}
							}
						}
					}
						
					// The write time was new and the file was handled, so the caller rebuilds the
					// monitors.
					return true;
				}
				// Unchanged write time: the caller keeps the running monitors as they are.
				return false;
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::ReadServerConfig");
				// If the failure came after the write time was stored, the same file is not
				// retried until it changes again.
				return false;
			}
		}
		
		//Stop current all monitoring threads and clear related information
		private bool StopAllServersCheckedAndClear()
		{
			try {
				// Nothing is running, and true lets the caller go on to build the new set.
				if (m_servers.Count == 0) {
					return true;
				}
				
				// Set before the events below fire, so each woken StartServerChecked thread exits
				// instead of treating the wake-up as a fault. It stays true until the next build
				// clears it.
				m_serverStopRequest = true;
				foreach (WSTargetServer serverThread in m_servers.Values) {
					// Actions are removed rather than stopped here, because the server objects are
					// discarded afterwards.
					serverThread.ClearAllActions();
				}
				foreach (ManualResetEvent faultEvent in m_serverFaultEvents.Values) {
					faultEvent.Set();
				}
				// Setting the reboot events also ends any server thread that is in its reboot
				// wait.
				foreach (ManualResetEvent rebootEvent in m_serverRebootWaitingCompletionEvents.Values) {
					rebootEvent.Set();
				}
				
				m_serverFaultEvents.Clear();
				m_serverRebootWaitingCompletionEvents.Clear();
				m_servers.Clear();
				m_serverThreads.Clear();
				
				// Keys restart at 0 because all four tables are empty again.
				m_serverId = 0;
				
				//Explicitly collect the cleared server and action instances.
				GC.Collect();
				
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"All servers are stopped and cleared.",
					"WatchdogService::StopAllServersCheckedAndClear");
				
				return true;
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::StopAllServersCheckedAndClear");
				return false;
			}
		}
		
		/// <summary>
		/// Used when the service stops. It stops the checks but keeps the tables, since nothing is
		/// rebuilt afterwards.
		/// </summary>
		private bool StopAllServersChecked()
		{
			try {
				if (m_servers.Count == 0) {
					return true;
				}
				
				m_serverStopRequest = true;
				foreach (WSTargetServer serverThread in m_servers.Values) {
					// StopChecked is used here where the clearing variant calls ClearAllActions;
					// the server objects themselves stay in m_servers.
					serverThread.StopChecked();
				}
				foreach (ManualResetEvent faultEvent in m_serverFaultEvents.Values) {
					faultEvent.Set();
				}
				foreach (ManualResetEvent rebootEvent in m_serverRebootWaitingCompletionEvents.Values) {
					rebootEvent.Set();
				}
				
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"All servers are stopped.",
					"WatchdogService::StopAllServersChecked");
				
				return true;
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::StopAllServersChecked");
				return false;
			}
		}
		
		/// <summary>
		/// Builds one WSTargetServer, two events and one thread per server that has actions, under
		/// a shared key. The threads are started only after every server is set up.
		/// </summary>
		private bool SetAllServersAndStartAllServersChecked()
		{
			try {
				//If Watchdog Service Status is "UnControlled" 
				//	or there are no Target Servers
				//	this service does not need to start monitoring
				if (m_serverConfig.WatchdogService.Control == 
					(int)(WatchdogServiceControl.UnControlled)) {
					// Mirrors the early returns of ReadServerConfig. Returning true still counts
					// as success because no monitoring is wanted.
					return true;
				}
				if (m_serverConfig.ServerInfo.Count == 0) {
					return true;
				}
				
				foreach (MMTargetServer serverinfo in m_serverConfig.ServerInfo.Values) {
					// A server with no actions gets no key, no events and no thread.
					if (serverinfo.ActionList.Count == 0) {
						continue;
					}
					
					// The fault event is passed into the server object, and StartServerChecked
					// waits on it. Each event starts unset.
					ManualResetEvent faultEvent = 
						new ManualResetEvent(false);
					m_serverFaultEvents.Add(m_serverId, faultEvent);
					
					ManualResetEvent rebootEvent = 
						new ManualResetEvent(false);
					m_serverRebootWaitingCompletionEvents.Add(m_serverId, rebootEvent);
					
					WSTargetServer server = 
						new WSTargetServer(serverinfo, 
							faultEvent, rebootEvent, 
							ref WatchdogGlobal.g_log);
			        m_servers.Add(m_serverId, server);
			        
			        // Created now and started later with its key as the argument, so every table
			        // entry exists before any thread reads it.
			        Thread threadServer = new Thread(new
						ParameterizedThreadStart(StartServerChecked));
			        threadServer.IsBackground = true;
			        m_serverThreads.Add(m_serverId, threadServer);
			        
			        lock (serverinfo.ActionList.SyncRoot) {
						foreach (MMAction action in serverinfo.ActionList) {
							// Actions with Validity 0 are skipped. So are actions whose Direction
							// differs from this service's, so an active instance runs only Active
							// actions and a passive agent only Passive ones.
							if ((action.Validity == 0) || 
								(action.Direction != WatchdogGlobal.g_serviceActionDirection)) {
								continue;
							}
							
							MMRecovery recovery =  null;
							switch (action.RecoveryType) {
							case RecoveryType.None:
								recovery = new MMRecoveryNone();
								break;
							case RecoveryType.Reboot:
								recovery = new MMRecoveryReboot();
								break;
							case RecoveryType.ProcessStart:
								switch (serverinfo.OSType) {
								case TargetServerOSType.Windows:
									// Windows process-start recovery needs exactly four entries:
									// process, argument and wait time. A fourth entry is required
									// for the count but is not read here.
									if (action.RecoveryInfoList.Count == 4) {
										MMRecoveryProcessStart processStart = new MMRecoveryProcessStart();
										processStart.OSType = serverinfo.OSType;
										processStart.Process = (String)(action.RecoveryInfoList[0]);
										processStart.Argument = (String)(action.RecoveryInfoList[1]);
										try {
											// NumberStyles.None accepts digits only. For example,
											// "30" is kept, while "-5", " 30", "1,000" or
											// "3000000000" (beyond Int32) fail and fall back to
											// "0".
											Int32.Parse((String)(action.RecoveryInfoList[2]), 
											            NumberStyles.None);
											processStart.WaitTime = (String)(action.RecoveryInfoList[2]);
										} catch {
											processStart.WaitTime = "0";
										}
										// The window style is fixed to "1" instead of being taken
										// from the entry list.
										processStart.WindowStyle = "1";
										recovery = processStart;
									} else {
										WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
											String.Format("{0} (Action) in {1} (TargetServer) : " +
												"Recovery is set to None because its information is invalid. : {2}", 
												action.Name,
												serverinfo.Name, 
												action.RecoveryInformation),
											"WatchdogService::SetAllServersAndStartAllServersChecked");
									}
									break;
								case TargetServerOSType.Linux:
								case TargetServerOSType.Other:
									// Linux and Other need exactly two entries, process and
									// argument. No wait time or window style is set for them.
									if (action.RecoveryInfoList.Count == 2) {
										MMRecoveryProcessStart processStart = new MMRecoveryProcessStart();
										processStart.OSType = serverinfo.OSType;
										processStart.Process = (String)(action.RecoveryInfoList[0]);
										processStart.Argument = (String)(action.RecoveryInfoList[1]);
										recovery = processStart;
									} else {
										WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
											String.Format("{0} (Action) in {1} (TargetServer) : " +
												"Recovery is set to None because its information is invalid. : {2}", 
												action.Name,
												serverinfo.Name,
												action.RecoveryInformation),
											"WatchdogService::SetAllServersAndStartAllServersChecked");
									}
									break;
								}
								break;
							case RecoveryType.ServiceRestart:
								// Service restart needs exactly one entry, the service name.
								if (action.RecoveryInfoList.Count == 1) {
									MMRecoveryServiceRestart serviceRestart = new MMRecoveryServiceRestart();
									serviceRestart.ServiceName = (String)(action.RecoveryInfoList[0]);
									recovery = serviceRestart;
								} else {
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("{0} (Action) in {1} (TargetServer) : " +
											"Recovery is set to None because its information is invalid. : {2}", 
											action.Name,
											serverinfo.Name,
											action.RecoveryInformation),
										"WatchdogService::SetAllServersAndStartAllServersChecked");
								}
								break;
							case RecoveryType.Custom:
								// Custom recovery needs exactly two entries, the DLL and the class
								// name.
								if (action.RecoveryInfoList.Count == 2) {
									MMRecoveryCustom custom = new MMRecoveryCustom();
									custom.DLL = (String)(action.RecoveryInfoList[0]);
									custom.ClassName = (String)(action.RecoveryInfoList[1]);
									recovery = custom;
								} else {
									WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
										String.Format("{0} (Action) in {1} (TargetServer) : " +
											"Recovery is set to None because its information is invalid. : {2}", 
											action.Name,
											serverinfo.Name,
											action.RecoveryInformation),
										"WatchdogService::SetAllServersAndStartAllServersChecked");
								}
								break;
							}
							
							// Covers an entry count that does not match, an OS type not listed
							// above, and any unlisted recovery type. These fall back to no
							// recovery, and only the count mismatches are logged.
							if (recovery == null) {
								recovery = new MMRecoveryNone();
							}
							// Each action type maps to its concrete monitoring class. Web,
							// Database and Custom also receive the action's Direction. A type not
							// listed here is dropped without a log line.
							switch (action.Type) {
							case ActionType.Ping:
								MMActionPing ping = (MMActionPing)action;
								server.AddAction(new WSActionPing(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
					                ping.ThresholdCount));
								// continue and break end this switch the same way, because the
								// loop body has nothing after it.
								continue;
							case ActionType.Port:
								MMActionPort port = (MMActionPort)action;
								server.AddAction(new WSActionPort(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
					                port.ThresholdCount,
					                port.PortNumber));
								continue;
							case ActionType.Web:
								MMActionWeb web = (MMActionWeb)action;
								server.AddAction(new WSActionWeb(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
									action.Direction,
					                web.ThresholdCount,
					                web.URL));
								continue;
							case ActionType.Database:
								MMActionDatabase database = (MMActionDatabase)action;
								server.AddAction(new WSActionDatabase(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
									action.Direction,
					                database.ThresholdCount,
					                database.DSN,
					                database.User,
					                database.Password,
					                database.ConnectionOnly,
					                database.Table,
					                database.ConnectionTimeout,
					                database.CommandTimeout));
								continue;
							case ActionType.Hardware:
								MMActionHardware hardware = (MMActionHardware)action;
								server.AddAction(new WSActionHardware(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
					                hardware.ThresholdCount,
					                hardware.CPUThreshold,
					                hardware.RAMThreshold,
					                hardware.HDDThreshold));
								continue;
							case ActionType.EventLog:
								MMActionEventLog eventLog = (MMActionEventLog)action;
								server.AddAction(new WSActionEventLog(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
					                eventLog.EventError,
									eventLog.EventWarning,
									eventLog.EventInformation,
									eventLog.LogApplication,
									eventLog.LogSecurity,
									eventLog.LogSystem,
									eventLog.DSN,
									eventLog.User,
									eventLog.Password,
									eventLog.ConnectionTimeout,
									eventLog.CommandTimeout,
									eventLog.InitialTimeSpan,
									eventLog.RecoveryTriggerInformation));
								continue;
							case ActionType.Process:
								MMActionProcess process = (MMActionProcess)action;
								server.AddAction(new WSActionProcess(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
									process.Process,
									process.Number));
								continue;
							case ActionType.Custom:
								MMActionCustom custom = (MMActionCustom)action;
								server.AddAction(new WSActionCustom(
									action.Name, 
									action.CheckInterval,
									recovery,
									serverinfo,
									ref WatchdogGlobal.g_log,
									action.Direction,
					                custom.ThresholdCount,
					                custom.DLL,
					                custom.ClassName));
								continue;
							}
						}
			        }
					
			        // Advances only after a server is fully registered, so the keys of the servers
			        // that were built stay consecutive.
			        m_serverId++;
				}
				
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"All servers are set.",
					"WatchdogService::SetAllServersAndStartAllServersChecked");
				
				// Cleared before any thread starts, so a fault event set from now on is handled as
				// a real fault.
				m_serverStopRequest = false;
				foreach (DictionaryEntry threadEntry in m_serverThreads) {
			        Thread threadServer = (Thread)threadEntry.Value;
			        // The key is a boxed int. Hashtable compares keys with Equals, so
			        // StartServerChecked finds its entries with this boxed value.
			        threadServer.Start(threadEntry.Key);
			    }
			    
			    WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					"All servers are started to be checked.",
					"WatchdogService::SetAllServersAndStartAllServersChecked");
				
				return true;
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::SetAllServersAndStartAllServersChecked");
				return false;
			}
		}
		
		//Delete action result files older than 30 days.
		private void DeleteOldActionResults()
		{
			try {
				// For example, if LastUpdate is at 12:00, a file written 31 days earlier at any
				// hour is removed. A file written 29 days earlier is kept.
				DateTime threshold = m_watchdogResultGeneral.LastUpdate.AddDays(-30);
				//Delete old files
				foreach (String filePath in Directory.GetFiles(
					m_watchdogResult.FolderPath, "*.result")) {
					// A failure on one file ends the rest of the purge for this pass. The
					// remaining files are tried again on the next pass.
					if (DateTime.Compare(File.GetLastWriteTime(filePath), threshold) < 0) {
						File.Delete(filePath);
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							String.Format("An old action result file is deleted. : {0}", 
							              filePath),
							"WatchdogService::DeleteOldActionResults");
					}
				}
			} catch (Exception e) {
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Error : {0}", e.ToString()),
					"WatchdogService::DeleteOldActionResults");
			}
		}
		
		/// <summary>
		/// Runs one server's checks. It waits without a timeout on the fault event. On a fault it
		/// stops the checks and waits RebootWaitingTime on the reboot event. If that event is set
		/// the thread ends; on timeout it rebuilds the action set and starts checking again. Being
		/// woken while m_serverStopRequest is true also ends the thread.
		/// </summary>
		private void StartServerChecked(Object serverId)
		{
			try {
				// The three objects are read once, so later clearing of the shared tables does not
				// affect this thread.
				WSTargetServer serverThread = ((WSTargetServer)(m_servers[serverId]));
				ManualResetEvent faultEvent = ((ManualResetEvent)(m_serverFaultEvents[serverId]));
				ManualResetEvent rebootEvent = ((ManualResetEvent)(m_serverRebootWaitingCompletionEvents[serverId]));
				
				while (true) {
					serverThread.StartChecked();
					// With Timeout.Infinite, WaitOne returns only once the event is set. The stop
					// flag then decides between handling a fault and exiting.
					if (faultEvent.WaitOne(Timeout.Infinite, false) && !m_serverStopRequest) {
						// A short pause before StopChecked, taken only on the fault path.
						Thread.Sleep(100);
						serverThread.StopChecked();
						WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
							String.Format("Watchdog Service is waiting {0}ms for {1} (Target Server).",
								serverThread.RebootWaitingTime.ToString(), serverThread.Name),
							"WatchdogService::StartServerChecked");
						// Returns true when the reboot event is set, and the stop methods in this
						// class set it, so the thread exits. A timeout after RebootWaitingTime ms
						// falls through to the rebuild.
						if (rebootEvent.WaitOne(serverThread.RebootWaitingTime, false)) {
							break;
						}
						// Takes a snapshot of the actions, clears them and adds the same instances
						// back before StartChecked runs again on the next loop.
						WSAction[] actions = serverThread.GetAllActions();
						serverThread.ClearAllActions();
						foreach (WSAction action in actions) {
							serverThread.AddAction(action);
						}
					} else {
						break;
					}
				}
			} catch (Exception e) {
				// Any exception ends this server's thread. The other servers' threads keep
				// running.
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("Server Thread Error : {0}", e.ToString()),
					"WatchdogService::StartServerChecked");
			}
		}
		
		//Send Data (MMServerConfiguration) to the Target Server it holds
		private void SendPassiveServerConfig(Object passiveServerConfig)
		{
			MMServerConfiguration serverConfig = (passiveServerConfig as MMServerConfiguration);
			if (serverConfig == null ||
				WatchdogGlobal.g_serviceActionDirection == ActionDirection.Passive) {
				return;
			}
			
			String serverName = String.Empty;
			try {
				String serverIPAddress = String.Empty;
				int serverIPAddressType = 0;
				// Used only when the configuration holds no server entry, in which case the name
				// and address also stay empty.
				int serverPort = 9201;
				// Only the first entry is read. Every caller builds the configuration with exactly
				// one server.
				foreach (MMTargetServer serverinfo in serverConfig.ServerInfo.Values) {
					serverName = serverinfo.Name;
					serverIPAddress = serverinfo.IPAddress;
					serverIPAddressType = serverinfo.IPAddressType;
					// The agent is addressed on OldPort, the port it was first known to listen on,
					// rather than its newly configured Port.
					serverPort = serverinfo.OldPort;
					break;
				}
			
				DataSender sender = new DataSender(serverName, serverIPAddress, serverIPAddressType, serverPort, ref WatchdogGlobal.g_log);
				sender.SendPassiveServerConfig(serverConfig);
			} catch (Exception e) {
				// Errors are logged with the server name when it was read, and nothing is retried
				// until the configuration changes again.
				WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
					String.Format("{0} (Target Server) : Passive Server Config Thread Error : {1}", 
						serverName,
						e.ToString()),
					"WatchdogService::SendPassiveServerConfig");
			}
		}
		
		//After a reboot recovery in passive mode, report its completion to the watchdog once it is known
		private void ReportRebootCompletion()
		{
			// Returns without setting the flag while both name and address are empty, so a later
			// read can still do the check.
			if (m_rebootCompletionChecked || (String.IsNullOrEmpty(WatchdogGlobal.g_watchdogServiceName) &&
				String.IsNullOrEmpty(WatchdogGlobal.g_watchdogServiceIPAddress))) {
				return;
			}
			// Set before the file is read, so a failure below is not retried within this process.
			m_rebootCompletionChecked = true;
			
			RecoveryHandover handover = new RecoveryHandover();
			handover.FileName = "reboot.request";
			RecoveryHandoverGeneral request = handover.ReadRecoveryHandover();
			// No stored request means no reboot recovery is pending.
			if (request == null) {
				return;
			}
			
			ResultGeneral result = new ResultGeneral();
			result.ServerName = request.ServerName;
			result.ActionName = request.ActionName;
			result.ActionType = request.ActionType;
			result.ActionDirection = request.ActionDirection;
			// The detail text is the recovery name followed by "|". For example, a recovery named
			// "R1" is sent as "R1|". The action fields are copied from the request so the result
			// matches the original action.
			WatchdogGlobal.WriteResult(ActionResultType.RecoveryCompletion, 0, request.RecoveryName + "|",
				result, new ActionResult(), ref WatchdogGlobal.g_log);
			// Deleted only after the result is written. If writing throws, the request file stays
			// for the next start.
			File.Delete(Path.Combine(handover.FolderPath, handover.FileName));
			WatchdogGlobal.g_log.Write((int)(WatchdogGlobal.LogType.Normal), 
				String.Format("{0} (Action) in {1} (Target Server) : Reboot completion is reported.",
					request.ActionName, request.ServerName),
				"WatchdogService::ReportRebootCompletion");
		}
		
		/// <summary>
		/// Releases the designer container when it is set, then lets ServiceBase release its own
		/// resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// CanShutdown makes the service controller call OnShutdown when the system shuts down.
		/// ServiceName is the name the service runs under.
		/// </summary>
		private void InitializeComponent()
		{
			this.CanShutdown = true;
			this.ServiceName = "WatchdogService";
		}
	}
}
