/*
 * Tests the receivers as a peer sees them on the wire. Messages are built as ProtocolData,
 * encrypted, sent with the g_bytesEOFSHA end marker, and the reply is read until the receiver
 * closes the connection. The tests check that the watchdog receiver replies with the marker alone,
 * that the target receiver still closes the connection and releases its named config mutex when
 * writing the config fails, and that a sender reaches a listener that accepts only IPv6.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Global;

namespace WatchdogService.Tests
{
    /// <summary>The two receivers as a peer sees them on the wire, and a sender that must fall back to the configured address.</summary>
    public class ReceiverTests
    {
        static ProtocolData Data(ProtocolData.DataTypes type, params string[] infos)
        {
            ProtocolData data = new ProtocolData();
            data.Version = "v1.0.0";
            data.DataType = (int)type;
            foreach (string info in infos) data.InfoList.Add(info);
            return data;
        }

        /// <summary>Sends one message and reads until the receiver closes the connection (a receive timeout fails the test).</summary>
        static int SendAndReadToClose(int port, ProtocolData data)
        {
            byte[] bytes;
            // The message is encrypted the way the service encrypts it; the test fails if
            // encryption fails.
            Assert.True(new CryptographyProtocol(ref WatchdogGlobal.g_log).EncryptProtocolData(data, out bytes));
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.ReceiveTimeout = 5000;
                socket.Connect(IPAddress.Loopback, port);
                // The end marker is appended after the encrypted bytes so the receiver knows where
                // the message ends.
                socket.Send(bytes.Concat(WatchdogGlobal.g_bytesEOFSHA).ToArray());
                byte[] buffer = new byte[1024];
                int total = 0, read;
                while ((read = socket.Receive(buffer)) > 0) total += read;
                return total;
            }
        }

        [Fact]
        public void WatchdogReceiverAnswersAndClosesTheConnection()
        {
            Harness.Reset();
            const int port = 19303;
            new DataReceiverWatchdogService(ref WatchdogGlobal.g_log).ListenV4(port);
            // The reply is exactly as long as the end marker, so the receiver sends only the
            // marker and then closes.
            Assert.Equal(WatchdogGlobal.g_bytesEOFSHA.Length,
                SendAndReadToClose(port, Data(ProtocolData.DataTypes.MMAction, "localhost", "Closed", "1", "0", "0", "info")));
        }

        [Fact]
        public void TargetReceiverClosesTheConnectionAndReleasesTheConfigMutexWhenTheWriteFails()
        {
            Harness.Reset();
            const int port = 19304;
            new DataReceiverTargetServer(ref WatchdogGlobal.g_log).ListenV4(port);
            File.Delete(Harness.PassiveConfig);
            // A directory at the config path makes the receiver's file write fail.
            Directory.CreateDirectory(Harness.PassiveConfig);
            try
            {
                Assert.Equal(WatchdogGlobal.g_bytesEOFSHA.Length,
                    SendAndReadToClose(port, Data(ProtocolData.DataTypes.PassiveServerConfig, "<configuration />")));
                // If the receiver kept the mutex after the failure, WaitOne would time out after 5
                // seconds and the assertion would fail.
                using (Mutex mutex = new Mutex(false, "Global\\{D0C03DD3-D255-4add-A8DA-6D5889858896}"))
                {
                    Assert.True(mutex.WaitOne(5000));
                    mutex.ReleaseMutex();
                }
            }
            finally
            {
                // Removes the directory so later tests can write the real config file.
                Directory.Delete(Harness.PassiveConfig);
            }
        }

        [Fact]
        public void SenderFallsBackToTheConfiguredAddressWhenTheNameHasNoneOfItsFamily()
        {
            Harness.Reset();
            const int port = 19305;
            // Listens on IPv6 only, so the sender succeeds only if it uses the ::1 address it was
            // given.
            new DataReceiverWatchdogService(ref WatchdogGlobal.g_log).ListenV6(port);
            File.Delete(Harness.ResultPath("localhost", "SentV6"));
            ResultGeneral result = new ResultGeneral { ServerName = "localhost", ActionName = "SentV6", Response = ActionResultType.Success, Information = "v6" };
            new DataSender("localhost", "::1", (int)TargetServerIPAddressType.IPv6, port, ref WatchdogGlobal.g_log).SendActionResult(result);
            Assert.True(Harness.WaitFor(() => Harness.Result("localhost", "SentV6") != null, 10));
        }
    }
}
