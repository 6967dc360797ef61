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
    /// サーバが提示する中で最も強い方式で認証する
    /// </summary>
    public class AuthAuto : ISmtpLogon
    {
        protected NetworkCredential Credential { get; private set; }

        public AuthAuto(string user, string password)
        {
            Credential = new NetworkCredential(user, password);
        }

        public void BeforeConnect()
        {
        }

        public virtual void Authenticate(MailKit.Net.Smtp.SmtpClient smtp)
        {
            smtp.Authenticate(Credential);
        }
    }

    /// <summary>
    /// CRAM-MD5 で認証する
    /// </summary>
    public class AuthCramMd5 : AuthAuto
    {
        public AuthCramMd5(string user, string password) : base(user, password) { }
        public override void Authenticate(MailKit.Net.Smtp.SmtpClient smtp) { smtp.Authenticate(new SaslMechanismCramMd5(Credential)); }
    }

    /// <summary>
    /// LOGIN で認証する
    /// </summary>
    public class AuthLogin : AuthAuto
    {
        public AuthLogin(string user, string password) : base(user, password) { }
        public override void Authenticate(MailKit.Net.Smtp.SmtpClient smtp) { smtp.Authenticate(new SaslMechanismLogin(Credential)); }
    }

    /// <summary>
    /// PLAIN で認証する
    /// </summary>
    public class AuthPlain : AuthAuto
    {
        public AuthPlain(string user, string password) : base(user, password) { }
        public override void Authenticate(MailKit.Net.Smtp.SmtpClient smtp) { smtp.Authenticate(new SaslMechanismPlain(Credential)); }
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
