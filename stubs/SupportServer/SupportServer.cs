// Stand-in for the support server, with a plain stand-in for the OME REST service on the same listener, used to try and test the service on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Torritix.Stubs.SupportServer
{
    public class SupportServer
    {
        private readonly HttpListener myListener = new HttpListener();
        private readonly JavaScriptSerializer mySerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, List<Dictionary<string, object>>> myCases = new Dictionary<string, List<Dictionary<string, object>>>();
        private readonly List<string> myRequests = new List<string>();
        private readonly object myLock = new object();
        private readonly string myLatestVersion;
        private readonly string myOmeDataDir;
        private int myClientId = 1000;
        private int myCaseNumber;

        public SupportServer(int port, string latestVersion, string omeDataDir)
        {
            myListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            myLatestVersion = latestVersion;
            myOmeDataDir = omeDataDir;
        }

        // A copy of the requests so far, each as "METHOD path body".
        public List<string> Requests
        {
            get
            {
                lock (myLock)
                {
                    return new List<string>(myRequests);
                }
            }
        }

        public void Start()
        {
            myListener.Start();
            Thread thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            myListener.Close();
        }

        private void Serve()
        {
            while (myListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = myListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Send(context.Response, 500, Json("Message", e.Message));
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            string entry = request.HttpMethod + " " + path + " " + body;
            Console.WriteLine(entry);
            lock (myLock)
            {
                myRequests.Add(entry);
            }
            string answer = Answer(request.HttpMethod.ToUpperInvariant(), path, body, request.QueryString["clientId"]);
            Send(response, answer == null ? 404 : 200, answer ?? "{\"Message\":\"Not found\"}");
        }

        private string Answer(string method, string path, string body, string clientId)
        {
            string route = method + " " + path.TrimEnd('/').ToLowerInvariant();
            if (route == "POST /api/clientid")
            {
                myClientId++;
                return Json("ID", myClientId.ToString());
            }
            if (route == "POST /api/alerts")
            {
                Dictionary<string, object> alert = new Dictionary<string, object>(mySerializer.Deserialize<Dictionary<string, object>>(body));
                myCaseNumber++;
                alert["CaseNumber"] = "CASE" + myCaseNumber;
                alert["CreatedDate"] = DateTime.UtcNow;
                object id;
                string key = alert.TryGetValue("ClientID", out id) ? Convert.ToString(id) : string.Empty;
                if (!myCases.ContainsKey(key))
                {
                    myCases[key] = new List<Dictionary<string, object>>();
                }
                myCases[key].Add(alert);
                return Json("CaseNumber", alert["CaseNumber"]);
            }
            if (route == "GET /api/cases")
            {
                List<Dictionary<string, object>> cases;
                return mySerializer.Serialize(myCases.TryGetValue(clientId ?? string.Empty, out cases) ? cases : new List<Dictionary<string, object>>());
            }
            if (route == "GET /api/version")
            {
                return Json("Version", myLatestVersion);
            }
            if (route == "GET /ome/devices" || route == "GET /ome/alerts")
            {
                return ReadOme(route.Substring(9) + ".json");
            }
            if (route.StartsWith("GET /ome/inventory/", StringComparison.Ordinal))
            {
                return ReadOme(Path.Combine("inventory", Path.GetFileName(path.TrimEnd('/')) + ".json"));
            }
            return "{}";
        }

        private string Json(string name, object value)
        {
            return mySerializer.Serialize(new Dictionary<string, object> { { name, value } });
        }

        private string ReadOme(string file)
        {
            string full = Path.Combine(myOmeDataDir, file);
            return File.Exists(full) ? File.ReadAllText(full) : null;
        }

        private static void Send(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
