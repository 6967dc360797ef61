/*
 * Holds the XML-serialized settings of an event-log monitoring action. It covers which event
 * levels and which logs to watch as 1/0 flags, database connection settings with two timeouts, an
 * initial time span and recovery trigger text. The constructor runs before XmlSerializer fills in
 * the elements, so any element missing from the XML keeps the default set here.
 */
using System;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions
{
	/// <summary>
	/// MMActionEventLog - 特定のイベントログをキー情報もしくは時間経過で監視し通知する
	/// </summary>
	public class MMActionEventLog : MMAction
	{

		[XmlElement("eventError")]
		public int EventError
		{
			get;
			set;
		}

		[XmlElement("eventWarning")]
		public int EventWarning
		{
			get;
			set;
		}

		[XmlElement("eventInformation")]
		public int EventInformation
		{
			get;
			set;
		}

		[XmlElement("logApplication")]
		public int LogApplication
		{
			get;
			set;
		}

		[XmlElement("logSecurity")]
		public int LogSecurity
		{
			get;
			set;
		}

		[XmlElement("logSystem")]
		public int LogSystem
		{
			get;
			set;
		}

		[XmlElement("dsn")]
		public string DSN
		{
			get;
			set;
		}

		[XmlElement("user")]
		public string User
		{
			get;
			set;
		}

		[XmlElement("password")]
		public string Password
		{
			get;
			set;
		}

		[XmlElement("connectionTimeout")]
		public int ConnectionTimeout
		{
			get;
			set;
		}

		[XmlElement("commandTimeout")]
		public int CommandTimeout
		{
			get;
			set;
		}

		[XmlElement("initialTimeSpan")]
		public int InitialTimeSpan
		{
			get;
			set;
		}

		[XmlElement("recoveryTriggerInformation")]
		public string RecoveryTriggerInformation
		{
			get;
			set;
		}

		/// <summary>
		/// By default error and warning events are watched but information events are not, all
		/// three logs are on, and the action is Passive with no initial time span.
		/// </summary>
		public MMActionEventLog()
		{
			Type = ActionType.EventLog;
			Validity = 1;
			CheckInterval = 600000;	//60000 * 10 (10 Min.)
			Direction = ActionDirection.Passive;

			EventError = 1;
			EventWarning = 1;
			EventInformation = 0;

			LogApplication = 1;
			LogSecurity = 1;
			LogSystem = 1;

			ConnectionTimeout = 15;
			CommandTimeout = 30;

			InitialTimeSpan = 0;
		}
	}
}
