// Stand-in for the status page and the service API that SyncBridge talks to, which can't be had here.
// It serves both on http://127.0.0.1:PORT/ and keeps the last sync of each token and symbol in memory.
// Start: ServiceStub.exe [port, default 5080] [status text, default "ok"]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace ServiceStub
{
    class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "5080";
            var status = args.Length > 1 ? args[1] : "ok";
            var lastSyncs = new Dictionary<string, DateTime>();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ with the status \"" + status + "\"");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var token = request.QueryString["token"];
                string body;
                using (var reader = new StreamReader(request.InputStream))
                    body = reader.ReadToEnd();
                var form = HttpUtility.ParseQueryString(body);
                var symbol = form["symbol"];
                var key = token + "\n" + symbol;

                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "GET /checksystemstatus.html":
                        Answer(context.Response, 200, status);
                        break;
                    case "GET /api/authentication":
                        // The licence check: this stand-in always refuses.
                        Answer(context.Response, 401, "");
                        break;
                    case "POST /api/sync/do":
                        double profit;
                        if (String.IsNullOrEmpty(symbol) || !Double.TryParse(form["profit"], NumberStyles.Float, CultureInfo.InvariantCulture, out profit))
                        {
                            Answer(context.Response, 400, "");
                            break;
                        }
                        lastSyncs[key] = DateTime.Now;
                        Console.WriteLine("sync: token " + token + ", symbol " + symbol + ", profit " + form["profit"]);
                        Answer(context.Response, 200, "{\"resultCode\":\"1\"}");
                        break;
                    case "POST /api/sync/last-sync":
                        if (String.IsNullOrEmpty(symbol))
                        {
                            Answer(context.Response, 400, "");
                            break;
                        }
                        DateTime lastSync;
                        var date = lastSyncs.TryGetValue(key, out lastSync) ? lastSync.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
                        Answer(context.Response, 200, "{\"lastSync\":\"" + date + "\"}");
                        break;
                    default:
                        Answer(context.Response, 404, "");
                        break;
                }
            }
        }

        static void Answer(HttpListenerResponse response, int statusCode, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = statusCode;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
