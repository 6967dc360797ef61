/*
 * Accepts TCP connections on IPv4 and IPv6, reads one message per connection up to an end marker,
 * decrypts it and acts on it. ListenV4 and ListenV6 each bind a listener and start an accept loop.
 * The accept callbacks re-arm accepting and start reading into a fresh SocketState. ReadCallback
 * collects the bytes as hex text until WatchdogGlobal.g_stringEOFSHA appears. For version v1.0.0 a
 * message either triggers one of the WSRecovery classes or is saved as the passive server config,
 * after WatchdogGlobal.g_bytesEOFSHA is sent back. The connection is then closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using ElneBex;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.DataTransfer
{
    /// <summary>
    /// データ受信ターゲットサーバ
    /// </summary>
    public class DataReceiverTargetServer
    {
        //--------------------------------------------------
        // プロパティ
        //--------------------------------------------------

        /// <summary>
        /// ログ
        /// </summary>
        private ElneBex.Log m_log;

        /// <summary>
        /// ソケット v4
        /// </summary>
        private Socket m_socketV4;
        /// <summary>
        /// ソケット v6
        /// </summary>
        private Socket m_socketV6;


        //--------------------------------------------------
        // メソッド
        //--------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DataReceiverTargetServer(ref ElneBex.Log log)
        {
            // ログ
            m_log = log;

            // Logged at ERROR so the instantiation is recorded under the default log level.
            m_log.Write(Log.ERROR, "DataReceiverTargetServer is instantiated.", "DataReceiverTargetServer::DataReceiverTargetServer");
        }


        /// <summary>
        /// 受信(IPv4)
        /// </summary>
        /// <param name="port">ポート番号</param>
        public void ListenV4(int port)
        {
            try
            {
                // Binds to every local IPv4 address on the port; 100 is the backlog of pending
                // connections the OS queues before they are accepted.
                m_socketV4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socketV4.Bind(new IPEndPoint(IPAddress.Any, port));
                m_socketV4.Listen(100);

                // 受信開始
                m_socketV4.BeginAccept(new AsyncCallback(AcceptCallbackV4), m_socketV4);

                // Reached only after Bind, Listen and BeginAccept succeeded; a port already in use
                // surfaces instead as the SocketException below.
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer is listening. : Port={0}", port.ToString()), "DataReceiverTargetServer::ListenV4");
            }
            catch (ObjectDisposedException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket has been closed. : {0}", e.ToString()), "DataReceiverTargetServer::ListenV4");
            }
            catch (SocketException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket Error : {0}", e.ToString()), "DataReceiverTargetServer::ListenV4");
            }
            catch (Exception e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Error : {0}", e.ToString()), "DataReceiverTargetServer::ListenV4");
            }
        }


        /// <summary>
        /// 受信(IPv6)
        /// </summary>
        /// <param name="port">ポート番号</param>
        public void ListenV6(int port)
        {
            try
            {
                m_socketV6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                // IPv6Only makes this socket accept native IPv6 connections only, so it can use
                // the same port number as the separate IPv4 socket from ListenV4 without
                // conflicting with it.
                m_socketV6.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                m_socketV6.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
                m_socketV6.Listen(100);

                // 受信開始
                m_socketV6.BeginAccept(new AsyncCallback(AcceptCallbackV6), m_socketV6);

                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer is listening. : Port={0}", port.ToString()), "DataReceiverTargetServer::ListenV6");
            }
            catch (ObjectDisposedException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket has been closed. : {0}", e.ToString()), "DataReceiverTargetServer::ListenV6");
            }
            catch (SocketException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket Error : {0}", e.ToString()), "DataReceiverTargetServer::ListenV6");
            }
            catch (Exception e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Error : {0}", e.ToString()), "DataReceiverTargetServer::ListenV6");
            }
        }


        /// <summary>
        /// 受信コールバック(IPv4)
        /// </summary>
        private void AcceptCallbackV4(IAsyncResult ar)
        {
            try
            {
                // AsyncState is the listener that was passed to BeginAccept.
                Socket listener = (Socket)ar.AsyncState;
                Socket socket;
                try
                {
                    // Once the listener is closed, EndAccept throws and the re-arming BeginAccept
                    // in finally throws ObjectDisposedException as well, which is logged and ends
                    // the accept loop.
                    socket = listener.EndAccept(ar);
                }
                finally
                {
                    // 待ち受け(再設定)、受け付けに失敗しても次の接続を待ち受ける
                    m_socketV4.BeginAccept(new AsyncCallback(AcceptCallbackV4), listener);
                }
                // Each connection gets its own SocketState, so concurrent connections never share
                // a buffer or accumulated text.
                SocketState state = new SocketState();
                state.WorkSocket = socket;

                // 受信開始
                socket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
            }
            catch (ObjectDisposedException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket has been closed. : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV4");
            }
            catch (SocketException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket Error : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV4");
            }
            catch (Exception e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Error : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV4");
            }
        }


        /// <summary>
        /// 受信コールバック(IPv6)
        /// </summary>
        private void AcceptCallbackV6(IAsyncResult ar)
        {
            try
            {
                // Mirrors AcceptCallbackV4 for the IPv6 listener, re-arming on m_socketV6.
                Socket listener = (Socket)ar.AsyncState;
                Socket socket;
                try
                {
                    socket = listener.EndAccept(ar);
                }
                finally
                {
                    // 待ち受け(再設定)、受け付けに失敗しても次の接続を待ち受ける
                    m_socketV6.BeginAccept(new AsyncCallback(AcceptCallbackV6), listener);
                }
                SocketState state = new SocketState();
                state.WorkSocket = socket;

                // 受信開始
                socket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
            }
            catch (ObjectDisposedException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket has been closed. : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV6");
            }
            catch (SocketException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket Error : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV6");
            }
            catch (Exception e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Error : {0}", e.ToString()), "DataReceiverTargetServer::AcceptCallbackV6");
            }
        }


        /// <summary>
        /// データ受信コールバック
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            // receiving is set only when another BeginReceive is pending; in every other case,
            // including errors and a completed message, the finally closes the socket, so each
            // connection carries at most one message.
            bool receiving = false;
            try
            {
                string strConText = string.Empty;

                SocketState state = (SocketState)ar.AsyncState;
                Socket pSocket = state.WorkSocket;
                // A result of 0 means the peer closed its side; processing is skipped and the
                // finally closes the socket.
                int nReadSize = pSocket.EndReceive(ar);		        // 受信

                // Bytes are kept as lowercase hex without dashes: 0x0A 0xFF give BitConverter's
                // "0A-FF", stored as "0aff". The terminator is searched in this text, so
                // WatchdogGlobal.g_stringEOFSHA must be in that same form to be found.
                if (nReadSize > 0)
                {
                    // 受信済みデータの後ろに byte[]のデータを .Net 形式の文字列に変換して追加
                    state.Contents.Append(BitConverter.ToString(state.Buffer, 0, nReadSize).ToLower().Replace("-", ""));

                    // 追加されたデータを受信・処理済みデータを含めたデータ(現在受信しているデータ)全てを取得
                    strConText = state.Contents.ToString();

                    // Until the terminator appears, the chunk is only accumulated and the else
                    // branch starts another read on the same state.
                    if (strConText.IndexOf(WatchdogGlobal.g_stringEOFSHA) != -1)
                    {
                        m_log.Write(Log.INFORM, "DataReceiverTargetServer : Data is received.", "DataReceiverTargetServer::ReadCallback");

                        // 終了文字列を除去
                        strConText = strConText.Remove(strConText.IndexOf(WatchdogGlobal.g_stringEOFSHA));

                        // 暗号プロトコルデータをバイト配列に変換
                        int nLength = strConText.Length / 2;
                        // Two hex characters per byte: "0aff" has length 4, giving 2 bytes, "0a"
                        // to 10 and "ff" to 255; any text after the terminator was dropped by
                        // Remove above.
                        byte[] pbytesArray = new byte[nLength];
                        for (int i = 0; i < nLength; i++)
                        {
                            pbytesArray[i] = Convert.ToByte(strConText.Substring(i * 2, 2), 16);
                        }

                        // A decryption failure throws to the general catch, so the sender gets no
                        // acknowledgment and the socket is closed.
                        ZennoTo.Interop.CryptographyProtocol cp = new ZennoTo.Interop.CryptographyProtocol(ref WatchdogGlobal.g_log);
                        ProtocolData pd;
                        // Only version v1.0.0 is acted on; a message with any other version is
                        // decrypted and then dropped without acknowledgment.
                        if (cp.DecryptProtocolData(pbytesArray, out pd) == false)
                        {
                            throw new Exception("Protocol data decryption failed.");
                        }

                        // バージョン確認
                        if (string.Compare(pd.Version, "v1.0.0") == 0)
                        {
                            // リカバリ実施要求
                            if (pd.DataType == (int)ProtocolData.DataTypes.MMRecovery)
                            {
                                // 受信完了を送信
                                pSocket.Send(WatchdogGlobal.g_bytesEOFSHA, WatchdogGlobal.g_bytesEOFSHA.Length, SocketFlags.None);

                                // リカバリ要求情報取得
                                if (pd.InfoList.Count >= 4)
                                {
                                    // Recovery requests carry a header in InfoList: [0] server
                                    // name, [1] action name, [2] action type and [3] action
                                    // direction, both as decimal integer strings, followed by
                                    // recovery-specific items. The acknowledgment is sent before
                                    // any recovery runs. A request with fewer than four items, or
                                    // with an unlisted RecoveryType, is acknowledged but does
                                    // nothing.
                                    switch (pd.RecoveryType)
                                    {
                                        // Each case fills the recovery's Result with the header so
                                        // its report is attributed to the originating action, then
                                        // strips the header so Recover sees only its own
                                        // arguments.
                                        case ZennoTo.BaseComponents.RecoveryType.Reboot:
                                            {
                                                // リカバリ(Reboot)
                                                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Reboot Recovery Request is received. : Action={0}", (string)pd.InfoList[1]), "DataReceiverTargetServer::ReadCallback");
                                                // The recovery runs synchronously on this callback
                                                // thread, and the socket stays open until Recover
                                                // returns and the finally closes it.
                                                ZennoTo.WatchdogService.Recoveries.WSRecoveryReboot rr = new ZennoTo.WatchdogService.Recoveries.WSRecoveryReboot(ref WatchdogGlobal.g_log);
                                                rr.Result.ServerName = (string)pd.InfoList[0];
                                                rr.Result.ActionName = (string)pd.InfoList[1];
                                                // Convert.ToInt32 throws on non-numeric text, which
                                                // ends this request in the general catch.
                                                rr.Result.ActionType = (ZennoTo.BaseComponents.ActionType)Convert.ToInt32((string)pd.InfoList[2]);
                                                rr.Result.ActionDirection = (ZennoTo.BaseComponents.ActionDirection)Convert.ToInt32((string)pd.InfoList[3]);
                                                // RemoveRange shifts the remaining items to index 0,
                                                // e.g. a list of six leaves two.
                                                pd.InfoList.RemoveRange(0, 4);
                                                rr.Recover(pd.InfoList);
                                            }
                                            break;

                                        case ZennoTo.BaseComponents.RecoveryType.ProcessStart:
                                            {
                                                // リカバリ(ProcessStart)
                                                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : ProcessStart Recovery Request is received. : Action={0}", (string)pd.InfoList[1]), "DataReceiverTargetServer::ReadCallback");
                                                ZennoTo.WatchdogService.Recoveries.WSRecoveryProcessStart rps = new ZennoTo.WatchdogService.Recoveries.WSRecoveryProcessStart(ref WatchdogGlobal.g_log);
                                                rps.Result.ServerName = (string)pd.InfoList[0];
                                                rps.Result.ActionName = (string)pd.InfoList[1];
                                                rps.Result.ActionType = (ZennoTo.BaseComponents.ActionType)Convert.ToInt32((string)pd.InfoList[2]);
                                                rps.Result.ActionDirection = (ZennoTo.BaseComponents.ActionDirection)Convert.ToInt32((string)pd.InfoList[3]);
                                                pd.InfoList.RemoveRange(0, 4);
                                                rps.Recover(pd.InfoList);
                                            }
                                            break;

                                        case ZennoTo.BaseComponents.RecoveryType.ServiceRestart:
                                            {
                                                // リカバリ(ServiceRestart)
                                                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : ServiceRestart Recovery Request is received. : Action={0}", (string)pd.InfoList[1]), "DataReceiverTargetServer::ReadCallback");
                                                ZennoTo.WatchdogService.Recoveries.WSRecoveryServiceRestart rsr = new ZennoTo.WatchdogService.Recoveries.WSRecoveryServiceRestart(ref WatchdogGlobal.g_log);
                                                rsr.Result.ServerName = (string)pd.InfoList[0];
                                                rsr.Result.ActionName = (string)pd.InfoList[1];
                                                rsr.Result.ActionType = (ZennoTo.BaseComponents.ActionType)Convert.ToInt32((string)pd.InfoList[2]);
                                                rsr.Result.ActionDirection = (ZennoTo.BaseComponents.ActionDirection)Convert.ToInt32((string)pd.InfoList[3]);
                                                pd.InfoList.RemoveRange(0, 4);
                                                rsr.Recover(pd.InfoList);
                                            }
                                            break;

                                        // The items left after the header go to
                                        // WSRecoveryCustom.Recover, which requires exactly two.
                                        case ZennoTo.BaseComponents.RecoveryType.Custom:
                                            {
                                                // リカバリ(Custom)
                                                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Custom Recovery Request is received. : Action={0}", (string)pd.InfoList[1]), "DataReceiverTargetServer::ReadCallback");
                                                ZennoTo.WatchdogService.Recoveries.WSRecoveryCustom rc = new ZennoTo.WatchdogService.Recoveries.WSRecoveryCustom(ref WatchdogGlobal.g_log);
                                                rc.Result.ServerName = (string)pd.InfoList[0];
                                                rc.Result.ActionName = (string)pd.InfoList[1];
                                                rc.Result.ActionType = (ZennoTo.BaseComponents.ActionType)Convert.ToInt32((string)pd.InfoList[2]);
                                                rc.Result.ActionDirection = (ZennoTo.BaseComponents.ActionDirection)Convert.ToInt32((string)pd.InfoList[3]);
                                                pd.InfoList.RemoveRange(0, 4);
                                                rc.Recover(pd.InfoList);
                                            }
                                            break;
                                    }
                                }
                            }
                            // パッシブサーバー設定
                            else if (pd.DataType == (int)ProtocolData.DataTypes.PassiveServerConfig)
                            {
                                // 受信完了を送信
                                pSocket.Send(WatchdogGlobal.g_bytesEOFSHA, WatchdogGlobal.g_bytesEOFSHA.Length, SocketFlags.None);

                                // ファイルの保存
                                if (pd.InfoList.Count == 1)
                                {
                                    // Only a list of exactly one item is written; otherwise the
                                    // request is acknowledged and dropped. The text overwrites
                                    // (append false) a fixed file under the common application
                                    // data folder, as UTF-8.
                                    string stringPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor\\ExampleProduct\\passive_server.config");

                                    // The Global\ prefix makes the named mutex system-wide, so
                                    // this write is serialized with any process opening the same
                                    // name; it is released and its handle closed in finally.
                                    System.Threading.Mutex mutex = new System.Threading.Mutex(false, "Global\\{D0C03DD3-D255-4add-A8DA-6D5889858896}");
                                    mutex.WaitOne();
                                    StreamWriter sw = null;
                                    try
                                    {
                                        sw = new StreamWriter(stringPath, false, System.Text.Encoding.UTF8);
                                        sw.Write((string)pd.InfoList[0]);
                                    }
                                    finally
                                    {
                                        if (sw != null)
                                        {
                                            sw.Dispose();
                                        }
                                        mutex.ReleaseMutex();
                                        mutex.Close();
                                    }
                                }
                            }
                        }

                        // バッファをクリア
                        state.Contents.Length = 0;
                    }
                    else
                    {
                        // 再受信
                        pSocket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None, new AsyncCallback(ReadCallback), state);
                        // Marks the connection as still in use so the finally does not close it
                        // while the new receive is pending.
                        receiving = true;
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket has been closed. : {0}", e.ToString()), "DataReceiverTargetServer::ReadCallback");
            }
            catch (SocketException e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Socket Error : {0}", e.ToString()), "DataReceiverTargetServer::ReadCallback");
            }
            catch (Exception e)
            {
                m_log.Write(Log.ERROR, string.Format("DataReceiverTargetServer : Error : {0}", e.ToString()), "DataReceiverTargetServer::ReadCallback");
            }
            finally
            {
                // 受信を続けない接続(受信完了、切断、エラー)は閉じる
                if (!receiving)
                {
                    ((SocketState)ar.AsyncState).WorkSocket.Close();
                }
            }
        }
    }
}
