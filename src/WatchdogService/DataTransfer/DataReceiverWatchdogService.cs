/*
 * Receives action results over TCP on separate IPv4 and IPv6 listeners, then stores and forwards
 * them. Each accepted connection is read asynchronously into a SocketState until the hex text of
 * the received bytes contains the end marker. The bytes before the marker are decrypted into
 * ProtocolData. A v1.0.0 MMAction record is acknowledged with the marker bytes, turned into a
 * ResultGeneral and written through ActionResult; it is mailed when the notifier level and mail
 * setting allow. A connection is closed as soon as no further receive is posted, so each one
 * handles a single message, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.WatchdogService.Global;
using ZennoTo.Interop;

namespace ZennoTo.WatchdogService.DataTransfer
{
	public class DataReceiverWatchdogService
	{
		private Log m_log;
		/// <summary>
		/// Listening sockets, kept in fields so the accept callbacks can post the next accept on
		/// them.
		/// </summary>
		private Socket m_socketV4;
		private Socket m_socketV6;

		//コンストラクタ
		public DataReceiverWatchdogService(ref Log log)
		{
			m_log = log;
			m_log.Write((int)LogLevel.LV_INFO, "DataReceiverWatchdogService is instantiated.", "DataReceiverWatchdogService::DataReceiverWatchdogService");
		}

		/// <summary>
		/// Binds to every IPv4 address on the given port and starts the accept loop; a bind
		/// failure, such as the port being in use, is only logged and leaves this listener
		/// inactive.
		/// </summary>
		public void ListenV4(int port)
		{
			try
			{
				m_socketV4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				m_socketV4.Bind(new IPEndPoint(IPAddress.Any, port));
				// Up to 100 pending connections may queue before being accepted.
				m_socketV4.Listen(100);
				m_socketV4.BeginAccept(new AsyncCallback(AcceptCallbackV4), m_socketV4);
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService is listening. : Port={0}", port.ToString()), "DataReceiverWatchdogService::ListenV4");
			}
			catch (ObjectDisposedException oe)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket has been closed. : {0}", oe.ToString()), "DataReceiverWatchdogService::ListenV4");
			}
			catch (SocketException se)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket Error : {0}", se.ToString()), "DataReceiverWatchdogService::ListenV4");
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Error : {0}", e.ToString()), "DataReceiverWatchdogService::ListenV4");
			}
		}

		public void ListenV6(int port)
		{
			try
			{
				m_socketV6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
				// IPv6Only stops this socket from also taking IPv4 traffic, so ListenV4 can bind
				// the same port number.
				m_socketV6.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
				m_socketV6.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
				m_socketV6.Listen(100);
				m_socketV6.BeginAccept(new AsyncCallback(AcceptCallbackV6), m_socketV6);
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService is listening. : Port={0}", port.ToString()), "DataReceiverWatchdogService::ListenV6");
			}
			catch (ObjectDisposedException oe)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket has been closed. : {0}", oe.ToString()), "DataReceiverWatchdogService::ListenV6");
			}
			catch (SocketException se)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket Error : {0}", se.ToString()), "DataReceiverWatchdogService::ListenV6");
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Error : {0}", e.ToString()), "DataReceiverWatchdogService::ListenV6");
			}
		}

		/// <summary>
		/// Completes one accept, immediately posts the next one, and starts reading from the new
		/// connection.
		/// </summary>
		private void AcceptCallbackV4(IAsyncResult ar)
		{
			try
			{
				Socket listener = (Socket)ar.AsyncState;
				Socket socket;
				try
				{
					// If EndAccept throws, the finally still posts the next accept and the outer
					// handlers log the error; once the listener is closed, that BeginAccept throws
					// ObjectDisposedException, which is logged and ends the loop.
					socket = listener.EndAccept(ar);
				}
				finally
				{
					//接続の受け付けに失敗しても次の接続を待ち受ける
					m_socketV4.BeginAccept(new AsyncCallback(AcceptCallbackV4), listener);
				}

				// Each connection gets its own state, so buffers and accumulated text are not
				// shared between clients.
				SocketState state = new SocketState();
				state.WorkSocket = socket;
				socket.BeginReceive(
					state.Buffer,
					0,
					SocketState.BufferSize,
					SocketFlags.None,
					new AsyncCallback(ReadCallback),
					state
				);
			}
			catch (ObjectDisposedException oe)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket has been closed. : {0}", oe.ToString()), "DataReceiverWatchdogService::AcceptCallbackV4");
			}
			catch (SocketException se)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket Error : {0}", se.ToString()), "DataReceiverWatchdogService::AcceptCallbackV4");
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Error : {0}", e.ToString()), "DataReceiverWatchdogService::AcceptCallbackV4");
			}
		}

		/// <summary>
		/// Same as AcceptCallbackV4, but for the IPv6 listener.
		/// </summary>
		private void AcceptCallbackV6(IAsyncResult ar)
		{
			try
			{
				Socket listener = (Socket)ar.AsyncState;
				Socket socket;
				try
				{
					socket = listener.EndAccept(ar);
				}
				finally
				{
					//接続の受け付けに失敗しても次の接続を待ち受ける
					m_socketV6.BeginAccept(new AsyncCallback(AcceptCallbackV6), listener);
				}

				SocketState state = new SocketState();
				state.WorkSocket = socket;
				socket.BeginReceive(
					state.Buffer,
					0,
					SocketState.BufferSize,
					SocketFlags.None,
					new AsyncCallback(ReadCallback),
					state
				);
			}
			catch (ObjectDisposedException oe)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket has been closed. : {0}", oe.ToString()), "DataReceiverWatchdogService::AcceptCallbackV6");
			}
			catch (SocketException se)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket Error : {0}", se.ToString()), "DataReceiverWatchdogService::AcceptCallbackV6");
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Error : {0}", e.ToString()), "DataReceiverWatchdogService::AcceptCallbackV6");
			}
		}

		//データ受信
		private void ReadCallback(IAsyncResult ar)
		{
			// Stays false unless another receive is posted; whenever it is false, the finally
			// closes the connection.
			bool receiving = false;
			try
			{
				string content = string.Empty;
				SocketState state = (SocketState)ar.AsyncState;
				Socket socket = state.WorkSocket;
				// Zero bytes means the peer closed the connection; the block is skipped and the
				// socket is closed.
				int bytesRead = socket.EndReceive(ar);

				if (bytesRead > 0)
				{
					//一部読み込む
					state.Contents.Append(BitConverter.ToString(state.Buffer, 0, bytesRead).ToLower().Replace("-", ""));

					//すでにデータ全体を読み込んでいるか調べる
					content = state.Contents.ToString();
					// Each chunk is stored as lowercase hex without separators, so bytes 0x0A 0xFF
					// become "0aff", and the end marker is searched for in that hex text.
					if (content.IndexOf(WatchdogGlobal.g_stringEOFSHA) != -1)
					{
						m_log.Write((int)LogLevel.LV_DEBUG, "DataReceiverWatchdogService : Data is received.", "DataReceiverWatchdogService::ReadCallback");
						//バッファ中の終端文字列以降を削除
						content = content.Remove(content.IndexOf(WatchdogGlobal.g_stringEOFSHA));
						// After the text is cut at the marker, each pair of hex digits is parsed
						// back into one byte, restoring the bytes received before the marker.
						int nCount = content.Length / 2;
						byte[] byteData = new byte[nCount];
						for (int i = 0; i < nCount; i++)
						{
							byteData[i] = Convert.ToByte(content.Substring(i * 2, 2), 16);
						}
						//プロトコル解読
						CryptographyProtocol cryptographyProtocol = new CryptographyProtocol(ref WatchdogGlobal.g_log);
						ProtocolData protocolData;
						// A decryption failure raises an exception that the generic handler logs,
						// and the connection is then closed without a reply.
						if (!cryptographyProtocol.DecryptProtocolData(byteData, out protocolData))
							throw new Exception("Protocol data decryption failed.");

						//プロトコルの解読チェック
						if (string.Compare(protocolData.Version, "v1.0.0") == 0 && protocolData.DataType == (int)ProtocolData.DataTypes.MMAction)
						{
							// Only a v1.0.0 record of type MMAction gets here, and the marker
							// bytes sent back serve as its acknowledgment; any other record gets
							// no reply.
							socket.Send(
								WatchdogGlobal.g_bytesEOFSHA,
								WatchdogGlobal.g_bytesEOFSHA.Length,
								SocketFlags.None
							);

							// A record is used only with exactly six entries: server name, action
							// name, direction, result type, response time and information text, in
							// that order; the middle three arrive as strings and are parsed as
							// numbers, and a bad number is logged by the generic handler.
							if (protocolData.InfoList.Count == 6)
							{
								ResultGeneral result = new ResultGeneral();
								result.ServerName = (string)protocolData.InfoList[0];
								result.ActionName = (string)protocolData.InfoList[1];
								result.ActionType = protocolData.ActionType;
								result.ActionDirection = (ActionDirection)Convert.ToInt32((string)protocolData.InfoList[2]);
								result.Response = (ActionResultType)Convert.ToInt32((string)protocolData.InfoList[3]);
								result.ResponseTime = Convert.ToInt64((string)protocolData.InfoList[4]);
								result.Information = (string)protocolData.InfoList[5];

								m_log.Write((int)LogLevel.LV_INFO, 
									string.Format(
										"DataReceiverWatchdogService : Action Result is received. : Action={0}, TargetServer={1}, ActionResultType={2}",
										result.ActionName,
										result.ServerName,
										result.Response.ToString()
									), "DataReceiverWatchdogService::ReadCallback");

								//通知通知の許可フラグ
								switch (result.Response)
								{
									// Success is flagged for notification only at level Notify.
									case ActionResultType.Success:
										//info
										if (WatchdogGlobal.g_notifierLevel == (int)NotifierLevel.Notify)
											result.Notifier = (int)FlagType.Enable;
										// warnとerror ⇒ bypass
										else
											result.Notifier = (int)FlagType.Disable;
										break;
									// Failure is flagged at level Error or Notify.
									case ActionResultType.Failure:
										//warn
										if (WatchdogGlobal.g_notifierLevel == (int)NotifierLevel.Error ||
											WatchdogGlobal.g_notifierLevel == (int)NotifierLevel.Notify)
											result.Notifier = (int)FlagType.Enable;
										// errorもinfoもbypass
										else
											result.Notifier = (int)FlagType.Disable;
										break;
									// CompleteFailure, like any other result type, is always
									// flagged.
									case ActionResultType.CompleteFailure:
										//errorかinfoかwarn
										result.Notifier = (int)FlagType.Enable;
										break;
									default:
										result.Notifier = (int)FlagType.Enable;
										break;
								}

								result.LastUpdate = System.DateTime.Now;
								ZennoTo.Interop.ActionResult actionResult = new ZennoTo.Interop.ActionResult();
								// The result is written whether or not it is flagged; mail goes
								// out only when both this result's flag and the global mail
								// setting are enabled.
								actionResult.WriteResult(result);

								//通知
								if (result.Notifier == (int)FlagType.Enable &&
									WatchdogGlobal.g_mailEnabled == (int)FlagType.Enable)
									WatchdogGlobal.g_notifierMail.Notify(result);
							}
						}
						// The accumulated text is cleared, and because receiving stays false the
						// finally closes the connection after this single message.
						state.Contents.Length = 0;
					}
					else
					{
						// No marker yet, so another receive is posted with the same state and the
						// next chunk is appended to the text gathered so far.
						socket.BeginReceive(
							state.Buffer,
							0,
							SocketState.BufferSize,
							SocketFlags.None,
							new AsyncCallback(ReadCallback),
							state
						);
						receiving = true;
					}
				}
			}
			catch (ObjectDisposedException oe)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket has been closed. : {0}", oe.ToString()), "DataReceiverWatchdogService::ReadCallback");
			}
			catch (SocketException se)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Socket Error : {0}", se.ToString()), "DataReceiverWatchdogService::ReadCallback");
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.LV_INFO, string.Format("DataReceiverWatchdogService : Error : {0}", e.ToString()), "DataReceiverWatchdogService::ReadCallback");
			}
			finally
			{
				//受信を続けない接続(受信完了、切断、エラー)は閉じる
				if (!receiving)
					((SocketState)ar.AsyncState).WorkSocket.Close();
			}
		}
	}
}
