/*
 * Holds one monitoring action's settings as XML-serializable properties, leaving Type, ActionID
 * and RecoveryInfoList out of the XML. The constructor sets empty recovery defaults and a
 * synchronized list. AnalyzeThisRecoveryInfo fills that list by splitting RecoveryInformation at
 * '|'. A backslash right before a '|' escapes it, so the pipe stays inside one item.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace ZennoTo.BaseComponents
{
	#region MMAction

	/// <summary>
	/// MMActionクラスです。
	/// </summary>
	public abstract partial class MMAction
	{
		#region Public Properties

		/// <summary>
		/// アクションの種類を取得／設定します。
		/// </summary>
		[XmlIgnore()]
		public ActionType Type { get; set; }

		/// <summary>
		/// アクションのIDを取得／設定します。
		/// </summary>
		[XmlIgnore()]
		public int ActionID { get; set; }

		/// <summary>
		/// アクションの名称を取得／設定します。
		/// </summary>
        [XmlElement("name")]
        public string Name { get; set; }

		/// <summary>
		/// アクションの有効時間を取得／設定します。
		/// </summary>
        [XmlElement("validity")]
        public int Validity { get; set; }

		/// <summary>
		/// アクションのチェック間隔を取得／設定します。
		/// </summary>
        [XmlElement("checkInterval")]
        public int CheckInterval { get; set; }

		/// <summary>
		/// アクションの方向を取得／設定します。
		/// </summary>
        [XmlElement("direction")]
        public ActionDirection Direction { get; set; }

		/// <summary>
		/// リカバリーの名称を取得／設定します。
		/// </summary>
        [XmlElement("recovery")]
        public string Recovery { get; set; }

		/// <summary>
		/// リカバリーの種類を取得／設定します。
		/// </summary>
        [XmlElement("recoveryType")]
        public RecoveryType RecoveryType { get; set; }

		/// <summary>
		/// リカバリーに関連する情報を取得／設定します。
		/// </summary>
        [XmlElement("recoveryInformation")]
        public string RecoveryInformation { get; set; }

        /// <summary>
        /// Set by the constructor to a synchronized wrapper over m__recoveryInfoList. Each single
        /// call on it is locked, but a whole parse is not atomic for other readers.
        /// </summary>
        [XmlIgnore()]
        public ArrayList RecoveryInfoList { get; set; }

		/// <summary>
		/// 最終更新日時を取得／設定します。
		/// </summary>
        [XmlElement("lastUpdate")]
        public DateTime LastUpdate { get; set; }

		#endregion
		#region Private Member Variable

        /// <summary>
        /// Backing list behind RecoveryInfoList; the code here reads and writes its items only
        /// through that wrapper.
        /// </summary>
        ArrayList m__recoveryInfoList;

		#endregion
		#region Constructor

		/// <summary>
		/// MMActionのコンストラクタです。
		/// </summary>
		public MMAction()
		{
			this.m__recoveryInfoList = new ArrayList();
			this.RecoveryInfoList = ArrayList.Synchronized(this.m__recoveryInfoList);
			this.Recovery = string.Empty;
			this.RecoveryType = RecoveryType.None;
			this.RecoveryInformation = string.Empty;
		}

		#endregion
		#region Public Method

        public void AnalyzeThisRecoveryInfo()
        {
            // An empty or null string returns before Clear, so the list keeps whatever the
            // previous parse put in it.
            if (string.IsNullOrEmpty(RecoveryInformation))
            {
                return;
            }
            RecoveryInfoList.Clear();

            // partial collects escaped pieces, each ending in a restored '|', until an unescaped
            // piece closes the item.
            int pos = 0;
            string partial = string.Empty;
            // The bound is <= so a trailing '|' moves pos to Length, where IndexOf returns -1 and
            // the tail branch ends the loop.
            while (pos <= RecoveryInformation.Length)
            {
                int newPos = RecoveryInformation.IndexOf('|', pos);
                if (newPos != -1)
                {
                    // Example: "a|b\|c|d" gives "a", then "b\" stored as "b|" in partial, then "c"
                    // which yields "b|c", then the tail "d", so the list is a, b|c, d.
                    string tmpInfo = (RecoveryInformation.Substring(pos, newPos - pos));
                    if (!string.IsNullOrEmpty(tmpInfo) &&
                        string.Compare(tmpInfo.Substring(tmpInfo.Length - 1, 1), @"\") == 0)
                    {
                        tmpInfo = tmpInfo.Remove(tmpInfo.Length - 1);
                        partial += tmpInfo;
                        partial += "|";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(partial))
                        {
                            RecoveryInfoList.Add(partial + tmpInfo);
                            partial = string.Empty;
                        }
                        else
                        {
                            // An empty piece between two pipes is still added, so "a||b" yields a,
                            // an empty string, and b.
                            RecoveryInfoList.Add(tmpInfo);
                        }
                    }
                    pos = newPos + 1;
                }
                else
                {
                    // No pipe remains, so this is the last piece. It is added when non-empty or
                    // when it completes an escaped item, and an empty tail after a final '|' is
                    // dropped.
                    string tmpInfo = RecoveryInformation.Substring(pos, RecoveryInformation.Length - pos);
                    if (tmpInfo.IndexOf("\\|") != -1)
                    {
                        tmpInfo = tmpInfo.Replace("\\|", "|");
                    }
                    if (!string.IsNullOrEmpty(partial))
                    {
                        RecoveryInfoList.Add(partial + tmpInfo);
                        break;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(tmpInfo))
                        {
                            RecoveryInfoList.Add(tmpInfo);
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

		#endregion
	}
	#endregion
}
