/*
 * Writes timestamped lines to a log file, filtering by a numeric level and guarding each write
 * with a named mutex so that every Log built with the same mutex name takes turns on the file.
 * Settings start from defaults: the folder and base name of the assembly containing this class,
 * level ERROR, rotation on, 30 generations, 10485760 bytes (10 × 1024 × 1024) and UTF-8.
 * ReadConfig can overwrite these defaults from an XML file. Each Write checks the level and takes
 * the mutex. It then either rotates the numbered files and appends to _0001.log, or appends to a
 * file named after the current date, and finally releases the mutex.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace ElneBex
{
    /// <summary>
    /// ログ
    /// </summary>
    public class Log
    {
        /// <summary>
        /// ログレベル (エラー)
        /// </summary>
        public const int ERROR = 1;

        /// <summary>
        /// ログレベル (詳細)
        /// </summary>
        public const int INFORM = 3;

        //--------------------------------------------------
        // プロパティ
        //--------------------------------------------------

        /// <summary>
        /// 排他アクセスオブジェクト
        /// </summary>
        private Mutex m_mutex;

        /// <summary>
        /// ログディレクトリ
        /// </summary>
        private string m_directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// ログファイル基本名
        /// </summary>
        private string m_fileBasedName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// ログレベル
        /// </summary>
        private int m_level = ERROR;

        /// <summary>
        /// ログローテーション
        /// </summary>
        private bool m_rotation = true;

        /// <summary>
        /// ログ世代管理数
        /// </summary>
        private int m_maxNumberOfFiles = 30;

        /// <summary>
        /// ログ上限サイズ (Unit : Byte)
        /// </summary>
        private long m_maxFileSize = 10485760;

        /// <summary>
        /// エンコーディング
        /// </summary>
        private Encoding m_encoding = Encoding.UTF8;


        //--------------------------------------------------
        // メソッド
        //--------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="mutexName">排他アクセスオブジェクト名</param>
        public Log(string mutexName)
        {
            // initiallyOwned is false, so construction never takes the mutex; if a mutex with this
            // name already exists it is opened and shared, and Write acquires and releases it once
            // per call.
            m_mutex = new Mutex(false, mutexName);
        }


        /// <summary>
        /// ログ設定
        /// </summary>
        /// <param name="config">ログ設定ファイル名</param>
        /// <returns>正常：true, 異常：false</returns>
        public bool ReadConfig(string config)
        {
            // bRes only reports whether the file could be loaded and queried; a setting whose
            // value fails to parse is skipped silently and the result is still true.
            bool bRes;
            try
            {
                XmlDocument xml = new XmlDocument();
                // Load throws on a missing file or malformed XML before any setting is touched, so
                // the outer catch returns false with every setting unchanged.
                xml.Load(config);

                XmlNodeList nodeList;
                // //log//directory matches a directory element at any depth under any log element;
                // the value is applied only when exactly one match exists, so a missing or
                // duplicated element keeps the current value, and the same rule holds for every
                // setting below.
                nodeList = xml.DocumentElement.SelectNodes("//log//directory");
                if (nodeList.Count == 1)
                {
                    string stringDirectory = nodeList[0].InnerText;
                    try
                    {
                        char[] achrInvalid = Path.GetInvalidPathChars();
                        foreach (char chr in achrInvalid)
                        {
                            stringDirectory = stringDirectory.Replace(chr, '_');
                        }

                        if (Directory.Exists(stringDirectory) == false)
                        {
                            // The folder is created here so a bad path fails during configuration;
                            // m_directory is assigned only after creation succeeds, otherwise the
                            // catch keeps the previous folder.
                            Directory.CreateDirectory(stringDirectory);
                        }

                        m_directory = stringDirectory;
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//fileBasedName");
                if (nodeList.Count == 1)
                {
                    string stringFileBasedName = nodeList[0].InnerText;
                    try
                    {
                        // File-name rules also forbid path separators such as '/', so the base
                        // name cannot move the log out of m_directory; each forbidden character
                        // becomes '_'.
                        char[] achrInvalid = Path.GetInvalidFileNameChars();
                        foreach (char chr in achrInvalid)
                        {
                            stringFileBasedName = stringFileBasedName.Replace(chr, '_');
                        }

                        m_fileBasedName = stringFileBasedName;
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//level");
                if (nodeList.Count == 1)
                {
                    string stringLevel = nodeList[0].InnerText;
                    try
                    {
                        // NumberStyles.None accepts plain digits only, so a sign or surrounding
                        // spaces make Parse throw and the level stays as it was; since Write logs
                        // when m_level >= level, 3 enables INFORM and ERROR, 1 only ERROR, and 0
                        // disables all output.
                        m_level = Int32.Parse(stringLevel, System.Globalization.NumberStyles.None);
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//rotation");
                if (nodeList.Count == 1)
                {
                    string stringRotation = nodeList[0].InnerText;
                    try
                    {
                        // Boolean.Parse accepts True or False in any letter case; any other text
                        // leaves rotation unchanged.
                        m_rotation = Boolean.Parse(stringRotation);
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//maxNumberOfFiles");
                if (nodeList.Count == 1)
                {
                    string stringMaxNumberOfFiles = nodeList[0].InnerText;
                    try
                    {
                        int nMaxNumberOfFiles = Int32.Parse(stringMaxNumberOfFiles, System.Globalization.NumberStyles.None);
                        // File numbers are formatted with four digits ({1:D4}), so the count is
                        // capped at 9999, e.g. 12000 becomes 9999.
                        if (nMaxNumberOfFiles >= 10000)
                        {
                            nMaxNumberOfFiles = 9999;
                        }
                        m_maxNumberOfFiles = nMaxNumberOfFiles;
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//maxFileSize");
                if (nodeList.Count == 1)
                {
                    string stringMaxFileSize = nodeList[0].InnerText;
                    try
                    {
                        m_maxFileSize = Int64.Parse(stringMaxFileSize, System.Globalization.NumberStyles.None);
                    }
                    catch
                    {
                    }
                }

                nodeList = xml.DocumentElement.SelectNodes("//log//encoding");
                if (nodeList.Count == 1)
                {
                    string stringEncoding = nodeList[0].InnerText;
                    try
                    {
                        // Names must match one of these spellings exactly, including case; any
                        // other name leaves the current encoding. UTF-16 maps to little-endian
                        // Encoding.Unicode.
                        switch (stringEncoding)
                        {
                            case "ANSI":
                                m_encoding = Encoding.Default;
                                break;
                            case "UTF-8":
                            case "UTF8":
                                m_encoding = Encoding.UTF8;
                                break;
                            case "UTF-7":
                            case "UTF7":
                                m_encoding = Encoding.UTF7;
                                break;
                            case "UTF-16":
                            case "UTF16":
                                m_encoding = Encoding.Unicode;
                                break;
                            case "UTF-16 BE":
                            case "UTF16 BE":
                            case "UTF-16 big endian":
                            case "UTF16 big endian":
                                m_encoding = Encoding.BigEndianUnicode;
                                break;
                            case "UTF-32":
                            case "UTF32":
                                m_encoding = Encoding.UTF32;
                                break;
                        }
                    }
                    catch
                    {
                    }
                }

                bRes = true;
            }
            catch
            {
                bRes = false;
            }

            return bRes;
        }


        /// <summary>
        /// ログファイルをローテーションする
        /// </summary>
        /// <param name="fileBasedName">ログファイル基本名</param>
        public void RotateFile(string fileBasedName)
        {
            // All failures are swallowed, including the FileNotFoundException that FileInfo.Length
            // raises before _0001.log exists, so the first write simply creates it; Write calls
            // this only while holding m_mutex.
            try
            {
                string file = fileBasedName + "_0001.log";
                FileInfo fileInfo = new FileInfo(file);
                // The size is checked before a line is appended, so a file can exceed
                // m_maxFileSize by one line before it is rotated.
                if (fileInfo.Length >= m_maxFileSize)
                {
                    // Walking from the highest number down frees each target name before it is
                    // needed; with 3 generations, _0003 is deleted, _0002 moves to _0003, _0001
                    // moves to _0002, and the append in Write then starts a new _0001.
                    for (int i = m_maxNumberOfFiles; i >= 1; i--)
                    {
                        file = String.Format("{0}_{1:D4}.log", fileBasedName, i);
                        // A missing number is skipped, so gaps are tolerated and each existing
                        // file still moves up by one.
                        if (File.Exists(file))
                        {
                            if (i == m_maxNumberOfFiles)
                            {
                                File.Delete(file);
                            }
                            else
                            {
                                string file2 = String.Format("{0}_{1:D4}.log", fileBasedName, i + 1);
                                File.Move(file, file2);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// ログ記録（レベル付き）
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="message">メッセージ</param>
        public void Write(int level, string message)
        {
            // Every failure in this method is swallowed, so logging never throws into the caller.
            try
            {
                // Lower numbers are more important: a message is written when its level is at or
                // below m_level, e.g. INFORM (3) is dropped under the default ERROR (1).
                if (m_level >= level)
                {
                    if (Directory.Exists(m_directory) == false)
                    {
                        Directory.CreateDirectory(m_directory);                        
                    }

                    // This full path prefix gets _0001.log or _yyyyMMdd.log appended below.
                    string fileBasedName = Path.Combine(m_directory, m_fileBasedName);

                    // From here until the finally block, the named mutex serializes rotation and
                    // append across all Log instances sharing the name.
                    m_mutex.WaitOne();
                    string file;
                    if (m_rotation)
                    {
                        RotateFile(fileBasedName);
                        file = fileBasedName + "_0001.log";
                    }
                    else
                    {
                        // Without rotation there is one file per local date (base name,
                        // underscore, yyyyMMdd), and this class never deletes or size-limits those
                        // files.
                        file = String.Format("{0}_{1}.log", fileBasedName, DateTime.Now.ToString("yyyyMMdd"));
                    }

                    StreamWriter sw = null;
                    try
                    {
                        // append is true, so existing content is kept; the writer is opened and
                        // disposed for each message, so the file is not held open between writes.
                        sw = new StreamWriter(file, true, m_encoding);
                        // In .NET custom formats '/' and ':' are culture-dependent separators, so
                        // the timestamp follows the current culture's date and time separators.
                        sw.WriteLine(String.Format("{0}    {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), message));
                    }
                    finally
                    {
                        if (sw != null)
                        {
                            sw.Dispose();
                        }
                        // Release sits in finally so a failed open or write does not leave the
                        // mutex held.
                        m_mutex.ReleaseMutex();
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// ログ記録（レベル、メソッド名付き）
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="message">メッセージ</param>
        /// <param name="method">メソッド名</param>
        public void Write(int level, string message, string method)
        {
            // Same steps as the two-argument overload; only the line format differs, with the
            // method name appended in parentheses.
            try
            {
                if (m_level >= level)
                {
                    if (Directory.Exists(m_directory) == false)
                    {
                        Directory.CreateDirectory(m_directory);
                    }

                    string fileBasedName = Path.Combine(m_directory, m_fileBasedName);

                    m_mutex.WaitOne();
                    string file;
                    if (m_rotation)
                    {
                        RotateFile(fileBasedName);
                        file = fileBasedName + "_0001.log";
                    }
                    else
                    {
                        file = String.Format("{0}_{1}.log", fileBasedName, DateTime.Now.ToString("yyyyMMdd"));
                    }

                    StreamWriter sw = null;
                    try
                    {
                        sw = new StreamWriter(file, true, m_encoding);
                        sw.WriteLine(String.Format("{0}    {1} ({2})", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), message, method));
                    }
                    finally
                    {
                        if (sw != null)
                        {
                            sw.Dispose();
                        }
                        m_mutex.ReleaseMutex();
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// モジュールのバージョンを取得する。
        /// </summary>
        private string GetModuleVersion()
        {
            string exePath;                          //モジュールのパス

            // GetExecutingAssembly resolves to the assembly containing Log, so the path and file
            // version reported are those of that file.
            exePath = Assembly.GetExecutingAssembly().Location;

            //モジュールのパスからバージョン情報取得
            return  String.Format("{0} : Version {1}", exePath, FileVersionInfo.GetVersionInfo(exePath).FileVersion);
        }


        /// <summary>
        /// バージョン記録
        /// </summary>
        public void WriteVersion()
        {
            // Written at ERROR level, so the line appears at any configured level of 1 or more.
            Write(ERROR, GetModuleVersion());
        }
    }
}
