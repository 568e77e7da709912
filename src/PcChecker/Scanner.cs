/*
 * Runs the environment checks (debuggers and hooks on this process, analysis tools, virtual
 * machine signs, VPN and proxy settings, connections of flagged processes, a recent Windows
 * install), then combines and scores what they found. All checks report through Add into
 * _findings. AntiTamper also records the PIDs of analysis tools in _suspiciousPids, which
 * NetworkEnvironment reads to choose which TCP connections to report, so AntiTamper has to run
 * first. Correlate only reads _findings and adds combined findings, so it belongs after the
 * checks. RiskScore counts every finding, including those from Correlate.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PcChecker;

public partial class Scanner
{
    // --- Scanner: anti-tamper ---
    private void AntiTamper()
    {
        // debugger attached to Verity
        bool remote = false;
        // The call is wrapped in Try, so a failure simply leaves remote false.
        Try(() => CheckRemoteDebuggerPresent(GetCurrentProcess(), ref remote));
        if (IsDebuggerPresent() || remote)
            Add("high", "Anti-tamper", "A debugger is attached to Verity", "A debugger is attached to the Verity process: scan results may be manipulated.");
        // inline hooks in key ntdll functions (we only READ our own ntdll, nothing dangerous)
        var nt = GetModuleHandleA("ntdll.dll");
        // Reads the first four bytes of each listed export from this process's own ntdll and
        // compares them with the x64 stub prologue. The check runs only in a 64-bit process
        // because that prologue is x64-specific. Exports that cannot be resolved are skipped.
        if (nt != nint.Zero && Environment.Is64BitProcess)
        {
            var hooked = new List<string>();
            foreach (var fn in new[] { "NtReadVirtualMemory", "NtQueryVirtualMemory", "NtOpenProcess", "NtQuerySystemInformation", "NtQueryDirectoryFile", "NtCreateFile", "NtQueryInformationProcess" })
            {
                var addr = GetProcAddress(nt, fn);
                if (addr == nint.Zero) continue;
                var head = new byte[4];
                Marshal.Copy(addr, head, 0, 4);
                // Normal x64 stub: 4C 8B D1 B8 ...   (mov r10, rcx; mov eax, num)
                if (!(head[0] == 0x4C && head[1] == 0x8B && head[2] == 0xD1 && head[3] == 0xB8)) hooked.Add(fn);
            }
            // All altered functions are reported together as one medium finding.
            if (hooked.Count > 0)
                Add("medium", "Anti-tamper", "Verity system calls are hooked", "Modified ntdll functions: " + string.Join(", ", hooked) + ". Some antivirus products do this too, so review manually.");
        }
        // analysis/debug/memory-editor tools while the scan runs
        foreach (var p in Process.GetProcesses())
        {
            // Every process object is disposed, whether it matches or not. Matching uses
            // ProcessName, which lacks the .exe suffix that the message appends.
            using (p)
            {
                if (!AnalysisTools.Contains(p.ProcessName)) continue;
                // The PID is kept so that NetworkEnvironment can report this process's
                // connections.
                _suspiciousPids.Add(p.Id);
                string path = "";
                // MainModule can throw for processes that cannot be inspected. The path then stays
                // empty, but the finding is still added.
                Try(() => path = p.MainModule?.FileName ?? "");
                Add("medium", "Anti-tamper", p.ProcessName + ".exe is running", "Analysis / debugger / memory editor running during the scan: " + path);
            }
        }
    }

    // --- Scanner: virtual machine ---
    private void VirtualMachine()
    {
        var hits = new List<string>();
        Try(() =>
        {
            // The system manufacturer and model, then the BIOS manufacturer and version, are
            // lowercased and searched for any VmMarkers substring. A missing column adds nothing
            // to the string. One Try covers both queries, so a failure in the first one also skips
            // the BIOS check.
            foreach (var row in Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                string mv = (row.GetValueOrDefault("Manufacturer") + " " + row.GetValueOrDefault("Model")).ToLowerInvariant();
                if (VmMarkers.Any(mv.Contains)) hits.Add("machine: " + mv.Trim());
            }
            foreach (var row in Wmi("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS"))
            {
                string bv = (row.GetValueOrDefault("Manufacturer") + " " + row.GetValueOrDefault("SMBIOSBIOSVersion")).ToLowerInvariant();
                if (VmMarkers.Any(bv.Contains)) hits.Add("BIOS: " + bv.Trim());
            }
        });
        // Driver files are looked up by name only in WindowsDir\System32\drivers.
        var canon = Path.Combine(WindowsDir, "System32", "drivers");
        foreach (var d in VmDrivers)
            if (File.Exists(Path.Combine(canon, d))) hits.Add("driver: " + d);
        // The VM check counts as one item, however many signs it finds.
        _items++;
        // One sign gives low and two or more give medium: a VM model string plus one VM driver
        // makes two hits and a medium finding. Only the first five signs appear in the text.
        if (hits.Count > 0)
            Add(hits.Count >= 2 ? "medium" : "low", "Environment", "Scan is running inside a virtual machine",
                "Virtualization signs: " + string.Join("; ", hits.Take(5)) + ". Running the game or the check inside a VM can hide the real machine.");
    }

    // --- Scanner: network environment ---
    private void NetworkEnvironment()
    {
        // active VPN / virtual adapters, system proxy settings, and the connections of
        // processes already marked suspicious
        var vpn = new List<string>();
        Try(() =>
        {
            // Only interfaces that are Up are considered. Name and description are lowercased
            // together and matched against VpnMarkers. The description is kept, then deduplicated
            // and cut to four in the finding.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                string nm = (ni.Name + " " + ni.Description).ToLowerInvariant();
                if (VpnMarkers.Any(nm.Contains)) vpn.Add(ni.Description);
            }
        });
        if (vpn.Count > 0)
            Add("low", "Network", "VPN / virtual network adapter active", string.Join("; ", vpn.Distinct().Take(4)));

        Try(() =>
        {
            // Reads Internet Settings from each user hive. A proxy is reported only when
            // ProxyEnable is a nonzero int and ProxyServer is non-empty. Any AutoConfigURL is
            // reported separately.
            foreach (var sid in UserSids())
            {
                using var k = Microsoft.Win32.Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                if (k == null) continue;
                bool proxy = k.GetValue("ProxyEnable") is int pe && pe != 0;
                string server = k.GetValue("ProxyServer") as string ?? "";
                string pac = k.GetValue("AutoConfigURL") as string ?? "";
                if (proxy && server != "")
                    Add("low", "Network", "System proxy configured", "Proxy: " + server);
                if (pac != "")
                    Add("low", "Network", "Automatic proxy configuration (PAC)", pac);
            }
        });

        // With no suspicious PIDs, the TCP table is not read at all.
        if (_suspiciousPids.Count == 0) return;
        foreach (var (pid, ep) in TcpConnections())
        {
            // Each connection of a flagged process becomes its own finding. If the process has
            // already exited, its name shows as ?.
            if (!_suspiciousPids.Contains(pid)) continue;
            string name = "?";
            Try(() => { using var pr = Process.GetProcessById(pid); name = pr.ProcessName; });
            Add("medium", "Network", "Network connection of a suspicious process", $"{name}.exe (PID {pid}) kapcsolat: {ep}");
        }
    }

    /// <summary>
    /// Calls GetExtendedTcpTable twice: once with no buffer to learn the size, then into an
    /// allocated buffer. A nonzero result from the second call gives an empty list, and the buffer
    /// is always freed.
    /// </summary>
    private static List<(int Pid, string Endpoint)> TcpConnections()
    {
        var result = new List<(int, string)>();
        int size = 0;
        GetExtendedTcpTable(nint.Zero, ref size, false, 2, 5, 0);
        if (size <= 0) return result;
        nint p = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(p, ref size, false, 2, 5, 0) != 0) return result;
            // The buffer starts with a row count, followed by 24-byte rows. Each row is read as
            // state at offset 0, remote address at 12, remote port at 16 and owning PID at 20. Row
            // counts above 20000 are cut off.
            int n = Marshal.ReadInt32(p);
            const int rowSize = 24;
            for (int i = 0; i < n && i < 20000; i++)
            {
                nint row = p + 4 + i * rowSize;
                if (Marshal.ReadInt32(row) != 5/*ESTABLISHED*/) continue;
                // Connections whose remote address is loopback are skipped.
                uint ip = (uint)Marshal.ReadInt32(row + 12);
                if (System.Net.IPAddress.IsLoopback(new System.Net.IPAddress(ip))) continue;
                // The port sits in the low two bytes in network order. For example, bytes 01 BB
                // read as the int 0xBB01; cast to short and swapped, this gives 0x01BB, which is
                // 443.
                ushort port = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row + 16));
                result.Add((Marshal.ReadInt32(row + 20), $"{new System.Net.IPAddress(ip)}:{port}"));
            }
        }
        finally { Marshal.FreeHGlobal(p); }
        return result;
    }

    // --- Scanner: fresh installation ---
    private void FreshInstall()
    {
        // InstallDate is read as Unix seconds. If the key or value is missing, or is not an int,
        // nothing is counted or reported.
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (k?.GetValue("InstallDate") is not int epoch) return;
        _items++;
        var installed = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
        double days = (DateTime.Now - installed).TotalDays;
        // Up to 3 days is medium, up to 14 days is low, and older installs add nothing. For
        // example, 5.5 days gives a low finding showing only the date.
        if (days <= 3)
            Add("medium", "Environment", "Fresh Windows installation", $"Windows was installed at {installed:yyyy-MM-dd HH:mm} ({days:0.0} days ago). Earlier traces cannot be examined on a freshly installed PC.");
        else if (days <= 14)
            Add("low", "Environment", "Recently installed Windows", $"Installed: {installed:yyyy-MM-dd} ({days:0} days ago).");
    }

    // --- Scanner: correlation and final summary ---
    private bool Has(Func<Finding, bool> pred) => _findings.Any(pred);
    private static bool Severe(string s) => s is "critical" or "high";

    // Puts individual findings together into a combined signal (one plus one is high).
    private void Correlate()
    {
        // Each flag tests for at least one finding of a category, most of them with a severity
        // floor. The category texts must match the strings passed to Add elsewhere exactly.
        bool memSevere = Has(f => f.Category == "Memory" && f.Severity != "low");
        bool injection = Has(f => f.Category == "Injected code" && f.Severity != "low");
        bool unknownDll = Has(f => f.Category == "Unknown module in the game");
        bool unknownStrong = Has(f => f.Category == "Unknown module in the game" && f.Severity == "high");
        bool known = Has(f => (f.Category == "Running process (hash)" || f.Category == "Loaded module (hash)") && Severe(f.Severity));
        bool injector = Has(f => f.Category == "Injektor-importok" && f.Severity == "high");
        bool deleted = Has(f => (f.Category.StartsWith("Deleted") || f.Category == "Executed, then deleted program") && f.Severity != "low" && f.Severity != "info");
        // The is-pattern binds tighter than &&, so this means any of the three categories with a
        // severity other than low. An info finding in these categories still counts.
        bool cleaning = Has(f => f.Category is "Anti-forensic" or "Cleanup check" or "Trace-cleaning tool" && f.Severity != "low");
        bool spoof = Has(f => f.Category == "HWID mismatch");
        bool kernelBad = Has(f => f.Category is "Kernel anomaly" or "Loaded kernel driver" && Severe(f.Severity));
        bool antiTamper = Has(f => f.Category == "Anti-tamper" && Severe(f.Severity));

        // Each rule adds one finding when its combination holds, so several rules can fire
        // together, and all of them then weigh in RiskScore.
        if (memSevere && (injection || unknownDll)) Add("critical", "Correlation", "Injected cheat in the game",
            "The game's memory contains cheat strings AND shows injection (unbacked thread / private PE / unknown DLL).");
        if (unknownStrong && injection) Add("critical", "Correlation", "Unknown DLL + manual mapping",
            "Unsigned DLL from a user folder in the game, plus file-less executable code in the game's memory.");
        if (known) Add("critical", "Correlation", "Known cheat file running or loaded",
            "A running process or loaded module matches a cheat file hash in the database exactly.");
        if (injector && (injection || unknownDll)) Add("critical", "Correlation", "Running injector + injection in the game",
            "An unsigned program importing injector functions is running, and the game shows signs of injection.");
        if (deleted && cleaning) Add("high", "Correlation", "Deletion and trace cleaning together",
            "A recently deleted program trace plus log / Prefetch / service tampering.");
        if (spoof && kernelBad) Add("high", "Correlation", "Spoofer-minta",
            "Hardware ID mismatch together with a kernel-level anomaly (driver / code integrity).");
        if (antiTamper && (memSevere || injection)) Add("high", "Correlation", "Tampered scan",
            "Verity was interfered with while the game shows suspicious signals.");
    }

    // 0-100 risk score from the severity counts.
    private (int Score, string Verdict) RiskScore()
    {
        // Weights are 45 per critical, 18 per high and 6 per medium, plus 1 per low up to 15, with
        // the total capped at 100. For example, one critical and two high give 45 + 36 = 81.
        int crit = _findings.Count(f => f.Severity == "critical"), hi = _findings.Count(f => f.Severity == "high");
        int med = _findings.Count(f => f.Severity == "medium"), low = _findings.Count(f => f.Severity == "low");
        int score = Math.Min(100, crit * 45 + hi * 18 + med * 6 + Math.Min(low, 15));
        // The verdict takes the worst severity present, except that a score of 40 or more without
        // any critical raises it to high. For example, seven medium findings score 42 and get
        // high. Only info findings, or none, give clean.
        string v = crit > 0 ? "critical" : hi > 0 || score >= 40 ? "high" : med > 0 ? "medium" : low > 0 ? "low" : "clean";
        return (score, v);
    }
}
