/*
 * Builds the scanner's lookup tables from a Blocklist and supplies the matching and helper
 * routines that the scan stages share. The constructor sets the time and size budgets (larger in
 * deep mode), normalizes keywords, exact names, hashes, domains, memory and macro strings, ignore
 * paths and extensions, then sorts the keywords so the most specific one matches first. Name and
 * path checks go through NameHit, PathHit or FileNameHit, which all fall back on the sorted
 * keyword search in Hit. Every stage reports through Add, which keeps only the first finding for
 * each category and detail pair. Two device checks close the file: recent USB or virtual-disk
 * activity and recently opened disk images.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PcChecker;

public partial class Scanner
{
    /// <summary>
    /// Keywords in normalized form (lowercase letters and digits, at least 4 characters) with their
    /// hit; the constructor sorts them longest first, so Hit returns the most specific match.
    /// </summary>
    private readonly List<(string Key, KwHit Hit)> _kw = new();
    /// <summary>
    /// Exact file names, compared case-insensitively; NameHit and FileNameHit check these before
    /// any keyword substring search.
    /// </summary>
    private readonly Dictionary<string, KwHit> _exact = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Domain, string Severity)> _domains = new();
    /// <summary>
    /// Keyed by lowercase hex digest: 64 characters for SHA-256 or 40 for SHA-1.
    /// </summary>
    private readonly Dictionary<string, KwHit> _hashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each memory string is kept as lowercase ASCII bytes and as UTF-16LE bytes, so both encodings
    /// can be searched in raw memory.
    /// </summary>
    private readonly List<(string Name, string Severity, byte[] Ascii, byte[] Wide)> _mem = new();
    private readonly List<Finding> _findings = new();
    /// <summary>
    /// Holds "category|detail" keys so that Add records each pair only once.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    /// <summary>
    /// Messages from RunStage when a stage throws, plus other notes about the scan.
    /// </summary>
    private readonly List<string> _notes = new();
    private readonly List<(string Name, string Severity, byte[] Pattern)> _macro = new();   // macro strings (as lowercase ASCII)
    private readonly Dictionary<string, bool> _validSigCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, KwHit> _kwByNorm = new();              // normalized-keyword lookup cache
    private readonly HashSet<string> _hashChecked = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Domain, string Severity)> _protected = new();
    private readonly List<(string Pattern, string Severity)> _hwIds = new();
    private readonly HashSet<string> _gtaDirs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stopwatch _metaSw = new();             // timer for the dates/signing/shadow-copy budget
    private readonly List<string> _trustedPublishers = new();
    private readonly Dictionary<string, bool> _trustCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _ignore = new();
    private readonly Stopwatch _contentSw = new();          // wall-clock timers drive the scan budgets
    private readonly Stopwatch _walkSw = new();
    private readonly List<DeletionEntry> _deletions = new();
    private readonly Dictionary<string, DateTime> _usnDeleted = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _deletionFlagged = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingChecked = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _pfDeleted = new();
    private readonly List<string> _recycleEmptied = new();           // drives whose Recycle Bin was cleared recently
    private readonly Dictionary<string, (int exe, int arch)> _deletedByDir =
        new(StringComparer.OrdinalIgnoreCase);                      // (executables, archives) deleted per directory
    private readonly List<ExecEntry> _executions = new();
    private readonly List<(long Size, string Name, string Severity, string Hint)> _sizeSigs = new();
    private readonly List<(long Timestamp, long SizeOfImage, string Name, string Severity)> _peSigs = new();
    private readonly Dictionary<string, string> _expectedSigners = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (bool Trusted, string? Subject)> _sigInfo = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stopwatch _sigSw = new();               // time spent on signature checks
    private List<KeywordEntry> _evasionToolList = new();
    private readonly List<GameFileEntry> _gameFiles = new();
    private readonly Dictionary<string, string> _vulnDrivers = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<MemoryTrace> _memTraces = new();
    private readonly HashSet<int> _suspiciousPids = new();        // PIDs of suspicious driver processes (kernel category)
    private readonly HashSet<string> _importChecked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads the rule groups, sets budgets by mode and fills the lookup tables. In normal mode the
    /// walk, content and metadata budgets are 25, 10 and 8; deep mode raises them to 240, 150 and
    /// 90.
    /// </summary>
    public Scanner(Blocklist list, bool deep = false, double? serverClockOffsetSec = null)
    {
        _serverClockOffset = serverClockOffsetSec;
        LoadExecutionRules(list);
        LoadLiveMemoryRules(list);
        LoadKernelRules(list);
        _deep = deep;
        // Sizes are in bytes; for example the normal per-file content limit is 60 * 1,048,576 =
        // 62,914,560 bytes.
        const double MB = 1024.0 * 1024, GB = 1024.0 * MB;
        _walkMin = deep ? 240 : 25; _contentMin = deep ? 150 : 10; _metaMin = deep ? 90 : 8;
        _metaMaxCount = deep ? int.MaxValue : 150_000;
        _usnSeconds = deep ? 300 : 60; _memSeconds = deep ? 300 : 100;
        _memTotalMax = (long)((deep ? 8 : 3) * GB);
        _contentTotalMax = (long)((deep ? 400 : 40) * GB); _contentFileMax = (long)((deep ? 250 : 60) * MB);
        _hashTotalMax = (long)((deep ? 150 : 12) * GB);
        _zipMax = (long)((deep ? 2048 : 500) * MB);

        // A keyword is kept only if its normalized form has at least 4 characters; "A-B"
        // normalizes to "ab" and is dropped, while "Mod Menu" becomes "modmenu".
        foreach (var k in list.Keywords ?? new())
            if (!string.IsNullOrWhiteSpace(k.Name) && Norm(k.Name) is { Length: >= 4 } n)
                _kw.Add((n, new KwHit(k.Name, Sev(k.Severity))));
        foreach (var e in list.Exact ?? new())
            if (!string.IsNullOrWhiteSpace(e.Name)) _exact[e.Name.Trim()] = new KwHit(e.Name, Sev(e.Severity));
        foreach (var d in list.Domains ?? new())
            if (!string.IsNullOrWhiteSpace(d.Name)) _domains.Add((d.Name.Trim().ToLowerInvariant(), Sev(d.Severity)));
        foreach (var h in list.Hashes ?? new())
        {
            // Takes the first non-blank of Hash, Sha256 and Sha1. If all three are blank the
            // result is empty and fails the length check below.
            var v = new[] { h.Hash, h.Sha256, h.Sha1 }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim().ToLowerInvariant() ?? "";
            if ((v.Length == 64 || v.Length == 40) && v.All(Uri.IsHexDigit))
            {
                // Records which digest lengths occur in the list.
                if (v.Length == 64) _hasSha256 = true; else _hasSha1 = true;
                _hashes[v] = new KwHit(h.Name, Sev(h.Severity));
            }
        }
        foreach (var m in list.MemoryStrings ?? new())
        {
            if (string.IsNullOrWhiteSpace(m.Name)) continue;
            var low = m.Name.Trim().ToLowerInvariant();
            // The length is checked after trimming, so "  ab " is dropped.
            if (low.Length < 4) continue;   // too short to be safe
            _mem.Add((m.Name, Sev(m.Severity), Encoding.ASCII.GetBytes(low), Encoding.Unicode.GetBytes(low)));
        }
        // Allowed plugin DLL names are lowercased here for later lookups.
        _allowedDlls = new HashSet<string>(
            (list.AllowedPluginDlls ?? new()).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.ToLowerInvariant()));

        foreach (var p in DefaultTrustedPublishers.Concat(list.TrustedPublishers ?? new()))
            if (!string.IsNullOrWhiteSpace(p)) _trustedPublishers.Add(p.Trim());

        // Added extensions go through NormExt, so "EXE " becomes ".exe" and merges with the
        // defaults.
        _scanExt = new HashSet<string>(
            DefaultScanExt.Concat((list.ScanExtensions ?? new()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(NormExt)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var p in DefaultIgnore.Concat(list.IgnorePaths ?? new()))
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            // Ignore entries become lowercase fragments wrapped in backslashes; "foo/bar" turns
            // into "\foo\bar\". IsIgnored then matches whole folder names only, not parts of
            // longer names.
            var s = p.Trim().Replace('/', '\\').ToLowerInvariant();
            if (s.Length < 4) continue;
            if (!s.StartsWith('\\')) s = "\\" + s;
            if (!s.EndsWith('\\')) s += "\\";
            _ignore.Add(s);
        }
        // A non-empty list of protected domains replaces the defaults instead of adding to them.
        // The hardware ID and macro lists below follow the same rule.
        foreach (var d in list.ProtectedDomains is { Count: > 0 } ? list.ProtectedDomains : (IEnumerable<KeywordEntry>)DefaultProtectedDomains)
            if (!string.IsNullOrWhiteSpace(d.Name)) _protected.Add((d.Name.Trim().ToLowerInvariant(), Sev(d.Severity)));
        foreach (var h in list.HardwareIds is { Count: > 0 } ? list.HardwareIds : (IEnumerable<KeywordEntry>)DefaultHardwareIds)
            if (!string.IsNullOrWhiteSpace(h.Name)) _hwIds.Add((h.Name.Trim().ToUpperInvariant(), Sev(h.Severity)));
        foreach (var m in list.MacroStrings is { Count: > 0 } ? list.MacroStrings : (IEnumerable<KeywordEntry>)DefaultMacroStrings)
        {
            // A null name becomes empty and fails the length check.
            var low = m.Name?.Trim().ToLowerInvariant() ?? "";
            if (low.Length >= 4) _macro.Add((m.Name, Sev(m.Severity), Encoding.ASCII.GetBytes(low)));
        }

        // Longer keywords first, so a broad short name does not run ahead of specific
        // names; among equal lengths the higher severity comes first.
        _kw.Sort((a, b) =>
        {
            // Comparing b to a gives descending length. Equal lengths fall back to ascending rank,
            // so "high" sorts ahead of "medium".
            var length = b.Key.Length.CompareTo(a.Key.Length);
            return length != 0 ? length : SeverityRank(a.Hit.Severity).CompareTo(SeverityRank(b.Hit.Severity));
        });
    }

    /// <summary>
    /// Any value other than high, medium or low, including null and "critical", becomes "medium".
    /// </summary>
    private static string Sev(string? s)
    {
        s = (s ?? "").ToLowerInvariant();
        return s is "high" or "medium" or "low" ? s : "medium";
    }

    /// <summary>
    /// A lower rank sorts earlier; an unknown severity ranks last at 3.
    /// </summary>
    private static int SeverityRank(string? severity) => severity switch
    {
        "critical" => -1,
        "high" => 0,
        "medium" => 1,
        "low" => 2,
        _ => 3,
    };

    /// <summary>
    /// Keeps only letters and digits, lowercased; "Mod_Menu.exe" becomes "modmenuexe".
    /// </summary>
    private static string Norm(string s) =>
        new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Normalizes the text, then returns the first keyword contained in it, in sorted order.
    /// Because separators are stripped, the keyword "modmenu" also matches "Mod Menu v2".
    /// </summary>
    private KwHit? Hit(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var n = Norm(text);
        foreach (var (u, h) in _kw)
            if (n.Contains(u)) return h;
        return null;
    }

    /// <summary>
    /// An exact match on the trimmed name wins over any keyword substring.
    /// </summary>
    private KwHit? NameHit(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        if (_exact.TryGetValue(fileName.Trim(), out var exact)) return exact;
        return Hit(fileName);
    }

    /// <summary>
    /// Ignored paths yield nothing. Otherwise the file name (with surrounding quotes trimmed) is
    /// checked first, then each folder of the path.
    /// </summary>
    private KwHit? PathHit(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (IsIgnored(path)) return null;
        return NameHit(Path.GetFileName(path.Trim().Trim('"'))) ?? PathKeywordHit(path);
    }

    // Checks each folder of a path; the user-name folder under \Users\ is skipped so a
    // profile name cannot match a keyword.
    private KwHit? PathKeywordHit(string path)
    {
        // Example: "C:\Users\someone\Desktop\x" is cut to "Desktop\x"; if nothing follows the user
        // folder, the path becomes empty and cannot match.
        var p = path.Replace('/', '\\');
        var users = p.IndexOf(@"\users\", StringComparison.OrdinalIgnoreCase);
        if (users >= 0)
        {
            var next = p.IndexOf('\\', users + 7);
            p = next < 0 ? "" : p[(next + 1)..];
        }
        // Folder names shorter than 4 characters are skipped.
        foreach (var part in p.Split('\\'))
            if (part.Length >= 4 && Hit(part) is { } h) return h;
        return null;
    }

    /// <summary>
    /// Exact names match for any extension, but keyword matches count only for the scanned
    /// extensions; deep mode reports other types at low severity.
    /// </summary>
    private KwHit? FileNameHit(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        if (_exact.TryGetValue(fileName.Trim(), out var exact)) return exact;
        if (_scanExt.Contains(Path.GetExtension(fileName))) return Hit(fileName);
        // Deep mode also reports other file types, at low severity.
        if (_deep && Hit(fileName) is { } h) return new KwHit(h.Name, "low");
        return null;
    }

    private bool IsIgnored(string? path)
    {
        // Deep mode ignores nothing.
        if (string.IsNullOrEmpty(path) || _deep) return false;
        var p = path.Replace('/', '\\').ToLowerInvariant();
        // A NeverIgnore fragment overrides every ignore entry.
        foreach (var never in NeverIgnore)
            if (p.Contains(never)) return false;
        foreach (var ignore in _ignore)
            if (p.Contains(ignore)) return true;
        return false;
    }

    /// <summary>
    /// Appends a backslash so that "C:\x\foo" becomes "C:\x\foo\" and matches the ignore fragment
    /// "\foo\".
    /// </summary>
    private bool IsIgnoredDir(string dir) => IsIgnored(dir.TrimEnd('\\') + "\\");

    private void Add(string sev, string cat, string name, string detail)
    {
        // A later finding with the same category and detail is dropped, even if its severity or
        // name differs.
        if (_seen.Add(cat + "|" + detail)) _findings.Add(new Finding(sev, cat, name, detail));
    }

    /// <summary>
    /// Every exception thrown by the action is swallowed.
    /// </summary>
    private static void Try(Action a)
    {
        try { a(); }
        catch { }
    }

    /// <summary>
    /// pct is clamped to 0 to 100 before reporting.
    /// </summary>
    private static void Step(IProgress<ScanProgress> p, int pct, string stage, int group = -1) =>
        p.Report(new ScanProgress(Math.Clamp(pct, 0, 100), stage, group));

    private void RunStage(string name, Action action)
    {
        // Records the exception type name as a note, and the scan continues with the next stage.
        try { action(); }
        catch (Exception ex) { _notes.Add($"The {name} check did not finish ({ex.GetType().Name})."); }
    }

    /// <summary>
    /// Shifts each ASCII letter by 13 and keeps case, so "abc" becomes "nop"; applying it twice
    /// returns the input.
    /// </summary>
    private static string Rot13(string s) => new(s.Select(c =>
        c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26) :
        c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c).ToArray());

    // The executable path of a command line (quoted, or up to the first known executable extension).
    private static string CommandPath(string? command)
    {
        // Environment variables are expanded first. A leading "\SystemRoot\" (12 characters) is
        // replaced by the Windows folder.
        if (string.IsNullOrWhiteSpace(command)) return "";
        var s = Environment.ExpandEnvironmentVariables(command.Trim());
        if (s.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            s = Path.Combine(WindowsDir, s[12..]);
        if (s.StartsWith('"'))
        {
            // For quoted input the path ends at the closing quote. With no closing quote or an
            // empty "" pair, the trimmed string is returned.
            var end = s.IndexOf('"', 1);
            return end <= 1 ? s.Trim('"') : s[1..end];
        }
        // The lazy match stops at the first known extension followed by a space or the end, so
        // "C:\Tools\a b.exe -x" gives "C:\Tools\a b.exe". Without a match the whole string is
        // returned.
        var m = Regex.Match(s, @"^\s*(.+?\.(?:exe|dll|sys|bat|cmd|ps1|ahk|asi))(?:\s|$)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : s;
    }

    /// <summary>
    /// Unknown dates give medium. Up to 14 days gives high, up to 90 gives medium and older gives
    /// low; a date 30 days back is medium.
    /// </summary>
    private static string AgeSeverity(DateTime? when)
    {
        if (when is null) return "medium";
        var days = (DateTime.Now - when.Value).TotalDays;
        return days <= 14 ? "high" : days <= 90 ? "medium" : "low";
    }

    /// <summary>
    /// Only .sys images with medium severity change: user-writable or ProgramData locations go up
    /// to high, and system32\drivers goes down to low.
    /// </summary>
    private static string DriverSeverity(string sev, string? imagePath)
    {
        if (string.IsNullOrEmpty(imagePath) || !Path.GetExtension(imagePath).Equals(".sys", StringComparison.OrdinalIgnoreCase))
            return sev;
        var p = imagePath.ToLowerInvariant();
        if (sev == "medium" && (InUserWritable(imagePath) || p.Contains(@"\programdata\"))) return "high";
        if (sev == "medium" && p.Contains(@"\system32\drivers\")) return "low";
        return sev;
    }

    private static bool InUserWritable(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var p = path.ToLowerInvariant();
        // FiveM and CitizenFX folders count as not user-writable even under Downloads or AppData.
        if (p.Contains(@"\fivem\") || p.Contains(@"\citizenfx\")) return false;
        return p.Contains(@"\temp\") || p.Contains(@"\downloads\") || p.Contains(@"\desktop\")
            || p.Contains(@"\documents\") || p.Contains(@"\appdata\roaming\");
    }

    private static (string Output, int ExitCode) RunCapture(string exe, string args, int timeoutSec)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Both streams are read asynchronously before waiting, so a child filling its output pipe
        // cannot stall WaitForExit.
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutSec * 1000))
        {
            // On timeout the whole process tree is killed and ("", -1) is returned.
            try { p.Kill(true); } catch { }
            return ("", -1);
        }
        stdout.Wait(3000);
        stderr.Wait(1000);
        // Stderr is drained but discarded. Output is empty if stdout does not finish within 3
        // seconds after exit.
        return (stdout.IsCompletedSuccessfully ? stdout.Result : "", p.ExitCode);
    }

    private static bool IsReparse(string dir)
    {
        // A folder whose attributes cannot be read counts as a reparse point, so callers skip it.
        try { return new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch { return true; }
    }

    /// <summary>
    /// Depth-first walk using a stack, with the root at depth 0; maxDepth 1 lists the root and its
    /// direct subfolders. The cap is checked before each folder, so one folder's files can push the
    /// result past the cap. Unreadable folders are skipped.
    /// </summary>
    private static List<string> EnumFiles(string root, int maxDepth, int cap = 30000)
    {
        var files = new List<string>();
        if (!Directory.Exists(root)) return files;
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0 && files.Count < cap)
        {
            var (dir, depth) = stack.Pop();
            try { files.AddRange(Directory.EnumerateFiles(dir)); }
            catch { continue; }
            if (depth >= maxDepth) continue;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!SkipDirs.Contains(Path.GetFileName(sub)) && !IsReparse(sub))
                        stack.Push((sub, depth + 1));
            }
            catch { }
        }
        return files;
    }

    // --- 2. USB / virtual disk attached or detached recently ---
    private void DeviceHistory()
    {
        var boot = BootReference();
        var now = DateTime.Now;
        foreach (var prefix in new[] { "USBSTOR", "SCSI" })
        {
            // The first call lists the devices present now; the second lists every recorded
            // device, whose removal or arrival dates are checked below.
            var present = new HashSet<string>(EnumDevices(prefix, true).Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var dev in EnumDevices(prefix, false))
            {
                _items++;
                // A SCSI device counts as a virtual disk when its hardware id or device name carries a
                // virtual-disk marker (e.g. Microsoft Virtual Disk, QEMU, VMware, VBOX, vDisk). USB storage
                // devices (flash drives) are reported as well.
                var hostBus = prefix == "USBSTOR";
                // USBSTOR devices always count; SCSI devices count only when the virtual-disk
                // pattern matches.
                var virtualBus = !hostBus && VirtualDiskRx.IsMatch(dev.Id + " " + dev.Name);
                if (!hostBus && !virtualBus) continue;
                var kind = virtualBus ? "virtual disk" : "USB storage (flash drive)";
                var label = string.IsNullOrWhiteSpace(dev.Name) ? dev.Id : dev.Name + " [" + dev.Id + "]";

                // A device that is absent and has a removal date is reported by age: within 60
                // minutes as medium, within 24 hours as low, older not at all.
                if (!present.Contains(dev.Id) && dev.Removal is { } rem)
                {
                    // A device removed before the operating system booted (an earlier session) is
                    // history, not ongoing access - only flag one removed after this boot.
                    if (boot is not null && rem < boot.Value.AddMinutes(-1)) continue;
                    var age = now - rem;
                    if (age.TotalMinutes <= 60)
                        Add("medium", "USB / virtual disk", $"{kind} disconnected in the last hour",
                            $"{label}: {rem:yyyy-MM-dd HH:mm} ({FormatSpan(age.TotalSeconds)} ago)");
                    else if (age.TotalHours <= 24)
                        Add("low", "USB / virtual disk", $"{kind} disconnected in the last 24 hours",
                            $"{label}: {rem:yyyy-MM-dd HH:mm} ({FormatSpan(age.TotalSeconds)} ago)");
                }
                else if (present.Contains(dev.Id) && dev.Arrival is { } arr)
                {
                    // Still attached: reported only if it arrived within the hour and more than
                    // two minutes after boot. Without a boot time, the hour alone decides.
                    var age = now - arr;
                    // Still attached (DeviceRemovalDate is never recorded while it remains), so "disconnected"
                    // would be wrong. Only a device plugged in after this boot counts - one that was already
                    // present when the system started was not connected in the last hour, whatever its insertion date.
                    if (age.TotalMinutes <= 60 && (boot is null || !(arr <= boot.Value.AddMinutes(2))))
                        Add("low", "USB / virtual disk", $"{kind} connected in the last hour (still connected)",
                            $"{label}: {arr:yyyy-MM-dd HH:mm}");
                }
            }
        }
    }

    private void RecentImages()
    {
        // Checks the RecentDocs key for each user SID and each image extension.
        foreach (var sid in UserSids())
            foreach (var ext in new[] { ".iso", ".vhd", ".vhdx", ".img" })
                Try(() =>
                {
                    using var k = Registry.Users.OpenSubKey($@"{sid}\Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs\{ext}");
                    if (k is null) return;
                    // Recent DocList values carry no timestamp - dates only from the key's last write time.
                    var lastWrite = KeyLastWrite(k);
                    // Keys last written more than 14 days ago, or with no readable time, are
                    // skipped.
                    if (lastWrite is null || (DateTime.Now - lastWrite.Value).TotalDays > 14) return;
                    foreach (var nm in k.GetValueNames())
                        if (nm != "MRUListEx" && k.GetValue(nm) is byte[] uni)
                        {
                            // Values are UTF-16 text cut at the first null character; names
                            // shorter than 3 characters are not reported.
                            var txt = Encoding.Unicode.GetString(uni);
                            var z = txt.IndexOf('\0'); if (z > 0) txt = txt[..z];
                            if (txt.Length >= 3)
                                Add("low", "USB / virtual disk", "Virtual disk image (ISO/VHD) used",
                                    $"{txt} (last used: {lastWrite.Value:yyyy-MM-dd HH:mm})");
                        }
                });
    }

    /// <summary>
    /// A null name is never skipped; deep mode uses its own skip set.
    /// </summary>
    private bool SkipName(string? name) => name != null && (_deep ? DeepSkipDirs : SkipDirs).Contains(name);
    // Deep mode content-scans a wider set of extensions.
    private bool ContentExt(string ext) => BinaryExt.Contains(ext) || (_deep && DeepContentExt.Contains(ext));

    // Cloud-only files (OneDrive / iCloud "online-only") have no local data; they are recognised
    // by their attributes.
    private static bool IsCloudPlaceholder(string path)
    {
        try
        {
            // Any of the three attribute bits marks a placeholder.
            var a = (int)File.GetAttributes(path);
            const int Offline = 0x1000, RecallOnOpen = 0x40000, RecallOnDataAccess = 0x400000;
            return (a & RecallOnDataAccess) != 0 || (a & RecallOnOpen) != 0 || (a & Offline) != 0;
        }
        catch { return true; }   // unreadable - do not try to open it
    }

    // Files under the Windows folder, apart from its temp, driver and task folders.
    private static bool InWindowsSystemFiles(string path)
    {
        // Example: "C:\Windows\System32\x.dll" counts, while "C:\Windows\Temp\x" does not. Paths
        // outside the Windows folder return false.
        var p = path.ToLowerInvariant();
        var win = WindowsDir.ToLowerInvariant() + @"\";
        if (!p.StartsWith(win)) return false;
        // Excluded sub-folders keep their own (more specific) severity.
        return !p.StartsWith(win + @"temp\") && !p.StartsWith(win + @"system32\drivers\") && !p.StartsWith(win + @"system32\tasks\");
    }

    /// <summary>
    /// Trims, lowercases and adds a leading dot when missing.
    /// </summary>
    private static string NormExt(string e)
    {
        e = e.Trim().ToLowerInvariant();
        return e.StartsWith('.') ? e : "." + e;
    }
}
