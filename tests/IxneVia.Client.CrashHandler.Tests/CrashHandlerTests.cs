/*
 * Runs the built crash handler as a separate mono process over crash records written into a
 * temporary home, with the stub log server as its HTTP proxy, then checks what the stub received
 * and what is left on disk. Each test instance gets its own home folder and port, and Dispose
 * stops the stub and deletes the home. A test writes its records with writeRecord, calls
 * startServer before start or run when a server should answer, and run waits for an exit code of 0
 * and returns the process's standard output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using IxneVia.Client.CommonUtils.Logging;
using IxneVia.Client.CrashHandler.Stubs;
using Newtonsoft.Json;
using Xunit;

// A second crash handler exits at once while another runs, so the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneVia.Client.CrashHandler.Tests
{
    public class CrashHandlerTests : IDisposable
    {
        /// <summary>
        /// Base day for record dates: writeRecord adds i_Day days to it, so a larger i_Day is a
        /// newer record.
        /// </summary>
        private static readonly DateTime sr_Day = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string mHome = Path.Combine(Path.GetTempPath(), "crashhandler-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Chosen before any server starts, so the same port goes both to the stub and to the
        /// http_proxy of the process.
        /// </summary>
        private readonly int mPort = freePort();
        private LogServer mServer;

        /// <summary>
        /// This is XDG_DATA_HOME from start plus Ixnevia/Crashes; every record folder and
        /// SentHashsVersion.json is written or read here.
        /// </summary>
        private string crashes { get { return Path.Combine(mHome, "data", "Ixnevia", "Crashes"); } }

        public void Dispose()
        {
            if (mServer != null)
            {
                mServer.Stop();
            }
            Directory.Delete(mHome, true);
        }

        private static int freePort()
        {
            // Port 0 makes the OS pick an unused port; it is released at once, so it is only
            // likely, not certain, to be free when the stub binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites Crash.json with a fixed version 1.2.3,
        /// subsystem, user name and a preview of "crash " plus the hash; returns the folder so
        /// tests can add files or reread it.
        /// </summary>
        private string writeRecord(string i_Folder, string i_Hash, eExceptionLogStatus i_Status, int i_Day, int i_FailedCount = 0)
        {
            string folder = Path.Combine(crashes, i_Folder);
            Directory.CreateDirectory(folder);
            var log = new ExceptionLog
            {
                ExceptionHash = i_Hash, Status = i_Status, ExceptionDate = sr_Day.AddDays(i_Day), FailedCount = i_FailedCount,
                Version = "1.2.3", SubSystem = "Client", Username = "dana", Preview = "crash " + i_Hash
            };
            File.WriteAllText(Path.Combine(folder, "Crash.json"), log.GetJson());
            return folder;
        }

        private ExceptionLog readRecord(string i_Folder)
        {
            return ExceptionLog.GetFromJson(File.ReadAllText(Path.Combine(i_Folder, "Crash.json")));
        }

        private void startServer(bool i_Refuse = false)
        {
            // A cooldown of 0 keeps the handler's wait after each record short; i_Refuse makes the
            // stub answer every report with 503.
            mServer = new LogServer(mPort, 0, i_Refuse);
            mServer.Start();
        }

        private Process start()
        {
            // The crash handler's exe is looked for in the folder of the assembly that holds
            // LogServer, so both must be built into the same output folder.
            string folder = Path.GetDirectoryName(new Uri(typeof(LogServer).Assembly.CodeBase).LocalPath);
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "IxneVia.Client.CrashHandler.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // HOME also roots the mono registry, which SaveCrashesMovesRecordsToSavedCrashes
            // writes under mHome/.mono.
            info.EnvironmentVariables["HOME"] = mHome;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(mHome, "data");
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + mPort;
            // Inherited upper-case or no-proxy settings are removed so they cannot override or
            // bypass the lower-case http_proxy pointing at the stub.
            foreach (string name in new[] { "HTTP_PROXY", "no_proxy", "NO_PROXY" })
            {
                info.EnvironmentVariables.Remove(name);
            }
            return Process.Start(info);
        }

        private static string waitForExit(Process i_Process)
        {
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill up and stall the child.
            var error = i_Process.StandardError.ReadToEndAsync();
            string output = i_Process.StandardOutput.ReadToEnd();
            // Waits up to 120 s; a nonzero exit code fails with both outputs as the message.
            Assert.True(i_Process.WaitForExit(120000));
            Assert.True(i_Process.ExitCode == 0, output + error.Result);
            return output;
        }

        private string run()
        {
            return waitForExit(start());
        }

        [Fact]
        public void WithoutServerQuitsAndLeavesRecord()
        {
            // No server is started, so nothing answers on the proxy port.
            string folder = writeRecord("a", "AAA", eExceptionLogStatus.Enriched, 0);
            string before = File.ReadAllText(Path.Combine(folder, "Crash.json"));

            Assert.Contains("No Internet connection, quiting", run());
            // The record must come out byte for byte unchanged.
            Assert.Equal(before, File.ReadAllText(Path.Combine(folder, "Crash.json")));
        }

        [Fact]
        public void SendsRecordsNewestFirstAndUploadsTheirFolders()
        {
            // Day 0 against day 1 makes BBB the newer record, which must be reported first.
            writeRecord("older", "AAA", eExceptionLogStatus.Enriched, 0);
            string newer = writeRecord("newer", "BBB", eExceptionLogStatus.Enriched, 1);
            File.WriteAllText(Path.Combine(newer, "client.log"), "client log");
            startServer();

            var watch = Stopwatch.StartNew();
            run();

            // The server's CooldownInSec of 0 stands in for the default 10 s wait after each record.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 15);
            Assert.Equal(new[] { "BBB", "AAA" }, mServer.Reports.Select(x => x.ExceptionHash));
            dtoLogExceptionRequest first = mServer.Reports[0];
            // ExceptionDate is sent as whole milliseconds since 1970-01-01; for day 1 this is the
            // base day plus 86,400,000 ms.
            Assert.Equal((long)(sr_Day.AddDays(1) - new DateTime(1970, 1, 1)).TotalMilliseconds, first.ExceptionDate);
            Assert.Equal(new object[] { "1.2.3", "Client", "dana", "crash BBB", true },
                new object[] { first.Version, first.SubSystem, first.UserName, first.Preview, first.IsUnique });
            // Every sent record's folder is removed, and both hashes are stored in
            // SentHashsVersion.json under version 1.2.3.
            Assert.Empty(Directory.GetDirectories(crashes));
            var sent = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(
                File.ReadAllText(Path.Combine(crashes, "SentHashsVersion.json")));
            Assert.Equal(new[] { "BBB", "AAA" }, sent["1.2.3"]);
            Assert.All(mServer.Counters, x => Assert.Equal("CrashHandlerCrashSent", x.Name));
            // Extra is a URL-decoded JSON array whose first element's value is the hash of the
            // sent record.
            Assert.Equal(new[] { "BBB", "AAA" }, mServer.Counters.Select(x => JsonConvert.DeserializeObject<dynamic>(x.Extra)[0].value.ToString()));
            // The stub numbers reports from 1, so upload 1 belongs to BBB, and its zip must hold
            // its Crash.json and client.log.
            using (ZipFile zip = ZipFile.Read(new MemoryStream(mServer.Uploads[1])))
            {
                Assert.Equal(new[] { "Crash.json", "client.log" }, zip.EntryFileNames.Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void RepeatedHashIsNotUniqueAndSecondInstanceExitsAtOnce()
        {
            Directory.CreateDirectory(crashes);
            // Marks AAA as already sent for version 1.2.3, so its report goes out with IsUnique
            // false, the stub answers SendLogs false and nothing is uploaded.
            File.WriteAllText(Path.Combine(crashes, "SentHashsVersion.json"), "{\"1.2.3\":[\"AAA\"]}");
            writeRecord("a", "AAA", eExceptionLogStatus.Enriched, 0);
            startServer();

            Process first = start();
            // Polls for up to 60 s (600 × 100 ms) until the first instance's counter arrives, so
            // it is known to be running when the second starts.
            for (int i = 0; i < 600 && mServer.Counters.Count == 0; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("Found Other CrashHandler instance", run());
            // The second instance must have quit while the first was still running.
            Assert.False(first.HasExited);
            waitForExit(first);

            Assert.False(Assert.Single(mServer.Reports).IsUnique);
            Assert.Single(mServer.Counters);
            Assert.Empty(mServer.Uploads);
            Assert.Empty(Directory.GetDirectories(crashes));
        }

        [Fact]
        public void TidiesRecordsBeforeSending()
        {
            // SSS has status Sending, FFF already has 4 failures and CCC is only Created; the
            // eleven Enriched records are dated days 0 to 10.
            writeRecord("sending", "SSS", eExceptionLogStatus.Sending, 20);
            writeRecord("failed", "FFF", eExceptionLogStatus.Enriched, 20, 4);
            writeRecord("created", "CCC", eExceptionLogStatus.Created, 20);
            for (int i = 0; i <= 10; i++)
            {
                writeRecord("e" + i, "E" + i, eExceptionLogStatus.Enriched, i);
            }
            Directory.CreateDirectory(Path.Combine(crashes, "empty"));
            Directory.CreateDirectory(Path.Combine(crashes, "bad"));
            File.WriteAllText(Path.Combine(crashes, "bad", "Crash.json"), "not json");
            startServer();

            run();

            // Only E1 to E10 are reported, newest first: none of SSS, FFF, CCC or the oldest E0 is
            // sent.
            Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(i => "E" + i), mServer.Reports.Select(x => x.ExceptionHash));
            // Only the Created record and the folder with no Crash.json remain; the Sending,
            // failed, unreadable and all Enriched folders, E0 included, are gone.
            Assert.Equal(new[] { "created", "empty" }, Directory.GetDirectories(crashes).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void FailedSendMarksRecordAndReportsOwnFault()
        {
            string older = writeRecord("older", "AAA", eExceptionLogStatus.Enriched, 0);
            string newer = writeRecord("newer", "BBB", eExceptionLogStatus.Enriched, 1);
            string olderBefore = File.ReadAllText(Path.Combine(older, "Crash.json"));
            // Every report is answered with 503, so the first send fails.
            startServer(true);

            run();

            // After BBB is refused, one more report follows: the crash handler's own, with its
            // subsystem, its version and a hash of 32 upper-case hex digits; AAA is never
            // reported.
            Assert.Equal(2, mServer.Reports.Count);
            Assert.Equal("BBB", mServer.Reports[0].ExceptionHash);
            dtoLogExceptionRequest own = mServer.Reports[1];
            Assert.Equal(new[] { "CrashHandler", "0.85.199" }, new[] { own.SubSystem, own.Version });
            Assert.Matches(new Regex("^[0-9A-F]{32}$"), own.ExceptionHash);
            // The failed record keeps status Enriched, gets one failure counted and a time of last
            // attempt.
            ExceptionLog marked = readRecord(newer);
            Assert.Equal(eExceptionLogStatus.Enriched, marked.Status);
            Assert.Equal(1, marked.FailedCount);
            Assert.NotNull(marked.LastSendAttempt);
            Assert.Equal(olderBefore, File.ReadAllText(Path.Combine(older, "Crash.json")));
        }

        [Fact]
        public void SaveCrashesMovesRecordsToSavedCrashes()
        {
            // The mono registry stores CurrentUser keys as values.xml files under
            // HOME/.mono/registry, so this sets SaveCrashes to the string True for the process.
            string registry = Path.Combine(mHome, ".mono", "registry", "CurrentUser", "software", "ixnevia", "testing");
            Directory.CreateDirectory(registry);
            File.WriteAllText(Path.Combine(registry, "values.xml"),
                "<values><value name=\"SaveCrashes\" type=\"string\">True</value></values>");
            writeRecord("sent", "AAA", eExceptionLogStatus.Enriched, 0);
            writeRecord("dropped", "SSS", eExceptionLogStatus.Sending, 0);
            startServer();

            run();

            Assert.Equal("AAA", Assert.Single(mServer.Reports).ExceptionHash);
            Assert.Empty(Directory.GetDirectories(crashes));
            string saved = Path.Combine(mHome, "data", "Ixnevia", "SavedCrashes");
            // With SaveCrashes set, the sent folder and the Sending folder, which is not reported,
            // are both moved to SavedCrashes and not deleted.
            Assert.True(File.Exists(Path.Combine(saved, "sent", "Crash.json")));
            Assert.True(File.Exists(Path.Combine(saved, "dropped", "Crash.json")));
        }
    }
}
