// Stand-in for the crash-log and analytics servers, which can't be had here; not the real servers.
// The crash handler reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), so it answers
// by path whatever the host, keeps what it is sent and answers from that.
// Start: mono LogServer.exe PORT [COOLDOWN_IN_SEC] [--refuse]   (--refuse: 503 on every report)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace IxneVia.Client.CrashHandler.Stubs
{
    public class Counter
    {
        public string Name;
        public string UserName;
        public string Extra;
    }

    public class LogServer
    {
        public readonly List<dtoLogExceptionRequest> Reports = new List<dtoLogExceptionRequest>();
        public readonly Dictionary<int, byte[]> Uploads = new Dictionary<int, byte[]>();
        public readonly List<Counter> Counters = new List<Counter>();

        private readonly HttpListener mListener = new HttpListener();
        private readonly int mCooldownInSec;
        private readonly bool mRefuse;
        private int mLastGivenId;

        public LogServer(int i_Port, int i_CooldownInSec, bool i_Refuse)
        {
            mListener.Prefixes.Add(string.Format("http://*:{0}/", i_Port));
            mCooldownInSec = i_CooldownInSec;
            mRefuse = i_Refuse;
        }

        private static void Main(string[] args)
        {
            var server = new LogServer(int.Parse(args[0]), args.Length > 1 && args[1] != "--refuse" ? int.Parse(args[1]) : 0,
                args.Contains("--refuse"));
            server.Start();
            Console.WriteLine("Log server stand-in listening on port {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void answer(HttpListenerRequest i_Request, HttpListenerResponse i_Response)
        {
            string path = i_Request.Url.AbsolutePath;
            string route = i_Request.HttpMethod + " " + path;
            int id;

            if (route == "GET /Misc/Ping")
            {
                return;
            }

            if (route == "POST /Exceptions/v2/LogException")
            {
                string json = new StreamReader(i_Request.InputStream, Encoding.UTF8).ReadToEnd();
                dtoLogExceptionRequest report = dtoLogExceptionRequest.GetFromJson(json);
                Reports.Add(report);
                Console.WriteLine("Report {0} {1} {2} {3}", report.SubSystem, report.Version, report.ExceptionHash, report.IsUnique);
                if (mRefuse)
                {
                    i_Response.StatusCode = 503;
                    return;
                }

                id = ++mLastGivenId;
                var reply = new dtoLogExceptionsResponse
                {
                    LogExceptionId = id,
                    SendLogs = report.IsUnique,
                    SendUrl = string.Format("http://{0}/Exceptions/v2/Upload/{1}", i_Request.UserHostName, id)
                };
                write(i_Response, reply.GetJson());
            }
            else if (i_Request.HttpMethod == "PUT" && path.StartsWith("/Exceptions/v2/Upload/")
                && int.TryParse(path.Substring("/Exceptions/v2/Upload/".Length), out id) && id <= mLastGivenId)
            {
                var zip = new MemoryStream();
                i_Request.InputStream.CopyTo(zip);
                Uploads[id] = zip.ToArray();
                Console.WriteLine("Upload {0}: {1} bytes", id, zip.Length);
            }
            else if (route == "GET /Exceptions/v2/LogFiles"
                && int.TryParse(i_Request.QueryString["LogExceptionId"], out id) && id > 0 && id <= mLastGivenId)
            {
                write(i_Response, new dtoLogFilesResponse { CooldownInSec = mCooldownInSec }.GetJson());
            }
            else if (route == "GET /analytics/Counter")
            {
                var counter = new Counter
                {
                    Name = i_Request.QueryString["Name"],
                    UserName = i_Request.QueryString["UserName"],
                    Extra = HttpUtility.UrlDecode(i_Request.QueryString["Extra"] ?? "")
                };
                Counters.Add(counter);
                Console.WriteLine("Counter {0} {1} {2}", counter.Name, counter.UserName, counter.Extra);
            }
            else
            {
                i_Response.StatusCode = 404;
            }
        }

        private static void write(HttpListenerResponse i_Response, string i_Json)
        {
            byte[] body = Encoding.UTF8.GetBytes(i_Json);
            i_Response.ContentType = "application/json";
            i_Response.ContentLength64 = body.Length;
            i_Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
