/*
 * Uploads crash records that sit in per-crash folders to a report server, then exits. Main sorts
 * the records that getAllExceptions reads by status and failure count, deletes the stale ones, and
 * hands at most ten of the newest enriched records to ProccessCrashLogs. For each record,
 * ProccessCrashLogs writes the status Sending to disk, posts the record through SendExceptionLog
 * and deletes its folder if the post works. A per-version list of hashes already sent is kept as
 * JSON and decides the IsUnique flag sent with each record. The ShouldSaveLogs flag comes from the
 * registry before anything is deleted; when set, DeleteLogException moves folders into a saved
 * folder instead of removing them. The first failed send records the attempt, reports the
 * handler's own error and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Logging;
using Logger = log4net.ILog;

namespace IxneVia.Client.CrashHandler
{
    internal static class Program
    {
        /// <summary>
        /// Caps how many enriched records one run sends. Main deletes any eligible records beyond
        /// this count, so they are never retried.
        /// </summary>
        private const int k_MaxExceptionsToSendInARow = 10;
        /// <summary>
        /// Seconds to wait after a send when the server gave no cooldown of its own.
        /// SendExceptionLog returns this value on every path except a successful log-file report.
        /// </summary>
        private const int k_DefaultCooldownInSec = 10;
        private const string k_LogExceptionsUrl = "http://log.crashreports.example/Exceptions/v2/LogException";
        /// <summary>
        /// The {0} placeholder takes the LogExceptionId that the exception post returns.
        /// </summary>
        private const string k_LogFilesUrl = "http://log.crashreports.example/Exceptions/v2/LogFiles?LogExceptionId={0}";
        private const string k_LogPingCheckUrl = "http://log.crashreports.example/Misc/Ping";

        /// <summary>
        /// Placeholders in order: version, counter name, value, user name. They are filled by
        /// String.Format without URL encoding; only the Extra part added later is encoded.
        /// </summary>
        private const string k_AnalyticsUrl =
            "http://analytics.crashreports.example/analytics/Counter?CurrentVersion={0}&PartnerID=0&Name={1}&Value={2}&UserName={3}";

        private static readonly Logger mLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set only by CheckRegistryIfShouldSaveLogs. Left false when the registry key or value is
        /// missing or unreadable.
        /// </summary>
        private static bool ShouldSaveLogs = false;

        private static void Main(string[] args)
        {
            // Loads the log4net settings from the application configuration, so logging works
            // before any other step runs.
            XmlConfigurator.Configure();
            mLog.Info("Starting CrashHandler");

            // Ends right away with exit code 0 when a second copy is found, so two runs never
            // handle the same crash folders.
            if (IsAnotherInstanceRunning())
            {
                mLog.Info("Found Other CrashHandler instance, exiting");

                Environment.Exit(0);
            }

            // Without a reachable ping endpoint, nothing is sent or deleted; every folder stays
            // for a later run.
            if (!CheckForInternetConnection())
            {
                mLog.Error("No Internet connection, quiting");

                Environment.Exit(0);
            }

            // Must run before the first DeleteLogException call, because the flag decides whether
            // folders are moved or deleted.
            CheckRegistryIfShouldSaveLogs();

            List<ExceptionInfo> exceptions = getAllExceptions();
            mLog.InfoFormat("Found {0} Valid Exceptions", exceptions.Count);

            // ProccessCrashLogs writes Sending before a post and either deletes the folder or
            // resets it to Enriched afterwards. A record still marked Sending therefore means a
            // run ended in between, and it is discarded instead of sent again.
            List<ExceptionInfo> inSendingStatus = exceptions.Where(x => x.ExceptionLog.Status == eExceptionLogStatus.Sending).ToList();
            mLog.DebugFormat("Found {0} In state sending", inSendingStatus.Count);
            foreach (var inExpInfo in inSendingStatus)
            {
                DeleteLogException(inExpInfo);
            }

            // Created records are only counted and logged here. Their folders are neither sent nor
            // deleted.
            List<ExceptionInfo> inCreatedStatus = exceptions.Where(x => x.ExceptionLog.Status == eExceptionLogStatus.Created).ToList();
            mLog.DebugFormat("Found {0} Exceptions in created state", inCreatedStatus.Count);

            // 1. order enriched exceptions descending
            List<ExceptionInfo> exceptionsToSendStatus = exceptions.Where(
                x => x.ExceptionLog.Status == eExceptionLogStatus.Enriched)
                .OrderByDescending(x => x.ExceptionLog.ExceptionDate)
                .ToList();
            mLog.DebugFormat("Found {0} Enriched Exceptions", exceptionsToSendStatus.Count);

            // 2. remove exceptions that send failed more then 3 times
            List<ExceptionInfo> noReasonToSend = exceptionsToSendStatus.Where(x => x.ExceptionLog.FailedCount > 3).ToList();
            mLog.DebugFormat("Found {0} Enriched Exceptions with more then 3 send attempts, giving up on them", noReasonToSend.Count);
            foreach (var expInfo in noReasonToSend)
            {
                DeleteLogException(expInfo);
            }
            exceptionsToSendStatus = exceptionsToSendStatus.Except(noReasonToSend).ToList();

            // 3. Send max k_MaxExceptionsToSendInARow
            List<ExceptionInfo> sendNow = exceptionsToSendStatus.Take(k_MaxExceptionsToSendInARow).ToList();
            mLog.DebugFormat("Selecting {0} Enriched Exceptions to send", sendNow.Count);

            // 4. Delete from to old exceptions (and the rest)
            List<ExceptionInfo> deleteOld = exceptionsToSendStatus.Except(sendNow).ToList();
            mLog.DebugFormat("Deleting {0} Exceptions (not sending more then {1})", deleteOld.Count, k_MaxExceptionsToSendInARow);
            foreach (var expInfo in deleteOld)
            {
                DeleteLogException(expInfo);
            }

            // Runs last, after every deletion above, and may end the process early on the first
            // failed send.
            ProccessCrashLogs(sendNow);

            mLog.Info("Done");
        }

        /// <summary>
        /// Succeeds only if the ping URL can be opened; its body is never read. Any exception,
        /// including an error status that WebClient raises, gives false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead(k_LogPingCheckUrl))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the records in the given order, which is newest first when called from Main.
        /// alreadySentHashes is loaded once and rewritten to disk after each unique record is sent,
        /// so a crash midway still keeps the hashes already recorded.
        /// </summary>
        private static void ProccessCrashLogs(List<ExceptionInfo> Exceptions)
        {
            Dictionary<string, List<string>> alreadySentHashes = loadAlreadySentHashes();

            ExceptionInfo prevExp = null;
            foreach (var expInfo in Exceptions)
            {
                mLog.InfoFormat("Processing exception: {0}, with hash {1}", expInfo.Path, expInfo.ExceptionLog.ExceptionHash);

                // A record counts as unique unless its hash is already listed under its own
                // Version. The same hash under another version is still unique.
                bool uniqueHash = true;
                if (alreadySentHashes.ContainsKey(expInfo.ExceptionLog.Version) &&
                    alreadySentHashes[expInfo.ExceptionLog.Version].Contains(expInfo.ExceptionLog.ExceptionHash))
                {
                    uniqueHash = false;
                }
                expInfo.ExceptionLog.IsUnique = uniqueHash;

                int cooldownInSec = k_DefaultCooldownInSec;
                try
                {
                    // The Sending status goes to disk before the network call, so if the process
                    // dies mid-send, the next run's Main finds Sending and discards the record.
                    expInfo.ExceptionLog.Status = eExceptionLogStatus.Sending;
                    File.WriteAllText(Path.Combine(expInfo.Path, HelperCommonConfiguration.k_CrashMetadataFileName), expInfo.ExceptionLog.GetJson());
                    cooldownInSec = SendExceptionLog(expInfo);
                    // The folder is removed, or moved, only after SendExceptionLog returns without
                    // throwing. The hash is then recorded only for records that were sent as
                    // unique.
                    DeleteLogException(expInfo);
                    if (expInfo.ExceptionLog.IsUnique)
                    {
                        if (!alreadySentHashes.ContainsKey(expInfo.ExceptionLog.Version))
                        {
                            alreadySentHashes.Add(expInfo.ExceptionLog.Version, new List<string>());
                        }
                        alreadySentHashes[expInfo.ExceptionLog.Version].Add(expInfo.ExceptionLog.ExceptionHash);
                        saveAlreadySentHashes(alreadySentHashes);
                    }
                }
                catch (Exception ex)
                {
                    mLog.Fatal("Error in sending exception", ex);
                    // Resets the record to Enriched and raises FailedCount, so the next run
                    // retries it until Main's more-than-3 rule drops it.
                    expInfo.ExceptionLog.Status = eExceptionLogStatus.Enriched;
                    expInfo.ExceptionLog.FailedCount++;
                    expInfo.ExceptionLog.LastSendAttempt = DateTime.Now;
                    File.WriteAllText(Path.Combine(expInfo.Path, HelperCommonConfiguration.k_CrashMetadataFileName), expInfo.ExceptionLog.GetJson());

                    // After reporting its own error, the handler exits, leaving the remaining
                    // records for the next run.
                    SafeSendAboutYourself(ex);
                    Environment.Exit(0);
                }

                if (!ReferenceEquals(expInfo, prevExp))
                {
                    // cooldown
                    System.Threading.Thread.Sleep(cooldownInSec*1000);
                }
            }
        }

        /// <summary>
        /// Walks the InnerException chain and inserts each stack at the front, so the innermost
        /// stack comes first. For outer A with inner B the result is B's stack, a dashed line, A's
        /// stack, a dashed line. A null stack adds only its dashed line.
        /// </summary>
        private static string getStackTrace(Exception i_Exception)
        {
            StringBuilder retBuilder = new StringBuilder();
            var ex = i_Exception;
            while (ex != null)
            {
                retBuilder.Insert(0, ex.StackTrace + "\n-------------------------------------------------\n");
                ex = ex.InnerException;
            }
            return retBuilder.ToString();
        }

        public static string getExceptionId(Exception i_Exception)
        {
            string[] stackLines = getStackTrace(i_Exception).Split('\n');
            StringBuilder sb = new StringBuilder();
            foreach (string line in stackLines)
            {
                string lineTrimmed = line.Trim();
                // Lines without "(", such as the dashed separators and empty lines, add nothing to
                // the id.
                if (lineTrimmed.Contains("("))
                {
                    int parenthesesIndex = lineTrimmed.IndexOf("(");
                    lineTrimmed = lineTrimmed.Substring(0, parenthesesIndex);
                    while (lineTrimmed.Contains(" "))
                    {
                        lineTrimmed = lineTrimmed.Substring(lineTrimmed.IndexOf(" ") + 1);
                    }
                    if (lineTrimmed.Contains("."))
                    {
                        // Counts dot-separated segments, not dots. "Foo.Bar.Baz.Run" gives 4, so
                        // two leading segments are removed.
                        int dotsCount = lineTrimmed.Split('.').Length;
                        while (dotsCount > 2)
                        {
                            lineTrimmed = lineTrimmed.Substring(lineTrimmed.IndexOf('.') + 1);
                            dotsCount--;
                        }
                    }

                    sb.Append(lineTrimmed + "_");
                }
            }

            // Drops the trailing "_". A stack with no usable lines yields an empty id.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a one-off record about the handler's own failure and posts it. Path stays null,
        /// so SendExceptionLog never zips or uploads files for it. Every exception is caught and
        /// logged, so the call can't throw out of ProccessCrashLogs's catch block.
        /// </summary>
        private static void SafeSendAboutYourself(Exception exceptionToSend)
        {
            try
            {
                ExceptionInfo expInfo = new ExceptionInfo();
                expInfo.ExceptionLog = new ExceptionLog()
                {
                    ExceptionDate = DateTime.Now,
                    ExceptionHash = ComputeMD5Hash(getExceptionId(exceptionToSend)),
                    Status = eExceptionLogStatus.Enriched,
                    Preview = exceptionToSend.ToString(),
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3),
                    SubSystem = "CrashHandler"
                };

                SendExceptionLog(expInfo);
            }
            catch (Exception ex)
            {
                mLog.Error("Error Sending Exception about your exception", ex);
            }
        }

        /// <summary>
        /// Returns 32 upper-case hex characters. Input is read as ASCII, so every non-ASCII
        /// character hashes as "?", and ids differing only in such characters collide.
        /// </summary>
        public static string ComputeMD5Hash(string input)
        {
            StringBuilder sb = new StringBuilder();

            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sends a counter as a GET request. Failures, including error statuses, are logged and
        /// never rethrown, so analytics can't fail a crash send.
        /// </summary>
        private static void SendAnalytics(string currentVersion, string Name, double value, string username, IDictionary<string, string> extra)
        {
            mLog.InfoFormat("Sending analytics {0}", Name);

            try
            {
                string url = String.Format(k_AnalyticsUrl, currentVersion, Name, value, username);
                // append 'GET' variables
                if (null != extra && extra.Count > 0)
                {
                    // Turns the extra pairs into an array such as
                    // [{"Name":"ExceptionHash","value":"H"}]. The array's JSON is URL-encoded
                    // twice before being added as Extra.
                    JArray extraArray = new JArray();
                    foreach (string key in extra.Keys)
                    {
                        JObject jObj = new JObject();
                        jObj["Name"] = key;
                        jObj["value"] = extra[key];
                        extraArray.Add(jObj);
                    }

                    string extraJsonArrayString = JsonConvert.SerializeObject(extraArray);

                    url = url + @"&Extra=" + System.Web.HttpUtility.UrlEncode(System.Web.HttpUtility.UrlEncode(extraJsonArrayString));
                }


                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";
                var response = (HttpWebResponse)(request.GetResponse());

                mLog.DebugFormat("Analytics response status: {0}, message {1}", response.StatusCode, response.StatusDescription);
                response.Close();
            }
            catch (Exception e)
            {
                mLog.Error(String.Format("Error while sending analytics {0}", Name), e);
            }
        }

        /// <summary>
        /// Posts the record as JSON and returns the cooldown in seconds before the next send. Any
        /// status other than 200 or 204 throws, and so does any network error. If the server asks
        /// for logs, it also zips and uploads the record's folder and reports the upload. Only that
        /// report's CooldownInSec overrides the default.
        /// </summary>
        private static int SendExceptionLog(ExceptionInfo expInfo)
        {
            mLog.DebugFormat("Sending exception with hash {0} to Sever", expInfo.ExceptionLog.ExceptionHash);
            var request = WebRequest.Create(k_LogExceptionsUrl);
            request.Method = "POST";

            string postData = GetLogExceptionContent(expInfo);
            mLog.DebugFormat("Sending json: {0}", postData);
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);

            request.ContentType = "application/json";
            // The length is that of the UTF-8 bytes, not the string, so non-ASCII text is counted
            // correctly.
            request.ContentLength = byteArray.Length;

            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(byteArray, 0, byteArray.Length);
                requestStream.Flush();
                requestStream.Close();
            }

            dtoLogExceptionsResponse logExpResponse = null;
            using (var response = request.GetResponse())
            {
                var httpWebResponse = (HttpWebResponse) response;

                var statusCode = httpWebResponse.StatusCode;
                mLog.DebugFormat("Received http status {0}", statusCode);

                switch (statusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.NoContent:
                        using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                        {
                            string resultJson = streamReader.ReadToEnd();
                            mLog.DebugFormat("Received result json: {0}", resultJson);
                            try
                            {
                                logExpResponse = dtoLogExceptionsResponse.GetFromJson(resultJson);
                            }
                            catch (Exception ex)
                            {
                                mLog.Error("Error while trying to parse first json: " + ex.Message);
                                // An unparseable reply counts as a success: the caller still
                                // deletes the folder, but no analytics or log upload happen.
                                return k_DefaultCooldownInSec;
                            }
                        }
                        break;

                    default:
                        throw new Exception("Received Status Code: " + statusCode);
                }

                // Counts each accepted post on the analytics server. The send can't fail the
                // record, since SendAnalytics swallows its errors.
                SendAnalytics(expInfo.ExceptionLog.Version,
                    "CrashHandlerCrashSent", 1, expInfo.ExceptionLog.Username,
                    new Dictionary<string, string>() { { "ExceptionHash", expInfo.ExceptionLog.ExceptionHash } });

                // check if log files is required
                if (logExpResponse.SendLogs && expInfo.Path != null)
                {
                    mLog.DebugFormat("Received need to send logs with LogExceptionId: {0}", logExpResponse.LogExceptionId);
                    // Lists only the top-level files of the crash folder, metadata file included;
                    // subfolders are not zipped.
                    List<string> logFiles = Directory.GetFiles(expInfo.Path).ToList<string>();
                    foreach (string logFile in logFiles)
                    {
                        mLog.DebugFormat("Zipping File: {0}", logFile);
                    }
                    // The whole archive is built in memory and rewound to the start before being
                    // streamed out.
                    var outputStream = new MemoryStream();
                    using (var zip = new ZipFile())
                    {
                        zip.AddFiles(logFiles, ".");
                        zip.Save(outputStream);
                    }
                    outputStream.Seek(0, SeekOrigin.Begin);

                    mLog.InfoFormat("Sending file size: {0}", outputStream.Length);
                    var sendWebRequest = WebRequest.Create(logExpResponse.SendUrl) as HttpWebRequest;
                    sendWebRequest.Method = "PUT";
                    // Timeout is in milliseconds: 60 × 60 × 1000 = 3,600,000, one hour.
                    sendWebRequest.Timeout = 60 * 60 * 1000; // 1 hour

                    using (Stream reqStream = sendWebRequest.GetRequestStream())
                    {
                        // Copies the archive in 8000-byte chunks. A 20,000-byte zip goes as 8000,
                        // 8000 and 4000.
                        var buffer = new byte[8000];
                        int count = 0;

                        while ((count = outputStream.Read(buffer, 0, buffer.Length)) > 0)
                            reqStream.Write(buffer, 0, count);
                    }

                    HttpStatusCode uploadStatus;
                    using (var uploadResult = sendWebRequest.GetResponse() as HttpWebResponse)
                    {
                        uploadStatus = uploadResult.StatusCode;
                    }

                    // The files are reported to the server only after a 200 upload. Any other
                    // non-error status is just logged, and the default cooldown is used.
                    if (uploadStatus == HttpStatusCode.OK)
                    {
                        var reportFilesReq = WebRequest.Create(String.Format(k_LogFilesUrl, logExpResponse.LogExceptionId));
                        reportFilesReq.Method = "GET";
                        using (var reportFilesResponse = reportFilesReq.GetResponse())
                        {
                            var reportFilesWebResponse = (HttpWebResponse) reportFilesResponse;

                            var filesStatusCode = reportFilesWebResponse.StatusCode;
                            mLog.DebugFormat("Received http status {0}", filesStatusCode);

                            switch (filesStatusCode)
                            {
                                case HttpStatusCode.OK:
                                case HttpStatusCode.NoContent:
                                    using (var streamReader = new StreamReader(reportFilesWebResponse.GetResponseStream()))
                                    {
                                        var resultJson = streamReader.ReadToEnd();
                                        mLog.DebugFormat("Received result json: {0}", resultJson);
                                        dtoLogFilesResponse logFilesResponse = dtoLogFilesResponse.GetFromJson(resultJson);
                                        return logFilesResponse.CooldownInSec;
                                    }

                                default:
                                    throw new Exception("Received Status Code: " + filesStatusCode);
                            }
                        }
                    }
                    else
                    {
                        mLog.ErrorFormat("Error sending log files to " + logExpResponse.SendUrl + "Status: " + uploadStatus);
                    }
                }
                return k_DefaultCooldownInSec;
            }
        }

        /// <summary>
        /// Maps the stored record into the request body. Status, FailedCount and LastSendAttempt
        /// stay local and are not sent.
        /// </summary>
        private static string GetLogExceptionContent(ExceptionInfo expInfo)
        {
            dtoLogExceptionRequest req = new dtoLogExceptionRequest()
            {
                CustomValues = expInfo.ExceptionLog.CustomValues,
                ExceptionDate = dateTimeToServerTime(expInfo.ExceptionLog.ExceptionDate),
                ExceptionHash = expInfo.ExceptionLog.ExceptionHash,
                IsUnique = expInfo.ExceptionLog.IsUnique,
                Preview = expInfo.ExceptionLog.Preview,
                MessageAndStack = expInfo.ExceptionLog.MessageAndStack,
                SubSystem = expInfo.ExceptionLog.SubSystem,
                UserName = expInfo.ExceptionLog.Username,
                Version = expInfo.ExceptionLog.Version
            };

            return req.GetJson();
        }

        /// <summary>
        /// Turns milliseconds since 1970-01-01 UTC into a UTC DateTime. 86,400,000 gives 1970-01-02
        /// 00:00 UTC.
        /// </summary>
        private static DateTime serverTimeToDateTime(long i_Milliseconds)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var timeSpan = new TimeSpan(TimeSpan.TicksPerMillisecond * i_Milliseconds);
            return origin.Add(timeSpan);
        }

        /// <summary>
        /// Gives milliseconds since 1970-01-01 UTC. Local and Unspecified values are treated as
        /// local time by ToUniversalTime. The cast truncates, so 1.9 ms becomes 1.
        /// </summary>
        private static long dateTimeToServerTime(DateTime i_Date)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(i_Date.ToUniversalTime() - origin).TotalMilliseconds;
        }

        /// <summary>
        /// Rewrites the whole version-to-hashes map each time, replacing the file's previous
        /// content.
        /// </summary>
        private static void saveAlreadySentHashes(Dictionary<string, List<string>> i_AlreadySentHashes)
        {
            var jsonSerializer = new JsonSerializer();
            TextWriter textWriter = new StringWriter();
            jsonSerializer.Serialize(textWriter, i_AlreadySentHashes);
            string json = textWriter.ToString();
            File.WriteAllText(HelperCommonConfiguration.AlredySentCrashHashesFile, json);
        }

        /// <summary>
        /// A missing or unreadable file gives an empty map, so earlier hashes are forgotten and
        /// their repeats are sent as unique. A file holding just null also ends here, because Count
        /// throws on the null result.
        /// </summary>
        private static Dictionary<string, List<string>> loadAlreadySentHashes()
        {
            if (!File.Exists(HelperCommonConfiguration.AlredySentCrashHashesFile))
            {
                mLog.DebugFormat("Already sent crash hashes file doesn't exist. return new Dictionary");
                return new Dictionary<string, List<string>>();
            }

            try
            {
                string json = File.ReadAllText(HelperCommonConfiguration.AlredySentCrashHashesFile);

                var jsonSerializer = new JsonSerializer();
                JsonReader jsonReader = new JsonTextReader(new StringReader(json));
                var alreadySentHashes = (Dictionary<string, List<string>>) jsonSerializer.Deserialize(jsonReader, typeof(Dictionary<string, List<string>>));

                mLog.DebugFormat("Found {0} versions with {1} already sent hashes",
                    alreadySentHashes.Count, alreadySentHashes.Sum(x => x.Value.Count));

                return alreadySentHashes;
            }
            catch (Exception ex)
            {
                mLog.Debug("Error loading already sent crash hashes file", ex);
                return new Dictionary<string, List<string>>();
            }
        }

        /// <summary>
        /// Moves the folder into SavedCrashesFolder when ShouldSaveLogs is set; otherwise it
        /// deletes the folder and its contents. Errors are only logged, so a folder that survives
        /// is read again next run.
        /// </summary>
        private static void DeleteLogException(ExceptionInfo expInfo)
        {
            mLog.InfoFormat("Deleting Exception from {0}", expInfo.ExceptionLog);

            try
            {
                if (ShouldSaveLogs)
                {
                    DirectoryInfo info = new DirectoryInfo(expInfo.Path);
                    if (!Directory.Exists(HelperCommonConfiguration.SavedCrashesFolder))
                    {
                        Directory.CreateDirectory(HelperCommonConfiguration.SavedCrashesFolder);
                    }
                    string newFolderPath = Path.Combine(HelperCommonConfiguration.SavedCrashesFolder, info.Name);

                    mLog.DebugFormat("Moving {0} to {1}", expInfo.ExceptionLog, newFolderPath);
                    // A saved folder with the same name is removed first, so the newer copy
                    // replaces it.
                    if (Directory.Exists(newFolderPath))
                    {
                        Directory.Delete(newFolderPath, true);
                    }

                    Directory.Move(expInfo.Path, newFolderPath);
                }
                else
                {
                    mLog.DebugFormat("Deleting {0}", expInfo.Path);
                    Directory.Delete(expInfo.Path, true);
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Error moving/deleting exception", ex);
            }
        }

        /// <summary>
        /// Checks the plain HKCU path first and the Wow6432Node path only when the first key is
        /// missing. Convert.ToBoolean turns a missing value into false. It throws on strings other
        /// than true or false; the empty catch then leaves the flag false.
        /// </summary>
        private static void CheckRegistryIfShouldSaveLogs()
        {
            mLog.Debug("Checking if we should save log file or delete them");

            RegistryKey oReg = null;
            try
            {
                oReg = Registry.CurrentUser.OpenSubKey(@"Software\Ixnevia\Testing", false);
                if (oReg == null)
                {
                    oReg = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Ixnevia\Testing", false);
                }

                if (oReg != null)
                {
                    ShouldSaveLogs = Convert.ToBoolean(oReg.GetValue("SaveCrashes"));
                    mLog.DebugFormat("Registry key for saving crash logs with the value {0}", ShouldSaveLogs);
                }
                else
                {
                    mLog.Debug("Didn't Find Registry key to save logs so ==NOT SAVING LOGS==");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads only direct subfolders of CrashesFolder, and a missing CrashesFolder gives an
        /// empty list. Folders without a metadata file are skipped and kept.
        /// </summary>
        private static List<ExceptionInfo> getAllExceptions()
        {
            List<ExceptionInfo> res = new List<ExceptionInfo>();

            if (Directory.Exists(HelperCommonConfiguration.CrashesFolder))
            {
                var crashDirs = Directory.GetDirectories(HelperCommonConfiguration.CrashesFolder);

                foreach (var crashDir in crashDirs)
                {
                    mLog.DebugFormat("Found crash directory {0}", crashDir);
                    string metaFile = Path.Combine(crashDir, HelperCommonConfiguration.k_CrashMetadataFileName);
                    if (!File.Exists(metaFile))
                    {
                        mLog.DebugFormat("Cant Find metadata file {0}", metaFile);
                        continue;
                    }

                    // The read sits outside the try, so only a parse failure leads to the folder's
                    // deletion below.
                    string txt = File.ReadAllText(metaFile);

                    try
                    {
                        ExceptionLog expLog = ExceptionLog.GetFromJson(txt);
                        mLog.InfoFormat("Found Exception log with hash {0}, status {1}, from: {2}",
                            expLog.ExceptionHash, expLog.Status, expLog.ExceptionDate);

                        ExceptionInfo info = new ExceptionInfo();
                        info.ExceptionLog = expLog;
                        info.Path = crashDir;
                        res.Add(info);
                    }
                    catch (Exception ex)
                    {
                        mLog.Error(string.Format("Error loading metadata from json: {0}", txt), ex);

                        // Deletes the folder outright even when ShouldSaveLogs is set, since it
                        // bypasses DeleteLogException.
                        Directory.Delete(crashDir, true);
                    }
                    
                }
            }

            return res;
        }

        /// <summary>
        /// Counts other processes that share this program's process name. It also counts processes
        /// named after the hosting runtime whose command line names this program's file.
        /// </summary>
        private static bool IsAnotherInstanceRunning()
        {
            Process currentProcess = Process.GetCurrentProcess();

            Process[] processesByName = Process.GetProcessesByName(currentProcess.ProcessName);

            int otherProcessCount = processesByName.Count(x => x.Id != currentProcess.Id);

            // Under Mono another instance goes by the runtime's name (mono-sgen), not this program's:
            // find it by this program's file on the command lines of the runtime's processes.
            string programFile = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            string runtimeName = Path.GetFileNameWithoutExtension(currentProcess.MainModule.FileName);
            // Where /proc doesn't exist, IsCommandLineNaming returns false, so this part adds
            // nothing and no process is counted twice.
            otherProcessCount += Process.GetProcessesByName(runtimeName).Count(
                x => x.Id != currentProcess.Id && IsCommandLineNaming(x.Id, programFile));

            return otherProcessCount > 0;
        }

        /// <summary>
        /// /proc/&lt;pid&gt;/cmdline holds the arguments separated by NUL characters.
        /// "mono-sgen\0/opt/app/Prog.exe\0" matches "Prog.exe" through its second argument. Any
        /// read failure, such as a process that has exited, gives false.
        /// </summary>
        private static bool IsCommandLineNaming(int i_ProcessId, string i_File)
        {
            try
            {
                return File.ReadAllText("/proc/" + i_ProcessId + "/cmdline").Split('\0').Any(x => Path.GetFileName(x) == i_File);
            }
            catch
            {
                return false;
            }
        }
    }
}
