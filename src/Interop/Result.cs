/*
 * Reads and writes the watchdog status file as XML. WatchdogResult holds the file location and
 * uses XmlSerializer to turn a WatchdogResultGeneral (a status plus two timestamps) into the file
 * and back. Reading returns null when the file does not exist. Writing creates the folder first
 * and replaces any existing file.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Actions;

namespace ZennoTo.Interop
{
    /// <summary>
    /// Watchdog/Monitoring ManagerのResultファイルの読み書き(入出力)を制御するクラス
    /// </summary>
    public class WatchdogResult
    {
        #region プロパティ
        public string FolderPath { get; set; }
        public string FileName { get; set; }
        #endregion

        /// <summary>
        /// コンストラクタ(Resultファイルのデフォルトディレクトリと名前を設定)
        /// </summary>
        public WatchdogResult()
        {
            // The default location is a fixed subfolder under the machine-wide application data
            // folder; callers may overwrite FolderPath or FileName before reading or writing.
            FolderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                      @"Obtelio\ZennoTo\result");
            FileName = "watchdog.result";
        }

        /// <summary>
        /// Resultファイルの読込
        /// </summary>
        /// <returns></returns>
        public WatchdogResultGeneral ReadResult()
        {
            string path = Path.Combine(FolderPath, FileName);
            // A missing file is not an error: the caller gets null and must handle it.
            if (!File.Exists(path))
            {
                return null;
            }

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Document;
            try
            {
                WatchdogResultGeneral result = null;
                using (FileStream fs = File.Open(path, FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (XmlReader reader = XmlReader.Create(fs, settings))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(WatchdogResultGeneral));

                        // Every element is scanned and its name compared case-insensitively with
                        // "watchdogResult". Deserialize consumes that element, so if the document
                        // held several, the last one wins, and if it held none the method returns
                        // null.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.LocalName.ToUpper() == "watchdogResult".ToUpper())
                            {
                                result = serializer.Deserialize(reader) as WatchdogResultGeneral;
                            }
                        }

                        reader.Close();
                    }
                    fs.Close();
                }
                return result;
            }
            catch
            {
                // I/O and XML errors are rethrown unchanged to the caller; the using blocks have
                // already closed the reader and stream.
                throw;
            }
        }

        /// <summary>
        /// Resultファイルに書き込み
        /// </summary>
        /// <param name="result"></param>
        public void WriteResult(WatchdogResultGeneral result)
        {
            string path = Path.Combine(FolderPath, FileName);
            if (!Directory.Exists(FolderPath))
            {
                // CreateDirectory also builds any missing parent folders, so no setup is needed
                // before the first write.
                Directory.CreateDirectory(FolderPath);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";

            try
            {
                // XmlWriter.Create with a path creates or truncates the file, so each call
                // replaces the whole previous content.
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    //これやらないと、XMLの余分な要素(xmlns...)が全部基の要素に追加されてしまう
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add(string.Empty, string.Empty);
                    XmlSerializer serializer = new XmlSerializer(typeof(WatchdogResultGeneral));

                    serializer.Serialize(writer, result, ns);
                }
            }
            catch
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Watchdog/Monitoring Managerがmpに書き込むステータスとマスタ・ダウンロード日時を取り扱うクラス
    /// </summary>
    [XmlRoot("watchdogResult")]
    public class WatchdogResultGeneral
    {
        /// <summary>
        /// Watchdog/Monitoring Managerのステータス
        /// </summary>
        [XmlElement("status")]
        public Int32 Status { get; set; }        

        /// <summary>
        /// Watchdog/Monitoring Managerのお客様情報・Configファイル最終ダウンロード日時
        /// </summary>
        [XmlElement("configReadLastUpdate")]
        public DateTime ConfigReadLastUpdate { get; set; }

        /// <summary>
        /// Watchdog/Monitoring Managerの稼動状況同期担当サーバーMP最終書き込み日時
        /// </summary>
        [XmlElement("lastUpdate")]
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to build instances during
        /// ReadResult.
        /// </summary>
        public WatchdogResultGeneral()
        {
        }
    }
}
