/*
 * Runs a full machine check as an ordered list of weighted stages, reports progress through the
 * supplied IProgress, then scans the file system, collapses duplicate findings, correlates them,
 * computes a risk score and returns everything as a ScanResult. Stage methods share the partial
 * class's fields (_findings via Add/AddFile, _notes, _items and the skip counters), so results
 * build up as the stages run. The game process list found by one stage is read by the module,
 * memory and live-memory stages after it, so their order in the list matters. The rest of the file
 * holds the process, module, process-memory, event-log and registry-artifact checks that the
 * stages call.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using System.Diagnostics.Eventing.Reader;

namespace PcChecker;

public partial class Scanner
{
    /// <summary>
    /// Progress runs from 0 to 100: the stage loop covers roughly the first 68 percent, the
    /// file-system scan fills the range up to 98, and correlation and the final step take 99 and
    /// 100.
    /// </summary>
    public ScanResult Run(IProgress<ScanProgress> p)
    {
        var sw = Stopwatch.StartNew();
        // The lambdas below capture this local variable, not its current value, so the list
        // assigned in the game-processes stage is what the later module and memory stages see when
        // they run.
        var games = new List<Process>();

        // Stages run strictly in list order. The game-processes stage has weight 0, so it moves no
        // progress, but it must stay ahead of every stage that uses games.
        var stages = new List<Stage>
        {
            new(0, 2, "Capturing environment (system clock, running game)...", "environment", CaptureEnvironment),
            new(0, 1, "Anti-tamper: debuggers, hooks, analysis tools...", "anti-tamper", AntiTamper),
            new(0, 1, "Checking for virtual machines and fresh installs...", "virtual machine", VirtualMachine),
            new(0, 1, "Checking for virtual machines and fresh installs...", "install date", FreshInstall),
            new(1, 1, "Logging services and cleanup signs...", "logging services", ServiceHealth),
            new(1, 1, "Logging services and cleanup signs...", "Event Log restarts", EventLogRestarts),
            new(1, 1, "Defender configuration log...", "Defender configuration log", DefenderConfigChanges),
            new(1, 1, "USB storage and disk images...", "USB and virtual disk history", DeviceHistory),
            new(1, 1, "USB storage and disk images...", "disk images", RecentImages),
            new(1, 4, "Execution history (Prefetch, BAM, signatures)...", "execution history", ExecutionHistory),
            new(1, 3, "PE analysis of executed unsigned programs...", "PE-importok", ExecutedImportAnalysis),
            new(1, 4, "Deleted file investigation (USN, Recycle Bin, Amcache, PCA)...", "deleted files", DeletionHistory),
            new(1, 2, "Forensic execution traces (UserAssist, BAM)...", "registry execution traces", RegistryTraces),
            new(1, 2, "Analyzing ShimCache and Amcache...", "ShimCache", Shimcache),
            new(1, 2, "Analyzing ShimCache and Amcache...", "Amcache", Amcache),
            new(1, 1, "Prefetch, Jump List and LNK traces...", "Prefetch", Prefetch),
            new(1, 2, "Prefetch, Jump List and LNK traces...", "Jump List / LNK", ShellTraces),
            new(1, 2, "Checking event logs...", "event logs", EventLogs),
            new(2, 2, "Checking running processes...", "running processes", Processes),
            new(2, 2, "Process forensics (parent, signature, start time)...", "folyamat-forenzika", ProcessForensics),
            new(2, 0, "Looking for the game process...", "game processes", () =>
            {
                // When no game is running, games becomes empty, so the later game stages loop over
                // nothing instead of failing.
                games = Process.GetProcesses().Where(x => IsGame(x.ProcessName)).ToList();
                if (games.Count == 0) _notes.Add("FiveM/GTA was not running during the scan, so memory and module analysis was skipped.");
            }),
            new(2, 2, "Checking game modules (whitelist)...", "game modules", () => { GameModules(games); GameModuleWhitelist(games); }),
            new(2, 12, "Analyzing game memory (this can take a while)...", "game memory", () =>
            {
                // Each memory target runs through its own RunStage call, named after the process,
                // e.g. "GTA5 memory", so every game process gets a separately named stage.
                foreach (var g in games.Where(x => IsMemoryTarget(x.ProcessName))) RunStage(g.ProcessName + " memory", () => MemoryScan(g));
            }),
            new(2, 5, "Live memory (DNS client, Explorer, PcaSvc, game)...", "live memory", () => LiveMemory(games)),
            new(2, 1, "Overlay windows and network connections...", "overlay-ablakok", OverlayWindows),
            new(2, 1, "Overlay windows and network connections...", "network", NetworkEnvironment),
            new(3, 2, "Services and autostart entries...", "services and autostart", ServicesAndAutoruns),
            new(3, 1, "Installed programs...", "installed programs", InstalledPrograms),
            new(3, 1, "Loaded drivers...", "loaded drivers", LoadedDrivers),
            new(3, 1, "Scheduled tasks...", "scheduled tasks", ScheduledTasks),
            new(3, 2, "FiveM and GTA folders, plugins, meta files...", "FiveM folders", FiveM),
            new(3, 2, "FiveM and GTA folders, plugins, meta files...", "game files", GameFilesCheck),
            new(3, 1, "Defender exclusions...", "Defender exclusions", Defender),
            new(3, 1, "Code integrity, hosts file, firewall...", "code integrity", CodeIntegrity),
            new(3, 1, "Code integrity, hosts file, firewall...", "hosts file", HostsFile),
            new(3, 1, "USB devices...", "USB devices", UsbDevices),
            new(3, 1, "Code integrity, hosts file, firewall...", "firewall rules", FirewallRules),
            new(3, 1, "Machine ID and hardware IDs...", "machine ID", MachineIdentity),
            new(3, 2, "Machine ID and hardware IDs...", "hardware IDs", HardwareIdentity),
            new(3, 3, "Kernel drivers and boot settings...", "deep system check", DeepSystem),
            new(3, 6, "Analyzing the USN journal (this can take a while)...", "USN Journal", Usn),
            new(3, 1, "Checking the Recycle Bin...", "Recycle Bin", RecycleBin),
            new(3, 1, "Checking the DNS cache...", "DNS cache", Dns),
        };

        var filesWeight = 68.0;
        // Scaling the weight sum by 100/68 makes the sum of all weights equal 68 percent, whatever
        // it is. A stage of weight w therefore advances the bar by w·68/sum percent; with a sum of
        // 85, the 12-weight memory stage moves it about 9.6 percent.
        var total = stages.Sum(s => s.Weight) * 100.0 / filesWeight;
        double done = 0;
        foreach (var s in stages)
        {
            // Progress is reported before the stage runs, so the label shows the work now in
            // progress.
            Step(p, (int)(done / total * 100), s.Label, s.Group);
            RunStage(s.Name, s.Act);
            done += s.Weight;
        }
        var filesFrom = (int)(done / total * 100);
        Step(p, filesFrom, "Scanning the file system...", 4);
        // Files receives the percent where the stages stopped and the upper bound 98, so it can
        // report its own progress inside that range.
        RunStage("file system", () => Files(p, filesFrom, 98));
        Step(p, 99, "Correlation and scoring...", 5);
        // Duplicates are collapsed before correlation and scoring, so both work on the merged
        // findings.
        CollapseDuplicates();
        RunStage("correlation", Correlate);
        var (riskScore, riskVerdict) = RiskScore();
        Step(p, 100, "Done", 5);
        // Each note is added only when its flag or counter is set, so a scan without skips
        // produces none of these notes.
        if (_deep) _notes.Add("Deep scan mode was active: no folder exclusions, every file name and the contents of executables/scripts were checked.");
        if (_windowsSkipped > 0) _notes.Add($"{_windowsSkipped} ambiguous matches in Windows system folders were not reported (generic vendor file names).");
        if (_listFiles > 0) _notes.Add($"{_listFiles} files contained 3 or more cheat names together (block list, anti-cheat list or developer tool); they were not reported.");
        if (_signedSkipped > 0) _notes.Add($"{_signedSkipped} text matches were not reported because the file has a valid digital signature.");
        if (_trustedSkipped > 0) _notes.Add($"{_trustedSkipped} matches were not reported because the file is validly signed by a trusted publisher.");
        if (_skippedDirs > 0) _notes.Add($"The filter skipped {_skippedDirs} legitimate system, platform or browser folders.");

        // Findings are sorted by the rank that SeverityRank gives, then by category name. OrderBy
        // is stable, so ties keep the order in which they were added.
        return new ScanResult(_findings.OrderBy(f => SeverityRank(f.Severity)).ThenBy(f => f.Category).ToList(), _items, sw.Elapsed.TotalSeconds, _notes, _env, _executions, _deletions, _memTraces, _gameFiles, _hardware, riskScore, riskVerdict);
    }

    /// <summary>
    /// Case-insensitive prefix match: "FiveM" and "GTA5.exe"-style names count as games.
    /// IsMemoryTarget is narrower, so for example a plain "FiveM" process gets module checks but no
    /// memory scan, while "FiveM_GTAProcess" gets both.
    /// </summary>
    private static bool IsGame(string name) =>
        name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("GTA5", StringComparison.OrdinalIgnoreCase);
    private static bool IsMemoryTarget(string name) =>
        name.Contains("GTAProcess", StringComparison.OrdinalIgnoreCase) || name.StartsWith("GTA5", StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Each running process is counted, checked for a masqueraded name, hashed and name-matched.
    /// Window title, module path and version info are read through Try, so a property that cannot
    /// be read leaves its empty default and the process is still checked on what remains.
    /// </summary>
    private void Processes()
    {
        foreach (var pr in Process.GetProcesses())
        {
            _items++;
            string title = "", path = "", orig = "", product = "";
            Try(() => title = pr.MainWindowTitle);
            Try(() => path = pr.MainModule?.FileName ?? "");
            Try(() =>
            {
                if (path != "")
                {
                    var v = FileVersionInfo.GetVersionInfo(path);
                    orig = v.OriginalFilename ?? "";
                    product = v.ProductName ?? "";
                }
            });
            // The masquerade check runs before the ignore filter, so processes in ignored
            // locations are still checked for a misleading name.
            CheckMasquerade(pr.ProcessName, path);
            // An empty path is never treated as ignored here, so processes whose module cannot be
            // read still go through the name checks.
            if (path != "" && IsIgnored(path)) continue;
            CheckHash(path, "Running process (hash)", trustSigned: true);
            // The ?? chain stops at the first match, in this order: executable name, bare process
            // name, window title, path, original file name, product name. Only one finding per
            // process comes from this chain.
            var hit = NameHit(pr.ProcessName + ".exe") ?? Hit(pr.ProcessName) ?? FreeTextHit(title) ?? PathHit(path) ?? NameHit(orig) ?? FreeTextHit(product);
            if (hit != null)
            {
                var detail = pr.ProcessName + ".exe";
                if (title != "") detail += " (\"" + title + "\")";
                // The original name is shown only when it differs from the running name, e.g. a
                // process "svc" whose version info says "tool.exe" gets "[original name:
                // tool.exe]".
                if (orig != "" && !orig.Equals(pr.ProcessName + ".exe", StringComparison.OrdinalIgnoreCase)) detail += " [original name: " + orig + "]";
                if (path != "") detail += " " + path;
                AddFile(hit.Severity, "Running process", hit.Name, detail.Trim(), path);
            }
        }
    }

    /// <summary>
    /// For each game process, walks its loaded modules. A module whose file is gone is reported and
    /// skipped. A path match is reported as is; otherwise the file's metadata is inspected unless
    /// ignored, and a load from a user-writable folder is flagged. Reading Modules can throw, e.g.
    /// for an exited or protected process; then a note is added and the next game is tried.
    /// </summary>
    private void GameModules(List<Process> games)
    {
        foreach (var g in games)
        {
            try
            {
                foreach (ProcessModule mod in g.Modules)
                {
                    _items++;
                    var file = mod.FileName;
                    // An empty file name skips the existence check and goes on to the hash and
                    // path checks.
                    if (!string.IsNullOrEmpty(file) && !File.Exists(file))
                    {
                        Add("medium", "Injected code", "The loaded module's file no longer exists", g.ProcessName + ": " + file);
                        continue;
                    }
                    CheckHash(file, "Loaded module (hash)", trustSigned: true);
                    var h = PathHit(file);
                    if (h != null)
                    {
                        AddFile(h.Severity, "Loaded module", h.Name, g.ProcessName + ": " + file, file);
                    }
                    else
                    {
                        if (!IsIgnored(file)) InspectMetadata(file, "Loaded module");
                        if (InUserWritable(file))
                            AddFile("medium", "Loaded module", "Module loaded from a suspicious location", g.ProcessName + ": " + file, file);
                    }
                }
            }
            catch { _notes.Add("Modules of " + g.ProcessName + " cannot be read."); }
        }
    }

    /// <summary>
    /// Checks for a DOS "MZ" header whose e_lfanew field (offset 60) points to a "PE\0\0"
    /// signature. The offset must lie between 64 and 1024 and inside the n bytes read; e.g. off =
    /// 128 with n = 4096 checks bytes 128 to 131. Fewer than 128 bytes always gives false.
    /// </summary>
    private static bool LooksLikePe(byte[] b, int n)
    {
        if (n < 128 || b[0] != 'M' || b[1] != 'Z') return false;
        var off = BitConverter.ToInt32(b, 60);
        return off >= 64 && off <= 1024 && off + 4 <= n && b[off] == 'P' && b[off + 1] == 'E' && b[off + 2] == 0 && b[off + 3] == 0;
    }

    /// <summary>
    /// Walks the target's address space region by region from address 0, reads readable committed
    /// private and image regions in chunks, and records which cheat strings occur in which regions,
    /// plus private executable regions that start with a PE header. The time and byte limits are
    /// checked only between regions, so one large region is read to its end.
    /// </summary>
    private void MemoryScan(Process g)
    {
        if (_mem.Count == 0) return;
        // 0x0400 and 0x0010 are the query-information and VM-read access rights, enough for
        // VirtualQueryEx and ReadProcessMemory.
        var h = OpenProcess(0x0400 | 0x0010, false, g.Id);
        if (h == IntPtr.Zero) { _notes.Add("Memory of " + g.ProcessName + " cannot be opened for reading."); return; }
        try
        {
            // Each pass holds the carried tail of the previous chunk followed by the new chunk, so
            // a word split across a chunk border is still found.
            var buf = new byte[ContentChunk + ContentOverlap];
            var tmp = new byte[ContentChunk];
            // Maps each string name to the set of region base addresses it was seen in, so
            // repeated hits in one region count once.
            var occ = new Dictionary<string, HashSet<long>>();
            int exec = 0;
            long scanned = 0, address = 0;
            bool limited = false;
            var clock = Stopwatch.StartNew();
            var mbi = (nuint)System.Runtime.InteropServices.Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();

            while (true)
            {
                if (clock.Elapsed.TotalSeconds > _memSeconds || scanned > _memTotalMax) { limited = true; break; }
                if (VirtualQueryEx(h, (IntPtr)address, out var m, mbi) == UIntPtr.Zero) break;
                long size = m.RegionSize.ToInt64(), baseAddr = m.BaseAddress.ToInt64();
                if (size <= 0) break;
                long end = baseAddr + size;
                // A region end that does not move past the current address would loop forever, so
                // the walk stops and the scan is marked partial.
                if (end <= address) { limited = true; break; }
                address = end;

                // 0x1000 is the committed state; reserved or free regions have nothing to read.
                if (m.State != 0x1000 || m.Protect == 0) continue;
                if ((m.Protect & (0x100 | 0x01)) != 0) continue; // guarded / no access
                if (m.Type != MEM_PRIVATE && m.Type != MEM_IMAGE) continue;
                // The 0xF0 mask covers the four execute protection flags.
                bool executable = (m.Protect & 0xF0) != 0;
                long off = 0;
                int carry = 0;
                while (off < size)
                {
                    var want = (int)Math.Min(ContentChunk, size - off);
                    ReadProcessMemory(h, (IntPtr)(baseAddr + off), tmp, want, out var got);
                    var n = (int)Math.Min(got.ToInt64(), want);
                    if (n <= 0) break;
                    Buffer.BlockCopy(tmp, 0, buf, carry, n);
                    int used = carry + n;
                    scanned += n;
                    // The PE test runs only on the first chunk of a region; carry is 0 there, so
                    // buf starts at the region base.
                    if (off == 0 && m.Type == MEM_PRIVATE && executable && LooksLikePe(buf, used)) exec++;
                    // Only the new bytes are lowercased; the carried bytes were lowered in the
                    // previous pass. Only ASCII A–Z is changed.
                    for (int i = carry; i < used; i++)
                        if (buf[i] is >= 65 and <= 90) buf[i] |= 0x20;
                    var span = new ReadOnlySpan<byte>(buf, 0, used);
                    foreach (var (name, _, ascii, utf16) in _mem)
                        if (ContainsWord(span, ascii, false) || ContainsWord(span, utf16!, true))
                        {
                            if (!occ.TryGetValue(name, out var hs)) occ[name] = hs = [];
                            hs.Add(baseAddr);
                        }
                    // Up to ContentOverlap bytes from the end of this pass move to the front of
                    // buf for the next chunk.
                    carry = Math.Min(ContentOverlap, used);
                    Buffer.BlockCopy(buf, used - carry, buf, 0, carry);
                    off += n;
                    if (n < want) break; // partial read: move to the next region
                }
            }
            // Scanned bytes are counted as 4 KiB pages, e.g. 40 MiB adds 10,240 items, capped at
            // half of int.MaxValue.
            _items += (int)Math.Min(int.MaxValue / 2, scanned / 4096);
            // Several cheat names together are list data (block list, anti-cheat signatures,
            // developer tool), not evidence of a specific cheat.
            if (occ.Count >= 3)
            {
                _notes.Add($"{occ.Count} different cheat names were found together in {g.ProcessName} memory (likely a block list or anti-cheat list); they were not reported.");
            }
            else
            {
                foreach (var kv in occ)
                {
                    // Severity comes from the first _mem entry with that name.
                    var sev = _mem.First(x => x.Name == kv.Key).Severity;
                    Add(sev, "Memory", kv.Key, $"{g.ProcessName}: the string \"{kv.Key}\" is present in the game's memory ({kv.Value.Count} memory regions)");
                }
            }
            // One finding summarises all such regions, with their count in the detail.
            if (exec > 0) Add("medium", "Injected code", "Executable PE in private memory",
                $"{g.ProcessName}: {exec} private executable memory regions with a PE header (possible manually mapped code)");
            if (limited) _notes.Add("The memory scan of " + g.ProcessName + " is partial because of the time limit.");
        }
        catch { _notes.Add("The memory scan of " + g.ProcessName + " was interrupted by an error."); }
        finally { CloseHandle(h); }
    }

    // ---------- event logs ----------
    private void ReadEvents(string log, int id, Action<EventRecord> handle)
    {
        try
        {
            // The XPath filter selects a single event ID; records come back in the query's default
            // reading direction.
            using var r = new EventLogReader(new EventLogQuery(log, PathType.LogName, "*[System[(EventID=" + id + ")]]"));
            EventRecord e;
            int n = 0;
            // At most 2000 records per event ID are handled. The count is checked before ReadEvent,
            // so no record is read that is not handled and disposed.
            while (n++ < 2000 && (e = r.ReadEvent()) != null)
            {
                using (e)
                {
                    _items++;
                    handle(e);
                }
            }
        }
        catch { _notes.Add($"Events with ID {id} in the {log} log cannot be read."); }
    }

    /// <summary>
    /// Reads the clear events 1102 and 104, service installs (7045), Defender detections (1116),
    /// blocked driver loads (3033) and system time changes (4616). Each handler decides whether a
    /// record becomes a finding, and some apply age limits and count caps.
    /// </summary>
    private void EventLogs()
    {
        ReadEvents("Security", 1102, e =>
            Add(AgeSeverity(e.TimeCreated), "Anti-forensic", "Security log cleared", $"Security event log cleared: {e.TimeCreated:yyyy-MM-dd HH:mm}"));
        ReadEvents("System", 104, e =>
            Add(AgeSeverity(e.TimeCreated), "Anti-forensic", "Event log cleared", $"An event log was cleared: {e.TimeCreated:yyyy-MM-dd HH:mm}"));

        // 7045: service installed
        ReadEvents("System", 7045, e =>
        {
            // For 7045, property 0 is the service name and property 1 its image path; missing
            // properties become empty strings.
            var name = e.Properties.Count > 0 ? e.Properties[0].Value?.ToString() ?? "" : "";
            var path = e.Properties.Count > 1 ? e.Properties[1].Value?.ToString() ?? "" : "";
            var when = $"{e.TimeCreated:yyyy-MM-dd HH:mm}";
            path = CommandPath(path);
            // The path is tried first, then the name as a .sys file, then the bare name; a path in
            // a user-writable folder is reported only when none of these match.
            var hit = PathHit(path) ?? NameHit(name + ".sys") ?? Hit(name);
            if (hit != null)
                AddFile(DriverSeverity(hit.Severity, path), "Service / driver", hit.Name, $"{name}: {path} ({when})", path);
            else if (InUserWritable(path))
                AddFile("medium", "Service / driver", "Service installed from a suspicious location", $"{name}: {path} ({when})", path);
        });

        // Windows Defender: the threat name is checked before the file path.
        int defCount = 0;
        ReadEvents("Microsoft-Windows-Windows Defender/Operational", 1116, e =>
        {
            // The cap counts only reported detections, since defCount grows after all filters
            // pass, so at most 15 are added.
            if (defCount >= 15) return;
            var vals = e.Properties.Select(x => x.Value?.ToString() ?? "").ToList();
            var threat = vals.FirstOrDefault(v => ThreatRx.IsMatch(v));
            if (threat == null) return;
            if (e.TimeCreated is { } wt && (DateTime.Now - wt).TotalDays > 180) return;
            // The path is usually listed as file:_<path>->...; only the path part is kept.
            var path = vals.FirstOrDefault(v => v.StartsWith("file:_", StringComparison.OrdinalIgnoreCase) || (v.Length > 3 && v[1] == ':' && v[2] == '\\')) ?? "";
            // E.g. "file:_C:\x\a.exe->inner.dll" becomes "C:\x\a.exe": the 6-character prefix is
            // dropped and the text is cut at "->".
            if (path.StartsWith("file:_", StringComparison.OrdinalIgnoreCase)) path = path[6..];
            var cut = path.IndexOf("->", StringComparison.Ordinal);
            if (cut > 0) path = path[..cut];
            var heur = threat.StartsWith("HackTool", StringComparison.OrdinalIgnoreCase)
                         || threat.StartsWith("VirTool", StringComparison.OrdinalIgnoreCase)
                         || threat.StartsWith("Tool", StringComparison.OrdinalIgnoreCase);
            var hit = FreeTextHit(threat) ?? PathHit(path);
            // A list match keeps "low" and raises everything else to "medium"; without a match,
            // HackTool/VirTool/Tool threat names are "medium" and the rest "low".
            var sev = hit != null ? (hit.Severity == "low" ? "low" : "medium") : heur ? "medium" : "low";
            defCount++;
            Add(sev, "Defender detection", threat, $"{path} ({e.TimeCreated:yyyy-MM-dd HH:mm})");
        });

        // 3033: the code-integrity engine blocked a driver load.
        int ciCount = 0;
        ReadEvents("Microsoft-Windows-CodeIntegrity/Operational", 3033, e =>
        {
            // At most 5 blocked loads from the last 90 days are reported.
            if (ciCount >= 5) return;
            if (e.TimeCreated is { } tc && (DateTime.Now - tc).TotalDays > 90) return;
            string msg = "";
            try { msg = e.FormatDescription() ?? ""; } catch { }
            // Takes the first drive path ending in .sys or .dll from the formatted message; an
            // empty or unreadable message gives "unknown file".
            var fileMatch = Regex.Match(msg, @"[A-Za-z]:\\[^\r\n""]+?\.(?:sys|dll)", RegexOptions.IgnoreCase);
            var file = fileMatch.Success ? fileMatch.Value : "unknown file";
            var hit = PathHit(file);
            ciCount++;
            Add(hit?.Severity ?? "medium", "Anti-forensic", "Windows blocked an unsigned driver load", $"{file} ({e.TimeCreated:yyyy-MM-dd HH:mm})");
        });

        // 4616: a process changed the system time (time anomalies are a forensic problem)
        ReadEvents("Security", 4616, e =>
        {
            if (e.TimeCreated is { } wt && (DateTime.Now - wt).TotalDays > 60) return;
            if (e.Properties.Count < 8) return;
            // Property 7 is the changing process, 4 the previous time and 5 the new time; records
            // with fewer than 8 properties are skipped.
            var proc = e.Properties[7].Value?.ToString() ?? "";
            if (proc.EndsWith("svchost.exe", StringComparison.OrdinalIgnoreCase)) return;
            var prev = ToDate(e.Properties[4].Value);
            var now = ToDate(e.Properties[5].Value);
            if (prev == null || now == null) return;
            var diff = Math.Abs((now.Value - prev.Value).TotalMinutes);
            // Shifts under 5 minutes are ignored; e.g. 10:00 to 09:50 gives a 10-minute difference
            // and is reported.
            if (diff < 5) return;
            Add(AgeSeverity(e.TimeCreated), "Anti-forensic", "System time changed", $"{prev:yyyy-MM-dd HH:mm} → {now:yyyy-MM-dd HH:mm} (difference: {diff:F0} min, process: {proc}, logged: {e.TimeCreated:yyyy-MM-dd HH:mm})");
        });
    }

    /// <summary>
    /// Normalises a raw registry value to a path: trims whitespace, NULs and quotes, removes a
    /// 13-character "UEME_RUNPATH:" prefix, and cuts at the first embedded NUL. Null or blank input
    /// gives "".
    /// </summary>
    private static string ArtifactPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var s = value.Trim().Trim('\0').Trim('"');
        if (s.StartsWith("UEME_RUNPATH:", StringComparison.OrdinalIgnoreCase)) s = s[13..].Trim().Trim('"');
        var cut = s.IndexOf('\0');
        if (cut >= 0) s = s[..cut];
        return s;
    }

    /// <summary>
    /// Counts each non-empty path but reports only path-list matches, e.g. "C:\x.exe (Windows BAM,
    /// last run: ..., the file has since been deleted or moved)". The deleted note is added only
    /// for absolute drive paths that no longer exist.
    /// </summary>
    private void ScanArtifact(string category, string source, string? rawPath, string? extra = null)
    {
        var path = ArtifactPath(rawPath);
        if (path.Length == 0) return;
        _items++;

        var hit = PathHit(path);
        if (hit == null) return;

        var detail = path + " (" + source;
        if (!string.IsNullOrWhiteSpace(extra)) detail += ", " + extra;
        if (path.Length > 3 && path[1] == ':' && path[2] == '\\' && !File.Exists(path)) detail += ", the file has since been deleted or moved";
        detail += ")";

        Add(hit.Severity, category, hit.Name, detail);
    }

    /// <summary>
    /// Scans each value name, decoded when a decoder is given, after stripping a .FriendlyAppName
    /// or .ApplicationCompany suffix. With checkData, string value data is scanned too. The
    /// category doubles as the source label.
    /// </summary>
    private void ScanValues(RegistryKey? key, string category, Func<string, string>? decode = null, bool checkData = false)
    {
        if (key == null) return;
        foreach (var name in key.GetValueNames())
        {
            var value = decode?.Invoke(name) ?? name;
            value = Regex.Replace(value, @"\.(FriendlyAppName|ApplicationCompany)$", "");
            ScanArtifact(category, category, value);
            if (checkData) Try(() => { if (key.GetValue(name) is string s) ScanArtifact(category, category, s); });
        }
    }

    /// <summary>
    /// Value names are treated as paths; the first 8 bytes of binary data are read as a FILETIME
    /// and shown only when positive.
    /// </summary>
    private void ScanBam(RegistryKey? key)
    {
        if (key == null) return;
        foreach (var name in key.GetValueNames())
        {
            string? extra = null;
            Try(() =>
            {
                if (key.GetValue(name) is byte[] b && b.Length >= 8)
                {
                    var ft = BitConverter.ToInt64(b, 0);
                    if (ft > 0) extra = $"last run: {DateTime.FromFileTimeUtc(ft).ToLocalTime():yyyy-MM-dd HH:mm}";
                }
            });
            ScanArtifact("Forensic trace (BAM)", "Windows BAM", name, extra);
        }
    }

    /// <summary>
    /// Run count comes from bytes 4–7 and is kept only between 1 and 9,999,999. The last-run
    /// FILETIME at offset 60 needs at least 68 bytes and is kept only for years 2000–2100. Returns
    /// null when neither is usable.
    /// </summary>
    private static string? UserAssistDetails(object? value)
    {
        if (value is not byte[] b || b.Length < 8) return null;
        var parts = new List<string>();
        var run = BitConverter.ToUInt32(b, 4);
        if (run is > 0 and < 10_000_000) parts.Add($"run count: {run}");
        if (b.Length >= 68)
        {
            try
            {
                var t = DateTime.FromFileTimeUtc(BitConverter.ToInt64(b, 60)).ToLocalTime();
                if (t.Year is >= 2000 and <= 2100) parts.Add($"last run: {t:yyyy-MM-dd HH:mm}");
            }
            catch (ArgumentOutOfRangeException) { /* corrupt timestamp */ }
        }
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Lists HKEY_USERS subkeys of local or domain accounts (S-1-5-21 SIDs), leaving out the
    /// _Classes hives. A registry error gives an empty list.
    /// </summary>
    private static IEnumerable<string> UserSids()
    {
        try
        {
            return Registry.Users.GetSubKeyNames()
                .Where(n => n.StartsWith("S-1-5-21") && !n.EndsWith("_Classes")).ToList();
        }
        catch { return Array.Empty<string>(); }
    }
}
