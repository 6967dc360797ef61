namespace ZennoTo.WatchdogService.Recoveries
{
    #region ヘッダ部

    using System;
    using System.Xml;
    using System.Xml.Serialization;

    using ElneBex;

    using ZennoTo.BaseComponents;

    #endregion

    /// <summary>
    /// Recovery の引継ぎで使用するクラスです。
    /// </summary>
    [XmlRoot("recoveryHandover")]
    public class RecoveryHandoverGeneral
    {
        /// <summary>
        /// Recovery 名を取得または設定します。
        /// </summary>
        [XmlElement("recoveryName")]
        public string RecoveryName { get; set; }

        /// <summary>
        /// サーバ名を取得または設定します。
        /// </summary>
        [XmlElement("serverName")]
        public string ServerName { get; set; }

        /// <summary>
        /// Action名を取得または設定します。
        /// </summary>
        [XmlElement("actionName")]
        public string ActionName { get; set; }

        /// <summary>
        /// Actionの種類を取得または設定します。
        /// </summary>
        [XmlElement("actionType")]
        public ActionType ActionType { get; set; }

        /// <summary>
        /// Actionの方向を取得または設定します。
        /// </summary>
        [XmlElement("actionDirection")]
        public ActionDirection ActionDirection { get; set; }

        /// <summary>
        /// 最終更新日時を取得または設定します。
        /// </summary>
        [XmlElement("lastUpdate")]
        public DateTime LastUpdate { get; set; }
    }
}
