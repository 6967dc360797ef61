/*
 * Holds the settings for one port check: the port number and the number of consecutive failures
 * treated as an error. The constructor sets defaults that remain when the XML omits an element.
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
    /// 監視対象のサーバのポートの状態確認を管理・処理するためのクラスです。
    /// <para>
    /// 継承関係 : MMAction &lt; - MMActionPort
    /// </para>
    /// </summary>
    public class MMActionPort : MMAction
    {
        /// <summary>
        /// ウォッチドッグエラーとする失敗数を取得または設定します。
        /// </summary>
        [XmlElement("thresholdCount")]
        public int ThresholdCount { get; set; }

        /// <summary>
        /// ポート番号を取得または設定します。
        /// </summary>
        [XmlElement("portNumber")]
        public int PortNumber { get; set; }

        /// <summary>
        /// 新しいインスタンスを構築します。
        /// </summary>
        public MMActionPort()
        {
            this.Type = ActionType.Port; // 監視の種類

            this.Validity = 1; // 監視設定の有効
            this.CheckInterval = 60000; // 監視間隔 (ミリ秒)
            // Unlike the database check, the direction defaults to Active here.
            this.Direction = ActionDirection.Active;
            this.ThresholdCount = 3; // ウォッチドッグエラーとする失敗数
        }
    }
}
