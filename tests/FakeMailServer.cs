/*
 * A loopback mail server for tests: two listeners on OS-chosen ports, each served by one
 * background thread that accepts one connection at a time and runs a line-based SMTP or POP3
 * session on it. Sessions append what they receive to public lists, locking each list: logon user
 * and password pairs, RCPT lines, and parsed messages. Dispose stops both listeners, which ends
 * the accept loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MimeKit;

namespace WatchdogService.Tests
{
    /// <summary>A small SMTP server (AUTH LOGIN) and POP3 server (USER/PASS) on loopback that record what they get.</summary>
    public class FakeMailServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose; the real ports are read from LocalEndpoint after Start.
        /// </summary>
        readonly TcpListener m_smtp = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpListener m_pop = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Logons = new List<string>();
        public readonly List<MimeMessage> Messages = new List<MimeMessage>();
        public readonly List<string> Recipients = new List<string>();

        public int SmtpPort { get { return ((IPEndPoint)m_smtp.LocalEndpoint).Port; } }
        public int PopPort { get { return ((IPEndPoint)m_pop.LocalEndpoint).Port; } }

        public FakeMailServer()
        {
            m_smtp.Start();
            m_pop.Start();
            Serve(m_smtp, Smtp);
            Serve(m_pop, Pop);
        }

        /// <summary>
        /// Any exception ends the loop for good: a failed session as well as the one
        /// AcceptTcpClient throws after Stop.
        /// </summary>
        static void Serve(TcpListener listener, Action<StreamReader, StreamWriter> session)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            // No byte order mark and CRLF line ends, as the protocols expect.
                            // AutoFlush sends each reply at once because the client waits for it
                            // before its next command.
                            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                            session(new StreamReader(stream, Encoding.UTF8), writer);
                        }
                    }
                }
                catch (Exception) { }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// AUTH LOGIN carries the user and password as Base64 of UTF-8 text.
        /// </summary>
        static string Decode(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

        void Smtp(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("220 localhost fake SMTP");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                // EHLO offers only AUTH LOGIN, so a client that picks from the offered mechanisms
                // must use LOGIN.
                if (verb == "EHLO") { writer.WriteLine("250-localhost"); writer.WriteLine("250 AUTH LOGIN"); }
                else if (line.StartsWith("AUTH LOGIN", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = line.Split(' ');
                    string user;
                    // The user name may arrive on the AUTH LOGIN line itself; otherwise the server
                    // prompts with 334 and reads it from the next line.
                    if (parts.Length > 2) user = Decode(parts[2]);
                    else { writer.WriteLine("334 VXNlcm5hbWU6"); user = Decode(reader.ReadLine()); }
                    writer.WriteLine("334 UGFzc3dvcmQ6");
                    string password = Decode(reader.ReadLine());
                    // Any password is accepted, and the pair is recorded as SMTP, user, password.
                    lock (Logons) Logons.Add("SMTP " + user + " " + password);
                    writer.WriteLine("235 2.7.0 Authentication successful");
                }
                else if (verb == "RCPT") { lock (Recipients) Recipients.Add(line); writer.WriteLine("250 OK"); }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 Go ahead");
                    // Reads up to the lone dot, removing the leading dot that SMTP dot-stuffing
                    // adds, then parses the collected text as one MIME message.
                    StringBuilder data = new StringBuilder();
                    while ((line = reader.ReadLine()) != ".") data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    lock (Messages) Messages.Add(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString()))));
                    writer.WriteLine("250 OK");
                }
                else if (verb == "QUIT") { writer.WriteLine("221 Bye"); return; }
                else writer.WriteLine("250 OK");
            }
        }

        void Pop(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("+OK fake POP3");
            // Holds the name from USER until PASS records the pair; Substring(5) drops the
            // four-letter command and its space.
            string user = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                // CAPA lists only USER, so the client logs on with USER and PASS.
                if (verb == "CAPA") { writer.WriteLine("+OK"); writer.WriteLine("USER"); writer.WriteLine("."); }
                else if (verb == "USER") { user = line.Substring(5); writer.WriteLine("+OK"); }
                else if (verb == "PASS") { lock (Logons) Logons.Add("POP " + user + " " + line.Substring(5)); writer.WriteLine("+OK"); }
                else if (verb == "STAT") writer.WriteLine("+OK 0 0");
                else if (verb == "QUIT") { writer.WriteLine("+OK"); return; }
                else writer.WriteLine("-ERR");
            }
        }

        /// <summary>
        /// Stopping the listeners makes the blocked AcceptTcpClient calls throw, which ends both
        /// serving threads.
        /// </summary>
        public void Dispose()
        {
            m_smtp.Stop();
            m_pop.Stop();
        }
    }
}
