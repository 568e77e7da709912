using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PcChecker;

/// <summary>
/// Live process memory checks. Everything here is read-only: the memory
/// is inspected through OpenProcess with query and VM_READ access and
/// ReadProcessMemory, never written.
/// </summary>
public partial class Scanner
{
    /// <summary>
    /// Scans the committed private memory of a process read-only and returns
    /// the suspicious patterns with context, plus drive-letter paths if asked.
    /// Regions without read access or with guard pages are skipped.
    /// </summary>
    private LiveScan ScanLiveProcess(int pid, string label, List<LivePattern> pats,
        bool extractPaths, double maxSec, long maxBytes)
    {
        var h = OpenProcess(0x0410, false, pid); // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ
        if (h == IntPtr.Zero)
        {
            _notes.Add($"Memory of {label} cannot be opened for reading " +
                       $"(error code: {Marshal.GetLastWin32Error()}).");
            return null;
        }

        var scan = new LiveScan();
        try
        {
            // 2 MB chunks with a 512-byte overlap band so a pattern can't
            // slip through at a chunk boundary.
            const int cap = 2 << 20;
            // The buffer holds the carried tail of the previous chunk plus a full new chunk, so a
            // read of cap bytes always fits after up to ContentOverlap carried bytes.
            var buf = new byte[cap + ContentOverlap];
            var chunk = new byte[cap];
            var sw = Stopwatch.StartNew();
            int miSize = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
            long addr = 0;

            while (true)
            {
                // The limits are checked once per region, so a single large region can run past
                // maxSec or maxBytes before the scan is marked partial.
                if (sw.Elapsed.TotalSeconds > maxSec || scan.Bytes > maxBytes)
                {
                    scan.Partial = true;
                    break;
                }
                if (VirtualQueryEx(h, (IntPtr)addr, out var mi, (UIntPtr)miSize) == UIntPtr.Zero) break;
                long rsize = mi.RegionSize.ToInt64();
                long baddr = mi.BaseAddress.ToInt64();
                // A zero-size region or one that does not move past addr would loop forever; stop
                // the walk instead.
                if (rsize <= 0 || baddr + rsize <= addr) break;
                addr = baddr + rsize;

                if (mi.State != 0x1000) continue;                         // committed state only
                if (mi.Type != MEM_PRIVATE || mi.Protect == 0) continue;   // private memory only
                if ((mi.Protect & 0x101) != 0) continue;                   // PAGE_NOACCESS or PAGE_GUARD

                long left = rsize;
                long off = 0;
                int carried = 0;
                while (left > 0)
                {
                    int want = (int)Math.Min(cap, left);
                    ReadProcessMemory(h, (IntPtr)(baddr + off), chunk, want, out IntPtr got);
                    int moved = (int)Math.Min(got.ToInt64(), want);
                    if (moved <= 0) break;

                    Buffer.BlockCopy(chunk, 0, buf, carried, moved);
                    int total = carried + moved;

                    // paths: UTF-16 ":\" marks a drive-letter path
                    if (extractPaths && scan.Paths.Count < 5000)
                    {
                        int colon = new ReadOnlySpan<byte>(buf, 0, total).IndexOf(":\0\\\0"u8);
                        if (colon >= 0)
                        {
                            // total & ~1 drops an odd trailing byte so the UTF-16 decode works on
                            // whole code units. A path split across chunks can be reported twice,
                            // once from the overlap band.
                            string mem = Encoding.Unicode.GetString(buf, 0, total & ~1);
                            foreach (Match m in LivePathRx.Matches(mem))
                                if (scan.Paths.Count < 5000) scan.Paths.Add(m.Value);
                        }
                    }

                    // lowercase in place (A-Z -> a-z only) for case-insensitive
                    // detection, after the path scan has seen the original.
                    for (int i = carried; i < total; i++)
                    {
                        byte b = buf[i];
                        if (b >= (byte)'A' && b <= (byte)'Z') buf[i] = (byte)(b + 32);
                    }
                    var span = new ReadOnlySpan<byte>(buf, 0, total);
                    foreach (var p in pats)
                    {
                        bool wide = false;
                        int idx = IndexOfWord(span, p.Ascii, false);
                        // The ASCII form is tried first, and the wide form only when it is absent,
                        // so the snippet is decoded with the encoding that matched.
                        if (idx < 0) { idx = IndexOfWord(span, p.Wide, true); wide = true; }
                        if (idx < 0) continue;
                        // Only the first hit's context is kept; later chunks only raise the count.
                        // Counts are per chunk, not per occurrence, and a match in the overlap
                        // band can be counted in two chunks.
                        if (scan.Hits.TryGetValue(p.Name, out var prev))
                            scan.Hits[p.Name] = (prev.Pattern, prev.Count + 1, prev.Ctx);
                        else
                            scan.Hits[p.Name] = (p, 1, Snippet(span, idx, wide));
                    }

                    // Keep the last ContentOverlap bytes (already lowercased) at the front of the
                    // buffer so a match straddling two chunks is still found. The carry is reset
                    // for each region, so matches never span two regions.
                    carried = Math.Min(ContentOverlap, total);
                    Buffer.BlockCopy(buf, total - carried, buf, 0, carried);
                    scan.Bytes += moved;
                    off += moved;
                    left -= moved;
                    // A short read means the rest of the region is unreadable; leave the region
                    // rather than retry further into it.
                    if (moved < want) break;
                }
            }
            // one item per 4 KB read, capped
            _items += (int)Math.Min(0x1FFFFFFF, scan.Bytes / 4096);
            if (scan.Partial)
                _notes.Add($"The memory scan of {label} is partial because of the time limit.");
            return scan;
        }
        catch
        {
            _notes.Add($"The memory scan of {label} was interrupted by an error.");
            // A partial result is still returned, so hits found before the error are reported.
            return scan;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>Creates detections from a live scan's hit list.</summary>
    private void ReportLiveHits(LiveScan scan, string label, string category, string where)
    {
        // lots of distinct hits usually means an ordinary process (e.g. browser
        // with cheat words in its own UI strings), not a cheat: cap the severity.
        bool cap = scan.Hits.Count >= 4;
        foreach (var (name, (pat, count, ctx)) in scan.Hits)
        {
            // Capping only lowers "high" to "medium"; lower severities pass through unchanged.
            string sev = cap && pat.Severity == "high" ? "medium" : pat.Severity;
            AddTrace(label, "string", $"{name}: {ctx}", sev);
            Add(sev, category, name,
                $"{label}: the string \"{name}\" was found {where} ({count} locations). " +
                $"Context: \"{ctx}\"");
        }
        if (cap)
            _notes.Add($"{scan.Hits.Count} different patterns were found together in {label} memory, so their severity is capped at medium.");
    }

    /// <summary>
    /// Searches the memory of the DNS client service (Dnscache) for the
    /// network patterns, i.e. among the host names it has resolved.
    /// </summary>
    private void NetworkServiceMemory()
    {
        var pats = BuildPatterns(_networkStrings, DefaultNetworkStrings, true, true);
        var svc = QueryService("Dnscache");
        // Status 4 is the running state; a stopped service or a missing PID skips the scan with a
        // note.
        if (svc is not (4, var pid) || pid <= 0)
        {
            _notes.Add("The DNS client service (Dnscache) is not running; its memory cannot be examined.");
            return;
        }
        var scan = ScanLiveProcess(pid, "DNS-kliens (Dnscache)", pats, false,
            _deep ? 120 : 40, 2L << 30);
        if (scan != null)
            ReportLiveHits(scan, "DNS-kliens (Dnscache)", "Memory (network)",
                "among visited addresses");
    }

    /// <summary>
    /// Explorer memory holds the opened folders and files. Every Explorer
    /// process is searched for the Explorer patterns, and the paths found in
    /// it are converted to drive-letter form and matched against the path rules.
    /// </summary>
    private void ExplorerMemory()
    {
        var pats = BuildPatterns(_explorerStrings, DefaultExplorerStrings, true, false);
        var procs = Process.GetProcessesByName("explorer");
        if (procs.Length == 0)
        {
            _notes.Add("Explorer (explorer.exe) is not running.");
            return;
        }
        foreach (var p in procs)
            using (p)
            {
                var scan = ScanLiveProcess(p.Id, $"Explorer (PID {p.Id})", pats, true,
                    _deep ? 180 : 60, (_deep ? 4L : 1L) << 30);
                if (scan == null) continue;
                ReportLiveHits(scan, $"Explorer (PID {p.Id})", "Memory (Explorer)",
                    "among opened folders and files");
                // The device map is rebuilt per Explorer process so each conversion uses the drive
                // mapping current at that time.
                var map = DosDeviceMap();
                foreach (var raw in scan.Paths)
                {
                    string path = ToDosPath(raw, map);
                    var hit = PathHit(path);
                    if (hit == null) continue;
                    AddTrace("Explorer", "path", path, hit.Severity);
                    Add(hit.Severity, "Memory (Explorer)", hit.Name,
                        $"File/folder present in Explorer memory: {path}");
                }
            }
    }

    /// <summary>
    /// Launch history in the memory of the Program Compatibility Assistant
    /// and the Diagnostic service. Launched .exe paths from user, temporary
    /// or removable locations are recorded; a path rule hit or a missing file
    /// in a user or removable location is reported.
    /// </summary>
    private void CompatServiceMemory()
    {
        var pats = BuildPatterns(null, Array.Empty<KeywordEntry>(), true, false);
        var map = DosDeviceMap();
        int launches = 0;
        foreach (var (name, label) in new[] { ("PcaSvc", "Program Compatibility Assistant"),
                                              ("DPS", "Diagnostic service") })
        {
            var svc = QueryService(name);
            if (svc is not (4, var pid) || pid <= 0)
            {
                if (name == "PcaSvc")
                    _notes.Add("The Program Compatibility Assistant (PcaSvc) is not running; its memory cannot be examined.");
                continue;
            }
            var scan = ScanLiveProcess(pid, $"{label} ({name})", pats, true,
                _deep ? 120 : 40, 2L << 30);
            if (scan == null) continue;
            ReportLiveHits(scan, $"{label} ({name})", "Memory (Compatibility Assistant)",
                "among launched programs");
            foreach (var raw in scan.Paths)
            {
                string path = ToDosPath(raw, map);
                if (!Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                // The "mem|" prefix keeps these keys apart from other entries in _missingChecked,
                // and it also deduplicates the same path found in both PcaSvc and DPS.
                if (!_missingChecked.Add("mem|" + path)) continue;
                _items++;
                // a path rule hit decides the severity; otherwise a missing
                // file in a user or removable location is a signal
                bool exists = true;
                // If File.Exists throws, exists stays true, so an unreadable path is never
                // reported as deleted.
                Try(() => exists = File.Exists(path));
                var hit = PathHit(path);
                string loc = Location(path);
                string sev = hit?.Severity
                    ?? (!exists && (loc == "user" || loc == "removable") ? "medium" : "info");
                // Info-level paths outside user, removable or temp locations are dropped without
                // being traced or counted.
                if (sev == "info" && loc is not ("user" or "removable" or "temp")) continue;

                launches++;
                AddTrace(label, exists ? "launched program" : "launched program, since deleted", path, sev);
                // Info-level launches are traced and counted but do not become detections.
                if (sev == "info") continue;

                Add(sev, "Memory (Compatibility Assistant)",
                    hit?.Name ?? Path.GetFileName(path),
                    !exists
                        ? $"{path}: launched since boot, but the file is gone" +
                          $"{(loc == "removable" ? " (the drive is no longer connected)" : "")} (from {name} memory)."
                        : $"{path}: launched since boot (from {name} memory).");
            }
        }
        _notes.Add($"Compatibility Assistant memory: {launches} programs from user, temporary or removable locations since boot.");
    }

    /// <summary>
    /// Executable memory not backed by a module and threads starting there.
    /// Such memory alone is not enough: JIT engines create it legitimately,
    /// so thread starts, packed PE headers and large RWX regions are reported separately.
    /// </summary>
    private void UnbackedCode(Process g)
    {
        IntPtr h = OpenProcess(0x0410, false, g.Id); // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ
        if (h == IntPtr.Zero)
        {
            _notes.Add($"{g.ProcessName} cannot be opened for the unbacked code check.");
            return;
        }
        try
        {
            int miSize = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
            int threads = 0, unbackedThreads = 0;
            var starts = new List<string>();
            foreach (ProcessThread th in g.Threads)
                using (th)
                {
                    threads++;
                    IntPtr to = OpenThread(0x0040, false, th.Id); // THREAD_QUERY_INFORMATION
                    if (to == IntPtr.Zero) continue;
                    try
                    {
                        // Information class 9 returns the thread's Win32 start address as a
                        // pointer-sized value; a non-zero status or a null address skips the
                        // thread.
                        int rv = NtQueryInformationThread(to, 9, out IntPtr start, IntPtr.Size, out _);
                        if (rv != 0 || start == IntPtr.Zero) continue;
                        if (VirtualQueryEx(h, start, out var mi, (UIntPtr)miSize) == UIntPtr.Zero) continue;
                        // Image-backed starts are treated as normal, and so are starts whose page
                        // is no longer committed.
                        if (mi.Type == MEM_IMAGE || mi.State != 0x1000) continue; // module-backed start address
                        unbackedThreads++;
                        var line = $"thread {th.Id}: 0x{start.ToInt64():X} ({(mi.Type == MEM_PRIVATE ? "private" : "mapped")} memory, protection 0x{mi.Protect:X})";
                        if (starts.Count < 5) starts.Add(line);
                        AddTrace(g.ProcessName, "unbacked thread", line, "high");
                    }
                    finally { CloseHandle(to); }
                }
            if (unbackedThreads > 0)
                Add("high", "Injected code", "Thread starting from unbacked memory in the game",
                    $"{g.ProcessName}: {unbackedThreads}/{threads} thread start addresses do not belong to any loaded module " +
                    $"(possible manually mapped / injected code): {string.Join("; ", starts)}");

            long addr = 0;
            long fileless = 0, filelessBytes = 0;
            int rwx = 0;
            var peInUnbacked = new List<string>();
            var hdr = new byte[4096];
            while (true)
            {
                if (VirtualQueryEx(h, (IntPtr)addr, out var mi, (UIntPtr)miSize) == UIntPtr.Zero) break;
                long rsize = mi.RegionSize.ToInt64();
                long baddr = mi.BaseAddress.ToInt64();
                if (rsize <= 0 || baddr + rsize <= addr) break;
                addr = baddr + rsize;
                if (mi.State != 0x1000) continue;
                if (mi.Type == MEM_IMAGE) continue;           // backed by an image file
                // Protection bits 0x10 to 0x80 are the executable variants; any of them counts the
                // region.
                if ((mi.Protect & 0xF0) == 0) continue;        // not executable
                fileless++;
                filelessBytes += rsize;
                // Only RWX regions of at least 1 MB are counted, because smaller ones are common
                // in JIT code.
                if ((mi.Protect & 0x40) != 0 && rsize >= 1 << 20) rwx++; // PAGE_EXECUTE_READWRITE
                IntPtr got;
                // a PE header in private memory is a manually mapped module;
                // VMProtect/Themida section names in its header make the evidence.
                if (mi.Type == MEM_PRIVATE
                    && ReadProcessMemory(h, (IntPtr)baddr, hdr, hdr.Length, out got)
                    && LooksLikePe(hdr, (int)got.ToInt64()))
                {
                    var pe = PeSectionNames(hdr, (int)got.ToInt64());
                    string packer = pe.FirstOrDefault(IsPackerSection);
                    if (packer is not null)
                    {
                        peInUnbacked.Add($"0x{baddr:X} ({packer})");
                        AddTrace(g.ProcessName, "packed, manually mapped module",
                            $"0x{baddr:X}, {rsize / 1024} KB, szakasz: {packer}", "high");
                    }
                }
                if (rsize >= 512 * 1024)
                    AddTrace(g.ProcessName, "unbacked executable region",
                        $"0x{baddr:X}, {rsize / 1024} KB, {(mi.Type == MEM_PRIVATE ? "private" : "mapped")}, protection 0x{mi.Protect:X}",
                        "info");
            }
            _notes.Add($"{g.ProcessName}: {fileless} executable memory regions not backed by a file " +
                       $"({filelessBytes / 1024 / 1024} MB). JIT engines can cause this on their own.");
            if (peInUnbacked.Count > 0)
                Add("high", "Injected code", "Packed (VMProtect/Themida) module manually mapped into the game",
                    $"{g.ProcessName}: {peInUnbacked.Count} file-less memory regions with a PE header and " +
                    $"packer section: {string.Join("; ", peInUnbacked.Take(5))}");
            if (rwx > 0)
                Add("low", "Injected code", "Large writable and executable unbacked memory region",
                    $"{g.ProcessName}: {rwx} RWX regions of at least 1 MB without a file. Not evidence alone (JIT), strong together with thread and PE signals.");
        }
        catch
        {
            _notes.Add($"The unbacked code check of {g.ProcessName} was interrupted by an error.");
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>The names of the sections of a PE header in the first bytes of a memory region (up to n bytes).</summary>
    private static IEnumerable<string> PeSectionNames(byte[] h, int n)
    {
        // e_lfanew at 0x3C points to the "PE" signature; the COFF header follows it, with the
        // section count at +6 and the optional header size at +20.
        int pe = BitConverter.ToInt32(h, 0x3C);
        // A negative pe would pass this check and throw in the reads below; the caller's catch
        // turns that into the error note.
        if (pe + 24 > n) yield break;
        int sections = BitConverter.ToUInt16(h, pe + 6);
        int optSize = BitConverter.ToUInt16(h, pe + 20);
        // The section table begins after the 24-byte signature and COFF header and the optional
        // header. For example, pe = 0x80 and optSize = 0xF0 give a table at 0x188, with 40-byte
        // entries whose first 8 bytes are the name.
        int table = pe + 24 + optSize;
        // The count is capped at 96, and each entry must end within the n bytes read, so a corrupt
        // header cannot index past the buffer.
        for (int i = 0; i < Math.Min(sections, 96) && table + (i + 1) * 40 <= n; i++)
            yield return Encoding.ASCII.GetString(h, table + i * 40, 8).TrimEnd('\0').ToLowerInvariant();
    }

    private void LiveMemory(List<Process> games)
    {
        // Debug mode is requested so service processes can be opened for reading; a failure is
        // ignored and the stages still run, adding notes where a process cannot be opened.
        Try(Process.EnterDebugMode);
        RunStage("network process memory", NetworkServiceMemory);
        RunStage("Explorer memory", ExplorerMemory);
        RunStage("Compatibility Assistant memory", CompatServiceMemory);
        // the unbacked check runs on the memory targets and on FiveM processes
        foreach (var g in games.Where(x => IsMemoryTarget(x.ProcessName)
                                           || x.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)))
            RunStage($"{g.ProcessName} unbacked code", () => UnbackedCode(g));
        // Debug mode is left only after all stages, because every memory stage above relies on it.
        Try(Process.LeaveDebugMode);
    }
}
