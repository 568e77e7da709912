using System.Diagnostics;
using System.Net.Http;

namespace PcChecker
{
    /// <summary>
    /// The machine and game environment at scan time: machine uptime, whether FiveM and GTA
    /// are running and for how long, and how far the local clock is off from true time.
    /// </summary>
    public record ScanEnvironment(
        double MachineUptimeSec,
        bool FiveMRunning,
        double? FiveMUptimeSec,
        bool GtaRunning,
        double? GtaUptimeSec,
        // The offset of the local clock from true time in seconds, positive meaning the
        // clock is slow. Null where no source could be reached. See MeasureClock.
        // ClockSources is the number of providers the offset was measured against.
        double? ClockOffsetSec,
        int ClockSources);
    internal static class EnvironmentProbe
    {
        /// <summary>
        /// Any failure while reading the current identity counts as not elevated rather than
        /// aborting the scan.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var pr = new System.Security.Principal.WindowsPrincipal(id);
                return pr.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        static readonly string[] TimeUrls =
        {
            "https://www.google.com/generate_204",
            "https://www.cloudflare.com/",
            "https://www.microsoft.com/",
        };

        // One request's Date header against what the local clock said while it was in flight.
        // Halving the round trip is the estimate of when the server wrote the header, so the
        // answer is good to the network's asymmetry, which under one second is fine.
        static async Task<double?> OffsetFromAsync(HttpClient http, string url)
        {
            try
            {
                // The per-request budget of three seconds sits inside the client's four-second
                // timeout and the five-second overall wait, so a slow server yields null instead
                // of holding up the others.
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(3));
                // HEAD is enough because only the Date header is read; ResponseHeadersRead stops
                // before any body.
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                var t0 = DateTimeOffset.UtcNow;
                using var rsp = await http.SendAsync(req,
                    HttpCompletionOption.ResponseHeadersRead, cts.Token);
                var t1 = DateTimeOffset.UtcNow;
                if (rsp.Headers.Date is not { } server)
                    return null;
                // The request midpoint stands in for when the server stamped the header. For
                // example, t0 = 10.0 s and t1 = 10.4 s give a midpoint of 10.2 s.
                var mid = t0 + (t1 - t0) / 2.0;
                // The Date header has one-second resolution and is truncated, so adding half a
                // second centres the estimate. A server at 12 s against a midpoint of 10.2 s gives
                // an offset of 2.3 s, meaning the local clock is slow.
                return (server - mid).TotalSeconds + 0.5;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// serverOffset joins the web samples as one more source. The result is the median of all
        /// samples, and Sources is how many samples there were.
        /// </summary>
        public static (double? OffsetSec, int Sources) MeasureClock(double? serverOffset)
        {
            var samples = new System.Collections.Generic.List<double>();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Verity/5.0");
                var asks = TimeUrls.Select(u => OffsetFromAsync(http, u)).ToArray();
                // The wait is capped at five seconds. Tasks still running afterwards are ignored,
                // and only requests that finished with a Date header count.
                Task.WaitAll(asks, 5000);
                foreach (var a in asks)
                    if (a.IsCompletedSuccessfully && a.Result is { } v)
                        samples.Add(v);
            }
            catch { }
            if (serverOffset is { } s)
                samples.Add(s);
            if (samples.Count == 0)
                return (null, 0);
            // The median resists one outlying source. Samples of 1, 2 and 9 give 2; samples of 1,
            // 2, 3 and 9 give 2.5.
            samples.Sort();
            var m = samples.Count;
            return (m % 2 == 1 ? samples[m / 2]
                : (samples[m / 2 - 1] + samples[m / 2]) / 2.0, m);
        }


        /// <summary>
        /// Of all processes whose name matches, the earliest start time is used. Processes whose
        /// start time can't be read, for example for lack of access, are skipped.
        /// </summary>
        static double? UptimeOf(Func<string, bool> match)
        {
            DateTime? earliest = null;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!match(p.ProcessName)) continue;
                    var st = p.StartTime;
                    if (earliest is null || st < earliest) earliest = st;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return earliest is null
                ? null
                : Math.Max(0, (DateTime.Now - earliest.Value).TotalSeconds);
        }

        public static ScanEnvironment Capture(double? serverClockOffsetSec)
        {
            // TickCount64 counts milliseconds since boot and doesn't wrap, unlike TickCount.
            var machine = Environment.TickCount64 / 1000.0;
            var fivem = UptimeOf(n => n.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase));
            var gta = UptimeOf(n => n.Contains("GTAProcess", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("GTA5", StringComparison.OrdinalIgnoreCase));
            var (off, n) = MeasureClock(serverClockOffsetSec);
            return new ScanEnvironment(machine, fivem.HasValue, fivem, gta.HasValue, gta, off, n);
        }
    }
}
