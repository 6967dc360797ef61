/*
 * Serializable mail notifier settings, read from a "mail" element: sender and recipient addresses
 * plus SMTP and POP server, port and credential fields.
 */
using System;
using System.Xml.Serialization;
using ZennoTo.Interop;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Notifiers
{
    /// <summary>
    /// Monitoring ManagerのマスタメールNotifierクラス
    /// </summary>
    [XmlRoot("mail")]
    public class MMNotifierMail : MMNotifier
    {
        #region プロパティ
        [XmlElement("mailFromAddress")]
        public String MailFromAddress { get; set; }

        [XmlElement("mailToAddress")]
        public String MailToAddress { get; set; }

        [XmlElement("smtpServer")]
        public String SMTPServer { get; set; }

        [XmlElement("smtpPort")]
        public Int32 SMTPPort { get; set; }

        [XmlElement("smtpAuth")]
        public Int32 SMTPAuth { get; set; }

        [XmlElement("smtpAuthUser")]
        public String SMTPAuthUser { get; set; }

        [XmlElement("smtpAuthPassword")]
        public string SMTPAuthPassword { get; set; }

        [XmlElement("popServer")]
        public string POPServer { get; set; }

        [XmlElement("popPort")]
        public Int32 POPPort { get; set; }

        [XmlElement("popUser")]
        public String POPUser { get; set; }

        [XmlElement("popPassword")]
        public string POPPassword { get; set; }
        #endregion

        public MMNotifierMail()
        {
            // Name, Source and Type are XmlIgnore in MMNotifier, so after deserialization they
            // hold these fixed values unless code changes them later.
            Name = "Mail";
            Source = NotifierSource.WatchdogService;
            Type = NotifierType.Mail;

            // 25 and 110 are the standard SMTP and POP3 ports; each stays in effect only when the
            // XML omits smtpPort or popPort.
            SMTPPort = 25;
            SMTPAuth = 0;
            POPPort = 110;
        }
    }
}
