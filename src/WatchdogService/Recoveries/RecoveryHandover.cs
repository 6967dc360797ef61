/*
 * Carries the state of one recovery across a service restart as a single XML file under the common
 * application data folder. WriteRecoveryHandover serializes a RecoveryHandoverGeneral to the file,
 * creating the folder first. ReadRecoveryHandover later looks for the recoveryHandover element and
 * deserializes it. The reader returns null for a missing file, a file without that element, or any
 * read error, so callers must treat null as meaning no handover.
 */
namespace ZennoTo.WatchdogService.Recoveries
{
    #region ヘッダ部

    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using ZennoTo.BaseComponents;

    #endregion

    /// <summary>
    /// Recovery の情報を保持するクラスです。
    /// <para>
    /// Watchdog Service の終了時に、再起動を依頼した Recovery の情報の引継ぎを行います。
    /// </para>
    /// </summary>
    public class RecoveryHandover
    {
        /// <summary>
        /// パスを取得または設定します。
        /// </summary>
        public string FolderPath { get; set; }

        /// <summary>
        /// Recovery の情報を保持するファイル名を取得または設定します。
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 新しいインスタンスを構築します。
        /// </summary>
        public RecoveryHandover()
        {
            // This is the same folder as the notifier configuration file; only the file name
            // differs.
            this.FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obtelio\ZennoTo");
            this.FileName = "recovery.handover";
        }

        /// <summary>
        /// Recovery の情報を保持するファイルを読み込み、オブジェクトを返します。
        /// </summary>
        /// <returns>
        /// "recovery.handover" を読み込んだ結果。
        /// </returns>
        public RecoveryHandoverGeneral ReadRecoveryHandover()
        {
            string handoverPath = Path.Combine(this.FolderPath, this.FileName);

            if (!File.Exists(handoverPath))
            {
                return null;
            }

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Document;

            try
            {
                RecoveryHandoverGeneral deserializedObject = null;

                using (XmlReader reader = XmlReader.Create(handoverPath, settings))
                {
                    XmlSerializer handoverGeneralXS = new XmlSerializer(typeof(RecoveryHandoverGeneral));

                    // The whole document is scanned, so if the element appears more than once, the
                    // last one deserialized wins.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.LocalName.ToUpper() == "recoveryHandover".ToUpper())
                            {
                                deserializedObject = handoverGeneralXS.Deserialize(reader) as RecoveryHandoverGeneral;
                            }
                        }
                    }
                    reader.Close();
                }

                return deserializedObject;
            }
            catch
            {
                // Every exception, including malformed XML, is swallowed and turned into null, the
                // same answer as for a missing file.
                return null;
            }
        }

        /// <summary>
        /// Recoveryの処理状態を引継ぎ用ファイルに出力します。
        /// </summary>
        /// <param name="recoveryHandover">Recovery の処理状態の情報。</param>
        public void WriteRecoveryHandover(RecoveryHandoverGeneral recoveryHandover)
        {
            string handoverPath = Path.Combine(this.FolderPath, this.FileName);

            if (!Directory.Exists(this.FolderPath))
            {
                Directory.CreateDirectory(this.FolderPath);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";

            try
            {
                // The file is created or overwritten, so only the latest handover is kept.
                using (XmlWriter writer = XmlWriter.Create(handoverPath, settings))
                {
                    XmlSerializerNamespaces outputNamespace = new XmlSerializerNamespaces();
                    // The empty namespace mapping keeps xsi and xsd declarations out of the root
                    // element.
                    outputNamespace.Add(String.Empty, String.Empty);

                    XmlSerializer handoverGeneralXS = new XmlSerializer(typeof(RecoveryHandoverGeneral));
                    handoverGeneralXS.Serialize(writer, recoveryHandover, outputNamespace);
                }
            }
            catch
            {
                // Errors are rethrown unchanged, unlike in the reader, so a failed save is visible
                // to the caller.
                throw;
            }
        }
    }
}
