/*
 * Holds the general notification switches and level, stored in the notifierSetting element of the
 * notifier configuration file.
 */
namespace ZennoTo.MonitoringManager.Configuration
{
    #region ヘッダ部

    using System.Xml.Serialization;

    #endregion

    /// <summary>
    /// Watchdog Service の状態を通知する Monitoring Manager の通知に関する設定を保持するクラスです。
    /// </summary>
    [XmlRoot("notifierSetting")]
    public class MMNotifierSetting
    {
        /// <summary>
        /// メール通知の利用設定を取得または設定します。
        /// </summary>
        [XmlElement("mailEnabled")]
        public int MailEnabled { get; set; }

        /// <summary>
        /// バルーン通知の利用設定を取得または設定します。
        /// </summary>
        [XmlElement("balloonEnabled")]
        public int BalloonEnabled { get; set; }

        /// <summary>
        /// ポップアップ通知の利用設定を取得または設定します。
        /// </summary>
        [XmlElement("popupEnabled")]
        public int PopupEnabled { get; set; }

        /// <summary>
        /// 通知レベルを取得または設定します。
        /// </summary>
        [XmlElement("level")]
        public int Level { get; set; }

        /// <summary>
        /// 新しいインスタンスを構築します。
        /// </summary>
        public MMNotifierSetting()
        {
            // Every field defaults to 0. That is also the value the configuration reader
            // substitutes for an out-of-range level.
            this.MailEnabled = 0;
            this.BalloonEnabled = 0;
            this.PopupEnabled = 0;
            this.Level = 0;
        }
    }
}
