/*
 * Defines the JSON shapes for exception reporting, plus a holder that pairs a stored ExceptionLog
 * with a path. Each dto class round-trips itself through a default Newtonsoft.Json serializer:
 * GetJson writes every public member under its own name, and GetFromJson reads one back.
 * GetFromJson throws ArgumentNullException when given a null string, because StringReader rejects
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using IxneVia.Client.CommonUtils.Logging;
using System.IO;

namespace IxneVia.Client.CrashHandler
{
    /// <summary>
    /// Carries the same report fields as ExceptionLog but not its send-tracking state. Here
    /// ExceptionDate is a long rather than a DateTime, and UserName differs in casing from
    /// ExceptionLog.Username, so the JSON keys written by the two types do not match exactly.
    /// </summary>
    public class dtoLogExceptionRequest
    {
        public string ExceptionHash { get; set; }
        public string Version { get; set; }
        public string SubSystem { get; set; }
        public string Preview { get; set; }
        public string MessageAndStack { get; set; }
        public string UserName { get; set; }
        public bool IsUnique { get; set; }
        public Dictionary<string, string> CustomValues { get; set; }
        public long ExceptionDate { get; set; }

        public string GetJson()
        {
            JsonSerializer serializer = new JsonSerializer();

            using (TextWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, this);
                return textWriter.ToString();
            }
        }

        public static dtoLogExceptionRequest GetFromJson(string json)
        {
            JsonSerializer serializer = new JsonSerializer();

            using (JsonReader reader = new JsonTextReader(new StringReader(json)))
            {
                dtoLogExceptionRequest retVal = (dtoLogExceptionRequest)serializer.Deserialize(reader, typeof(dtoLogExceptionRequest));
                return retVal;
            }
        }
    }

    /// <summary>
    /// Uses public fields rather than properties, and the default serializer still includes them.
    /// When the JSON omits a member, SendLogs stays false, SendUrl stays null and LogExceptionId
    /// stays null rather than 0.
    /// </summary>
    public class dtoLogExceptionsResponse
    {
        public bool SendLogs;
        public string SendUrl;
        public int? LogExceptionId;

        public string GetJson()
        {
            JsonSerializer serializer = new JsonSerializer();

            using (TextWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, this);
                return textWriter.ToString();
            }
        }

        public static dtoLogExceptionsResponse GetFromJson(string json)
        {
            JsonSerializer serializer = new JsonSerializer();

            using (JsonReader reader = new JsonTextReader(new StringReader(json)))
            {
                dtoLogExceptionsResponse retVal = (dtoLogExceptionsResponse)serializer.Deserialize(reader, typeof(dtoLogExceptionsResponse));
                return retVal;
            }
        }
    }

    public class dtoLogFilesResponse
    {
        /// <summary>
        /// Stays 0 when the JSON has no CooldownInSec member.
        /// </summary>
        public int CooldownInSec;

        public string GetJson()
        {
            JsonSerializer serializer = new JsonSerializer();

            using (TextWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, this);
                return textWriter.ToString();
            }
        }

        public static dtoLogFilesResponse GetFromJson(string json)
        {
            JsonSerializer serializer = new JsonSerializer();

            using (JsonReader reader = new JsonTextReader(new StringReader(json)))
            {
                dtoLogFilesResponse retVal = (dtoLogFilesResponse)serializer.Deserialize(reader, typeof(dtoLogFilesResponse));
                return retVal;
            }
        }
    }

    /// <summary>
    /// Has no JSON methods of its own; it only pairs an ExceptionLog with a Path string.
    /// </summary>
    public class ExceptionInfo
    {
        public ExceptionLog ExceptionLog { get; set; }
        public string Path { get; set; }
    }
}
