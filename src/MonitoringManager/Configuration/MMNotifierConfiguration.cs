/*
 * Loads and saves the notification settings, a general block and a mail block, in one XML file
 * under the common application data folder. ReadSettings opens the file and passes the reader to
 * ReadXml. ReadXml looks for the two known elements, deserializes each with XmlSerializer,
 * replaces out-of-range values with defaults, and only then puts the result into the public
 * property. WriteSettings creates the folder if needed and has WriteXml serialize both blocks
 * under a configuration root. Until a read succeeds, the properties hold the constructor's fresh
 * instances, and each outcome is written to the shared log.
 */
namespace ZennoTo.MonitoringManager.Configuration
{
    #region ヘッダ部

    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using ElneBex;

    using ZennoTo.BaseComponents;
    using ZennoTo.MonitoringManager.Notifiers;
    using static ZennoTo.WatchdogService.Global.WatchdogGlobal;

    #endregion

    /// <summary>
    /// Watchdog Serviceの状態を通知するMonitoring Managerで使用する通知に関する設定を管理・処理するためのクラスです。
    /// </summary>
    public class MMNotifierConfiguration
    {
        /// <summary>
        /// ログファイルに関する情報を保持するインスタンス
        /// </summary>
        private Log m_log;

        /// <summary>
        /// Watchdog Service の状態を通知する Monitoring Manager の通知に関する設定を取得または設定します。
        /// </summary>
        public MMNotifierSetting NotifierSetting { get; set; }

        /// <summary>
        /// メール通知に関する設定を取得または設定します。
        /// </summary>
        public MMNotifierMail NotifierMail { get; set; }

        /// <summary>
        /// パスを取得または設定します。
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// 通知に関する設定ファイルの名前を取得または設定します。
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 新しいインスタンスを構築します。
        /// </summary>
        /// <param name="log">ログファイルに関する情報を保持するインスタンス</param>
        public MMNotifierConfiguration(ref Log log)
        {
            // Both blocks start as fresh instances, so a missing file or a missing element leaves
            // usable objects rather than null.
            this.NotifierSetting = new MMNotifierSetting(); 
            this.NotifierMail = new MMNotifierMail();

            // Folder and file name are public and settable, so they can be changed before a read
            // or write. Both methods combine them each time they run.
            this.FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obtelio\ZennoTo");
            this.FileName = "notifier.config";

            m_log = log;
        }

        /// <summary>
        /// xml schema ファイルを返します。
        /// </summary>
        private System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// 通知の設定を読み込みます。
        /// </summary>
        public void ReadSettings()
        {
            string path = Path.Combine(this.FolderPath, this.FileName);

            // A missing file is not treated as an error. It is logged, and the current values,
            // normally the constructor defaults, are kept.
            if (!File.Exists(path))
            {
                m_log.Write((int)LogType.Notify, "Setting File does not exist.", "MMNotifierConfiguration::ReadSettings");
                return;
            }

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Document;

            // Any failure while opening or parsing is logged and rethrown unchanged. A block that
            // was already replaced before the failure keeps its new value.
            try
            {
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    this.ReadXml(reader);
                }

                m_log.Write((int)LogType.Notify, "ReadSettings has been succeeded.", "MMNotifierConfiguration::ReadSettings");
            }
            catch
            {
                m_log.Write((int)LogType.Notify, "ReadSettings has been failed.", "MMNotifierConfiguration::ReadSettings");
                throw;
            }
        }

        /// <summary>
        /// XMLから読み込んだ値を設定します。
        /// </summary>
        /// <param name="reader">設定ファイルを取得済みのリーダ。</param>
        private void ReadXml(XmlReader reader)
        {
            XmlSerializer notifierSettingXS = new XmlSerializer(typeof(MMNotifierSetting));
            XmlSerializer notifierMailXS = new XmlSerializer(typeof(MMNotifierMail));

            // Every element in the document is visited at any depth, so a later element with the
            // same name overrides an earlier one.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // --------------------------------------
                    // 通知設定
                    // --------------------------------------
                    if (reader.LocalName.ToUpper() == "notifierSetting".ToUpper())
                    {
                        // Deserialize consumes the whole element, including its children, and
                        // leaves the reader past its end tag.
                        MMNotifierSetting deserializedObject = notifierSettingXS.Deserialize(reader) as MMNotifierSetting;

                        if (deserializedObject != null)
                        {
                            // Each flag must be exactly Enable or Disable. Any other integer, for
                            // example 7, is forced to Disable, so a bad value never switches a
                            // channel on.
                            if (deserializedObject.MailEnabled != (int)FlagType.Enable && deserializedObject.MailEnabled != (int)FlagType.Disable)
                            {
                                deserializedObject.MailEnabled = (int)FlagType.Disable;
                            }
                            if (deserializedObject.BalloonEnabled != (int)FlagType.Enable && deserializedObject.BalloonEnabled != (int)FlagType.Disable)
                            {
                                deserializedObject.BalloonEnabled = (int)FlagType.Disable;
                            }
                            if (deserializedObject.PopupEnabled != (int)FlagType.Enable && deserializedObject.PopupEnabled != (int)FlagType.Disable)
                            {
                                deserializedObject.PopupEnabled = (int)FlagType.Disable;
                            }
                            // Level is kept only when it is 0, 1 or 2. Anything else, such as -1
                            // or 3, falls back to 0.
                            if (deserializedObject.Level != 0 && deserializedObject.Level != 1 && deserializedObject.Level != 2)
                            {
                                deserializedObject.Level = 0;
                            }

                            // The validated object replaces the whole setting, so fields missing
                            // from the element get the class defaults of zero, not the previous
                            // values.
                            this.NotifierSetting = deserializedObject;
                        }
                    }

                    // --------------------------------------
                    // メール通知設定
                    // --------------------------------------
                    if (reader.LocalName.ToUpper() == "mail".ToUpper())
                    {
                        MMNotifierMail deserializedObject = notifierMailXS.Deserialize(reader) as MMNotifierMail;

                        if (deserializedObject != null)
                        {
                            // A port outside 0 to 65535 falls back to 25, the standard SMTP port.
                            // For example, 70000 becomes 25.
                            if (deserializedObject.SMTPPort < 0 || 65535 < deserializedObject.SMTPPort)
                            {
                                deserializedObject.SMTPPort = 25;
                            }
                            // SMTPAuth is accepted only from 0 to 5. Anything else resets to 0.
                            if (deserializedObject.SMTPAuth != 0 && deserializedObject.SMTPAuth != 1
                             && deserializedObject.SMTPAuth != 2 && deserializedObject.SMTPAuth != 3
                             && deserializedObject.SMTPAuth != 4 && deserializedObject.SMTPAuth != 5)
                            {
                                deserializedObject.SMTPAuth = 0;
                            }
                            // A POP port outside 0 to 65535 falls back to 110, the standard POP3
                            // port.
                            if (deserializedObject.POPPort < 0 || 65535 < deserializedObject.POPPort)
                            {
                                deserializedObject.POPPort = 110;
                            }

                            this.NotifierMail = deserializedObject;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 通知の設定を書き込みます。
        /// </summary>
        public void WriteSettings()
        {
            string path = Path.Combine(this.FolderPath, this.FileName);

            // The folder is created on the first save so that XmlWriter.Create can open the file
            // on a machine where it does not exist yet.
            if (!Directory.Exists(this.FolderPath))
            {
                Directory.CreateDirectory(this.FolderPath);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";

            try
            {
                // XmlWriter.Create replaces any existing file, so the saved file holds only the
                // two blocks written here.
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    this.WriteXml(writer);
                }

                m_log.Write((int)LogType.Notify, "WriteSettings has been succeeded.", "MMNotifierConfiguration::WriteSettings");
            }
            catch
            {
                m_log.Write((int)LogType.Notify, "WriteSettings has been failed.", "MMNotifierConfiguration::WriteSettings");
                throw;
            }
        }

        /// <summary>
        /// 設定を XML ファイルに書き込みます。
        /// </summary>
        /// <param name="writer">書き込み先のライタ。</param>
        private void WriteXml(XmlWriter writer)
        {
            // The configuration root wraps both blocks. ReadXml never checks for it and only looks
            // for the inner element names.
            writer.WriteStartElement("configuration");

            XmlSerializerNamespaces outputNamespace = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding xsi
            // and xsd namespace declarations to each block.
            outputNamespace.Add(String.Empty, String.Empty);

            XmlSerializer notifierSettingXS = new XmlSerializer(typeof(MMNotifierSetting));
            notifierSettingXS.Serialize(writer, this.NotifierSetting, outputNamespace);

            XmlSerializer notifierMailXS = new XmlSerializer(typeof(MMNotifierMail));
            // The mail block is written under the root name declared on its class. ReadXml looks
            // for an element named mail, so that name must match for the block to be read back.
            notifierMailXS.Serialize(writer, this.NotifierMail, outputNamespace);

            writer.WriteEndElement();
        }
    }
}
