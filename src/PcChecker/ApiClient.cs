/*
 * Talks to the scan server over HTTP. StartAsync posts the access key, terms version and machine
 * name, then estimates the offset between local and server clocks. ReportAsync posts a ScanResult
 * together with a session token and a SHA-256 hash of the running executable. Both calls share one
 * HttpClient, which has a fixed base address and a 30-second timeout, and one set of web-style
 * JSON options. Failures come back as values: an error string or false, not exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;

namespace PcChecker
{
    /// <summary>
    /// Only the first four fields are required; every other field defaults to null, and RiskScore
    /// defaults to zero.
    /// </summary>
    public record ScanResult(List<Finding> Findings, int ItemsScanned, double DurationSec, List<string> Notes,
                             ScanEnvironment? Environment = null, List<ExecEntry>? Executions = null,
                             List<DeletionEntry>? Deletions = null, List<MemoryTrace>? MemoryTraces = null,
                             List<GameFileEntry>? GameFiles = null, HardwareIds? Hardware = null,
                             int RiskScore = 0, string Verdict = "clean");

    public record HardwareIds(Dictionary<string, string> Ids, List<string> Disks, List<string> Macs);

    public record GameFileEntry(string Path, string Kind, string Detail, string Severity);

    public class ApiClient
    {
        private readonly HttpClient _http;
        public ApiClient(string baseUrl)
        {
            // A call that hangs past 30 seconds throws, and the catch blocks below turn that into
            // an error result.
            _http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
        }

        public async Task<(StartResponse? resp, string? error)> StartAsync(string code, string machine)
        {
            try
            {
                // The timestamps taken around the request bracket the moment the server recorded
                // ServerTimeMs.
                DateTimeOffset t0 = DateTimeOffset.UtcNow;
                var res = await _http.PostAsJsonAsync("/api/start",
                    new { accessKey = code, agreed = true, version = Tos.Version, machineName = machine }, Json);
                DateTimeOffset t1 = DateTimeOffset.UtcNow;
                if (res.IsSuccessStatusCode)
                {
                    var body = await res.Content.ReadFromJsonAsync<StartResponse>(Json);
                    if (body is { Ok: true })
                    {
                        if (body.ServerTimeMs > 0)
                        {
                            // Assumes the server stamped its time halfway through the round trip.
                            // Example: with t0=1000 ms, t1=1400 ms and server time 1700 ms, mid is
                            // 1200 ms and the offset is +0.5 s.
                            DateTimeOffset mid = t0 + (t1 - t0) / 2;
                            body.ClockOffsetSec =
                                (DateTimeOffset.FromUnixTimeMilliseconds(body.ServerTimeMs) - mid).TotalSeconds;
                        }
                        return (body, null);
                    }
                    return (null, "Unexpected response from the server.");
                }
                // Only a non-success status reaches this switch; any code other than 404, 400 or
                // 429 gets the generic message.
                string err = (int)res.StatusCode switch
                {
                    404 => "Invalid or expired code. Ask staff for a new one.",
                    400 => "The server rejected the request (terms version mismatch). Download the latest Verity.",
                    429 => "Too many attempts. Wait a few minutes and try again.",
                    var s => $"Server error ({s}). Please try again later.",
                };
                return (null, err);
            }
            catch (Exception e)
            {
                // Covers network errors, timeouts and unreadable bodies, and names the target
                // address to help diagnosis.
                return (null, $"Cannot reach the server ({_http.BaseAddress}): {e.Message}");
            }
        }

        /// <summary>
        /// Returns an empty string when there is no process path or the file cannot be read, so
        /// reporting goes ahead without a hash.
        /// </summary>
        private static string ClientHash()
        {
            try
            {
                string? path = Environment.ProcessPath;
                if (string.IsNullOrEmpty(path))
                    return "";
                using var stream = File.OpenRead(path);
                return Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Result is true only for a success status; any exception yields false.
        /// </summary>
        public async Task<bool> ReportAsync(string code, string sessionToken, ScanResult r)
        {
            try
            {
                var res = await _http.PostAsJsonAsync("/api/report", new
                {
                    accessKey = code,
                    sessionToken,
                    clientHash = ClientHash(),
                    riskScore = r.RiskScore,
                    verdict = r.Verdict,
                    findings = r.Findings,
                    itemsScanned = r.ItemsScanned,
                    durationSec = r.DurationSec,
                    notes = r.Notes,
                    environment = r.Environment,
                    executions = r.Executions,
                    deletions = r.Deletions,
                    memoryTraces = r.MemoryTraces,
                    gameFiles = r.GameFiles,
                    hardware = r.Hardware,
                }, Json);
                return res.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Web defaults write camelCase property names and read them case-insensitively, for both
        /// the anonymous payloads and StartResponse.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json =
            new(System.Text.Json.JsonSerializerDefaults.Web);
    }
}
