// Stand-in for the reporting server that the usage reporter uploads to. It listens on the
// localhost address given on its command line (for example http://localhost:5088/), issues tokens
// on POST account/authenticate/reporting and takes sessions on POST api/usagereportingapi/sendsession,
// printing a line per request and one per record received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ReportingServer
{
    public static class Program
    {
        private static readonly HashSet<string> Tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var charset = request.ContentType == null ? null : new ContentType(request.ContentType).CharSet;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.GetEncoding(charset ?? "utf-8")))
            {
                body = reader.ReadToEnd();
            }

            var status = 200;
            string answer;
            var path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
            try
            {
                if (request.HttpMethod != "POST")
                {
                    status = 404;
                    answer = "Not found: " + request.HttpMethod + " " + path;
                }
                else if (path == "account/authenticate/reporting")
                {
                    var model = JObject.Parse(body);
                    var environmentId = (Guid?)model["EnvironmentId"] ?? Guid.Empty;
                    var computerId = (Guid?)model["ComputerId"] ?? Guid.Empty;
                    if (environmentId == Guid.Empty || computerId == Guid.Empty)
                    {
                        status = 400;
                        answer = "EnvironmentId and ComputerId are required.";
                    }
                    else
                    {
                        var token = Guid.NewGuid().ToString("N");
                        lock (Tokens)
                        {
                            Tokens.Add(token);
                        }

                        answer = JsonConvert.SerializeObject(new { Token = token });
                    }
                }
                else if (path == "api/usagereportingapi/sendsession")
                {
                    var authorization = request.Headers["Authorization"] ?? "";
                    var token = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
                    bool known;
                    lock (Tokens)
                    {
                        known = token != null && Tokens.Contains(token);
                    }

                    if (!known)
                    {
                        status = 401;
                        answer = "The bearer token is missing or was not issued by this server.";
                    }
                    else
                    {
                        var records = JArray.Parse(body);
                        Console.WriteLine("sendsession: {0} records, token {1}", records.Count, token);
                        foreach (JObject record in records)
                        {
                            Console.WriteLine("  " + string.Join(", ", record.Properties().Select(p => p.Name + "=" + p.Value)));
                        }

                        answer = "";
                    }
                }
                else
                {
                    status = 404;
                    answer = "Not found: " + path;
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidCastException || e is ArgumentException)
            {
                status = 400;
                answer = "Bad request: " + e.Message;
            }

            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
