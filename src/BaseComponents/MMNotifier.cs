/*
 * Abstract base for Monitoring Manager notifier settings; Name, Source and Type are XmlIgnore, so
 * XML serialization neither writes nor reads them.
 */
using System;
using System.Xml.Serialization;

namespace ZennoTo.BaseComponents
{
    /// <summary>
    /// Monitoring Managerのマスタ基本Notifierクラス
    /// </summary>
    public abstract class MMNotifier
    {
        #region プロパティ
        [XmlIgnore]
        public string Name { get; set; }

        [XmlIgnore]
        public NotifierSource Source { get; set; }

        [XmlIgnore]
        public NotifierType Type { get; set; }
        #endregion
    }
}
