using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PcChecker;

public partial class Scanner
{
    static bool IsSelf(string p) => p.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
        p.Contains(@"\.net\Verity", StringComparison.OrdinalIgnoreCase);

    // A root-level folder can be skipped without being traversed
    bool SkipTop(string d)
    {
        // Reparse points are not followed, so junctions can't cause loops or double scans.
        if (SkipName(Path.GetFileName(d)) || (!_deep && d.Equals(WindowsDir, StringComparison.OrdinalIgnoreCase)) || IsReparse(d)) return true;
        if (IsIgnoredDir(d)) { _skippedDirs++; return true; }
        return false;
    }

    // Root-level folders → work units; while levels remain a folder only contributes its own files
    // and is split into its subfolders, at the last level the folder is walked whole
    void AddUnits(List<(string Dir, bool Content)> units, string dir, int levels)
    {
        // Content = true makes Walk read only that folder's own files (depth 0); false walks the
        // whole subtree. Each folder therefore has its files read exactly once.
        if (levels <= 0) { units.Add((dir, false)); return; }
        units.Add((dir, true));
        string[] subs;
        try { subs = Directory.GetDirectories(dir); }
        catch { units.Add((dir, false)); return; }
        foreach (var d in subs)
        {
            if (SkipTop(d)) continue;
            var dh = Hit(Path.GetFileName(d));
            if (dh != null) Add("low", "Folder", dh.Name, d);
            AddUnits(units, d, levels - 1);
        }
    }

    // Depth fairness: large root-level folders (Users, Windows, Program Files, ProgramData) are
    // split into smaller units, so sheer tree size doesn't decide which ones a limit hits
    void Files(IProgress<ScanProgress>? p, int from, int to)
    {
        _walkSw.Restart(); _contentSw.Restart(); _metaSw.Restart();
        var drives = new List<string>();
        foreach (var d in DriveInfo.GetDrives())
            try { if (d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady) drives.Add(d.RootDirectory.FullName); } catch { }
        // Work = root-level folders of each drive
        var units = new List<(string Dir, bool Content)>();
        foreach (var root in drives)
        {
            // Content = true, so only the root's own files; its folders become separate units
            // below.
            units.Add((root, true));                    // Root-level loose files too
            try { foreach (var d in Directory.EnumerateDirectories(root))
            {
                if (SkipTop(d)) continue;
                var n = Path.GetFileName(d);
                int levels =
                    n.Equals("Users", StringComparison.OrdinalIgnoreCase) ? 3 :   // per-user traces live here
                    n.Equals("Windows", StringComparison.OrdinalIgnoreCase) ? 2 :
                    n.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("ProgramData", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                AddUnits(units, d, levels);
            } } catch { }
        }
        if (!_deep)
        {
            // Thorough mode scans Windows in full; standard mode still digs into the few
            // subfolders where everything recent shows up
            foreach (var sub in new[] { @"System32\drivers", "Temp", @"System32\Tasks" })
                units.Add((Path.Combine(WindowsDir, sub), false));
        }
        for (int i = 0; i < units.Count; i++)
        {
            if (_walkStopped || _walkSw.Elapsed.TotalMinutes > _walkMin)
            { _notes.Add("The file search is partial because of the time limit."); return; }
            // Linear progress across units. Example: from 10, to 60, 4 units, i = 2 gives 10 + 50
            // × 0.5 = 35.
            int start = from + (int)((to - from) * (i / (double)units.Count));
            Step(p, start, "Scanning files: " + units[i].Dir);
            // The fixed Windows subfolders may not exist, hence the existence check on full-walk
            // units.
            if (units[i].Content) Walk(units[i].Dir, 0, true);
            else if (Directory.Exists(units[i].Dir)) Walk(units[i].Dir, int.MaxValue, true);
        }
    }

    void Walk(string root, int maxDepth, bool content)
    {
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            // _walkStopped lets Files stop at the next unit with the time-limit note.
            if (_walkSw.Elapsed.TotalMinutes > _walkMin) { _walkStopped = true; return; }
            var (dir, depth) = stack.Pop();
            bool? fxTree = null;
            // Lazy and evaluated at most once per directory.
            bool Fx() => fxTree ??= IsFxServerDir(dir);    // Cached: directories can hold thousands of files
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    _items++;
                    var name = Path.GetFileName(f);
                    var nh = FileNameHit(name);
                    // High-severity names are reported even inside an IsFxServerDir tree; lower
                    // ones are suppressed there.
                    if (nh != null && (nh.Severity == "high" || !Fx())) AddFile(nh.Severity, "File", nh.Name, f, f);
                    var ext = Path.GetExtension(name);
                    if (_macro.Count > 0 && !Fx() && (ext.Equals(".ahk", StringComparison.OrdinalIgnoreCase) ||
                        ext.Equals(".lua", StringComparison.OrdinalIgnoreCase) ||
                        (name.Equals("settings.db", StringComparison.OrdinalIgnoreCase) && f.Contains(@"\lghub\", StringComparison.OrdinalIgnoreCase))))
                        ScanMacroFile(f);
                    if (_hashes.Count > 0 && _scanExt.Contains(ext)) CheckHash(f, "Hash match", false);
                    if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    { if (_deep || InUserWritable(f)) Try(() => ScanZip(f)); }
                    else if (content && !IsSelf(f) && !Fx() && (ContentExt(ext) || (_hashes.Count > 0 && _scanExt.Contains(ext))))
                    {
                        // Any binary can embed cheat strings, not just loaders → every PE gets inspected
                        if (nh == null && IsExecExt(ext) && (_deep || InMetadataScope(f)) && MetaBudgetOk())
                            InspectMetadata(f, "Metaadat");
                        long len = 0; Try(() => len = new FileInfo(f).Length);
                        ScanFileContent(f, len, ContentExt(ext));
                    }
                }
            }
            catch { continue; }
            if (depth >= maxDepth) continue;
            try
            {
                foreach (var d in Directory.EnumerateDirectories(dir))
                {
                    var dn = Path.GetFileName(d);
                    if (SkipName(dn) || (!_deep && d.Equals(WindowsDir, StringComparison.OrdinalIgnoreCase)) || IsReparse(d)) continue;
                    if (IsIgnoredDir(d)) { _skippedDirs++; continue; }
                    var dh = Hit(dn);
                    if (dh != null) Add("low", "Folder", dh.Name, d);
                    if (dn.Equals("site-packages", StringComparison.OrdinalIgnoreCase))
                        Try(() => CheckPythonToolchain(d));
                    stack.Push((d, depth + 1));
                }
            }
            catch { }
        }
    }

    void ScanZip(string path)
    {
        if (new FileInfo(path).Length > _zipMax) return;
        using var zip = ZipFile.OpenRead(path);
        int n = 0;
        foreach (var entry in zip.Entries)
        {
            // Stops after 5000 entries, and at the first hit, so one archive yields at most one
            // finding.
            if (++n > 5000) break;
            _items++;
            var h = FileNameHit(entry.Name);
            if (h != null) { Add(h.Severity, "Archive content", h.Name, path + " → " + entry.FullName); return; }
        }
    }

    // Scans a file's raw content: each chunk is lowercased and checked against all memory strings
    void ScanFileContent(string path, long length, bool scanText)
    {
        if (_contentDisabled || !scanText || _mem.Count == 0) return;
        // Example: a 511-byte file is skipped, a 512-byte file is read.
        if (length < 512 || length > _contentFileMax) return;   // Small files the filename scan already covers fine
        if (IsCloudPlaceholder(path)) return;                   // Opening it would download it
        if (_contentSw.Elapsed.TotalMinutes > _contentMin || _contentBytes > _contentTotalMax)
        { _contentDisabled = true; _notes.Add("The file content scan is partial because of the time limit."); return; }
        try
        {
            // One reused buffer instead of a fresh allocation per file
            _fileBuf ??= new byte[ContentChunk + ContentOverlap];
            // Full share mode, so files held open by services (swap folder, Prefetch…) can be read too
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                65536, FileOptions.SequentialScan);
            HashSet<string>? hits = null;          // Per phrase, once: repeats add nothing
            int carry = 0;                         // Bytes reused from the previous chunk
            int n;
            while ((n = fs.Read(_fileBuf, carry, ContentChunk)) > 0)
            {
                int len = carry + n;
                _contentBytes += n;
                if (scanText)
                {
                    // Only the newly read bytes are lowered; the carried-over bytes were already
                    // lowered in the previous pass. Only ASCII A–Z is changed, so non-ASCII bytes
                    // stay as they are.
                    for (int i = carry; i < len; i++) { var c = _fileBuf[i]; if (c is >= 65 and <= 90) _fileBuf[i] = (byte)(c + 32); }
                    var span = new ReadOnlySpan<byte>(_fileBuf, 0, len);
                    foreach (var m in _mem)
                    {
                        if (hits != null && hits.Contains(m.Name)) continue;
                        // Plain lowercase match, plus a variant that tolerates separators
                        // ("Spoofing Engine", "spoofing_engine" or "spoofing-engine" alike)
                        if (ContainsWord(span, m.Ascii, false) || ContainsWord(span, m.Wide, true)) (hits ??= new HashSet<string>()).Add(m.Name);
                    }
                }
                // The last ContentOverlap bytes move to the front and the next read lands after
                // them. A phrase split across two reads is then seen whole.
                carry = Math.Min(ContentOverlap, len);
                Buffer.BlockCopy(_fileBuf, len - carry, _fileBuf, 0, carry);   // Overlap: no phrase can straddle the seam
            }
            if (hits is null) return;
            // Three or more distinct phrases are only counted, not reported per phrase.
            if (hits.Count >= 3) { _listFiles++; return; }   // A listing of several cheats
            // Validly signed code that merely mentions a cheat string is not treated as a cheat host
            if (IsValidlySigned(path)) { _signedSkipped++; return; }
            foreach (var name in hits)
            {
                var m = _mem.First(x => x.Name == name);
                AddFile(m.Severity, "File content", name, path + " (the file contains a known cheat string: \"" + name + "\")", path);
            }
        }
        catch { }
    }

    static bool IsExecExt(string ext) => ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".sys", StringComparison.OrdinalIgnoreCase) || ext.Equals(".asi", StringComparison.OrdinalIgnoreCase);
    static bool IsArchiveExt(string ext) => ext.Equals(".rar", StringComparison.OrdinalIgnoreCase) || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".7z", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Thorough mode looks back 24 hours, standard mode 2 hours.
    /// </summary>
    TimeSpan DeletionWindow => TimeSpan.FromHours(_deep ? 24 : 2);

    static string Location(string path)
    {
        var p = path.ToLowerInvariant();
        if (p.Contains(@"\downloads\") || p.Contains(@"\desktop\") || p.Contains(@"\documents\")) return "user";
        if (p.Contains(@"\temp\") || p.Contains(@"\tmp\")) return "temp";
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return "other";
            var di = new DriveInfo(root);
            // A drive that can't be queried is treated as removable, the higher-ranked location.
            if (!di.IsReady || di.DriveType is DriveType.Removable or DriveType.CDRom) return "removable";
        }
        catch { return "removable"; }
        return "other";
    }

    static string LocationText(string loc) => loc switch
    {
        "user" => "from a user folder",
        "removable" => "from a removable or disconnected drive",
        "temp" => "from a temporary folder",
        _ => ""
    };

    void AddDeletion(DateTime time, string action, string path, string source, string severity)
    {
        // At most 1500 entries are kept; later ones are dropped silently.
        if (_deletions.Count >= 1500) return;
        _deletions.Add(new DeletionEntry(TimeText(time), action, path, source, severity));
    }

    // How suspicious a vanished file is: programs and archives gone from user folders
    // or removable drives rank higher
    string ClassifyDeleted(string path, string loc)
    {
        var name = Path.GetFileName(path);
        var ext = Path.GetExtension(name);
        var nh = FileNameHit(name);
        if (nh != null) return nh.Severity;
        if (IsExecExt(ext)) return loc is "user" or "removable" ? "medium" : "info";
        if (IsArchiveExt(ext)) return loc is "user" or "removable" ? "low" : "info";
        return "info";
    }

    // Prefetch files are counted separately; everything else is rated by type and location
    void RecordDeleted(DateTime time, string path, string action, string source)
    {
        var name = Path.GetFileName(path);
        var ext = Path.GetExtension(name);
        var dir = Path.GetDirectoryName(path) ?? "";
        if (ext.Equals(".pf", StringComparison.OrdinalIgnoreCase) && dir.Equals(Path.Combine(WindowsDir, "Prefetch"), StringComparison.OrdinalIgnoreCase))
        {
            _pfDeleted.Add(name);
            if (DateTime.Now - time <= RecentCleanup) _pfDeletedRecent++;
            AddDeletion(time, action, path, source, "medium");
            return;
        }
        var loc = Location(path);
        var sev = ClassifyDeleted(path, loc);
        bool recent = DateTime.Now - time <= RecentCleanup;
        // Only executables are raised to high; recent archives stay low.
        if (recent && sev == "medium" && IsExecExt(ext)) sev = "high";
        if (recent) action += " (within 30 minutes before the scan)";
        AddDeletion(time, action, path, source, sev);
        if (loc is "user" or "removable")
        {
            _deletedByDir.TryGetValue(dir, out var dcnt);
            // Per-folder counts (executables, archives); other types leave the tuple unchanged.
            _deletedByDir[dir] = IsExecExt(ext) ? (dcnt.exe + 1, dcnt.arch)
                                : IsArchiveExt(ext) ? (dcnt.exe, dcnt.arch + 1)
                                : dcnt;
        }
        // The HashSet ensures one finding per path even when several records report it.
        if (sev != "info" && _deletionFlagged.Add(path))
        {
            var nh = FileNameHit(name);
            Add(sev, "Deleted file", nh?.Name ?? name, $"{path}: {action.ToLowerInvariant()} {TimeText(time)}-kor ({source}){(LocationText(loc) is { Length: > 0 } l ? ", " + l : "")}.");
        }
    }

    void UsnDeletions(DateTime limit)
    {
        // Every fixed NTFS volume, not just C: — system drive deletions rank higher
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            string fmt = "";
            Try(() => fmt = d.DriveFormat);
            if (!fmt.Equals("NTFS", StringComparison.OrdinalIgnoreCase)) continue;
            var drive = d.Name.TrimEnd('\\');
            RunStage("USN journal (" + drive + ")", () => ReadUsnDeletions(drive, limit));
        }
    }

    bool ReadUsnChunk(SafeFileHandle vol, long journalId, long startUsn, byte[] buf, out int returned)
    {
        var input = new byte[40];
        BitConverter.GetBytes(startUsn).CopyTo(input, 0);
        // The 40-byte READ_USN_JOURNAL_DATA_V0 has StartUsn at 0, ReasonMask at 8 and UsnJournalID
        // at 32. The zeroed bytes 12–31 (ReturnOnlyOnClose, Timeout, BytesToWaitFor) make the call
        // return every record at once instead of waiting for new ones.
        BitConverter.GetBytes(0xFFFFFFFFu).CopyTo(input, 8);   // Reason mask: no filtering
        BitConverter.GetBytes(journalId).CopyTo(input, 32);
        return DeviceIoControl(vol, FsctlReadUsnJournal, input, input.Length, buf, buf.Length, out returned, IntPtr.Zero);
    }

    // A chunk opens with the first full record's time (bytes 40–48 of the output). Used to judge
    // whether older history still exists at all.
    DateTime? FirstRecordTime(SafeFileHandle vol, long journalId, long startUsn, byte[] buf)
    {
        // Output is an 8-byte next-USN followed by records; 68 = 8 + the 60-byte minimum record,
        // so anything shorter holds no complete record to take a time from.
        if (!ReadUsnChunk(vol, journalId, startUsn, buf, out var got) || got < 68) return null;
        // Offset 40 = 8-byte header + the TimeStamp field at offset 32 of the first USN_RECORD_V2.
        long ft = BitConverter.ToInt64(buf, 40);
        if (ft <= 0) return null;
        return DateTime.FromFileTimeUtc(ft).ToLocalTime();
    }

    void ReadUsnDeletions(string drive, DateTime limit)
    {
        // Access 0x80000000 is GENERIC_READ, share mode 3 is read|write and creation 3 is
        // OPEN_EXISTING. A volume handle like this is what the FSCTL journal calls need.
        using var vol = CreateFileW(@"\\.\" + drive, 0x80000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (vol.IsInvalid) { _notes.Add("The file system journal of drive " + drive + " cannot be opened."); return; }
        // Journal deletion blinds tracing on the Windows drive only — the likeliest trace targets
        bool systemDrive = drive.Equals(Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        var qin = new byte[56];   // READ_USN_JOURNAL_DATA_V0
        if (!DeviceIoControl(vol, FsctlQueryUsnJournal, null, 0, qin, qin.Length, out _, IntPtr.Zero))
        {
            int err = Marshal.GetLastWin32Error();
            // 1178 is ERROR_JOURNAL_DELETE_IN_PROGRESS and 1179 is ERROR_JOURNAL_NOT_ACTIVE; only
            // these two mean the journal itself is gone, other codes are just noted.
            if (err is 1178 or 1179)
                Add(systemDrive ? "high" : "low", "Anti-forensic", "The file system journal (USN) is disabled or being deleted",
                    drive + ": deletions and renames cannot be traced. Trace cleaners commonly delete this journal.");
            else _notes.Add($"The USN journal of {drive} cannot be read (error code: {err}).");
            return;
        }
        // Query output layout: journal ID at 0, FirstUsn at 8, NextUsn at 16; all later reads must
        // pass this same journal ID.
        long journalId = BitConverter.ToInt64(qin, 0);
        long firstUsn = BitConverter.ToInt64(qin, 8);
        long nextUsn = BitConverter.ToInt64(qin, 16);
        Try(() =>
        {
            // The journal ID is its creation time; an ID filled with zeros means it was reset
            var created = DateTime.FromFileTimeUtc(journalId).ToLocalTime();
            // A zeroed or garbage ID converts to 1601 or to a future date; such values are ignored
            // rather than reported as a recreation time.
            if (created.Year < 2000 || created > DateTime.Now.AddDays(1)) return;
            var age = DateTime.Now - created;
            if (age.TotalHours <= 24) Add(systemDrive ? "high" : "medium", "Anti-forensic", "The file system journal (USN) was recreated recently",
                $"{drive}: the journal was created at {TimeText(created)} ({FormatSpan(age.TotalSeconds)} ago). Older deletion traces are lost.");
            else if (age.TotalDays <= 7) Add("low", "Anti-forensic", "The file system journal (USN) was created in the last week",
                $"{drive}: created at {TimeText(created)}.");
        });

        // The journal can be huge: search backwards in growing steps for a starting point
        // older than the time limit, so only the relevant tail is read
        var buf = new byte[65536];
        long startScan = firstUsn;

        // How far back the history search may reach: at most 8 GB of journal in standard mode
        long maxBackScan = _deep ? (1L << 60) - 1 : 8L << 30;
        long chunk = 32L << 20;
        for (; ; )
        {
            // Steps back from the end and aligns down to 4096. Example: nextUsn 100,000,000 with
            // chunk 33,554,432 gives 66,445,568 → 66,445,312. The chunk quadruples each pass (32
            // MB, 128 MB, 512 MB, 2 GB, 8 GB, 32 GB), so the 8 GB cap ends the search after six
            // probes.
            long backFrom = Math.Max(firstUsn, (nextUsn - chunk) & ~4095L);
            var oldest = FirstRecordTime(vol, journalId, backFrom, buf);
            // A position that can't be read stops the search, and reading falls back to the full
            // journal so no history is skipped.
            if (oldest == null) { startScan = firstUsn; break; }   // Unreadable position: read the journal from its start
            startScan = backFrom;
            if (oldest <= limit || backFrom <= firstUsn || chunk > maxBackScan) break;
            chunk *= 4;
        }

        var st = new UsnVolume { Drive = drive, Handle = vol };
        var sw = Stopwatch.StartNew();
        long pos = startScan; long records = 0;
        while (pos < nextUsn)
        {
            if (!ReadUsnChunk(vol, journalId, pos, buf, out int got))
            {
                // Falls back to firstUsn only if nothing was read yet; after records were
                // processed, a failure ends the read so nothing is counted twice.
                if (pos == firstUsn || records != 0) break;   // Start position unreadable: retry once from the journal's start
                pos = firstUsn; continue;
            }
            if (got <= 8) break;
            long next = BitConverter.ToInt64(buf, 0);
            int off = 8;
            // 60 bytes is the fixed part of a V2 record; a record whose length is below that or
            // runs past the returned data ends this chunk.
            while (off + 60 <= got)
            {
                int rlen = BitConverter.ToInt32(buf, off);
                if (rlen < 60 || off + rlen > got) break;
                // Only major version 2 records are parsed; HandleUsnRecord's offsets match the
                // USN_RECORD_V2 layout only.
                if (BitConverter.ToUInt16(buf, off + 4) == 2) HandleUsnRecord(st, buf, off, rlen, limit);
                off += rlen; records++;
            }
            // The next USN must move forward; otherwise the same chunk would be read forever.
            if (next <= pos) break;                  // Safety against a stuck loop
            pos = next;
            if (sw.Elapsed.TotalSeconds > _usnSeconds)
            {
                _notes.Add("Reading the USN journal of " + drive + " is partial because of the time limit.");
                break;
            }
        }
        // Caps the record count at 536,870,911 before the cast, so a huge journal can't overflow
        // the int counter.
        _items += (int)Math.Min(536870911L, records);
    }

    void HandleUsnRecord(UsnVolume st, byte[] b, int o, int len, DateTime limit)
    {
        // V2 offsets: FRN 8, parent FRN 16, TimeStamp 32, Reason 40, FileAttributes 52, name
        // length 56 and name offset 58 (both in bytes, UTF-16).
        long frn = BitConverter.ToInt64(b, o + 8);
        long parent = BitConverter.ToInt64(b, o + 16);
        long time = BitConverter.ToInt64(b, o + 32);
        uint reason = BitConverter.ToUInt32(b, o + 40);
        uint attrs = BitConverter.ToUInt32(b, o + 52);
        int nameLen = BitConverter.ToUInt16(b, o + 56);
        int nameOff = BitConverter.ToUInt16(b, o + 58);
        // A name running past the record would read into the next record, so such records are
        // dropped.
        if (nameOff + nameLen > len) return;
        string name = Encoding.Unicode.GetString(b, o + nameOff, nameLen);

        // Directories are remembered only to assemble file paths
        if ((attrs & 0x10u) != 0) { st.Dirs[frn] = (name, parent); return; }

        // A zero timestamp maps to MinValue and is therefore always filtered out by the limit.
        DateTime t = time > 0 ? DateTime.FromFileTimeUtc(time).ToLocalTime() : DateTime.MinValue;
        if (t < limit) return;
        // 0x1000 is the rename old-name reason; it is held by file ID until the matching new-name
        // record arrives.
        if ((reason & 0x1000u) != 0) { st.PendingOld[frn] = (name, parent, t); return; }
        // A new-name record without a stored old name (the rename began before the limit) is not
        // reported.
        if ((reason & ReasonRenameNew) != 0 && st.PendingOld.Remove(frn, out var old)) OnUsnRename(st, old.Name, old.Parent, name, parent, t);
        if ((reason & ReasonDelete) != 0 && (reason & ReasonClose) != 0) OnUsnDelete(st, name, parent, t);
    }

    // Removes the \\?\ and \\?\UNC\ prefixes the kernel puts on final paths
    static string StripLongPrefix(string p)
    {
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p[8..];
        else if (p.StartsWith(@"\\?\")) p = p[4..];
        return p.TrimEnd('\\');
    }

    // Reconstructs a file's directory from its folder's 64-bit ID: asks the OS for the folder's
    // path, falling back to the journal's own folder records
    string ResolveDir(UsnVolume st, long frn, int depth = 0)
    {
        if (st.Resolved.TryGetValue(frn, out var cached)) return cached;
        string? path = null;
        try
        {
            // Type 0: open by 64-bit file ID
            var fid = new FILE_ID_DESCRIPTOR { dwSize = 24, Type = 0, FileId = frn };
            // dwFlagsAndAttributes = FILE_FLAG_BACKUP_SEMANTICS (needed for folders)
            using var h = OpenFileById(st.Handle, ref fid, 128u, 7u, IntPtr.Zero, 0x02000000u);
            if (!h.IsInvalid)
            {
                var sb = new StringBuilder(1024);
                uint l = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                // A returned length that reaches the capacity means the path didn't fit; path
                // stays null and the journal fallback is used.
                if (l > 0 && l < (uint)sb.Capacity) path = StripLongPrefix(sb.ToString());
            }
        }
        catch { }
        if (path == null)
        {
            // Path partly gone (deleted folder): rebuild it from the journal's
            // own folder records — they carry what the kernel no longer knows
            if (depth < 40 && st.Dirs.TryGetValue(frn, out var d) && d.Parent != frn)
                path = ResolveDir(st, d.Parent, depth + 1) + "\\" + d.Name;
            else path = st.Drive + @"\<unknown folder>";
        }
        // Fallback paths are cached too, so each folder ID is resolved at most once per volume.
        st.Resolved[frn] = path;
        return path;
    }

    static bool InRecycleBin(string path) => path.Contains(@"\$Recycle.Bin", StringComparison.OrdinalIgnoreCase);

    void OnUsnDelete(UsnVolume st, string name, long parent, DateTime time)
    {
        // The extension filter runs before ResolveDir, so ignored types cost no path lookup.
        if (!DeletionExt.Contains(Path.GetExtension(name))) return;   // Ordinary clutter isn't interesting
        var dir = ResolveDir(st, parent);
        var path = dir + @"\" + name;
        if (InRecycleBin(path))
        {
            // Deleting a bin entry: an R-file erases the real file, an I-file just that record
            if (!name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) return;
            _recycleEmptied.Add(name);
            AddDeletion(time, "Permanently deleted from the Recycle Bin", path, "USN journal", "info");
            return;
        }
        // Even if something recreates the file at the same path later, the deletion already happened
        _usnDeleted[path] = time;
        RecordDeleted(time, path, "Deleted", "USN journal");
    }

    void OnUsnRename(UsnVolume st, string oldName, long oldParent, string newName, long newParent, DateTime time)
    {
        var oldExt = Path.GetExtension(oldName);
        var newExt = Path.GetExtension(newName);
        if (!DeletionExt.Contains(oldExt) && !DeletionExt.Contains(newExt)) return;
        var oldDir = ResolveDir(st, oldParent);
        var oldPath = oldDir + @"\" + oldName;
        var newPath = ResolveDir(st, newParent) + @"\" + newName;

        // Moved into the Recycle Bin: counts as a deletion
        if (InRecycleBin(newPath) && !InRecycleBin(oldPath))
        {
            _usnDeleted[oldPath] = time;
            RecordDeleted(time, oldPath, "Moved to Recycle Bin", "USN journal");
            return;
        }
        if (InRecycleBin(oldPath)) return;   // Bin bookkeeping, not activity

        var sev = "info";
        string? why = null;
        var nh = FileNameHit(oldName) ?? FileNameHit(newName);
        if (nh != null) { sev = nh.Severity; why = "block-listed name"; }
        else if (IsExecExt(oldExt) && !IsExecExt(newExt) && !newExt.Equals(".pf", StringComparison.OrdinalIgnoreCase))
        {
            // A program extension changed to a non-executable one is a classic disguise. From a
            // user-writable folder the evidence is strong; from Temp an installer normally cleans
            // up after itself, so it stays info
            var loc = Location(oldPath);
            sev = loc is "user" or "removable" ? "medium" : loc == "temp" ? "info" : "low";
            why = "the program's extension was changed to a non-executable one (possible disguise)";
        }
        else if (_expectedSigners.TryGetValue(newName, out var expected) &&
            !oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && !IsSystemOrStorePath(newPath, out _))
        {
            bool ok = false;
            Try(() =>
            {
                if (!File.Exists(newPath)) return;
                var (valid, signer) = InspectSignature(newPath);
                ok = valid && signer != null && MatchesPublisher(signer, expected);
            });
            if (!ok) { sev = "high"; why = $"renamed to a known program name ({newName}) but not signed by \"{expected}\""; }
        }
        AddDeletion(time, "Renamed: " + oldName + " → " + newName, oldPath == newPath ? oldPath : oldPath + " → " + newPath, "USN journal", sev);
        if (sev != "info") Add(sev, "Renamed file", nh?.Name ?? oldName, $"{oldPath} → {newPath} ({TimeText(time)}): {why}.");
    }
}
