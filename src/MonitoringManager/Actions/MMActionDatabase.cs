/*
 * Holds the settings for one database check as XML-serializable properties. These cover the data
 * source name, user, password and table, whether only the connection is tested, the connection and
 * command timeouts in seconds, and how many failures in a row count as an error. The constructor
 * fills in defaults, which remain for any element the XML omits.
 */
namespace ZennoTo.MonitoringManager.Actions
{
    #region ヘッダ部

    using System;
    using System.Xml;
    using System.Xml.Serialization;

    using ZennoTo.BaseComponents;

    #endregion

    /// <summary>
    /// 監視対象のデータベースについての機能を管理・処理するためのクラスです。
    /// <para>
    /// 継承関係 : MMAction &lt; - MMActionDatabase
    /// </para>
    /// </summary>
    public class MMActionDatabase : MMAction
    {
        /// <summary>
        /// ウォッチドッグエラーとする失敗数を取得または設定します。
        /// </summary>
        [XmlElement("thresholdCount")]
        public int ThresholdCount { get; set; }

        /// <summary>
        /// DSNを取得または設定します。
        /// </summary>
        [XmlElement("dsn")]
        public string DSN { get; set; }

        /// <summary>
        /// ユーザ名を取得または設定します。
        /// </summary>
        [XmlElement("user")]
        public string User { get; set; }

        /// <summary>
        /// パスワードを取得または設定します。
        /// </summary>
        [XmlElement("password")]
        public string Password { get; set; }

        /// <summary>
        /// 接続確認のみを行うかを取得または設定します。
        /// </summary>
        [XmlElement("connectionOnly")]
        public int ConnectionOnly { get; set; }

        /// <summary>
        /// テーブル名を取得または設定します。
        /// </summary>
        [XmlElement("table")]
        public string Table { get; set; }

        /// <summary>
        /// データベースへの接続タイムアウト （秒） を取得または設定します。
        /// </summary>
        [XmlElement("connectionTimeout")]
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// データベースへの SQL 実行タイムアウト （秒） を取得または設定します。
        /// </summary>
        [XmlElement("commandTimeout")]
        public int CommandTimeout { get; set; }

        /// <summary>
        /// 新しいインスタンスを構築します。
        /// </summary>
        public MMActionDatabase()
        {
            // The type is set here, so every instance deserialized as this class reports itself as
            // a database check. The direction is left to whatever the base class sets, unlike the
            // port check.
            this.Type = ActionType.Database; // 監視の種類

            this.Validity = 1; // 監視設定の有効
            this.CheckInterval = 60000; // 監視間隔 (ミリ秒)
            this.ThresholdCount = 3; // ウォッチドッグエラーとする失敗数

            // ConnectionOnly is an int flag rather than a bool and defaults to 0. The timeouts
            // default to 15 seconds to connect and 30 seconds per command.
            this.ConnectionOnly = 0;
            this.ConnectionTimeout = 15;
            this.CommandTimeout = 30;
        }
    }
}
