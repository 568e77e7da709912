/*
 * Tests ApiClient against a real ScanService listening on a free loopback port, so every request
 * goes over HTTP. xUnit makes a new instance for each test, so each test gets its own port,
 * service and reports folder. The service knows one code, AB12CD34 in deep mode, and serves a
 * blocklist with one keyword and one ignored path. Dispose stops the service and deletes the
 * folder the service wrote reports into.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ScanServiceStandIn;
using Xunit;

namespace PcChecker.Tests;

/// <summary>Starting a session and submitting a report, against the scan service stand-in on loopback.</summary>
public sealed class ApiClientTests : IDisposable
{
    private readonly int _port = FreePort();
    /// <summary>
    /// A GUID in the folder name keeps each instance's reports apart, so the report test can expect
    /// exactly one file.
    /// </summary>
    private readonly string _reports = Path.Combine(Path.GetTempPath(), "pcchecker-reports-" + Guid.NewGuid().ToString("N"));
    private readonly ScanService _service;
    private readonly ApiClient _api;

    public ApiClientTests()
    {
        // The blocklist goes to the service as JSON text, and the start test reads it back as
        // parsed Keywords and IgnorePaths.
        var blocklist = JsonSerializer.Serialize(new { keywords = new[] { new { name = "Mod Menu", severity = "high" } }, ignorePaths = new[] { @"games\safe" } });
        _service = new ScanService(_port, new Dictionary<string, string> { ["AB12CD34"] = "deep" }, blocklist, _reports);
        _api = new ApiClient($"http://127.0.0.1:{_port}");
    }

    public void Dispose()
    {
        _service.Dispose();
        if (Directory.Exists(_reports)) Directory.Delete(_reports, true);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port. The listener is stopped again so the
    /// service can bind that number.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task AnAcceptedStartGivesTokenModeBlockListAndClockOffset()
    {
        var (info, error) = await _api.StartAsync("AB12CD34", "TESTPC");
        Assert.Null(error);
        Assert.NotNull(info);
        Assert.Equal(32, info!.SessionToken.Length);
        Assert.Equal("deep", info.Mode);
        Assert.Equal("Mod Menu", info.Blocklist.Keywords.Single().Name);
        Assert.Equal(@"games\safe", info.Blocklist.IgnorePaths.Single());
        Assert.NotNull(info.ClockOffsetSec);
        // Service and client run on the same machine, so the reported clock offset should be close
        // to zero.
        Assert.InRange(info.ClockOffsetSec!.Value, -5, 5);
    }

    [Fact]
    public async Task ARefusedStartTellsThePlayerWhy()
    {
        Assert.Equal("Invalid or expired code. Ask staff for a new one.", (await _api.StartAsync("ZZZZ9999", "TESTPC")).error);

        int newerPort = FreePort();
        using (new ScanService(newerPort, new Dictionary<string, string> { ["AB12CD34"] = "fast" }, "{}", _reports, termsVersion: "6.0"))
            Assert.Equal("The server rejected the request (terms version mismatch). Download the latest Verity.",
                (await new ApiClient($"http://127.0.0.1:{newerPort}").StartAsync("AB12CD34", "TESTPC")).error);

        // Counting the refused attempt above, five unknown codes have now reached this service.
        // After that, even the valid code is turned away.
        for (int i = 0; i < 4; i++) await _api.StartAsync("ZZZZ9999", "TESTPC");
        Assert.Equal("Too many attempts. Wait a few minutes and try again.", (await _api.StartAsync("AB12CD34", "TESTPC")).error);

        // Nothing listens on loopback port 1, so the connection fails. The error shows the base
        // address as a normalized URI with a trailing slash.
        var (info, error) = await new ApiClient("http://127.0.0.1:1").StartAsync("AB12CD34", "TESTPC");
        Assert.Null(info);
        Assert.StartsWith("Cannot reach the server (http://127.0.0.1:1/)", error);
    }

    [Fact]
    public async Task AReportIsAcceptedOnlyWithTheSessionsToken()
    {
        var (info, _) = await _api.StartAsync("AB12CD34", "TESTPC");
        var result = new ScanResult(new List<Finding> { new("high", "Running process", "Mod Menu", @"C:\x\modmenu.exe") }, 42, 1.5, new List<string> { "note" },
            RiskScore: 18, Verdict: "high");

        // A wrong token is refused before anything is written, so the reports folder stays empty
        // or missing.
        Assert.False(await _api.ReportAsync("AB12CD34", "not-the-token", result));
        Assert.False(Directory.Exists(_reports) && Directory.EnumerateFiles(_reports).Any());

        // The code is sent in lower case here and still accepted.
        Assert.True(await _api.ReportAsync("ab12cd34", info!.SessionToken, result));
        using var report = JsonDocument.Parse(File.ReadAllText(Directory.EnumerateFiles(_reports).Single()));
        Assert.Equal(42, report.RootElement.GetProperty("itemsScanned").GetInt32());
        Assert.Equal("high", report.RootElement.GetProperty("verdict").GetString());
        Assert.Equal("Mod Menu", report.RootElement.GetProperty("findings")[0].GetProperty("name").GetString());
    }
}
