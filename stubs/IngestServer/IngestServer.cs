// Stand-in for the server that receives the plug-in's snapshots: POST /api/open-tables/ingest on
// localhost. 400 without an X-License-Uid header or with a body that isn't a JSON object; else it
// prints the uid, the counts of halls and tables and the body, and answers 200. Other paths: 404.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace IngestServer
{
    public sealed class IngestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public IngestServer(int port)
        {
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The snapshots answered with 200, in order of arrival.</summary>
        public BlockingCollection<Dictionary<string, object>> Received { get; } = new BlockingCollection<Dictionary<string, object>>();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (new IngestServer(port))
            {
                Console.WriteLine($"Ingest stand-in listening on http://localhost:{port}/api/open-tables/ingest");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) when (!_listener.IsListening) { return; }

                try
                {
                    context.Response.StatusCode = Handle(context.Request);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Mono has already answered a POST without Content-Length with 411.
                }
            }
        }

        private int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/open-tables/ingest") return 404;

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();

            Dictionary<string, object>? snapshot;
            try { snapshot = _json.DeserializeObject(body) as Dictionary<string, object>; }
            catch (ArgumentException) { snapshot = null; }

            var uid = request.Headers["X-License-Uid"];
            if (string.IsNullOrEmpty(uid) || snapshot is null) return 400;

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} uid={uid} halls={Count(snapshot, "halls")} tables={Count(snapshot, "tables")}");
            Console.WriteLine(body);
            Received.Add(snapshot);
            return 200;
        }

        private static int Count(Dictionary<string, object> snapshot, string key)
            => snapshot.TryGetValue(key, out var value) && value is ICollection items ? items.Count : 0;

        public void Dispose() => _listener.Close();
    }
}
