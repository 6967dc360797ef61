/*
 * Carries one decrypted protocol record: version, data type, action or recovery type, and a value
 * list whose public InfoList is a synchronized wrapper over the private list.
 */
using System.Collections;
using ZennoTo.BaseComponents;

namespace ZennoTo.WatchdogService.DataTransfer
{
	public class ProtocolData
	{
		public enum DataTypes
		{
			MMAction = 0,
			MMRecovery = 1,
			PassiveServerConfig = 2
		}
		
		public string Version;
		public int DataType;
		public ActionType ActionType;
		public RecoveryType RecoveryType;
		public int DataBrief;
		private ArrayList m__infoList;
		public ArrayList InfoList;
		
		public ProtocolData()
		{
			m__infoList = new ArrayList();
			InfoList = ArrayList.Synchronized(m__infoList);
		}
	}
}
