/*
 * Runs one monitoring check repeatedly on its own background thread and reacts when the check
 * reports a complete failure. Start creates the thread for DoLoop, which calls the subclass's Do
 * and logs Result.Response. Then, by the service-wide direction in WatchdogGlobal, it either asks
 * the target server to recover through DataSender (Active) or runs the matching local WS recovery
 * class (Passive). Stop and DoLoop coordinate through m_threadAlive and two ManualResetEvents. A
 * reboot or mirroring-failover recovery ends the loop with a ServerException, which sets the event
 * passed to Start.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using ElneBex;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Global;
using MmrCustom = ZennoTo.MonitoringManager.Recoveries.MMRecoveryCustom;
using MmrProcessStart = ZennoTo.MonitoringManager.Recoveries.MMRecoveryProcessStart;
using MmrServiceRestart = ZennoTo.MonitoringManager.Recoveries.MMRecoveryServiceRestart;
using WsrCustom = ZennoTo.WatchdogService.Recoveries.WSRecoveryCustom;
using WsrProcessStart = ZennoTo.WatchdogService.Recoveries.WSRecoveryProcessStart;
using WsrReboot = ZennoTo.WatchdogService.Recoveries.WSRecoveryReboot;
using WsrServiceRestart = ZennoTo.WatchdogService.Recoveries.WSRecoveryServiceRestart;

namespace ZennoTo.BaseComponents
{
	#region WSAction

	/// <summary>
	/// WSActionクラスです。
	/// </summary>
	public abstract class WSAction
	{
		#region Public Properties

		/// <summary>
		/// アクションの種類を取得／設定します。
		/// </summary>
		public ActionType Type { get; set; }

		/// <summary>
		/// アクションの名称を取得／設定します。
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// アクションのチェック間隔を取得／設定します。
		/// </summary>
		public int CheckInterval { get; set; }

		/// <summary>
		/// アクションの方向を取得／設定します。
		/// </summary>
        public ActionDirection Direction { get; set; }

		/// <summary>
		/// リカバリーを取得／設定します。
		/// </summary>
		public MMRecovery Recovery { get; set; }

		/// <summary>
		/// 対象サーバを取得／設定します。
		/// </summary>
		public MMTargetServer TargetServer { get; set; }

		/// <summary>
		/// リザルトファイルの構造体を取得／設定します。
		/// </summary>
		public ResultGeneral Result { get; set; }

		/// <summary>
		/// ActionResultテーブルの構造体を取得／設定します。
		/// </summary>
		public ActionResult ActionResult { get; set; }

		/// <summary>
		/// ログ出力クラスを取得／設定します。
		/// </summary>
        public Log Log { get; set; }

		#endregion
		#region Private Member Variable

		/// <summary>
		/// Worker created anew by every successful Start; Stop aborts it only if it misses the
		/// 5-second end wait.
		/// </summary>
		private Thread m_thread;
		/// <summary>
		/// True from Start until Stop finishes or DoLoop leaves through an exception. A normal loop
		/// exit on a stop request leaves it set, so Stop clears it.
		/// </summary>
		private bool m_threadAlive;
		/// <summary>
		/// Signalled by Stop and polled by DoLoop between checks through WaitOne(CheckInterval), so
		/// it also serves as the interval timer.
		/// </summary>
		private ManualResetEvent m_eventThreadStopRequest;
		/// <summary>
		/// Set by DoLoop when it finishes normally, or through a ServerException or other
		/// exception, but not on a thread abort; Stop waits on it.
		/// </summary>
		private ManualResetEvent m_eventThreadEnd;

		#endregion
		#region Constructor

		/// <summary>
		/// WSActionのコンストラクタです。
		/// </summary>
		/// <param name="name">アクションの名称</param>
		/// <param name="checkInterval">チェック間隔</param>
		/// <param name="recovery">リカバリー</param>
		/// <param name="server">対象サーバ</param>
		public WSAction(string name,
			int checkInterval,
			MMRecovery recovery,
			MMTargetServer server, ref Log log)
		{
            // Unlike the other constructor, this one leaves Type and Direction at their enum
            // defaults and does not copy them into Result.
            this.Name = name;
            this.CheckInterval = checkInterval;
            this.Recovery = recovery;
			this.TargetServer = server;

			// Result
			this.Result = new ResultGeneral();
			this.Result.ActionName = this.Name;
			// server must not be null here, and recovery and log are dereferenced just below, so
			// all three are required.
			this.Result.ServerName = this.TargetServer.Name;

			// ActionResult
			this.ActionResult = new ActionResult();

			// ログ出力クラス
			this.Log = log;

			this.Log.Write(Log.ERROR,
				string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action is instantiated. : CheckInterval={2}ms, Recovery={3}",
				this.Name, this.TargetServer.Name,
                this.CheckInterval.ToString(), this.Recovery.Name), "WSAction::WSAction");

			// スレッド関連の初期化
			this.m_threadAlive = false;
			// Both events start unsignalled; Start resets them again before each run.
			this.m_eventThreadStopRequest = new ManualResetEvent(false);
			this.m_eventThreadEnd = new ManualResetEvent(false);
		}

		/// <summary>
		/// WSActionのコンストラクタです。
		/// </summary>
		/// <param name="type">アクションの種類</param>
		/// <param name="name">アクションの名称</param>
		/// <param name="checkInterval">チェック間隔</param>
		/// <param name="recovery">リカバリー</param>
		/// <param name="server">対象サーバ</param>
		public WSAction(ActionType type,
			string name,
			int checkInterval,
            ActionDirection direction,
            MMRecovery recovery,
			MMTargetServer server, ref Log log)
		{
			this.Type = type;
			this.Name = name;
            this.CheckInterval = checkInterval;
            this.Direction = direction;
			this.Recovery = recovery;
			this.TargetServer = server;

			// Result
			this.Result = new ResultGeneral();
			this.Result.ActionType = this.Type;
			this.Result.ActionName = this.Name;
            this.Result.ActionDirection = this.Direction;
			this.Result.ServerName = this.TargetServer.Name;

			// ActionResult
			this.ActionResult = new ActionResult();

			// ログ出力クラス
			this.Log = log;

			this.Log.Write(Log.ERROR,
				string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action is instantiated. : Type={2}, CheckInterval={3}ms, Direction={4}, Recovery={5}",
                this.Name, this.TargetServer.Name,
				this.Type.ToString(), this.CheckInterval.ToString(), this.Direction.ToString(), this.Recovery.Name),
                "WSAction::WSAction");

			// スレッド関連の初期化
			this.m_threadAlive = false;
			this.m_eventThreadStopRequest = new ManualResetEvent(false);
            this.m_eventThreadEnd = new ManualResetEvent(false);
		}

		#endregion
		#region Public Method

		/// <summary>
		/// アクションのチェック処理本体です。
		/// </summary>
		public abstract void Do();

		/// <summary>
		/// アクションを起動します。
		/// </summary>
		/// <param name="eventServerFault"></param>
		public void Start(ManualResetEvent eventServerFault)
		{
			// A second Start while the worker is marked alive only logs and keeps the existing
			// thread.
			if (this.m_threadAlive == false)
			{
				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action is started.",
					this.Name, this.TargetServer.Name), "WSAction::Start");

				this.m_threadAlive = true;
				// Resetting both events keeps a stop request or end signal from a previous run
				// from ending the new loop at once or satisfying the next Stop immediately.
				this.m_eventThreadStopRequest.Reset();
				this.m_eventThreadEnd.Reset();

				this.m_thread = new Thread(new ParameterizedThreadStart(DoLoop));
				// A background thread does not keep the process alive if the service exits without
				// calling Stop.
				this.m_thread.IsBackground = true;
				// The fault event travels as the thread parameter; DoLoop sets it when the loop
				// ends through an exception.
				this.m_thread.Start(eventServerFault);
			}
			else
			{
				// ログ
				this.Log.Write(Log.INFORM,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread cannot be started because it has already started.",
					this.Name, this.TargetServer.Name), "WSAction::Start");
			}
		}

		/// <summary>
		/// アクションを停止します。
		/// </summary>
		public void Stop()
		{
			if (this.m_threadAlive == true)
			{
				// The worker sees this only at its wait between checks, so a Do call in progress
				// runs to its end first.
				this.m_eventThreadStopRequest.Set();
				// Example: with a 30000 ms CheckInterval the worker is normally in its wait and
				// ends at once; this wait times out only when Do is still running 5000 ms after
				// the request.
				if (this.m_eventThreadEnd.WaitOne(5000) == false)
				{
					// ログ
					this.Log.Write(Log.INFORM,
						string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread Stop Timeout",
						this.Name, this.TargetServer.Name), "WSAction::Stop");

					// After the timeout the thread gets 20 ms more and is aborted only if still
					// alive; DoLoop's ThreadAbortException handler then logs and clears
					// m_threadAlive.
					Thread.Sleep(20);
					if (this.m_thread.IsAlive == true)
					{
						this.m_thread.Abort();
					}
				}

				// Cleared in both outcomes so a later Start can create a new thread.
				this.m_threadAlive = false;

				// ログ
				this.Log.Write(Log.ERROR,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action is stopped.",
					this.Name, this.TargetServer.Name), "WSAction::Stop");
			}
			else
			{
				// ログ
				this.Log.Write(Log.INFORM,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread cannot be stopped because it has not been started.",
					this.Name, this.TargetServer.Name), "WSAction::Stop");
			}
		}

		#endregion
		#region Private Method

		/// <summary>
		/// Each pass runs Do and handles a CompleteFailure result by the service-wide direction. It
		/// then waits CheckInterval milliseconds or until a stop request.
		/// </summary>
		private void DoLoop(object eventServerFault)
		{
			try
			{
				// The do-while runs the first check immediately on Start; the wait comes after
				// each pass.
				do
				{
					// チェック実行
					Do();

					this.Log.Write(Log.ERROR,
						string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Result Type : {2}",
						this.Name, this.TargetServer.Name, this.Result.Response), "WSAction::DoLoop");

					// The branch depends on the global WatchdogGlobal.g_serviceActionDirection,
					// not on this action's own Direction property.
					if (WatchdogGlobal.g_serviceActionDirection == ActionDirection.Active)
					{
                        // In Active mode every result, not only failures, is mailed when both the
                        // result's Notifier flag and the global mail flag equal FlagType.Enable.
                        if (this.Result.Notifier == (int)FlagType.Enable && WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
                        {
                            // Notifier
                            WatchdogGlobal.g_notifierMail.Notify(this.Result);
                        }

						// Only CompleteFailure triggers recovery; other response types just finish
						// the pass.
						if (this.Result.Response == ActionResultType.CompleteFailure)
						{
							this.Log.Write(Log.ERROR,
								string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Recovery Type : {2}",
								this.Name, this.TargetServer.Name, this.Recovery.Type.ToString()), "WSAction::DoLoop");

							switch (this.Recovery.Type)
							{
                                case RecoveryType.None:
                                    // Recovery: 無し
                                    break;

                                // Every recovery type other than None ends up here. Types without
                                // a case in the switch below, such as SQLServerMirroringFailover,
                                // get only the recovery name and '|' as text.
                                default:
									Thread.Sleep(100);
									try
									{
										// 前段リカバリ
										string recoveryInfo = this.Recovery.Name + "|";
										switch (this.Recovery.Type)
										{
                                            case RecoveryType.Reboot:
                                                recoveryInfo += "OSの再起動を行います。";
												break;

											case RecoveryType.ProcessStart:
												// These casts assume the configured recovery object
												// is the matching MM subclass. A mismatch throws
												// InvalidCastException, which the generic catch
												// below records as RecoveryFailure.
												MmrProcessStart mprocessStart = (MmrProcessStart)this.Recovery;
                                                recoveryInfo += string.Format("プロセスを起動します。\\r\\nプロセス: {0}\\r\\n引数: {1}",
													mprocessStart.Process, mprocessStart.Argument);
												break;

											case RecoveryType.ServiceRestart:
												MmrServiceRestart mServiceRestart = (MmrServiceRestart)this.Recovery;
												recoveryInfo += string.Format("サービスを起動します。\\r\\nサービス名: {0}",
													mServiceRestart.ServiceName);
												break;

											case RecoveryType.Custom:
												MmrCustom mCustom = (MmrCustom)this.Recovery;
												recoveryInfo += string.Format("カスタムリカバリーを行います。\\r\\nDLL: {0}",
													mCustom.DLL);
												break;
										}

										// A Recovery result is written and mailed before the
										// request is sent, so it is recorded even if sending then
										// fails.
										WatchdogGlobal.WriteResult(ActionResultType.Recovery, 0,
											recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);

										// Notifier
										if (WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
										{
                                            WatchdogGlobal.g_notifierMail.Notify(this.Result);
										}

										// DataSender
										DataSender dataSender = new DataSender(this.TargetServer.Name,
                                            this.TargetServer.IPAddress, this.TargetServer.IPAddressType,
                                            this.TargetServer.Port, ref WatchdogGlobal.g_log);
										dataSender.SendRecoveryRequest(this.Recovery, this.Result);

										// Reboot and mirroring failover end this action's loop.
										// The ServerException passes the catch clauses below and
										// reaches DoLoop's outer handler, which sets the
										// server-fault event.
										if (this.Recovery.Type == RecoveryType.Reboot ||
											this.Recovery.Type == RecoveryType.SQLServerMirroringFailover)
										{
											throw new ServerException(
												string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : Server Exception",
												this.Name, this.TargetServer.Name));
										}
									}
									catch (ObjectDisposedException ode)
									{
										// ログ出力
										this.Log.Write(Log.ERROR,
											string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : DataSender : Socket has been closed. : {2}",
											this.Name, this.TargetServer.Name, ode.ToString()), "WSAction::DoLoop");

										// WriteResult()
										string recoveryInfo = this.Recovery.Name + "|";
										// Real CRLF pairs in the message become literal
										// backslash-r backslash-n text, so the failure reason
										// stays on one line.
										recoveryInfo += string.Format("理由: {0}", ode.Message.Replace("\r\n", "\\r\\n"));
										WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
											recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);

										// Notifier
										if (WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
										{
                                            WatchdogGlobal.g_notifierMail.Notify(this.Result);
										}
									}
									catch (SocketException se)
									{
										// ログ出力
										this.Log.Write(Log.ERROR,
											string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : DataSender : Socket Error : {2}",
											this.Name, this.TargetServer.Name, se.ToString()), "WSAction::DoLoop");

										// WriteResult()
										string recoveryInfo = this.Recovery.Name + "|";
										recoveryInfo += string.Format("理由: {0}", se.Message.Replace("\r\n", "\\r\\n"));
										WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
											recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);

										// Notifier
										if (WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
										{
                                            WatchdogGlobal.g_notifierMail.Notify(this.Result);
										}
									}
									catch (ServerException)
									{
										// Rethrown so the generic Exception clause below does not
										// record the deliberate ServerException as a recovery
										// failure.
										throw;
									}
									catch (Exception ex)
									{
										// ログ出力
										this.Log.Write(Log.ERROR,
											string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : DataSender : Error : {2}",
											this.Name, this.TargetServer.Name, ex.ToString()), "WSAction::DoLoop");

										// WriteResult()
										string recoveryInfo = this.Recovery.Name + "|";
										recoveryInfo += string.Format("理由: {0}", ex.Message.Replace("\r\n", "\\r\\n"));
										WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
											recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);

										// Notifier
										if (WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
										{
                                            WatchdogGlobal.g_notifierMail.Notify(this.Result);
										}
									}
									break;
							}
						}
					}
					// Passive
					else if (WatchdogGlobal.g_serviceActionDirection == ActionDirection.Passive &&
						this.Result.Response == ActionResultType.CompleteFailure)
					{
						this.Log.Write(Log.ERROR,
							string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Recovery Type : {2}",
							this.Name, this.TargetServer.Name, this.Recovery.Type.ToString()), "WSAction::DoLoop");

						switch (this.Recovery.Type)
						{
                            case RecoveryType.None:
                                // Recovery: 無し
                                break;

                            default:
								Thread.Sleep(100);
								try
								{
									// 前段リカバリ
									string recoveryInfo = this.Recovery.Name + "|";
									// The order of elements matters to the receiving Recover
									// method; Reboot gets the list empty.
									ArrayList infoList = new ArrayList();
									switch (this.Recovery.Type)
									{
                                        case RecoveryType.Reboot:
                                            recoveryInfo += "OSの再起動を行います。";
                                            // Each case writes the Recovery result before calling
                                            // Recover, so the start of the recovery is recorded
                                            // even if Recover then fails.
                                            WatchdogGlobal.WriteResult(ActionResultType.Recovery, 0,
                                                recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                                            WsrReboot recReboot = new WsrReboot(this.Result, this.ActionResult,
                                                ref WatchdogGlobal.g_log);
                                            recReboot.Recover(infoList);
											break;

										case RecoveryType.ProcessStart:
                                            MmrProcessStart mprocessStart = (MmrProcessStart)this.Recovery;
                                            recoveryInfo += string.Format("プロセスを起動します。\\r\\nプロセス: {0}\\r\\n引数: {1}",
                                                mprocessStart.Process, mprocessStart.Argument);
                                            WatchdogGlobal.WriteResult(ActionResultType.Recovery, 0,
                                                recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                                            WsrProcessStart recProcessStart = new WsrProcessStart(this.Result, this.ActionResult,
                                                ref WatchdogGlobal.g_log);

                                            // Example: a Windows target gets four elements,
                                            // Process, Argument, WaitTime and WindowStyle; any
                                            // other OSType gets only the first two.
                                            infoList.Add(mprocessStart.Process);
                                            infoList.Add(mprocessStart.Argument);
                                            if (mprocessStart.OSType == TargetServerOSType.Windows)
                                            {
                                                infoList.Add(mprocessStart.WaitTime);
                                                infoList.Add(mprocessStart.WindowStyle);
                                            }
                                            
                                            recProcessStart.Recover(infoList);
											break;

										case RecoveryType.ServiceRestart:
											MmrServiceRestart mServiceRestart = (MmrServiceRestart)this.Recovery;
											recoveryInfo += string.Format("サービスを起動します。\\r\\nサービス名: {0}",
												mServiceRestart.ServiceName);
                                            WatchdogGlobal.WriteResult(ActionResultType.Recovery, 0,
                                                recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                                            WsrServiceRestart recServiceRestart = new WsrServiceRestart(this.Result, this.ActionResult,
                                                ref WatchdogGlobal.g_log);

                                            // WSRecoveryServiceRestart accepts exactly one
                                            // element, the service name, and records a failure
                                            // otherwise.
                                            infoList.Add(mServiceRestart.ServiceName);
                                            recServiceRestart.Recover(infoList);
											break;

										case RecoveryType.Custom:
											MmrCustom mCustom = (MmrCustom)this.Recovery;
											recoveryInfo += string.Format("カスタムリカバリーを行います。\\r\\nDLL: {0}",
												mCustom.DLL);
                                            WatchdogGlobal.WriteResult(ActionResultType.Recovery, 0,
                                                recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
                                            WsrCustom recCustom = new WsrCustom(this.Result, this.ActionResult,
                                                ref WatchdogGlobal.g_log);

                                            // The order is the DLL path, then the class name.
                                            infoList.Add(mCustom.DLL);
                                            infoList.Add(mCustom.ClassName);
                                            recCustom.Recover(infoList);
											break;
									}

									// For SQLServerMirroringFailover the switch above has no case,
									// so no result is written and no recovery runs before this
									// exception ends the loop.
									if (this.Recovery.Type == RecoveryType.Reboot ||
										this.Recovery.Type == RecoveryType.SQLServerMirroringFailover)
									{
										throw new ServerException(
											string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : Server Exception",
											this.Name, this.TargetServer.Name));
									}
								}
								catch (ServerException)
								{
									// Same rethrow as in the Active branch, keeping the deliberate
									// ServerException out of the generic handler.
									throw;
								}
								catch (Exception ex)
								{
									// ログ出力
									this.Log.Write(Log.ERROR,
										string.Format("{0} (Action Object) in {1} (TargetServer Object) : Recovery : Error : {2}",
										this.Name, this.TargetServer.Name, ex.ToString()), "WSAction::DoLoop");

									// WriteResult()
									string recoveryInfo = this.Recovery.Name + "|";
									recoveryInfo += string.Format("理由: {0}", ex.Message.Replace("\r\n", "\\r\\n"));
									// Failures here are only written as RecoveryFailure, with no
									// mail, and the loop goes on with the next check.
									WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0,
										recoveryInfo, this.Result, this.ActionResult, ref WatchdogGlobal.g_log);
								}
								break;
						}
					}
				} while (!this.m_eventThreadStopRequest.WaitOne(this.CheckInterval));

				// Reached only when the stop request ends the wait; this lets a waiting Stop
				// return before its 5-second timeout.
				this.m_eventThreadEnd.Set();
			}
			catch (ThreadAbortException tae)
			{
				// An abort comes from Stop after its timeout; the end event and the fault event
				// are left alone here.
				this.m_threadAlive = false;

				this.Log.Write(Log.ERROR,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}",
					this.Name, this.TargetServer.Name, tae.ToString()), "WSAction::DoLoop");
			}
			catch (ServerException se)
			{
				// The loop ends for good: the thread is marked dead and a waiting Stop is
				// released. When Start was given a ManualResetEvent, the owner is told of the
				// server fault; null or another type skips that signal.
				this.m_threadAlive = false;
				this.m_eventThreadEnd.Set();
				if (eventServerFault is ManualResetEvent)
				{
					((ManualResetEvent)eventServerFault).Set();
				}

				this.Log.Write(Log.ERROR,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread Server Exception : {2}",
					this.Name, this.TargetServer.Name, se.ToString()), "WSAction::DoLoop");
			}
			catch (Exception ex)
			{
				// Any other exception from Do, logging or mail ends the loop the same way as a
				// ServerException, including setting the server-fault event.
				this.m_threadAlive = false;
				this.m_eventThreadEnd.Set();
				if (eventServerFault is ManualResetEvent)
				{
					((ManualResetEvent)eventServerFault).Set();
				}

				this.Log.Write(Log.ERROR,
					string.Format("{0} (Action Object) in {1} (TargetServer Object) : Action Thread Error : {2}",
					this.Name, this.TargetServer.Name, ex.ToString()), "WSAction::DoLoop");
			}
		}

		#endregion
	}
	#endregion
}
