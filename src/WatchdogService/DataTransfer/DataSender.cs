/*
 * Sends one message to another monitoring process over TCP: an action result, a recovery request
 * or the text of a server configuration. The constructor resolves the destination into an
 * endpoint, trying the host name first and the configured address second, and selecting IPv4 or
 * IPv6 from the address type. Each send method builds a ProtocolData, encrypts it, appends the end
 * marker, connects, sends, then waits up to 3000 ms while ReadCallback collects the reply and
 * signals the shared ManualResetEvent when the marker arrives. The socket is closed at the end of
 * every send.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Recoveries;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.DataTransfer
{
    ///<summary>
    /// DataSender
    ///</summary>
    public class DataSender
    {
        private string m_destinationName;
        private string m_destinationIPAddress;
        private int m_destinationIPAddressType;
        private int m_destinationPort;
        /// <summary>
        /// Shared between a send method and ReadCallback: reset before receiving, set by the
        /// callback once the end marker is found.
        /// </summary>
        private ManualResetEvent m_eventReceived;
        private Log m_log;
        /// <summary>
        /// One socket per instance; it is shut down and closed after the first send, so each
        /// DataSender serves a single message.
        /// </summary>
        private Socket m_socket;
        private IPEndPoint m_ep;


        ///<summary>
        /// DataSenderのコンストラクタ
        ///</summary>
        public DataSender(string destinationName, string destinationIPAddress,
                            int destinationIPAddressType, int destinationPort, ref Log log)
        {
            m_destinationName = destinationName;
            m_destinationIPAddress = destinationIPAddress;
            m_destinationIPAddressType = destinationIPAddressType;
            m_destinationPort = destinationPort;
            m_eventReceived = new ManualResetEvent(false);
            m_log = log;

            IPAddress ip = null;
            // Auto is treated as IPv4: the socket is IPv4 and only InterNetwork addresses are
            // accepted.
            if (m_destinationIPAddressType == (int)TargetServerIPAddressType.Auto)
            {
                m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    // The server name is resolved first; the first IPv4 address in the list is
                    // used.
                    IPHostEntry hostDest =
                        Dns.GetHostEntry(m_destinationName);
                    foreach (IPAddress findIP in hostDest.AddressList)
                    {
                        if (findIP.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = findIP;
                            break;
                        }
                    }
                    // 名前にこのアドレスファミリーのアドレスが無い時もIPアドレスで接続する
                    if (ip == null)
                    {
                        // Raising a SocketException when the name resolves but has no IPv4 address
                        // routes this case into the same fallback as a failed lookup.
                        throw new SocketException((int)SocketError.HostNotFound);
                    }
                }
                catch (SocketException ex)
                {
                    m_log.Write((int)LogLevel.Error,
                                    string.Format("DataSender to {0} : Socket Error by Server Name : {1}",
                                                    m_destinationName, ex.ToString()), "DataSender::DataSender");
                    // Fallback: the configured address text is resolved and the first address of
                    // the matching family is used; when the text is empty, ip stays null.
                    if (string.IsNullOrEmpty(m_destinationIPAddress) == false)
                    {
                        IPHostEntry hostDest =
                            Dns.GetHostEntry(m_destinationIPAddress);
                        foreach (IPAddress findIP in hostDest.AddressList)
                        {
                            if (findIP.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ip = findIP;
                                break;
                            }
                        }
                    }
                }
            }
            else if (m_destinationIPAddressType == (int)TargetServerIPAddressType.IPv6)
            {
                // Mirrors the Auto branch but requires InterNetworkV6 addresses and uses an IPv6
                // socket.
                m_socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    IPHostEntry hostDest =
                        Dns.GetHostEntry(m_destinationName);
                    foreach (IPAddress findIP in hostDest.AddressList)
                    {
                        if (findIP.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            ip = findIP;
                            break;
                        }
                    }
                    // 名前にこのアドレスファミリーのアドレスが無い時もIPアドレスで接続する
                    if (ip == null)
                    {
                        throw new SocketException((int)SocketError.HostNotFound);
                    }
                }
                catch (SocketException ex)
                {
                    m_log.Write((int)LogLevel.Error,
                                    string.Format("DataSender to {0} : Socket Error by Server Name : {1}",
                                                    m_destinationName, ex.ToString()), "DataSender::DataSender");
                    if (string.IsNullOrEmpty(m_destinationIPAddress) == false)
                    {
                        IPHostEntry hostDest =
                            Dns.GetHostEntry(m_destinationIPAddress);
                        foreach (IPAddress findIP in hostDest.AddressList)
                        {
                            if (findIP.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                ip = findIP;
                                break;
                            }
                        }
                    }
                }
            }

            // The endpoint combines whichever address the lookups above produced with the
            // configured port.
            m_ep = new IPEndPoint(ip, m_destinationPort);
            m_log.Write((int)LogLevel.Info,
                            string.Format("DataSender to {0} : DataSender is instantiated.", m_destinationName), "DataSender::DataSender");
        }

        ///<summary>
        /// ActionResultを送信する
        ///</summary>
        public void SendActionResult(ResultGeneral result)
        {
            // The receiver reads InfoList by position: server name, action name, direction and
            // response as integers, response time, then information.
            ProtocolData pd = new ProtocolData();
            pd.Version = "v1.0.0";
            pd.DataType = (int)ProtocolData.DataTypes.MMAction;
            pd.ActionType = result.ActionType;
            pd.InfoList.Add(result.ServerName);
            pd.InfoList.Add(result.ActionName);
            // Enum values are sent as their integer text, for example a direction of value 1
            // becomes "1".
            pd.InfoList.Add(Convert.ToInt32(result.ActionDirection).ToString());
            pd.InfoList.Add(Convert.ToInt32(result.Response).ToString());
            pd.InfoList.Add(result.ResponseTime.ToString());
            pd.InfoList.Add(result.Information);

            //送信用データ準備
            CryptographyProtocol cp = new CryptographyProtocol(ref WatchdogGlobal.g_log);
            byte[] encryptedData;
            // A false return from EncryptProtocolData aborts before any connection is made.
            if (cp.EncryptProtocolData(pd, out encryptedData) == false)
            {
                throw new System.Exception("Protocol data encryption failed.");
            }
            // The marker appended after the encrypted bytes tells the receiver where the message
            // ends.
            byte[] sendData = encryptedData.Concat(WatchdogGlobal.g_bytesEOFSHA).ToArray();

            //接続
            m_socket.Connect(m_ep);

            //送信
            m_socket.Send(sendData, sendData.Length, SocketFlags.None);
            m_log.Write((int)LogLevel.Info,
                            string.Format("DataSender to {0} : Action Result is sent. : Action={1}, ActionResultType={2}",
                                            m_destinationName, result.ActionName, result.Response.ToString()), "DataSender::SendActionResult");

            //応答受信。EOFSHAを受信したらm_eventReceived.Set()実施。（原則的にonly EOFSHA）
            m_eventReceived.Reset();
            // A fresh SocketState gives the callback an empty buffer and empty accumulated
            // contents for this reply.
            SocketState state = new SocketState();
            state.WorkSocket = m_socket;
            m_socket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None,
                                  new AsyncCallback(ReadCallback), state);
            // The result of WaitOne is ignored: when no marker arrives within 3000 ms the method
            // still closes the socket and returns normally.
            m_eventReceived.WaitOne(3000);

            //閉塞
            m_socket.Shutdown(SocketShutdown.Both);
            // Closing also cancels a pending receive, whose callback then logs an
            // ObjectDisposedException.
            m_socket.Close();
        }

        ///<summary>
        /// RecoveryRequestを送信する
        ///</summary>
        public void SendRecoveryRequest(MMRecovery recovery, ResultGeneral result)
        {
            ProtocolData pd = new ProtocolData();
            pd.Version = "v1.0.0";
            pd.DataType = (int)ProtocolData.DataTypes.MMRecovery;
            pd.RecoveryType = recovery.Type;
            pd.InfoList.Add(result.ServerName);
            pd.InfoList.Add(result.ActionName);
            // Recovery requests add the action type as the third item, pushing direction to
            // fourth; type-specific values follow from the fifth item on.
            pd.InfoList.Add(Convert.ToInt32(result.ActionType).ToString());
            pd.InfoList.Add(Convert.ToInt32(result.ActionDirection).ToString());
            switch (recovery.Type)
            {
                // 起動プロセス再開
                case RecoveryType.ProcessStart:
                    MMRecoveryProcessStart recoveryProcessStart = (MMRecoveryProcessStart)recovery;
                    pd.InfoList.Add(recoveryProcessStart.Process);
                    pd.InfoList.Add(recoveryProcessStart.Argument);
                    // WaitTime and WindowStyle are sent only for Windows targets, so the item
                    // count depends on OSType.
                    if (recoveryProcessStart.OSType == TargetServerOSType.Windows)
                    {
                        pd.InfoList.Add(recoveryProcessStart.WaitTime);
                        pd.InfoList.Add(recoveryProcessStart.WindowStyle);
                    }
                    break;
                // サービス再開
                case RecoveryType.ServiceRestart:
                    MMRecoveryServiceRestart recoveryServiceRestart = (MMRecoveryServiceRestart)recovery;
                    pd.InfoList.Add(recoveryServiceRestart.ServiceName);
                    break;
                // Recovery types without a case here send only the four common items.
                case RecoveryType.Custom:
                    MMRecoveryCustom customAction = (MMRecoveryCustom)recovery;
                    pd.InfoList.Add(customAction.DLL);
                    pd.InfoList.Add(customAction.ClassName);
                    break;
            }

            //送信用データ準備
            CryptographyProtocol cp = new CryptographyProtocol(ref WatchdogGlobal.g_log);
            byte[] encryptedData;
            if (cp.EncryptProtocolData(pd, out encryptedData) == false)
            {
                throw new System.Exception("Protocol data encryption failed.");
            }
            byte[] sendData = encryptedData.Concat(WatchdogGlobal.g_bytesEOFSHA).ToArray();

            //接続
            m_socket.Connect(m_ep);

            //送信
            m_socket.Send(sendData, sendData.Length, SocketFlags.None);
            m_log.Write((int)LogLevel.Info,
                            string.Format("DataSender to {0} : Recovery Request is sent. : Recovery={1}",
                                            m_destinationName, recovery.Name), "DataSender::SendRecoveryRequest");

            //応答受信。EOFSHAを受信したらm_eventReceived.Set()実施。（原則的にonly EOFSHA）
            m_eventReceived.Reset();
            SocketState state = new SocketState();
            state.WorkSocket = m_socket;
            m_socket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None,
                                  new AsyncCallback(ReadCallback), state);
            m_eventReceived.WaitOne(3000);

            //閉塞
            m_socket.Shutdown(SocketShutdown.Both);
            m_socket.Close();
        }

        /// <summary>
        /// PassiveServerConfigurationを送信する。
        /// </summary>
        public void SendPassiveServerConfig(MMServerConfiguration passiveServerConfig)
        {
            ProtocolData pd = new ProtocolData();
            pd.Version = "v1.0.0";
            pd.DataType = (int)ProtocolData.DataTypes.PassiveServerConfig;
            // This message sets DataBrief explicitly to 0 and uses no action or recovery type.
            pd.DataBrief = 0;
            // The whole configuration travels as one string item, with its XML declaration
            // rewritten to utf-8 by GetStringSettings.
            pd.InfoList.Add(passiveServerConfig.GetStringSettings());

            //送信用データ準備
            CryptographyProtocol cp = new CryptographyProtocol(ref WatchdogGlobal.g_log);
            byte[] encryptedData;
            if (cp.EncryptProtocolData(pd, out encryptedData) == false)
            {
                throw new System.Exception("Protocol data encryption failed.");
            }
            byte[] sendData = encryptedData.Concat(WatchdogGlobal.g_bytesEOFSHA).ToArray();

            //接続
            m_socket.Connect(m_ep);

            //送信
            m_socket.Send(sendData, sendData.Length, SocketFlags.None);
            m_log.Write((int)LogLevel.Info,
                            string.Format("DataSender to {0} : Passive Server Config is sent.", m_destinationName), 
                            "DataSender::SendPassiveServerConfig");

            //応答受信。EOFSHAを受信したらm_eventReceived.Set()実施。（原則的にonly EOFSHA）
            m_eventReceived.Reset();
            SocketState state = new SocketState();
            state.WorkSocket = m_socket;
            m_socket.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None,
                                  new AsyncCallback(ReadCallback), state);
            m_eventReceived.WaitOne(3000);

            //閉塞
            m_socket.Shutdown(SocketShutdown.Both);
            m_socket.Close();
        }

        /// <summary>
        /// Runs on a thread pool thread for each completed receive and keeps receiving until the
        /// end marker has been seen.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                string content = string.Empty;
                SocketState state = (SocketState)ar.AsyncState;
                Socket handler = state.WorkSocket;
                int read = handler.EndReceive(ar);
                // A zero-byte read means the peer has closed the connection; the event is not set,
                // so the sender waits out its timeout.
                if (read > 0)
                {
                    // Bytes are accumulated as lowercase hexadecimal without separators: 0x0A 0xFF
                    // becomes "0A-FF" and then "0aff", so the marker is compared as hex text.
                    state.Contents.Append(BitConverter.ToString(state.Buffer, 0, read).ToLower().Replace("-", ""));
                    content = state.Contents.ToString();
                    // Searching the accumulated text rather than the latest chunk finds the marker
                    // even when it is split across two receives.
                    if (content.IndexOf(WatchdogGlobal.g_stringEOFSHA) != -1)
                    {
                        m_log.Write((int)LogLevel.Info,
                                        string.Format("DataSender to {0} : Sending data is accepted.", m_destinationName),
                                        "DataSender::ReadCallback");
                        state.Contents.Length = 0;

                        //Signal the main thread to continue.
                        m_eventReceived.Set();
                    }
                    else
                    {
                        // No marker yet, so another receive is queued with the same state, so text
                        // already received stays accumulated.
                        handler.BeginReceive(state.Buffer, 0, SocketState.BufferSize, SocketFlags.None,
                                                new AsyncCallback(ReadCallback), state);
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                // Expected when the sender closes the socket, after the marker or after the
                // timeout, while a receive is still pending.
                m_log.Write((int)LogLevel.Info, string.Format("DataSender to {0} : Socket has been closed. : {1}", m_destinationName, ex.ToString()), "DataSender::ReadCallback");
            }
            catch (SocketException ex)
            {
                m_log.Write((int)LogLevel.Info, string.Format("DataSender to {0} : Socket Error : {1}", m_destinationName, ex.ToString()), "DataSender::ReadCallback");
            }
            catch (Exception ex)
            {
                m_log.Write((int)LogLevel.Info, string.Format("DataSender to {0} : Error : {1}", m_destinationName, ex.ToString()), "DataSender::ReadCallback");
            }
        }
    }
}
