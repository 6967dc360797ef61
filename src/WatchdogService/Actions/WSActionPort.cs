/*
 * Checks that a TCP port on the target server accepts connections and reports the outcome through
 * WatchdogGlobal.WriteResult. Do resolves an address of the family chosen by
 * TargetServer.IPAddressType, first from the server name and then from the configured IP address
 * string. It then connects and closes the socket at once. A success resets the consecutive-failure
 * counter and reports the measured time. Each failed connect raises the counter and reports
 * Failure until the counter equals ThresholdCount; then CompleteFailure is reported and the
 * counter restarts. Errors outside the connect block are reported as NotificationOnly and leave
 * the counter unchanged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Configuration;
using ElneBex;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Actions
{
	public class WSActionPort : WSAction
	{
		#region プライベートフィールド

		/// <summary>
		/// Consecutive failed connects since the last success or the last CompleteFailure; it lives
		/// on the instance, so it carries over between repeated Do calls.
		/// </summary>
		private int m_internalThresholdCount;

		#endregion

		#region 公開プロパティ

		/// <summary>
		/// Number of consecutive failures at which CompleteFailure is reported instead of Failure.
		/// </summary>
		public int ThresholdCount
		{
			get;
			set;
		}

		public int PortNumber
		{
			get;
			set;
		}

		#endregion

		#region コンストラクタ

		/// <summary>
		/// The counter starts at 0, so the first failed connect counts as 1.
		/// </summary>
		public WSActionPort(
			string name,
			int checkInterval,
			MMRecovery recovery,
			MMTargetServer server,
			ref Log log,
			int thresholdCount,
			int portNumber)
			: base(name, checkInterval, recovery, server, ref log)
		{
			Type = ActionType.Port;
			Direction = ActionDirection.Active;
			// Result carries the same type and direction that every WriteResult call below
			// reports.
			Result.ActionType = Type;
			Result.ActionDirection = Direction;
			ThresholdCount = thresholdCount;
			PortNumber = portNumber;
			m_internalThresholdCount = 0;
		}

		#endregion

		#region 継承メソッド (WSAction)

		/// <summary>
		/// アクションデータを取り出し実行します。
		/// </summary>
		public override void Do()
		{
			try
			{
				Log.Write(
					(int)LogLevel.LV_DEBUG,
					string.Format(
						"{0} (Port Object) in {1} (TargetServer Object) : Port Checking...",
						Name,
						TargetServer.Name
					),
					"WSActionPort::Do"
				);
				Socket socket = null;

				IPAddress ipAddress = null;

				// Auto mode uses an IPv4 socket and takes the first IPv4 address the server name
				// resolves to.
				if (TargetServer.IPAddressType == (int)TargetServerIPAddressType.Auto)
				{
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

					try
					{
						// When the name resolves but has no IPv4 address, the HostNotFound thrown
						// after the loop sends control to the same fallback as a failed lookup.
						foreach (IPAddress address in Dns.GetHostEntry(TargetServer.Name).AddressList)
							if (address.AddressFamily == AddressFamily.InterNetwork)
							{
								ipAddress = address;
								break;
							}
						// 名前にこのアドレスファミリーのアドレスが無い時もIPアドレスで接続する
						if (ipAddress == null)
							throw new SocketException((int)SocketError.HostNotFound);
					}
					catch (SocketException se)
					{
						Log.Write(
							(int)LogLevel.LV_DEBUG,
							string.Format(
								"{0} (Port Object) in {1} (TargetServer Object) : Socket Error by Server Name : {2}",
								Name,
								TargetServer.Name,
								se.ToString()
							),
							"WSActionPort::Do"
						);
						// Fallback: the configured IP address string is resolved and its first
						// IPv4 address used; with no string set, ipAddress stays null, and a
						// lookup error here escapes to the outer handlers.
						if (!String.IsNullOrEmpty(TargetServer.IPAddress))
						{
							foreach (IPAddress address in Dns.GetHostEntry(TargetServer.IPAddress).AddressList)
								if (address.AddressFamily == AddressFamily.InterNetwork)
								{
									ipAddress = address;
									break;
								}
						}
					}
				}

				// Same resolution as the Auto branch, but with an IPv6 socket and IPv6 addresses
				// only.
				if (TargetServer.IPAddressType == (int)TargetServerIPAddressType.IPv6)
				{
					socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);

					try
					{
						foreach (IPAddress address in Dns.GetHostEntry(TargetServer.Name).AddressList)
							if (address.AddressFamily == AddressFamily.InterNetworkV6)
							{
								ipAddress = address;
								break;
							}
						// 名前にこのアドレスファミリーのアドレスが無い時もIPアドレスで接続する
						if (ipAddress == null)
							throw new SocketException((int)SocketError.HostNotFound);
					}
					catch (SocketException se)
					{
						Log.Write(
							(int)LogLevel.LV_DEBUG,
							string.Format(
								"{0} (Port Object) in {1} (TargetServer Object) : Socket Error by Server Name : {2}",
								Name,
								TargetServer.Name,
								se.ToString()
							),
							"WSActionPort::Do"
						);
						if (!String.IsNullOrEmpty(TargetServer.IPAddress))
						{
							foreach (IPAddress address in Dns.GetHostEntry(TargetServer.IPAddress).AddressList)
								if (address.AddressFamily == AddressFamily.InterNetworkV6)
								{
									ipAddress = address;
									break;
								}
						}
					}
				}

				// A null address makes this constructor throw, which the outer handlers report as
				// NotificationOnly without counting a failure.
				IPEndPoint endPoint = new IPEndPoint(ipAddress, PortNumber);
				try
				{
					// The elapsed time covers connect, shutdown and close, and is the response
					// time reported on success; the failure paths report 0.
					Stopwatch sw = new Stopwatch();
					sw.Start();
					socket.Connect(endPoint);
					socket.Shutdown(SocketShutdown.Both);
					socket.Close();
					sw.Stop();
					m_internalThresholdCount = 0;  //復帰したらカウンタリセット
					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Connection succeeded.",
							Name,
							TargetServer.Name,
							PortNumber.ToString()
						),
						"WSActionPort::Do"
					);
					// The template holds a literal backslash-r backslash-n sequence, not a real
					// line break.
					string message = string.Format(
						"ポート番号: {0}\\r\\n" +
						"正常に応答しました。",
						PortNumber.ToString()
					);
					WatchdogGlobal.WriteResult(
						ActionResultType.Success,
						sw.ElapsedMilliseconds,
						message,
						Result,
						ActionResult,
						ref WatchdogGlobal.g_log
					);
				}
				catch (ThreadAbortException te)
				{
					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Action Thread is aborted. : {3}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							te.ToString()
						),
						"WSActionPort::Do"
					);
				}
				catch (ObjectDisposedException ode)
				{
					//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
					m_internalThresholdCount++;
					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Socket has been closed. : {3}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							ode.ToString()
						),
						"WSActionPort::Do"
					);

					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Connection failed. : Failure Count={3} of {4}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							m_internalThresholdCount.ToString(),
							ThresholdCount.ToString()
						),
						"WSActionPort::Do"
					);

					// Real line breaks in the exception text are turned into the same literal
					// escape the template uses, so the message holds no actual line breaks.
					string message = string.Format(
						"ポート番号: {0}\\r\\n" +
						"理由: {1}\\r\\n" +
						"連続失敗数: {2} (アラート閾値: {3})",
						PortNumber.ToString(),
						ode.Message.Replace("\r\n", "\\r\\n"),
						m_internalThresholdCount.ToString(),
						ThresholdCount.ToString()
					);

					//前回の失敗アラート連続数が閾値に達していなければ失敗(ヒカリ大)
					if (m_internalThresholdCount != ThresholdCount)
					{
						// With ThresholdCount 3, counts 1 and 2 land here as Failure, while count
						// 3 takes the else branch.
						WatchdogGlobal.WriteResult(
							ActionResultType.Failure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
					//もし失敗が閾値に達したら完全失敗(ライトアズールブルー)
					//通知する場合はリカバリアクションとの関係で先にリカバリアクションを実施しています
					else
					{
						// Resetting before reporting means the next failure counts as 1 again, so
						// while the port stays down CompleteFailure repeats once every
						// ThresholdCount failures.
						m_internalThresholdCount = 0;
						WatchdogGlobal.WriteResult(
							ActionResultType.CompleteFailure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
				}
				catch (SocketException se)
				{
					//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
					m_internalThresholdCount++;
					// Connect errors such as a refused or unreachable connection follow the same
					// counting and reporting as the previous handler.
					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Socket Error : {3}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							se.ToString()
						),
						"WSActionPort::Do"
					);

					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Connection failed. : Failure Count={3} of {4}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							m_internalThresholdCount.ToString(),
							ThresholdCount.ToString()
						),
						"WSActionPort::Do"
					);

					string message = string.Format(
						"ポート番号: {0}\\r\\n" +
						"理由: {1}\\r\\n" +
						"連続失敗数: {2} (アラート閾値: {3})",
						PortNumber.ToString(),
						se.Message.Replace("\r\n", "\\r\\n"),
						m_internalThresholdCount.ToString(),
						ThresholdCount.ToString()
					);

					//前回の失敗アラート連続数が閾値に達していなければ失敗(ヒカリ大)
					if (m_internalThresholdCount != ThresholdCount)
					{
						WatchdogGlobal.WriteResult(
							ActionResultType.Failure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
					//もし失敗が閾値に達したら完全失敗(ライトアズールブルー)
					//通知する場合はリカバリアクションとの関係で先にリカバリアクションを実施しています
					else
					{
						m_internalThresholdCount = 0;
						WatchdogGlobal.WriteResult(
							ActionResultType.CompleteFailure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
				}
				catch (Exception e)
				{
					//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
					m_internalThresholdCount++;
					// Any other error inside the connect block also counts as one failed check.
					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Error : {3}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							e.ToString()
						),
						"WSActionPort::Do"
					);

					Log.Write(
						(int)LogLevel.LV_INFO,
						string.Format(
							"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Connection failed. : Failure Count={3} of {4}",
							Name,
							TargetServer.Name,
							PortNumber.ToString(),
							m_internalThresholdCount.ToString(),
							ThresholdCount.ToString()
						),
						"WSActionPort::Do"
					);

					string message = string.Format(
						"ポート番号: {0}\\r\\n" +
						"理由: {1}\\r\\n" +
						"連続失敗数: {2} (アラート閾値: {3})",
						PortNumber.ToString(),
						e.Message.Replace("\r\n", "\\r\\n"),
						m_internalThresholdCount.ToString(),
						ThresholdCount.ToString()
					);

					//前回の失敗アラート連続数が閾値に達していなければ失敗(ヒカリ大)
					if (m_internalThresholdCount != ThresholdCount)
					{
						WatchdogGlobal.WriteResult(
							ActionResultType.Failure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
					//もし失敗が閾値に達したら完全失敗(ライトアズールブルー)
					//通知する場合はリカバリアクションとの関係で先にリカバリアクションを実施しています
					else
					{
						m_internalThresholdCount = 0;
						WatchdogGlobal.WriteResult(
							ActionResultType.CompleteFailure,
							0,
							message,
							Result,
							ActionResult,
							ref WatchdogGlobal.g_log
						);
					}
				}
				finally
				{
					// The socket is closed on every path out of the connect block, including after
					// the success path has already closed it.
					socket.Close();
				}
			}
			catch (ThreadAbortException te)
			{
				// These outer handlers catch errors outside the connect block, such as a failed
				// fallback lookup or a null endpoint address.
				Log.Write(
					(int)LogLevel.LV_INFO,
					string.Format(
						"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Action Thread is aborted. : {3}",
						Name,
						TargetServer.Name,
						PortNumber.ToString(),
						te.ToString()
					),
					"WSActionPort::Do"
				);
			}
			catch (ObjectDisposedException ode)
			{
				//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
				Log.Write(
					(int)LogLevel.LV_INFO,
					string.Format(
						"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Socket has been closed. : {3}",
						Name,
						TargetServer.Name,
						PortNumber.ToString(),
						ode.ToString()
					),
					"WSActionPort::Do"
				);

				string message = string.Format(
					"ポート番号: {0}\\r\\n" +
					"実行時エラー: {1}",
					PortNumber.ToString(),
					ode.Message.Replace("\r\n", "\\r\\n")
				);

				// These errors are reported as NotificationOnly and do not touch the failure
				// counter, so they never lead to CompleteFailure.
				WatchdogGlobal.WriteResult(
					ActionResultType.NotificationOnly,
					0,
					message,
					Result,
					ActionResult,
					ref WatchdogGlobal.g_log
				);
			}
			catch (SocketException se)
			{
				//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
				Log.Write(
					(int)LogLevel.LV_INFO,
					string.Format(
						"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Socket Error : {3}",
						Name,
						TargetServer.Name,
						PortNumber.ToString(),
						se.ToString()
					),
					"WSActionPort::Do"
				);

				string message = string.Format(
					"ポート番号: {0}\\r\\n" +
					"実行時エラー: {1}",
					PortNumber.ToString(),
					se.Message.Replace("\r\n", "\\r\\n")
				);

				WatchdogGlobal.WriteResult(
					ActionResultType.NotificationOnly,
					0,
					message,
					Result,
					ActionResult,
					ref WatchdogGlobal.g_log
				);
			}
			catch (Exception e)
			{
				//何故か接続成功しているのに到達できませんのエラー吐く対策(リトライループの時)
				Log.Write(
					(int)LogLevel.LV_INFO,
					string.Format(
						"{0} (Port Object) in {1} (TargetServer Object) : Port={2} : Error : {3}",
						Name,
						TargetServer.Name,
						PortNumber.ToString(),
						e.ToString()
					),
					"WSActionPort::Do"
				);

				string message = string.Format(
					"ポート番号: {0}\\r\\n" +
					"実行時エラー: {1}",
					PortNumber.ToString(),
					e.Message.Replace("\r\n", "\\r\\n")
				);

				WatchdogGlobal.WriteResult(
					ActionResultType.NotificationOnly,
					0,
					message,
					Result,
					ActionResult,
					ref WatchdogGlobal.g_log
				);
			}
		}

		#endregion
	}
}
