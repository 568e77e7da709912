/*
 * Gathers evidence of which programs ran recently and which files were deleted, for a scanner that
 * raises hits and notes. ExecutionHistory merges parsed Prefetch records, BAM registry timestamps
 * and running-process start times into one ProgramAgg per path or name, evaluates each, then
 * compares BAM names with Prefetch names to spot a wiped Prefetch folder. DeletionHistory runs the
 * USN, Recycle Bin, Amcache and PCA stages in that order, since the Recycle Bin stage skips paths
 * the USN stage already recorded. It then turns the shared deletion counters into summary hits.
 * LoadExecutionRules fills the signer, file-size and PE fingerprint tables from a Blocklist.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PcChecker;

public partial class Scanner
{
    /// <summary>
    /// Blank signer names or publishers, sizes of zero and PE entries lacking a timestamp or
    /// SizeOfImage are dropped. Hints are trimmed and lowercased, and a null hint becomes an empty
    /// string.
    /// </summary>
    void LoadExecutionRules(Blocklist list)
    {
        // A null list becomes empty, so later code can enumerate it without a null check.
        _evasionToolList = list.EvasionTools ?? new();
        // Defaults are written before the list entries, so a list entry with the same name
        // replaces the default publisher.
        foreach (var (name, publisher) in DefaultSigners) _expectedSigners[name] = publisher;
        foreach (var e in list.ExpectedSigners)
            if (!string.IsNullOrWhiteSpace(e.Name) && !string.IsNullOrWhiteSpace(e.Publisher))
                _expectedSigners[e.Name.Trim()] = e.Publisher.Trim();
        foreach (var e in list.FileSizes)
            if (e.Size > 0)
                _sizeSigs.Add((e.Size, e.Name, Sev(e.Severity), (e.Hint ?? "").Trim().ToLowerInvariant()));
        foreach (var e in list.PeFingerprints)
            if (e.Timestamp > 0 && e.SizeOfImage > 0)
                _peSigs.Add((e.Timestamp, e.SizeOfImage, e.Name, Sev(e.Severity)));
    }

    /// Returns true if the path is protected: %SystemRoot% outside of Temp (kind: system),
    /// or under WindowsApps (kind: store).
    static bool IsSystemOrStorePath(string path, out string kind)
    {
        var p = path.ToLowerInvariant();
        // The trailing backslash keeps a sibling folder such as C:\WindowsOld from matching. With
        // WindowsDir "C:\Windows", "c:\windows\temp\x.exe" skips the system branch and is only
        // protected if it also lies under windowsapps.
        var sysRoot = WindowsDir.ToLowerInvariant() + "\\";
        if (p.StartsWith(sysRoot) && !p.StartsWith(sysRoot + "temp\\")) { kind = "system"; return true; }
        if (p.Contains("\\windowsapps\\")) { kind = "store"; return true; }
        kind = "";
        return false;
    }

    /// Verified signature, cached by path.
    (bool trusted, string? subject) InspectSignature(string path)
    {
        // Failed inspections are cached too, so a file that throws is inspected only once per
        // path.
        if (_sigInfo.TryGetValue(path, out var cached)) return cached;
        (bool trusted, string? subject) r;
        // Any exception from Signature.Inspect is recorded as untrusted with no subject.
        try { r = Signature.Inspect(path); } catch { r = (false, null); }
        _sigInfo[path] = r;
        return r;
    }

    static string ShortPublisher(string subject)
    {
        // CN is preferred, then O. A quoted value may contain commas, so subject CN="Example,
        // Ltd", O=X yields Example, Ltd once quotes and spaces are trimmed.
        var m = Regex.Match(subject, "(?:^|, )CN=(\"[^\"]+\"|[^,]+)");
        if (!m.Success) m = Regex.Match(subject, "(?:^|, )O=(\"[^\"]+\"|[^,]+)");
        if (m.Success) return m.Groups[1].Value.Trim('"', ' ');
        // With neither field present, the raw subject is cut to at most 60 characters.
        return subject.Length <= 60 ? subject : subject[..60];
    }

    // ---------------------------------------------------------
    //  PE + PE packers + ban evasion tools
    // ---------------------------------------------------------
    static PeInfo? ReadPe(string path)
    {
        try
        {
            // Shared read, write and delete access lets the header be read from files that other
            // processes hold open.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the first 8192 bytes are examined, so section entries beyond that are not
            // listed.
            var buf = new byte[8192];
            int n = f.Read(buf, 0, buf.Length);
            if (n < 256 || buf[0] != 'M' || buf[1] != 'Z') return null;
            // The DOS header's e_lfanew field at 0x3C gives the offset of the PE signature.
            int pe = BitConverter.ToInt32(buf, 0x3C);
            // pe + 88 bounds every header read below; SizeOfImage ends at pe + 84.
            if (pe < 0 || pe + 88 > n || buf[pe] != 'P' || buf[pe + 1] != 'E' || buf[pe + 2] != 0 || buf[pe + 3] != 0) return null;
            // NumberOfSections, TimeDateStamp and SizeOfOptionalHeader sit at +6, +8 and +20 of
            // the PE signature.
            int nSec = BitConverter.ToUInt16(buf, pe + 6);
            uint timeStamp = BitConverter.ToUInt32(buf, pe + 8);
            int optSize = BitConverter.ToUInt16(buf, pe + 20);
            int opt = pe + 24; // optional header start, SizeOfImage at +56 for both PE32 and PE32+
            uint sizeOfImage = BitConverter.ToUInt32(buf, opt + 56);
            // The section table follows the optional header, whose size was read from the file
            // header.
            int secTable = opt + optSize;
            var names = new List<string>();
            // Each section entry is 40 bytes with an 8-byte NUL-padded name. At most 96 entries
            // are read, and only those lying wholly within the bytes read.
            for (int i = 0; i < Math.Min(nSec, 96) && secTable + (i + 1) * 40 <= n; i++)
                names.Add(Encoding.ASCII.GetString(buf, secTable + i * 40, 8).TrimEnd('\0').ToLowerInvariant());
            return new PeInfo(timeStamp, sizeOfImage, names.ToArray());
        }
        catch { return null; }
    }

    /// <summary>
    /// Expects lowercase names, as ReadPe produces. UPX sections match exactly, while the other
    /// packers match by prefix.
    /// </summary>
    static bool IsPackerSection(string n) =>
        n.StartsWith(".vmp") || n.StartsWith(".themida") || n.StartsWith("themida") || n.StartsWith(".winlice")
        || n.StartsWith(".enigma") || n == "upx0" || n == "upx1" || n.StartsWith(".mpress") || n.StartsWith(".aspack");

    // ---------------------------------------------------------
    //  Prefetch: decompression + parsing
    // ---------------------------------------------------------
    /// Compressed prefetch with a "MAM\x04" header: LZ Xpress Huffman (Windows 8 and later, RtlDecompressBufferEx).
    static byte[]? DecompressMam(byte[] raw)
    {
        // Only the first three header bytes are compared. Bytes 4 to 7 hold the uncompressed size.
        if (raw.Length < 8 || raw[0] != 'M' || raw[1] != 'A' || raw[2] != 'M') return null;
        uint uncompressedSize = BitConverter.ToUInt32(raw, 4);
        // A zero size or one above MaxPrefetchUncompressed is rejected, which bounds the
        // allocation below.
        if (uncompressedSize == 0 || uncompressedSize > MaxPrefetchUncompressed) return null;
        // The compressed payload is everything after the 8-byte header.
        var comp = new byte[raw.Length - 8];
        Buffer.BlockCopy(raw, 8, comp, 0, comp.Length);
        var dest = new byte[uncompressedSize];
        const ushort Xpress = 4; // COMPRESSION_FORMAT_XPRESS_HUFF
        // Both Rtl calls return an NTSTATUS in which zero means success.
        if (RtlGetCompressionWorkSpaceSize(Xpress, out var cws, out var ws) != 0) return null;
        // The workspace is the larger of the two reported sizes, with a floor of 4096 bytes. The
        // finally block frees it on every path.
        var workSpace = Marshal.AllocHGlobal((int)Math.Max(Math.Max(cws, ws), 4096));
        try
        {
            // final is the number of bytes actually produced. Zero is treated as failure, and a
            // shorter result is trimmed.
            if (RtlDecompressBufferEx(Xpress, dest, uncompressedSize, comp, (uint)comp.Length, out var final, workSpace) != 0 || final == 0) return null;
            return final == dest.Length ? dest : dest[..(int)final];
        }
        finally { Marshal.FreeHGlobal(workSpace); }
    }

    PrefetchRec? ParsePrefetch(string file)
    {
        try
        {
            var raw = File.ReadAllBytes(file);
            // Files under 100 bytes or over MaxPrefetchFile are skipped before any parsing.
            if (raw.Length < 100 || raw.Length > MaxPrefetchFile) return null;
            // Uncompressed files fail the MAM check and are parsed as they are.
            var b = DecompressMam(raw) ?? raw;
            if (b.Length < 256 || b[4] != 'S' || b[5] != 'C' || b[6] != 'C' || b[7] != 'A') return null;
            int version = BitConverter.ToInt32(b, 0);
            // The executable name is UTF-16 at offset 16, at most 30 characters, and is cut at the
            // first NUL.
            string exe = Encoding.Unicode.GetString(b, 16, 60).Split('\0')[0];
            var runs = new List<DateTime>();
            // Version 26 and later hold eight last-run slots; older versions hold one. Version 17
            // stores it at 120, the others at 128.
            int count = version >= 26 ? 8 : 1;
            int off = version == 17 ? 120 : 128;
            for (int i = 0; i < count && off + (i + 1) * 8 <= b.Length; i++)
            {
                long ft = BitConverter.ToInt64(b, off + i * 8);
                // The constant is the FILETIME of 1970-01-01 UTC, so empty zero slots and earlier
                // values are dropped.
                if (ft > 116444736000000000L) runs.Add(DateTime.FromFileTimeUtc(ft).ToLocalTime());
            }
            string? actualPath = null;
            if (version >= 23)
            {
                // The region at the offset and length stored at 100 and 104 is read as
                // NUL-separated UTF-16 strings. The length is in bytes and must lie within the
                // buffer.
                int volOff = BitConverter.ToInt32(b, 100), volLen = BitConverter.ToInt32(b, 104);
                if (volOff > 0 && volLen > 0 && volOff + volLen <= b.Length)
                    actualPath = ResolvePrefetchPath(Encoding.Unicode.GetString(b, volOff, volLen).Split('\0'), exe);
            }
            return new PrefetchRec(exe, runs, actualPath);
        }
        catch { return null; }
    }

    /// Converts the \VOLUME{guid}\rest format of the prefetch metadata to an X:\ drive path.
    static string? ResolvePrefetchPath(string[] volumeNames, string exe)
    {
        foreach (var vn in volumeNames)
        {
            // Only strings of at least 12 characters that end in a backslash plus the executable
            // name are considered.
            if (vn.Length < 12 || !vn.EndsWith("\\" + exe, StringComparison.OrdinalIgnoreCase)) continue;
            // The volume prefix is removed, keeping the rest from its leading backslash. For
            // \VOLUME{x}\TOOLS\A.EXE that is \TOOLS\A.EXE.
            var m = Regex.Match(vn, @"^\\VOLUME\{[^}]+\}(\\.+)$", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            // The first fixed or removable drive letter where the file exists wins.
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                var candidate = d.Name.TrimEnd('\\') + m.Groups[1].Value;
                try { if (File.Exists(candidate)) return candidate; } catch { }
            }
            // If no drive has the file, the system drive is assumed, for example C:\TOOLS\A.EXE.
            // Later matching strings are not tried.
            return Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\') + m.Groups[1].Value;
        }
        return null;
    }

    static Dictionary<string, string> DosDeviceMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (char d = 'A'; d <= 'Z'; d++)
        {
            var sb = new StringBuilder(1024);
            // Unmapped letters return zero and are skipped. The target buffer may hold several
            // NUL-separated names, and only the first is used.
            if (QueryDosDeviceW(d + ":", sb, (uint)sb.Capacity) == 0) continue;
            var nt = sb.ToString().Split('\0')[0];
            // The map runs from NT device name to letter. If two letters share a device, the later
            // letter wins.
            if (nt.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) map[nt] = d + ":";
        }
        return map;
    }

    static string ToDosPath(string nt, Dictionary<string, string> map)
    {
        foreach (var kv in map)
            if (nt.StartsWith(kv.Key + "\\", StringComparison.OrdinalIgnoreCase))
                return kv.Value + nt[kv.Key.Length..];
        // Paths on unmapped devices are returned unchanged.
        return nt;
    }

    // ---------------------------------------------------------
    //  BAM: exact timestamps from the Background Activity Moderator service
    // ---------------------------------------------------------
    void ReadBam(DateTime limit, List<(string path, DateTime time)> output)
    {
        var dos = DosDeviceMap();
        // A missing BAM key yields no entries rather than an error.
        using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings");
        if (root is null) return;
        // Each subkey is one user's SID, and each value name under it is an NT device path.
        foreach (var sid in root.GetSubKeyNames())
        {
            using var sidKey = root.OpenSubKey(sid);
            if (sidKey is null) continue;
            foreach (var valueName in sidKey.GetValueNames())
            {
                var data = sidKey.GetValue(valueName) as byte[];
                if (data is null || data.Length < 8) continue;
                // The first 8 bytes of the value data are a FILETIME. Non-binary, short, zero or
                // negative values are skipped.
                long ft = BitConverter.ToInt64(data, 0);
                if (ft <= 0) continue;
                var t = DateTime.FromFileTimeUtc(ft).ToLocalTime();
                if (t < limit) continue;
                output.Add((ToDosPath(valueName, dos), t));
            }
        }
    }

    // ---------------------------------------------------------
    //  Execution history: Prefetch + BAM + running processes.
    //  A program present on several tiers raises the hit once.
    // ---------------------------------------------------------
    void ExecutionHistory()
    {
        var limit = DateTime.Now.AddHours(-24);
        // Keys are lowercased paths, or "name:" plus the executable name when Prefetch gave no
        // path. An unresolved Prefetch record therefore stays separate from a BAM or process entry
        // for the same file.
        var progs = new Dictionary<string, ProgramAgg>(StringComparer.OrdinalIgnoreCase);
        _sigSw.Restart();

        // --- Prefetch: every pf file, parsed; run times within the window ---
        var prefetchNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int pfFiles = 0;
        bool pfRead = true;
        try
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(WindowsDir, "Prefetch"), "*.pf"))
            {
                _items++; pfFiles++;
                var fn = Path.GetFileName(file);
                // The Prefetch name ends in a dash and eight hex digits, which are stripped.
                // APP.EXE-1A2B3C4D.pf gives APP.EXE.
                var pfm = Regex.Match(fn, @"^(.+)-[0-9A-Fa-f]{8}\.pf$");
                prefetchNames.Add((pfm.Success ? pfm.Groups[1].Value : fn).ToUpperInvariant());
                var lastWrite = File.GetLastWriteTime(file);
                // Files last written more than 24 hours and 15 minutes ago are not parsed, but
                // their names stay in prefetchNames.
                if (lastWrite < limit.AddMinutes(-15)) continue;

                var rec = ParsePrefetch(file);
                var exe = rec?.ExeName ?? (pfm.Success ? pfm.Groups[1].Value : fn);
                bool hadTimes = rec is not null && rec.RunTimes.Count > 0;
                // When parsing fails or yields no run times, the file's write time stands in for a
                // run and is labelled as such.
                var times = hadTimes ? rec!.RunTimes : [lastWrite];
                var agg = Agg(rec?.Path?.ToLowerInvariant() ?? "name:" + exe.ToLowerInvariant(), exe, rec?.Path);
                foreach (var t in times)
                    if (t >= limit) agg.Runs.Add((t, hadTimes ? "Prefetch" : "Prefetch (file time)"));
            }
        }
        catch { _notes.Add("The Prefetch folder cannot be read; the 24-hour program list is incomplete."); pfRead = false; }

        // --- BAM ---
        var bamRuns = new List<(string path, DateTime time)>();
        Try(() => ReadBam(limit, bamRuns));
        foreach (var (path, t) in bamRuns)
            Agg(path.ToLowerInvariant(), Path.GetFileName(path), path).Runs.Add((t, "BAM"));

        // --- Running processes: their start time ---
        foreach (var pr in Process.GetProcesses())
        {
            try
            {
                string? path = null; DateTime start = default;
                // Reading MainModule or StartTime can throw for protected processes. Each is
                // wrapped separately, and a process missing either is skipped.
                Try(() => path = pr.MainModule?.FileName);
                Try(() => start = pr.StartTime);
                if (string.IsNullOrEmpty(path) || start == default) continue;
                Agg(path.ToLowerInvariant(), Path.GetFileName(path), path).Runs.Add((start, "Running"));
            }
            catch { }
            finally { pr.Dispose(); }
        }

        // --- Hits ---
        foreach (var agg in progs.Values)
        {
            // Each aggregated program is counted and evaluated once, however many sources reported
            // it.
            _items++;
            EvaluateProgram(agg);
        }

        // --- Anti-forensic: BAM records vs Prefetch ---
        if (pfRead && pfFiles > 0 && bamRuns.Count > 0)
        {
            // Only .exe paths outside the system and Store folders are compared, by uppercase file
            // name, matching the form of prefetchNames.
            var bamNames = bamRuns
                .Where(x => x.path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .Where(x => !IsSystemOrStorePath(x.path, out _))
                .Select(x => Path.GetFileName(x.path).ToUpperInvariant()).Distinct().ToList();
            var missing = bamNames.Where(n => !prefetchNames.Contains(n)).ToList();
            // At least 3 missing and at least 30% of the names give a hit, high at 5 or more and
            // 60%. With 10 names, 4 missing gives medium (4 ≥ 3.0) and 7 missing gives high.
            if (missing.Count >= 3 && missing.Count >= bamNames.Count * 0.30)
                Add(missing.Count >= 5 && missing.Count >= bamNames.Count * 0.60 ? "high" : "medium",
                    "Anti-forensic",
                    "Programs that BAM says were run are missing from Prefetch (possible Prefetch wipe)",
                    $"{missing.Count}/{bamNames.Count} programs, e.g.: {string.Join(", ", missing.Take(6))}");
        }

        Try(RunForensicChecks);

        if (_sigSkipped > 0)
            _notes.Add($"Signatures of {_sigSkipped} programs were not checked because of the time limit.");
        _notes.Add($"Execution history: {progs.Count} programs in the last 24 hours (Prefetch: {pfFiles} files, BAM: {bamRuns.Count} entries).");
        // One entry per program: a path learned from a later source fills in a missing one.
        ProgramAgg Agg(string key, string name, string? path)
        {
            // The first source's name is kept. A path is taken from a later source only while the
            // entry has none.
            if (!progs.TryGetValue(key, out var agg)) progs[key] = agg = new ProgramAgg { Name = name, Path = path };
            agg.Path ??= path;
            return agg;
        }

        void RunForensicChecks() => EvasionTools(prefetchNames);
    }

    // ---------------------------------------------------------
    //  Deletions: USN journal, Recycle Bin history, orphan leftovers,
    //  missing-file checks (an inventory entry whose file no longer exists)
    // ---------------------------------------------------------
    static string TimeText(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss");

    /// $Recycle.Bin info record (v1, v2): original path + deletion timestamp.
    static (string path, DateTime? when, long size)? ParseRecycleInfo(byte[] b)
    {
        if (b.Length < 28) return null;
        string path;
        // The Int64 at offset 0 is the format version. Version 2 stores a character count at 24
        // and the path from 28, bounded by the buffer. Other versions read from 24 to the end,
        // rounded down to an even length.
        if (BitConverter.ToInt64(b, 0) == 2)
        {
            int len = BitConverter.ToInt32(b, 24);
            int bytes = Math.Max(0, Math.Min(b.Length - 28, len * 2));
            path = Encoding.Unicode.GetString(b, 28, bytes);
        }
        else path = Encoding.Unicode.GetString(b, 24, (b.Length - 24) & ~1);
        path = path.TrimEnd('\0');
        int nul = path.IndexOf('\0');
        // The path is cut at the first remaining NUL, so trailing padding is dropped.
        if (nul >= 0) path = path[..nul];
        DateTime? when = null;
        long ft = BitConverter.ToInt64(b, 16);
        // Out-of-range FILETIMEs throw and are caught, leaving the time null. The size is the
        // Int64 at offset 8.
        if (ft > 0) { try { when = DateTime.FromFileTime(ft); } catch { } }
        return (path, when, BitConverter.ToInt64(b, 8));
    }

    void RecentRecycleBin(DateTime limit)
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if ((drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) || !drive.IsReady) continue;
            var recycle = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
            if (!Directory.Exists(recycle)) continue;
            try
            {
                foreach (var sidDir in Directory.EnumerateDirectories(recycle))
                    foreach (var info in Directory.EnumerateFiles(sidDir, "$I*"))
                    {
                        _items++;
                        Try(() =>
                        {
                            var parsed = ParseRecycleInfo(File.ReadAllBytes(info));
                            // Records that fail to parse, lack a time or fall before the limit are
                            // ignored.
                            if (parsed is not { } rec || rec.when is not { } when || when < limit) return;
                            if (!DeletionExt.Contains(Path.GetExtension(rec.path))) return;
                            // Paths the USN stage already recorded are skipped, so UsnDeletions
                            // must run first.
                            if (_usnDeleted.ContainsKey(rec.path)) return;
                            RecordDeleted(when, rec.path, "Moved to Recycle Bin", "Recycle Bin");
                        });
                    }
            }
            catch { _notes.Add($"The Recycle Bin on {drive.Name} cannot be read (recent deletions)."); }
        }
    }

    byte[]? ReadAmcacheBytes()
    {
        // The hive is read at most once. Later calls return the same bytes, or null after a
        // failure.
        if (_amcacheTried) return _amcacheBytes;
        _amcacheTried = true;
        try
        {
            var path = Path.Combine(WindowsDir, "appcompat", "Programs", "Amcache.hve");
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Hives over 256 MiB are not loaded.
            if (fs.Length > 256L * 1024 * 1024) return null;
            var bytes = new byte[fs.Length];
            int read = 0;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full or a read returns zero.
            while (read < bytes.Length)
            {
                int n = fs.Read(bytes, read, bytes.Length - read);
                if (n <= 0) break;
                read += n;
            }
            _amcacheBytes = bytes;
        }
        catch { _amcacheBytes = null; }
        return _amcacheBytes;
    }

    /// Shared path: an inventory entry (PCA/Amcache/PF) whose file no longer exists.
    void CheckMissingProgram(string path, DateTime recorded, string source, string? sha1)
    {
        // HashSet.Add returns false for a path already seen, so each path is checked once across
        // all sources.
        if (string.IsNullOrWhiteSpace(path) || !_missingChecked.Add(path)) return;
        _items++;
        bool exists = true;
        // If the existence check throws, exists stays true and the entry is treated as present.
        Try(() => exists = File.Exists(path));
        if (exists) return;

        var name = Path.GetFileName(path);
        var location = Location(path);
        var elapsed = DateTime.Now - recorded;
        var fileHit = FileNameHit(name);
        // A file-name hit takes precedence. The SHA-1 lookup is used only when the name matches
        // nothing.
        if (fileHit is null && sha1 is not null && _hashes.TryGetValue(sha1, out var byHash)) fileHit = byHash;
        // Without a hit, a user or removable path recorded 1 hour ago is high and one 3 hours ago
        // is medium. A temp path is low, and anything else is info.
        var severity = fileHit?.Severity
            ?? (location is "user" or "removable" ? (elapsed.TotalHours <= 2 ? "high" : "medium")
                : location == "temp" ? "low" : "info");

        var usnNote = _usnDeleted.TryGetValue(path, out var t) ? $", deleted: {TimeText(t)}" : "";
        // Every missing entry is listed as a deletion, including info ones, but only non-info ones
        // raise a hit and are flagged.
        AddDeletion(recorded, "Listed in the program inventory, but the file is gone", path, source, severity);
        if (severity == "info") return;
        _deletionFlagged.Add(path);
        Add(severity, $"Deleted program ({source})",
            fileHit?.Name ?? name,
            $"{path}: Windows recorded it at {TimeText(recorded)} ({FormatSpan(elapsed.TotalSeconds)} ago), but the file is no longer there{usnNote}" +
            (location == "removable" ? " (the drive is no longer connected)" : "") +
            (sha1 is not null && _hashes.ContainsKey(sha1) ? "; its SHA-1 hash is on the block list" : "") + ".");
    }

    /// Amcache InventoryApplicationFile: the majority of the execution history.
    void AmcacheVsDisk()
    {
        // The window is 7 days in deep mode and 1 day otherwise.
        var limit = DateTime.Now.AddDays(_deep ? -7 : -1);
        var bytes = ReadAmcacheBytes();
        if (bytes is null) { _notes.Add("Amcache is locked by Windows: the program inventory comparison used the PCA log and BAM instead."); return; }
        var hive = new Hive(bytes);
        var invApps = hive.Find(hive.RootKey, "Root", "InventoryApplicationFile");
        if (invApps is null) { _notes.Add("Amcache has no InventoryApplicationFile list (older Windows)."); return; }
        int n = 0;
        foreach (var kid in hive.Subkeys(invApps.Value))
        {
            // The key's last-write time serves as the recorded time.
            if (hive.KeyTime(kid) is not { } ts || ts < limit) continue;
            if (hive.Value(kid, "LowerCaseLongPath") is not string path || path.Length < 4) continue;
            n++;
            // A 44-character FileId loses its first 4 characters, leaving 40 lowercase hex
            // characters for the _hashes lookup.
            string? sha1 = hive.Value(kid, "FileId") is string fid && fid.Length == 44 ? fid[4..].ToLowerInvariant() : null;
            CheckMissingProgram(path, ts, "Amcache", sha1);
        }
        _notes.Add($"Amcache: {n} programs in the last {(_deep ? "7 days" : "24 hours")} (the newest, not yet flushed entries may be missing).");
    }

    /// PCA (Program Compatibility Assistant): GUI launches even before Prefetch exists.
    void PcaVsDisk()
    {
        var path = Path.Combine(WindowsDir, "appcompat", "pca", "PcaAppLaunchDic.txt");
        if (!File.Exists(path)) return;
        var limit = DateTime.Now.AddDays(_deep ? -7 : -1);
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch { _notes.Add("The PCA log (PcaAppLaunchDic.txt) cannot be read."); return; }
        foreach (var line in lines)
        {
            // The last pipe separates the path from the timestamp. Lines without one, or with a
            // path shorter than 4 characters, are skipped.
            var pipe = line.LastIndexOf('|');
            if (pipe < 4) continue;
            // The timestamp is parsed as UTC in this exact format and then converted to local
            // time. Lines that fail to parse are skipped.
            if (!DateTime.TryParseExact(line[(pipe + 1)..].Trim(), "yyyy-MM-dd HH:mm:ss.fff",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var t)) continue;
            var when = t.ToLocalTime();
            if (when < limit) continue;
            CheckMissingProgram(line[..pipe].Trim(), when, "PCA", null);
        }
    }

    /// USN journal + Recycle Bin + program inventory comparisons, then the summary hits.
    void DeletionHistory()
    {
        var limit = DateTime.Now - DeletionWindow;
        var tierText = _deep ? "24 hours" : "2 hours";

        // The USN stage runs first so the Recycle Bin stage can skip paths the USN stage already
        // recorded.
        RunStage("USN journal (deletions)", () => UsnDeletions(limit));
        RunStage("Recycle Bin (recent deletions)", () => RecentRecycleBin(limit));
        RunStage("Amcache comparison", AmcacheVsDisk);
        RunStage("PCA comparison", PcaVsDisk);

        if (_pfDeleted.Count > 0)
        {
            // Severity is high with 5 or more deleted Prefetch files, or with at least 2 deleted
            // within 30 minutes before the scan.
            var sev = _pfDeleted.Count >= 5 || _pfDeletedRecent >= 2 ? "high" : "medium";
            Add(sev, "Anti-forensic", "Prefetch files deleted in the last " + tierText,
                $"{_pfDeleted.Count} Prefetch files were deleted" + (_pfDeletedRecent > 0 ? $", {_pfDeletedRecent} of them within 30 minutes before the scan" : "") + $", e.g.: {string.Join(", ", _pfDeleted.Distinct(StringComparer.OrdinalIgnoreCase).Take(8))}");
        }

        // Only emptied names with program or archive extensions count toward the hit.
        var exeEmptied = _recycleEmptied.Where(n => IsExecExt(Path.GetExtension(n)) || IsArchiveExt(Path.GetExtension(n))).ToList();
        if (exeEmptied.Count > 0)
            Add("medium", "Deleted file", "The Recycle Bin was emptied in the last " + tierText,
                $"{exeEmptied.Count} programs or archives permanently deleted from the Recycle Bin (e.g. {string.Join(", ", exeEmptied.Take(6))}). Their original names are unknown.");

        // A folder counts only when it had both an archive and a program deleted.
        foreach (var (dir, (exe, arc)) in _deletedByDir)
            if (exe > 0 && arc > 0)
                Add("medium", "Deleted file", "Archive and program deleted together",
                    $"{dir}: {arc} archives and {exe} programs deleted in the last {tierText}.");

        // The comparison is reversed, so entries sort newest first by ordinal string order. This
        // is chronological when Time uses the TimeText format.
        _deletions.Sort((a, b) => string.CompareOrdinal(b.Time, a.Time));
        _notes.Add($"Deletions: {_deletions.Count} entries in the last {tierText} (USN journal, Recycle Bin, Amcache/PCA).");
    }
}
