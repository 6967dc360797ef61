/*
 * Defines the shared enumerations for the monitoring components: notifier kinds and sources,
 * recovery kinds, target server and OS kinds, check kinds, check outcomes, direction and on/off
 * flags. Result files store ActionResultType values by member name, so renaming a member breaks
 * reading files written earlier.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ZennoTo.Interop;

namespace ZennoTo.BaseComponents {
	[Flags]
	public enum NotifierSource {
		WatchdogService,
		MonitoringManager,
		Other
	}

	/// <summary>
	/// Members have explicit numbers, so values stored as integers keep their meaning if members
	/// are reordered.
	/// </summary>
	public enum NotifierType {
		None = 0,
		Mail = 1,
		Balloon = 2,
		Popup = 3,
		Print = 4,
		File = 5,
		Custom = 6
	}

	public enum RecoveryType {
		None = 0,
		Reboot = 1,
		ProcessStart = 2,
		ServiceRestart = 3,
		SQLServerMirroringFailover = 4,
		Custom = 5
	}

	public enum TargetServerOSType {
		Windows,
		Linux,
		Other
	}

	public enum TargetServerType {
		None = 0,
		Web = 1,
		Database = 2,
		WebDatabase = 3,
		SQLServerMirroring = 4
	}

	public enum ActionType {
		Unknown = 0,
		Ping = 1,
		Port = 2,
		Web = 3,
		Database = 4,
		Hardware = 5,
		EventLog = 6,
		Syslog = 7,
		Process = 8,
		Custom = 9
	}

	public enum ActionResultType {
		None = 0,
		Success = 1,
		Failure = 2,
		CompleteFailure = 3,
		NotificationOnly = 4,
		Recovery = 5,
		RecoveryFailure = 6,
		RecoveryCompletion = 7,
		ServerNoResponse = 8
	}

	public enum ActionDirection {
		Active,
		Passive,
		Other
	}

	public enum FlagType {
		Disable = 0,
		Enable = 1
	}

	public enum NotifierLevel {
		Error = 1,
		Notify = 2
	}

	/// <summary>
	/// Error, Info and LV_INFO all have value 1, so they compare equal and cannot be told apart
	/// once stored as a number.
	/// </summary>
	public enum LogLevel {
		Error = 1,
		Info = 1,
		LV_INFO = 1,
		LV_DEBUG = 3
	}

	public enum ActionValidity {
		Valid = 1
	}

	public enum DatabaseConnectionOnly {
		OnlyConnection = 1
	}

	public enum EventLogExist {
		None = 0,
		Exist = 1
	}

	public enum TargetServerIPAddressType {
		Auto = 0,
		IPv6 = 1
	}

	public enum WatchdogServiceControl {
		Refuse = 0,
		UnControlled = 1
	}
}
