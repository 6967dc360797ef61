/*
 * Loads, holds and saves the monitoring configuration: one watchdog service entry and a
 * name-keyed, sorted set of target servers, each with a list of typed monitoring actions.
 * ReadSettings parses the XML file element by element, repairs out-of-range or malformed values
 * with defaults, numbers servers and actions, and only then replaces ServerInfo in one step.
 * WriteSettings and GetStringSettings both go through WriteXml, so the file and the string sent to
 * other processes share one layout: a configuration root with the watchdog service first and then
 * the servers in key order. Changes to ServerInfo are made under the list's SyncRoot lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.MonitoringManager.Actions;

namespace ZennoTo.MonitoringManager.Configuration
{
    ///<summary>
    /// MMServerConfiguration
    ///</summary>
    public class MMServerConfiguration
    {
        /// <summary>
        /// Log passed in by the caller; every success or failure of reading, writing and string
        /// export is reported through it.
        /// </summary>
        private Log m_log;

        /// <summary>
        /// WatchdogService
        /// </summary>
        public MMWatchdogService WatchdogService { get; set; }
        /// <summary>
        /// TargetServer
        /// </summary>
        public SortedList<string, MMTargetServer> ServerInfo { get; set; }
        /// <summary>
        /// FolderPath
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// ファイル名
        /// </summary>
        public string FileName { get; set; }


        ///<summary>
        /// MMServerConfigurationのコンストラクタ
        ///</summary>
        public MMServerConfiguration(ref Log log)
        {
            // Starts with a default watchdog service, so a file without a watchdogService element
            // leaves these defaults in place.
            this.WatchdogService = new MMWatchdogService();
            this.ServerInfo = new SortedList<string, MMTargetServer>();
            // The settings file lives in a fixed subfolder of the machine-wide application data
            // folder; FolderPath and FileName can be changed before reading or writing.
            this.FolderPath =
                Path.Combine(Environment.GetFolderPath
                (Environment.SpecialFolder.CommonApplicationData), @"Northwind\ZennoTo");
            this.FileName = "server.config";
            m_log = log;
        }


        /// <summary>
        /// サーバー情報を追加する
        /// </summary>
        public void AddServerInfo(MMTargetServer targetServer)
        {
            // The same SyncRoot is taken by RemoveServerInfo, ClearServerInfo and WriteXml, so
            // adding never overlaps with their changes or with serialization of the list.
            lock (((ICollection)ServerInfo).SyncRoot)
            {
                // The server name is the key: adding a second server with a name already present
                // throws ArgumentException and leaves the list unchanged.
                ServerInfo.Add(targetServer.Name, targetServer);
            }
        }
        /// <summary>
        /// サーバー情報を削除する
        /// </summary>
        public void RemoveServerInfo(string name)
        {
            lock (((ICollection)ServerInfo).SyncRoot)
            {
                // Removing a name that is not present is silently ignored.
                ServerInfo.Remove(name);
            }
        }
        /// <summary>
        /// サーバー情報をクリアする
        /// </summary>
        public void ClearServerInfo()
        {
            lock (((ICollection)ServerInfo).SyncRoot)
            {
                ServerInfo.Clear();
            }
        }
        private XmlSchema GetSchema()
        {
            return null;
        }



        ///<summary>
        /// 設定を読み込む（個別ファイルのみサポート）
        ///</summary>
        public void ReadSettings()
        {
            //セッティングファイルチェック
            string path = Path.Combine(this.FolderPath, this.FileName);
            // A missing file is only logged; the current WatchdogService and ServerInfo stay as
            // they are and no exception is raised.
            if (File.Exists(path) == false)
            {
                m_log.Write(Log.ERROR, "Setting File does not exist.", "MMServerConfiguration::ReadSettings");
                return;
            }

            //オプション
            XmlReaderSettings settings = new XmlReaderSettings();
            // Document conformance makes the reader insist on a well-formed document with a single
            // root element; anything else fails as an XmlException inside the try below.
            settings.ConformanceLevel = ConformanceLevel.Document;

            //ReadXmlの独自実装
            try
            {
                // The reader is disposed even when ReadXml throws, so the file is not left open.
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    this.ReadXml(reader);
                }
                m_log.Write(Log.ERROR, "ReadSettings has been succeeded.", "MMServerConfiguration::ReadSettings");
            }
            catch
            {
                // Any parse or validation failure is logged and rethrown; servers read so far are
                // discarded because ServerInfo is only replaced after the whole file has been
                // parsed.
                m_log.Write(Log.ERROR, "ReadSettings has been failed.", "MMServerConfiguration::ReadSettings");
                throw;
            }
        }
        private void ReadXml(XmlReader reader)
        {
            // Each serializer reads one complete element of its root name; the root element name
            // is never checked, so these elements are picked up at any depth.
            XmlSerializer wsSerializer = new XmlSerializer(typeof(MMWatchdogService));
            XmlSerializer tsSerializer = new XmlSerializer(typeof(MMTargetServer));
            // Servers are collected here first, so a failure midway leaves ServerInfo untouched,
            // whereas watchdog fields are written directly into WatchdogService as soon as they
            // are read.
            SortedList<string, MMTargetServer> tempTargetServers = new SortedList<string, MMTargetServer>();

            // IDs are 1-based and follow document order: the third targetServer element gets
            // ServerID 3, and each server's actions are numbered again from 1.
            int tsID = 0;
            int actionID = 0;
            // Deserializeは次のノードまで読み進めるので、その直後はReadしない
            bool deserialized = false;
            // When deserialized is true the reader already sits on the node after the consumed
            // element, and that node may itself be the next targetServer, so Read is skipped once
            // to avoid passing over it.
            while (deserialized || reader.Read())
            {
                deserialized = false;
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // 監視ウォッチドッグサーバー
                    if (reader.LocalName.ToUpper() == "watchdogService".ToUpper())
                    {
                        // Element names match case-insensitively through ToUpper, so
                        // WATCHDOGSERVICE is also accepted; if several such elements appear, the
                        // last one wins field by field.
                        MMWatchdogService readWatchdogService = wsSerializer.Deserialize(reader) as MMWatchdogService;
                        deserialized = true;
                        // Name and address are copied as read; other fields are copied only when
                        // in range, otherwise the value already in WatchdogService (the default or
                        // an earlier element) is kept.
                        if (readWatchdogService != null)
                        {
                            this.WatchdogService.Name = readWatchdogService.Name;
                            this.WatchdogService.IPAddress = readWatchdogService.IPAddress;
                            if (readWatchdogService.IPAddressType == 0 || readWatchdogService.IPAddressType == 1)
                            {
                                this.WatchdogService.IPAddressType = readWatchdogService.IPAddressType;
                            }
                            // Ports outside 0..65535 are ignored, so a file value of 70000 keeps
                            // the current port, which starts at 9200.
                            if (readWatchdogService.Port >= 0 && readWatchdogService.Port <= 65535)
                            {
                                this.WatchdogService.Port = readWatchdogService.Port;
                            }
                            if (readWatchdogService.PollingInterval > 0)
                            {
                                this.WatchdogService.PollingInterval = readWatchdogService.PollingInterval;
                            }
                            if (readWatchdogService.Control == 0 || readWatchdogService.Control == 1)
                            {
                                this.WatchdogService.Control = readWatchdogService.Control;
                            }
                        }
                    }

                    // 監視対象サーバー
                    if (reader.LocalName.ToUpper() == "targetServer".ToUpper())
                    {
                        //サーバー情報
                        tsID++;
                        // Unlike the watchdog entry, invalid server values below are replaced by
                        // fixed defaults rather than by a previous value.
                        MMTargetServer readTargetServer = tsSerializer.Deserialize(reader) as MMTargetServer;
                        deserialized = true;
                        if (readTargetServer != null)
                        {
                            // IDに値を格納する
                            readTargetServer.ServerID = tsID;

                            // 不正な値を初期化
                            // スラッシュなどの禁則文字を除去
                            string[] prohibitionChars ={ @"\", @"/", @":", @",", @";", @"*", @"?", @"""", @"<", @">", @"|", @"_" };
                            // Every listed character, including the underscore, is removed from
                            // the name: "web/01_a" becomes "web01a"; the cleaned name is the key
                            // used when the server is added below.
                            foreach (string pChars in prohibitionChars)
                            {
                                readTargetServer.Name = readTargetServer.Name.Replace(pChars, "");
                            }
                            // IPAddressType accepts only 0 or 1; any other number becomes Auto.
                            if (readTargetServer.IPAddressType != 0 && readTargetServer.IPAddressType != 1)
                            {
                                readTargetServer.IPAddressType = (int)TargetServerIPAddressType.Auto;
                            }
                            // An out-of-range port falls back to 9201, the same value the
                            // MMTargetServer constructor sets.
                            if (readTargetServer.Port < 0 || 65535 < readTargetServer.Port)
                            {
                                readTargetServer.Port = 9201;
                            }
                            // Zero or negative waiting times become 300000, matching the
                            // constructor default.
                            if (readTargetServer.RebootWaitingTime <= 0)
                            {
                                readTargetServer.RebootWaitingTime = 300000;
                            }
                            // ActionList is a synchronized ArrayList wrapper, whose individual
                            // calls are locked but whose enumeration is not, so SyncRoot is held
                            // for the whole loop.
                            lock (readTargetServer.ActionList.SyncRoot)
                            {
                                //Action
                                actionID = 0;
                                foreach (MMAction tmpAction in readTargetServer.ActionList)
                                {
                                    actionID++;
                                    // IDに値を格納する
                                    tmpAction.ActionID = actionID;

                                    // スラッシュなどの禁則文字を除去
                                    foreach (string pChars in prohibitionChars)
                                    {
                                        tmpAction.Name = tmpAction.Name.Replace(pChars, "");
                                    }

                                    // Validity outside 0 and 1 is reset to Valid.
                                    if (tmpAction.Validity != 0 && tmpAction.Validity != 1)
                                    {
                                        tmpAction.Validity = (int)ActionValidity.Valid;
                                    }
                                    // A missing or non-positive interval gets 60000, except event
                                    // log actions, which get the ten times larger 600000.
                                    if (tmpAction.CheckInterval <= 0)
                                    {
                                        if (tmpAction.Type != ActionType.EventLog)
                                        {
                                            tmpAction.CheckInterval = 60000;
                                        }
                                        else
                                        {
                                            tmpAction.CheckInterval = 600000;
                                        }
                                    }

                                    // スラッシュなどの禁則文字を除去
                                    foreach (string pChars in prohibitionChars)
                                    {
                                        // The recovery text is stripped of the same characters as
                                        // the names before AnalyzeThisRecoveryInfo below reads it.
                                        tmpAction.Recovery = tmpAction.Recovery.Replace(pChars, "");
                                    }

                                    // Each action is cast to the concrete class implied by its
                                    // Type, then that type's own fields are defaulted; Ping, Port,
                                    // Web, Database, Hardware and Custom all fall back to a
                                    // threshold count of 3.
                                    switch (tmpAction.Type)
                                    {
                                        case ActionType.Ping:
                                            MMActionPing tmpActionPing = (MMActionPing)tmpAction;
                                            if (tmpActionPing.ThresholdCount <= 0)
                                            {
                                                tmpActionPing.ThresholdCount = 3;
                                            }
                                            break;
                                        case ActionType.Port:
                                            MMActionPort tmpActionPort = (MMActionPort)tmpAction;
                                            if (tmpActionPort.ThresholdCount <= 0)
                                            {
                                                tmpActionPort.ThresholdCount = 3;
                                            }
                                            break;
                                        case ActionType.Web:
                                            MMActionWeb tmpActionWeb = (MMActionWeb)tmpAction;
                                            if (tmpActionWeb.ThresholdCount <= 0)
                                            {
                                                tmpActionWeb.ThresholdCount = 3;
                                            }
                                            break;
                                        case ActionType.Database:
                                            MMActionDatabase tmpActionDatabase = (MMActionDatabase)tmpAction;
                                            if (tmpActionDatabase.ThresholdCount <= 0)
                                            {
                                                tmpActionDatabase.ThresholdCount = 3;
                                            }
                                            // ConnectionOnly, like the other 0/1 flags, resets to
                                            // OnlyConnection when it holds any other number.
                                            if (tmpActionDatabase.ConnectionOnly != 0 && tmpActionDatabase.ConnectionOnly != 1)
                                            {
                                                tmpActionDatabase.ConnectionOnly = (int)DatabaseConnectionOnly.OnlyConnection;
                                            }
                                            if (tmpActionDatabase.ConnectionTimeout <= 0)
                                            {
                                                tmpActionDatabase.ConnectionTimeout = 15;
                                            }
                                            if (tmpActionDatabase.CommandTimeout <= 0)
                                            {
                                                tmpActionDatabase.CommandTimeout = 30;
                                            }
                                            break;
                                        case ActionType.Hardware:
                                            MMActionHardware tmpActionHardware = (MMActionHardware)tmpAction;
                                            if (tmpActionHardware.ThresholdCount <= 0)
                                            {
                                                tmpActionHardware.ThresholdCount = 3;
                                            }
                                            // CPU, RAM and HDD thresholds must lie in 0..100; a
                                            // value such as 120 or -5 becomes 80.
                                            if (tmpActionHardware.CPUThreshold < 0 || 100 < tmpActionHardware.CPUThreshold)
                                            {
                                                tmpActionHardware.CPUThreshold = 80;
                                            }
                                            if (tmpActionHardware.RAMThreshold < 0 || 100 < tmpActionHardware.RAMThreshold)
                                            {
                                                tmpActionHardware.RAMThreshold = 80;
                                            }
                                            if (tmpActionHardware.HDDThreshold < 0 || 100 < tmpActionHardware.HDDThreshold)
                                            {
                                                tmpActionHardware.HDDThreshold = 80;
                                            }
                                            break;
                                        case ActionType.EventLog:
                                            MMActionEventLog tmpActionEventLog = (MMActionEventLog)tmpAction;
                                            // For event logs, every flag outside 0/1 defaults to
                                            // Exist except EventInformation, which defaults to
                                            // None.
                                            if (tmpActionEventLog.EventError != 0 && tmpActionEventLog.EventError != 1)
                                            {
                                                tmpActionEventLog.EventError = (int)EventLogExist.Exist;
                                            }
                                            if (tmpActionEventLog.EventWarning != 0 && tmpActionEventLog.EventWarning != 1)
                                            {
                                                tmpActionEventLog.EventWarning = (int)EventLogExist.Exist;
                                            }
                                            if (tmpActionEventLog.EventInformation != 0 && tmpActionEventLog.EventInformation != 1)
                                            {
                                                tmpActionEventLog.EventInformation = (int)EventLogExist.None;
                                            }
                                            if (tmpActionEventLog.LogApplication != 0 && tmpActionEventLog.LogApplication != 1)
                                            {
                                                tmpActionEventLog.LogApplication = (int)EventLogExist.Exist;
                                            }
                                            if (tmpActionEventLog.LogSecurity != 0 && tmpActionEventLog.LogSecurity != 1)
                                            {
                                                tmpActionEventLog.LogSecurity = (int)EventLogExist.Exist;
                                            }
                                            if (tmpActionEventLog.LogSystem != 0 && tmpActionEventLog.LogSystem != 1)
                                            {
                                                tmpActionEventLog.LogSystem = (int)EventLogExist.Exist;
                                            }
                                            if (tmpActionEventLog.ConnectionTimeout <= 0)
                                            {
                                                tmpActionEventLog.ConnectionTimeout = 15;
                                            }
                                            if (tmpActionEventLog.CommandTimeout <= 0)
                                            {
                                                tmpActionEventLog.CommandTimeout = 30;
                                            }
                                            // Negative initial spans are clamped to 0, while 0
                                            // itself is accepted, unlike the timeouts above, which
                                            // require a positive value.
                                            if (tmpActionEventLog.InitialTimeSpan < 0)
                                            {
                                                tmpActionEventLog.InitialTimeSpan = 0;
                                            }
                                            break;
                                        case ActionType.Process:
                                            MMActionProcess tmpActionProcess = (MMActionProcess)tmpAction;
                                            // Process actions have no threshold count; a
                                            // non-positive Number becomes 1.
                                            if (tmpActionProcess.Number <= 0)
                                            {
                                                tmpActionProcess.Number = 1;
                                            }
                                            break;
                                        case ActionType.Custom:
                                            MMActionCustom tmpActionCustom = (MMActionCustom)tmpAction;
                                            if (tmpActionCustom.ThresholdCount <= 0)
                                            {
                                                tmpActionCustom.ThresholdCount = 3;
                                            }
                                            break;
                                    }
                                    // Runs last for each action, after all names, the recovery
                                    // text and defaults have been settled.
                                    tmpAction.AnalyzeThisRecoveryInfo();
                                }
                            }
                            // 同名のサーバーはここで例外となり、読み込み済みの設定は残る
                            tempTargetServers.Add(readTargetServer.Name, readTargetServer);
                        }
                    }
                }
            }

            //読み込んだファイル情報を保存
            ClearServerInfo();
            // Clear and the following adds each take the lock separately; the SortedList orders
            // the new servers by name regardless of file order.
            foreach (MMTargetServer tmpTargetServer in tempTargetServers.Values)
            {
                AddServerInfo(tmpTargetServer);
            }
        }


        ///<summary>
        /// 設定を保存
        ///</summary>
        public void WriteSettings()
        {
            //セッティングファイルチェック
            string path = Path.Combine(this.FolderPath, this.FileName);
            //存在しなくても保存する。
            if (!Directory.Exists(this.FolderPath))
            {
                // The folder is created when missing, so saving works on first run even though
                // ReadSettings would have found no file.
                Directory.CreateDirectory(this.FolderPath);
            }

            //オプション
            XmlWriterSettings settings = new XmlWriterSettings();
            //インデント
            settings.Indent = true;
            // Four-space indentation keeps the saved file readable; this has no effect on how
            // ReadXml parses it.
            settings.IndentChars = "    ";

            //WriteXmlの独自実装
            try
            {
                // XmlWriter.Create with a path replaces any existing file, so the file always
                // holds exactly the current configuration.
                using (XmlWriter writer = XmlWriter.Create(path, settings))
                {
                    this.WriteXml(writer);
                }
                m_log.Write(Log.ERROR, "WriteSettings has been succeeded.", "MMServerConfiguration::WriteSettings");
            }
            catch
            {
                // Failures are logged and rethrown; since the writer had already opened the file,
                // it may be left incomplete.
                m_log.Write(Log.ERROR, "WriteSettings has been failed.", "MMServerConfiguration::WriteSettings");
                throw;
            }
        }


        ///<summary>
        /// 設定のサーバー送信データを取得
        ///</summary>
        public string GetStringSettings()
        {
            //オプション
            XmlWriterSettings settings = new XmlWriterSettings();
            //インデント付与
            settings.Indent = true;
            settings.IndentChars = "    ";

            //WriteXmlの独自実装
            try
            {
                // Writing into a StringBuilder makes XmlWriter declare utf-16, because the target
                // is a .NET string.
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(strBuilder, settings))
                {
                    this.WriteXml(writer);
                }
                m_log.Write(Log.ERROR, "GetStringSettings has been succeeded.", "MMServerConfiguration::GetStringSettings");
                // The declaration is rewritten textually, so a header ending in
                // encoding="utf-16"?> is sent as encoding="utf-8"?>, while the body text stays
                // unchanged.
                return strBuilder.ToString().Replace("encoding=\"utf-16\"?>", "encoding=\"utf-8\"?>");
            }
            catch
            {
                m_log.Write(Log.ERROR, "GetStringSettings has been failed.", "MMServerConfiguration::GetStringSettings");
                throw;
            }
        }



        private void WriteXml(XmlWriter writer)
        {
            //ルート要素
            writer.WriteStartElement("configuration");

            //名前空間
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // An empty prefix and namespace pair stops XmlSerializer from adding xsi and xsd
            // namespace declarations to each serialized element.
            ns.Add(String.Empty, String.Empty);

            //コンフィグ
            //自身
            XmlSerializer wsSerializer = new XmlSerializer(typeof(MMWatchdogService));
            // Written first, but ReadXml accepts the watchdog and server elements in any order.
            wsSerializer.Serialize(writer, WatchdogService, ns);
            //サーバ
            XmlSerializer tsSerializer = new XmlSerializer(typeof(MMTargetServer));
            // Holding the lock during serialization prevents ServerInfo from changing while it is
            // being enumerated.
            lock (((ICollection)ServerInfo).SyncRoot)
            {
                foreach (var targetServer in ServerInfo.Values)
                {
                    tsSerializer.Serialize(writer, targetServer, ns);
                }
            }

            // Closes the configuration root, so both the saved file and the exported string form a
            // single-root document that ReadSettings can read back.
            writer.WriteEndElement();
        }
    }

    ///<summary>
    /// XMLクラスのMMWatchdogService
    ///</summary>
    [XmlRoot("watchdogService")]
    public class MMWatchdogService
    {
        /// <summary>
        /// サーバー名
        /// </summary>
        [XmlElement("name")]
        public string Name { get; set; }
        /// <summary>
        /// サーバーのIPアドレス
        /// </summary>
        [XmlElement("ipAddress")]
        public string IPAddress { get; set; }
        /// <summary>
        /// サーバーのIPアドレスタイプ
        /// </summary>
        [XmlElement("ipAddressType")]
        public int IPAddressType { get; set; }
        /// <summary>
        /// サーバーのポート番号
        /// </summary>
        [XmlElement("port")]
        public int Port { get; set; }
        /// <summary>
        /// ポーリング間隔
        /// </summary>
        [XmlElement("pollingInterval")]
        public int PollingInterval { get; set; }
        /// <summary>
        /// リモートコントロールを行うかどうか
        /// </summary>
        [XmlElement("control")]
        public int Control { get; set; }


        ///<summary>
        /// MMWatchdogServiceのコンストラクタ
        ///</summary>
        public MMWatchdogService()
        {
            // These defaults are what ReadXml keeps when the file omits a field or gives an
            // out-of-range value for it.
            this.Name = string.Empty;
            this.IPAddress = string.Empty;
            this.IPAddressType = (int)TargetServerIPAddressType.Auto;
            this.Port = 9200;
            this.PollingInterval = 10000;
            this.Control = (int)WatchdogServiceControl.Refuse;
        }
    }

    ///<summary>
    /// XMLクラスのMMTargetServer
    ///</summary>
    [XmlRoot("targetServer")]
    public class MMTargetServer
    {
        /// <summary>
        /// Backing lists; the public properties expose synchronized wrappers around them, created
        /// in the constructor.
        /// </summary>
        private ArrayList m__actionList;
        private ArrayList m__actionResultList;
        /// <summary>
        /// サーバーID
        /// </summary>
        [XmlIgnore]
        public int ServerID { get; set; }
        /// <summary>
        /// サーバー名
        /// </summary>
        [XmlElement("name")]
        public string Name { get; set; }
        /// <summary>
        /// サーバーのIPアドレス
        /// </summary>
        [XmlElement("ipAddress")]
        public string IPAddress { get; set; }
        /// <summary>
        /// サーバーのIPアドレスタイプ
        /// </summary>
        [XmlElement("ipAddressType")]
        public int IPAddressType { get; set; }
        /// <summary>
        /// サーバーのポート番号
        /// </summary>
        [XmlElement("port")]
        public int Port { get; set; }
        /// <summary>
        /// サーバーのタイプ
        /// </summary>
        [XmlElement("type")]
        public TargetServerType Type { get; set; }
        /// <summary>
        /// サーバーのOSタイプ
        /// </summary>
        [XmlElement("os")]
        public TargetServerOSType OSType { get; set; }
        /// <summary>
        /// サーバー再起動待機時間
        /// </summary>
        [XmlElement("rebootWaitingTime")]
        public int RebootWaitingTime { get; set; }
        /// <summary>
        /// 監視情報のリスト
        /// </summary>
        [XmlArray("actionList")]
        [XmlArrayItem(ElementName = "ping", Type = typeof(MMActionPing))]
        [XmlArrayItem(ElementName = "port", Type = typeof(MMActionPort))]
        [XmlArrayItem(ElementName = "web", Type = typeof(MMActionWeb))]
        [XmlArrayItem(ElementName = "database", Type = typeof(MMActionDatabase))]
        [XmlArrayItem(ElementName = "hardware", Type = typeof(MMActionHardware))]
        [XmlArrayItem(ElementName = "eventLog", Type = typeof(MMActionEventLog))]
        [XmlArrayItem(ElementName = "process", Type = typeof(MMActionProcess))]
        [XmlArrayItem(ElementName = "custom", Type = typeof(MMActionCustom))]
        public ArrayList ActionList { get; set; }
        /// <summary>
        /// Actionのチェック結果のコレクション
        /// </summary>
        [XmlIgnore]
        public ArrayList ActionResultList { get; set; }
        /// <summary>
        /// 監視プロセスで代入
        /// </summary>
        [XmlIgnore]
        public int OldPort { get; set; }


        ///<summary>
        /// MMTargetServerのコンストラクタ
        ///</summary>
        public MMTargetServer()
        {
            this.Name = string.Empty;
            this.IPAddressType = (int)TargetServerIPAddressType.Auto;
            // The defaults for Port and RebootWaitingTime equal the fallback values ReadXml uses
            // for invalid file values.
            this.Port = 9201;
            this.RebootWaitingTime = 300000;
            this.m__actionList = new ArrayList();
            // Each single call on the wrapper is locked, but enumeration still needs an explicit
            // lock on SyncRoot, as RemoveAction and ReadXml do.
            this.ActionList = ArrayList.Synchronized(this.m__actionList);
            this.m__actionResultList = new ArrayList();
            this.ActionResultList = ArrayList.Synchronized(this.m__actionResultList);
            // -1 lies outside the valid port range 0..65535, so it can never match an actual port.
            this.OldPort = -1;
        }


        /// <summary>
        /// 監視情報を削除する
        /// </summary>
        public void RemoveAction(string name)
        {
            // Locking SyncRoot prevents other threads from changing the list while it is being
            // enumerated and modified.
            lock (((ICollection)ActionList).SyncRoot)
            {
                foreach (MMAction action in ActionList)
                {
                    // Names are compared case-insensitively via ToUpper: "Ping1" matches "PING1".
                    if (action.Name.ToUpper() == name.ToUpper())
                    {
                        ActionList.Remove(action);
                        // Only the first match is removed, and leaving the loop at once is
                        // required, because continuing to enumerate after Remove would throw
                        // InvalidOperationException.
                        break;
                    }
                }
            }
        }

        ///<summary>
        /// ActionResultを取得する
        ///</summary>
        public ResultGeneral GetActionResult(string actionName)
        {
            lock (((ICollection)ActionResultList).SyncRoot)
            {
                foreach (ResultGeneral rs in ActionResultList)
                {
                    // Case-insensitive like RemoveAction; the first result whose action name
                    // matches is returned.
                    if (rs.ActionName.ToUpper() == actionName.ToUpper())
                    {
                        return rs;
                    }
                }
            }
            // Null means no result has been recorded yet for that action name.
            return null;
        }
    }
}
