/*
 * Saves and loads the outcome of one monitoring check as XML in a shared results folder.
 * WriteResult stores a ResultGeneral as "<server>_<action>.result", and ReadResult parses such a
 * file and restores the server and action names from its file name, since those properties are
 * excluded from the XML. A server or action name containing an underscore therefore does not read
 * back.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;

namespace ZennoTo.Interop {
	public class ActionResult {
		public string FolderPath { get; set; }

		public ActionResult() {
			// Defaults to a fixed subfolder of the machine-wide application data folder; set it
			// before writing to use another.
			this.FolderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Obtelio\\ZennoTo\\result");
		}

		/// <summary>
		/// Read Result file
		/// </summary>
		/// <param name="filePath">Result folder path</param>
		/// <returns>ResultGeneral</returns>
		public ResultGeneral ReadResult(string filePath) {
			if (!File.Exists(filePath)) return null;
			string ServerName = "", ActionName="";
			this.GetServerNameAndActionName(filePath, out ServerName, out ActionName);

			XmlReaderSettings xrsettings = new XmlReaderSettings();
			xrsettings.ConformanceLevel = ConformanceLevel.Document;
			
			try {
				ResultGeneral result = null;
				using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
				using (XmlReader reader = XmlReader.Create(fs, xrsettings)) {
					XmlSerializer serializer = new XmlSerializer(typeof(ResultGeneral));
					while (reader.Read()) {
						// Matches the element name case-insensitively and keeps only the last
						// result element found in the file.
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName.ToUpper() == "result".ToUpper()) {
							result = serializer.Deserialize(reader) as ResultGeneral;
						}
					}
					reader.Close();
					fs.Close();
				}
				// For example, web01_Ping.result gives server web01 and action Ping.
				if (result != null) {
					result.ServerName = ServerName;
					result.ActionName = ActionName;
				}
				return result;
			} catch { throw; }
		}

		private void GetServerNameAndActionName(string filePath, out string serverName, out string actionName) {
			string actionFileName = Path.GetFileNameWithoutExtension(filePath);
			char[] separators = "_".ToCharArray();
			string[] actionFileNameParts = actionFileName.Split(separators);
			// Exactly two parts are required: db_main_Ping splits into three, so both names become
			// Unknown, as does a name with no underscore.
			if (actionFileNameParts.Length == 2) {
				serverName = actionFileNameParts[0];
				actionName = actionFileNameParts[1];
			} else {
				serverName = "Unknown";
				actionName = "Unknown";
			}
		}

		/// <summary>
		/// Write Result file
		/// </summary>
		/// <param name="result">ResultGeneral</param>
		public void WriteResult(ResultGeneral result) {
			string actionFilePath = Path.Combine(this.FolderPath, string.Format("{0}_{1}.result", result.ServerName, result.ActionName));
			if (!Directory.Exists(this.FolderPath)) Directory.CreateDirectory(this.FolderPath);
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = ("    ");

			try {
				// Creates the file or overwrites an existing one, so each server and action pair
				// keeps only its latest result.
				using (XmlWriter writer = XmlWriter.Create(actionFilePath, settings)) {
					XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
					// Mapping the empty prefix to the empty namespace keeps the xmlns:xsi and
					// xmlns:xsd declarations off the root element.
					ns.Add("", "");
					XmlSerializer serializer = new XmlSerializer(typeof(ResultGeneral));
					serializer.Serialize(writer, result, ns);
				}
			} catch { throw; }
		}
	}

	[XmlRoot("result")]
	public class ResultGeneral {
		[XmlIgnore]
		public string ServerName { get; set; }
		[XmlIgnore]
		public string ActionName { get; set; }
		[XmlIgnore]
		public ActionType ActionType { get; set; }
		[XmlIgnore]
		public ActionDirection ActionDirection { get; set; }
		[XmlElement("notifier")]
		public int Notifier { get; set; }
		[XmlElement("response")]
		public ActionResultType Response { get; set; }
		[XmlElement("responseTime")]
		public long ResponseTime { get; set; }
		[XmlElement("information")]
		public string Information { get; set; }
		[XmlElement("lastUpdate")]
		public DateTime LastUpdate { get; set; }
	}
}
