/*
 * Holds one recorded exception along with its send-tracking state, and converts it to and from
 * JSON with a default Newtonsoft.Json serializer, so every public property, including the nullable
 * LastSendAttempt, is written under its own name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace IxneVia.Client.CommonUtils.Logging
{
	public class ExceptionLog
	{
		public string ExceptionHash { get; set; }
		public DateTime ExceptionDate { get; set; }
		public string Version { get; set; }
		public string SubSystem { get; set; }
		public string Preview { get; set; }
		public string Username { get; set; }
		public string MessageAndStack { get; set; }
		public bool IsUnique { get; set; }
		public Dictionary<string, string> CustomValues { get; set; }
		public int FailedCount { get; set; }
		public eExceptionLogStatus Status { get; set; }

		public DateTime? LastSendAttempt { get; set; }

		/// <summary>
		/// Deserialization runs this constructor first and then overwrites only the properties
		/// present in the JSON, so a record that lacks FailedCount, Status or ExceptionDate keeps
		/// 0, Created and the local time at which it was loaded.
		/// </summary>
		public ExceptionLog()
		{
			FailedCount = 0;
			Status = eExceptionLogStatus.Created;
			ExceptionDate = DateTime.Now;
		}

		public string GetJson()
		{
			JsonSerializer serializer = new JsonSerializer();

			using (TextWriter textWriter = new StringWriter())
			{
				serializer.Serialize(textWriter, this);
				return textWriter.ToString();
			}
		}

		public static ExceptionLog GetFromJson(string json)
		{
			JsonSerializer serializer = new JsonSerializer();

			using (JsonReader reader = new JsonTextReader(new StringReader(json)))
			{
				ExceptionLog retVal = (ExceptionLog)serializer.Deserialize(reader, typeof(ExceptionLog));
				return retVal;
			}
		}
	}
}
