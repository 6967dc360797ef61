// Stand-in for the TKMP mail library (not on NuGet): only the members NotifierMail calls.
// A MailWriter holds one plain-text message; TKMP.Net.SmtpClient turns it into a MimeKit message.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace TKMP.Writer
{
    /// <summary>
    /// 送信するメール
    /// </summary>
    public class MailWriter
    {
        public string FromAddress { get; set; }
        public List<string> ToAddressList { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public TextPart MainPart { get; set; }

        public MailWriter()
        {
            ToAddressList = new List<string>();
            Headers = new NameValueCollection();
        }
    }

    /// <summary>
    /// テキストの本文
    /// </summary>
    public class TextPart
    {
        public string Text { get; private set; }

        public TextPart(string text)
        {
            Text = text;
        }
    }
}
