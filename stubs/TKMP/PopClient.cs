// Stand-in for the TKMP mail library (not on NuGet): only the members NotifierMail calls.
// The POP3 protocol work is handed on to MailKit.
using System.Net;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace TKMP.Net
{
    /// <summary>
    /// POP3 の認証方式
    /// </summary>
    public interface IPopLogon
    {
        void Logon(Pop3Client pop);
    }

    /// <summary>
    /// USER / PASS による POP3 認証
    /// </summary>
    public class BasicPopLogon : IPopLogon
    {
        private readonly NetworkCredential m_credential;

        public BasicPopLogon(string user, string password)
        {
            m_credential = new NetworkCredential(user, password);
        }

        public void Logon(Pop3Client pop)
        {
            pop.AuthenticationMechanisms.Clear();
            pop.Capabilities &= ~Pop3Capabilities.Apop;
            pop.Authenticate(m_credential);
        }
    }

    /// <summary>
    /// POP3 クライアント
    /// </summary>
    public class PopClient
    {
        private readonly IPopLogon m_logon;
        private readonly IPAddress m_address;
        private readonly int m_port;

        public PopClient(IPopLogon logon, IPAddress address, int port)
        {
            m_logon = logon;
            m_address = address;
            m_port = port;
        }

        /// <summary>
        /// POP3 サーバにログインして切断する
        /// </summary>
        public void Logon()
        {
            using (Pop3Client pop = new Pop3Client())
            {
                pop.Connect(m_address.ToString(), m_port, SecureSocketOptions.Auto);
                m_logon.Logon(pop);
                pop.Disconnect(true);
            }
        }
    }

    /// <summary>
    /// POP before SMTP: SMTP に接続する前に POP3 にログインする
    /// </summary>
    public class PopBeforeSMTP : ISmtpLogon
    {
        private readonly PopClient m_popClient;

        public PopBeforeSMTP(PopClient popClient)
        {
            m_popClient = popClient;
        }

        public void BeforeConnect()
        {
            m_popClient.Logon();
        }

        public void Authenticate(MailKit.Net.Smtp.SmtpClient smtp)
        {
        }
    }
}
