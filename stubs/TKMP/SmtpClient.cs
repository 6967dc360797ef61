// Stand-in for the TKMP mail library (not on NuGet): only the members NotifierMail calls.
// The SMTP protocol work is handed on to MailKit.
using System;
using System.Linq;
using System.Net;
using MailKit.Security;
using MimeKit;
using TKMP.Writer;

namespace TKMP.Net
{
    /// <summary>
    /// SMTP の認証方式
    /// </summary>
    public interface ISmtpLogon
    {
        /// <summary>SMTP に接続する前の処理</summary>
        void BeforeConnect();

        /// <summary>接続した SMTP サーバでの認証</summary>
        void Authenticate(MailKit.Net.Smtp.SmtpClient smtp);
    }

    /// <summary>
    /// SASL による SMTP 認証
    /// </summary>
    public abstract class SaslLogon : ISmtpLogon
    {
        protected NetworkCredential Credential { get; private set; }

        protected SaslLogon(string user, string password)
        {
            Credential = new NetworkCredential(user, password);
        }

        public void BeforeConnect()
        {
        }

        public virtual void Authenticate(MailKit.Net.Smtp.SmtpClient smtp)
        {
            smtp.Authenticate(CreateMechanism());
        }

        protected abstract SaslMechanism CreateMechanism();
    }

    public class AuthCramMd5 : SaslLogon
    {
        public AuthCramMd5(string user, string password) : base(user, password) { }
        protected override SaslMechanism CreateMechanism() { return new SaslMechanismCramMd5(Credential); }
    }

    public class AuthLogin : SaslLogon
    {
        public AuthLogin(string user, string password) : base(user, password) { }
        protected override SaslMechanism CreateMechanism() { return new SaslMechanismLogin(Credential); }
    }

    public class AuthPlain : SaslLogon
    {
        public AuthPlain(string user, string password) : base(user, password) { }
        protected override SaslMechanism CreateMechanism() { return new SaslMechanismPlain(Credential); }
    }

    /// <summary>
    /// サーバが提示する中で最も強い方式で認証する
    /// </summary>
    public class AuthAuto : SaslLogon
    {
        public AuthAuto(string user, string password) : base(user, password) { }
        protected override SaslMechanism CreateMechanism() { return null; }
        public override void Authenticate(MailKit.Net.Smtp.SmtpClient smtp) { smtp.Authenticate(Credential); }
    }

    /// <summary>
    /// SMTP クライアント
    /// </summary>
    public class SmtpClient
    {
        private readonly IPAddress m_address;
        private readonly int m_port;
        private readonly ISmtpLogon m_logon;
        private readonly MailKit.Net.Smtp.SmtpClient m_smtp = new MailKit.Net.Smtp.SmtpClient();

        public SmtpClient(IPAddress address, int port) : this(address, port, null) { }

        public SmtpClient(IPAddress address, int port, ISmtpLogon logon)
        {
            m_address = address;
            m_port = port;
            m_logon = logon;
        }

        /// <summary>
        /// 接続と認証を行い、成否を返す
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (m_logon != null) m_logon.BeforeConnect();
                m_smtp.Connect(m_address.ToString(), m_port, SecureSocketOptions.Auto);
                if (m_logon != null) m_logon.Authenticate(m_smtp);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        public void SendMail(MailWriter mail)
        {
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(mail.FromAddress));
            foreach (string name in mail.Headers.AllKeys)
            {
                // repeated headers (one "To" an address) become one, their values joined by commas
                message.Headers.Replace(name, mail.Headers[name]);
            }
            MimeKit.TextPart body = new MimeKit.TextPart("plain");
            body.SetText("utf-8", mail.MainPart.Text);
            message.Body = body;
            m_smtp.Send(message, message.From.Mailboxes.First(), mail.ToAddressList.Select(MailboxAddress.Parse));
        }

        public void Close()
        {
            if (m_smtp.IsConnected) m_smtp.Disconnect(true);
        }
    }
}
