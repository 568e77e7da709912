// Stand-in for PcChecker's scan service, which can't be had here: the two calls ApiClient makes, on
// 127.0.0.1. POST /api/start checks the terms version and the access key, and hands out a session
// token, the key's mode, the block list and the server time; POST /api/report accepts a report only
// with the token issued for its key, and writes it to a file. After too many unknown keys it answers
// 429 for a minute.
//   dotnet run --project stubs/ScanService -- --port 8080 --key AB12CD34=fast --key DEEP0001=deep
//       [--blocklist blocklist.json] [--reports reports] [--terms 5.0]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ScanServiceStandIn
{
    public sealed class ScanService : IDisposable
    {
        private const int MaxFailures = 5;
        private static readonly TimeSpan LockOut = TimeSpan.FromMinutes(1);

        private readonly HttpListener _listener = new HttpListener();
        private readonly IReadOnlyDictionary<string, string> _keys;
        private readonly string _blocklistJson;
        private readonly string _reportsDir;
        private readonly string _termsVersion;
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly object _gate = new object();
        private int _failures;
        private DateTime _lockedUntil = DateTime.MinValue;

        /// <param name="keys">Access key to mode ("fast" or "deep").</param>
        public ScanService(int port, IReadOnlyDictionary<string, string> keys, string blocklistJson, string reportsDir, string termsVersion = "5.0")
        {
            _keys = keys;
            _blocklistJson = blocklistJson;
            _reportsDir = reportsDir;
            _termsVersion = termsVersion;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public static void Main(string[] args)
        {
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            string? blocklist = null, reports = "reports", terms = "5.0";
            int port = 8080;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--key": keys[value.Split('=')[0].ToUpperInvariant()] = value.Contains('=') ? value.Split('=')[1] : "fast"; break;
                    case "--blocklist": blocklist = value; break;
                    case "--reports": reports = value; break;
                    case "--terms": terms = value; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            using var service = new ScanService(port, keys, blocklist == null ? "{}" : File.ReadAllText(blocklist), reports, terms);
            Console.WriteLine($"Scan service stand-in on http://127.0.0.1:{port}: {keys.Count} access key(s), terms {terms}, reports in {Path.GetFullPath(reports)}. Ctrl+C stops it.");
            Task.Delay(-1).Wait();
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (status, reply) = context.Request.HttpMethod != "POST" ? (404, Error("not found"))
                    : context.Request.Url!.AbsolutePath switch
                    {
                        "/api/start" => Start(JsonNode.Parse(body)!),
                        "/api/report" => Report(JsonNode.Parse(body)!, body),
                        _ => (404, Error("not found")),
                    };
                Write(context.Response, status, reply);
            }
            catch (Exception ex)
            {
                try { Write(context.Response, 400, Error(ex.Message)); } catch (Exception) { }
            }
        }

        private (int, JsonNode) Start(JsonNode request)
        {
            string key = ((string?)request["accessKey"] ?? "").ToUpperInvariant();
            lock (_gate)
            {
                if (DateTime.UtcNow < _lockedUntil) return (429, Error("too many attempts"));
                if ((string?)request["version"] != _termsVersion || request["agreed"]?.GetValue<bool>() != true)
                    return (400, Error($"the terms version {_termsVersion} must be accepted"));
                if (!_keys.TryGetValue(key, out var mode))
                {
                    if (++_failures >= MaxFailures) { _lockedUntil = DateTime.UtcNow + LockOut; _failures = 0; }
                    return (404, Error("unknown access key"));
                }
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                _sessions[key] = token;
                return (200, new JsonObject
                {
                    ["ok"] = true,
                    ["mode"] = mode,
                    ["sessionToken"] = token,
                    ["blocklist"] = JsonNode.Parse(_blocklistJson),
                    ["serverTimeMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }
        }

        private (int, JsonNode) Report(JsonNode request, string body)
        {
            string key = ((string?)request["accessKey"] ?? "").ToUpperInvariant();
            if (!_sessions.TryGetValue(key, out var token) || token != (string?)request["sessionToken"])
                return (403, Error("no session with that token for this access key"));
            Directory.CreateDirectory(_reportsDir);
            string file = Path.Combine(_reportsDir, $"{key}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(file, body);
            Console.WriteLine($"Report for {key} written to {file}");
            return (200, new JsonObject { ["ok"] = true });
        }

        private static JsonObject Error(string message) => new JsonObject { ["ok"] = false, ["error"] = message };

        private static void Write(HttpListenerResponse response, int status, JsonNode body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
