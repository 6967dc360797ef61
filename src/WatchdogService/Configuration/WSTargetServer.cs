using System;
using System.Collections;
using System.Threading;
using ZennoTo.BaseComponents;
using ElneBex;

namespace ZennoTo.WatchdogService.Configuration
{
    /// <summary>
    /// 監視対象となるサーバーを表す TargetServer クラス (WS 用)
    /// </summary>
    public class WSTargetServer
    {
        /// <summary>
        /// サーバーヘルスチェックオブジェクト (成功失敗を記されている)で flag
        /// </summary>
        private ManualResetEvent m_eventServerFault;
        /// <summary>
        /// サーバー再起動中を表示オブジェクト
        /// </summary>
        private ManualResetEvent m_eventRebootWaitingCompletion;

        /// <summary>
        /// ログオブジェクト
        /// </summary>
        private Log m_log;

        /// <summary>
        /// WSAction を含む ArrayList (WSAction 削除時にロックさせるためのオブジェクト)
        /// </summary>
        private ArrayList m__actionList;

        /// <summary>
        /// 書き込みは完全ロック、読み込みに対してはスレッドセーフな WSAction を含む ArrayList
        /// </summary>
        private ArrayList m_actionList;

        #region Property

        /// <summary>
        /// TargetServer の名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// TargetServer の IP アドレス
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// TargetServer の IP アドレスタイプ
        /// </summary>
        public int IPAddressType { get; set; }

        /// <summary>
        /// TargetServer のポート番号
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// TargetServer の種別
        /// </summary>
        public TargetServerType Type { get; set; }

        /// <summary>
        /// TargetServer の OS 種別
        /// </summary>
        public TargetServerOSType OSType { get; set; }

        /// <summary>
        /// TargetServer の再起動後待機時間
        /// </summary>
        public int RebootWaitingTime { get; set; }
        #endregion

        /// <summary>
        /// WSTargetServer クラスのコンストラクタ
        /// </summary>
        /// <param name="server">MMTargetServer オブジェクト</param>
        /// <param name="eventServerFault">サーバーヘルスチェックオブジェクト (成功失敗を記されている)で flag</param>
        /// <param name="eventRebootWaitingCompletion">サーバー再起動中を表示オブジェクト</param>
        /// <param name="log">ログオブジェクト</param>
        public WSTargetServer(ZennoTo.MonitoringManager.Configuration.MMTargetServer server, ManualResetEvent eventServerFault, ManualResetEvent eventRebootWaitingCompletion, ref Log log)
        {
            this.Name = server.Name;
            this.IPAddress = server.IPAddress;
            this.IPAddressType = server.IPAddressType;
            this.Port = server.Port;
            this.Type = server.Type;
            this.OSType = server.OSType;
            this.RebootWaitingTime = server.RebootWaitingTime;

            this.m_eventServerFault = eventServerFault;
            this.m_eventRebootWaitingCompletion = eventRebootWaitingCompletion;
            this.m_log = log;

            ///ここでログを使用して、TargetServer オブジェクトがインスタンス化されました、ことを書き出す
            this.m_log.Write(Log.ERROR,
                string.Format("{0} (TargetServer Object) : TargetServer is instantiated. : IPAddress={1}, Port={2}, Type={3}, OSType={4}, RebootWaitingTime={5}ms",
                    this.Name, 
                    this.IPAddress, 
                    this.Port, 
                    this.Type.ToString(),
                    this.OSType.ToString(),
                    this.RebootWaitingTime.ToString()), 
                "WSTargetServer::WSTargetServer");

            // WSAction オブジェクト ArrayList のインスタンス化
            this.m__actionList = new ArrayList();
            this.m_actionList = ArrayList.Synchronized(this.m__actionList);
        }

        /// <summary>
        /// Action オブジェクトを TargetServer に追加する
        /// </summary>
        /// <param name="action">追加対象の Action オブジェクト</param>
        /// <returns>同じ名前のアクションが重複していない場合は true, 重複している場合は false</returns>
        public bool AddAction(WSAction action)
        {
            //同じ Action 名が既に TargetServer に設定されていないかチェック
            lock (this.m_actionList.SyncRoot)
            {
                foreach (WSAction ac in this.m_actionList)
                {
                    if (ac.Name.ToUpper() == action.Name.ToUpper())
                    {
                        ///ログを使用して、アクションが TargetServer に存在していて重複するのでアクションは追加されませんでした、ことを書き出す
                        this.m_log.Write(Log.INFORM,
                            string.Format("{0} (TargetServer Object) : Action cannot be added because it already belongs to TargetServer. : {1}",
                                this.Name, 
                                action.Name), 
                            "WSTargetServer::AddAction");

                        return false;
                    }
                }
            }

            this.m_actionList.Add(action);

            ///ログを使用して、TargetServer にアクションが追加されました、ことを書き出す
            this.m_log.Write(Log.ERROR,
                string.Format("{0} (TargetServer Object) : TargetServer adds an action. : {1}",
                    this.Name, 
                    action.Name), 
                "WSTargetServer::AddAction");

            //アクションの追加のみを行い、アクションの開始はしない
            return true;
        }

        /// <summary>
        /// Action オブジェクトを TargetServer から削除する
        /// </summary>
        /// <param name="name">削除目的の Action オブジェクトの Name プロパティ</param>
        /// <returns>与えられた名称と一致する Action オブジェクトが存在した場合は true, 存在しない場合は false</returns>
        public bool RemoveAction(string name)
        {
            lock (this.m_actionList.SyncRoot)
            {
                //同じ Action 名が TargetServer に設定されていないかチェック
                foreach (WSAction ac in this.m_actionList)
                {
                    if (ac.Name.ToUpper() == name.ToUpper())
                    {
                        //アクションが走っている可能性があるので、まず最初にアクションを強制的に終了させます
                        //TargetServer からアクションを外してしまったら、もう終了させられないので、、、
                        ac.Stop();
                        this.m_actionList.Remove(ac);

                        ///ログを使用して、TargetServer のアクションが削除されました、ことを書き出す
                        this.m_log.Write(Log.ERROR,
                            string.Format("{0} (TargetServer Object) : TargetServer removes an action. : {1}",
                                this.Name, 
                                name), 
                            "WSTargetServer::RemoveAction");
                        return true;
                    }
                }
            }
            ///ログを使用して、アクションが TargetServer に存在しないので、アクションは削除されませんでした、ことを書き出す
            this.m_log.Write(Log.INFORM,
                string.Format("{0} (TargetServer Object) : Action cannot be removed because it does not belong to TargetServer. : {1}",
                    this.Name, 
                    name), 
                "WSTargetServer::RemoveAction");
            return false;
        }

        /// <summary>
        /// TargetServer に所属するすべてのアクションを削除する
        /// </summary>
        public void ClearAllActions()
        {
            lock (this.m_actionList.SyncRoot)
            {
                foreach (WSAction ac in this.m_actionList)
                {
                    //動作中のアクションを強制的に終了させます
                    ac.Stop();
                }
            }
            this.m_actionList.Clear();
            System.GC.Collect();

            //ログを記します
            this.m_log.Write(Log.ERROR,
                string.Format("{0} (TargetServer Object) : All actions are cleared.", this.Name), "WSTargetServer::ClearAllActions");
        }

        /// <summary>
        /// TargetServer に所属するすべてのアクションを返す
        /// </summary>
        /// <returns>TargetServer に所属するすべてのアクションを含む WSAction の配列</returns>
        public WSAction[] GetAllActions()
        {
            return (WSAction[])this.m_actionList.ToArray(typeof(WSAction));
        }

        /// <summary>
        /// TargetServer に所属するすべてのアクションを開始する
        /// </summary>
        public void StartChecked()
        {
            //サーバー障害・再起動待機完了のイベントをリセットする
            m_eventServerFault.Reset();
            m_eventRebootWaitingCompletion.Reset();

            lock (this.m_actionList.SyncRoot)
            {
                foreach (WSAction ac in this.m_actionList)
                {
                    ///ログを使用して、TargetServer でアクションが開始されました、ことを書き出す
                    this.m_log.Write(Log.ERROR,
                        string.Format("{0} (TargetServer Object) : TargetServer starts an action. : {1}",
                            this.Name, 
                            ac.Name), 
                        "WSTargetServer::StartChecked");

                    ac.Start(m_eventServerFault);
                }
            }
        }

        /// <summary>
        /// TargetServer に所属するすべてのアクションを強制的に終了する
        /// </summary>
        public void StopChecked()
        {
            lock (this.m_actionList.SyncRoot)
            {
                foreach (WSAction ac in this.m_actionList)
                {
                    ac.Stop();
                }
            }
        }
    }
}
