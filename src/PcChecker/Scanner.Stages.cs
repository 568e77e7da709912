/*
 * Collects findings from the live system and the registry: import tables of unsigned programs that
 * were run, the process tree, modules loaded into game processes, full-screen overlay windows,
 * services and autostart entries, uninstall entries, loaded kernel drivers, scheduled tasks,
 * firewall rules and disk serials. Most collectors walk their source, raise _items for each entry
 * examined and pass hits from shared matchers such as PathHit, NameHit and FreeTextHit to Add or
 * AddFile with a severity. ReadImports parses PE headers by hand for ExecutedImportAnalysis.
 * ProcessImagePath is shared by ProcessForensics and OverlayWindows. Failures are mostly contained
 * per entry by Try or recorded in _notes.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PcChecker;

/// <summary>
/// The collectors named in the stage list of Run that no other file holds. Each only reads.
/// </summary>
public partial class Scanner
{
    private void CaptureEnvironment() => _env = EnvironmentProbe.Capture(_serverClockOffset);

    // Import groups of a classic injector: open the target, allocate in it, write to it, run the code.
    private static readonly string[][] InjectorImports =
    {
        new[] { "OpenProcess", "NtOpenProcess" },
        new[] { "VirtualAllocEx", "VirtualAlloc2", "NtAllocateVirtualMemory" },
        new[] { "WriteProcessMemory", "NtWriteVirtualMemory" },
        new[] { "CreateRemoteThread", "CreateRemoteThreadEx", "NtCreateThreadEx", "RtlCreateUserThread", "QueueUserAPC", "NtQueueApcThread", "SetThreadContext" },
    };

    /// <summary>
    /// The imported system functions of executed unsigned programs: a program importing the whole
    /// injector chain is reported, high while it is running.
    /// </summary>
    private void ExecutedImportAnalysis()
    {
        foreach (var e in _executions.ToList())
        {
            // Only existing files with no signature or an invalid one, and with an executable
            // extension, are parsed.
            if (!e.Exists || string.IsNullOrEmpty(e.Path) || e.Signature is not ("none" or "invalid") || !IsExecExt(Path.GetExtension(e.Path))) continue;
            // Add returns false for a path already analysed, so each path is parsed once.
            if (!_importChecked.Add(e.Path)) continue;
            _items++;
            var imports = ReadImports(e.Path);
            if (imports == null) continue;
            // For each of the four groups, this holds the first function the file imports, or
            // null. For example, imports of OpenProcess, VirtualAllocEx and WriteProcessMemory
            // give three names and one null.
            var found = InjectorImports.Select(g => g.FirstOrDefault(imports.Contains)).ToList();
            int groups = found.Count(f => f != null);
            if (groups < 3) continue;
            bool running = _executions.Any(x => x.Source == "Running" && string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase));
            // All four groups give high while the same path is running and medium otherwise.
            // Exactly three groups give low, whether or not it runs.
            string sev = groups == 4 ? (running ? "high" : "medium") : "low";
            Add(sev, "Injektor-importok", e.Name,
                $"{e.Path}: {(e.Signature == "none" ? "unsigned" : "invalidly signed")} program importing {string.Join(", ", found.Where(f => f != null))}{(running ? " is running" : "")}.");
        }
    }

    /// <summary>The names of the functions a PE file imports, or null when it is not a readable PE.</summary>
    private static HashSet<string>? ReadImports(string path)
    {
        byte[] b;
        // The sharing flags let this read coexist with other handles that write to or delete the
        // file.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Files under 256 bytes or over 256 MiB are rejected before a buffer of the whole
            // length is allocated.
            if (fs.Length < 256 || fs.Length > 256L * 1024 * 1024) return null;
            b = new byte[fs.Length];
            // Read may return fewer bytes than asked, so it repeats until the buffer is full or
            // the stream ends.
            int read = 0, n;
            while (read < b.Length && (n = fs.Read(b, read, b.Length - read)) > 0) read += n;
        }
        if (b[0] != 'M' || b[1] != 'Z') return null;
        // The DOS header field at 0x3C gives the offset of the PE signature. A negative offset, or
        // one whose signature and 20-byte file header would run past the buffer, is rejected.
        int pe = BitConverter.ToInt32(b, 0x3C);
        if (pe < 0 || pe + 24 > b.Length || b[pe] != 'P' || b[pe + 1] != 'E' || b[pe + 2] != 0 || b[pe + 3] != 0) return null;
        // In the file header the section count sits at +6 and the optional header size at +20. The
        // optional header follows 24 bytes after the signature.
        int nSec = BitConverter.ToUInt16(b, pe + 6), optSize = BitConverter.ToUInt16(b, pe + 20), opt = pe + 24;
        if (opt + optSize > b.Length || optSize < 2) return null;
        // Magic 0x20B marks a PE32+ image; any other value is read as PE32.
        bool pe64 = BitConverter.ToUInt16(b, opt) == 0x20B;
        // Data directories start 96 bytes into a PE32 optional header and 112 into a PE32+ one.
        // Each entry is 8 bytes, so +8 skips the export entry.
        int dir = opt + (pe64 ? 112 : 96) + 8;          // data directory 1: imports
        // An optional header too short to hold the import entry leaves no import table to read.
        if (dir + 8 > opt + optSize) return null;
        int secTable = opt + optSize;
        // Maps an RVA to a file offset through the 40-byte section headers: VirtualAddress at +12,
        // the larger of the two sizes as the span, raw data pointer at +20. For example, a section
        // at RVA 0x2000 with raw data at 0x400 maps RVA 0x2010 to 0x410. The result is -1 when no
        // section holds the RVA or the offset lies outside the file.
        int Offset(long rva)
        {
            for (int i = 0; i < nSec && secTable + (i + 1) * 40 <= b.Length; i++)
            {
                int s = secTable + i * 40;
                long va = BitConverter.ToUInt32(b, s + 12), size = Math.Max(BitConverter.ToUInt32(b, s + 8), BitConverter.ToUInt32(b, s + 16));
                if (rva >= va && rva < va + size)
                {
                    long off = rva - va + BitConverter.ToUInt32(b, s + 20);
                    return off >= 0 && off < b.Length ? (int)off : -1;
                }
            }
            return -1;
        }
        // Reads a zero-terminated name of at most 256 bytes, stopping early at the end of the
        // buffer.
        string Ascii(int off)
        {
            int end = off;
            while (end < b.Length && b[end] != 0 && end - off < 256) end++;
            return Encoding.ASCII.GetString(b, off, end - off);
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        // An import directory RVA that maps to no section gives -1, so the loop does not run and
        // an empty set is returned.
        int desc = Offset(BitConverter.ToUInt32(b, dir));
        // At most 512 descriptors of 20 bytes are read, and an all-zero descriptor ends the table.
        for (int d = 0; desc >= 0 && d < 512 && desc + (d + 1) * 20 <= b.Length; d++)
        {
            int entry = desc + d * 20;
            uint lookup = BitConverter.ToUInt32(b, entry), first = BitConverter.ToUInt32(b, entry + 16);
            if (lookup == 0 && first == 0) break;
            // The lookup table at +0 is preferred. When it is zero, the table at +16 is walked
            // instead.
            int thunk = Offset(lookup != 0 ? lookup : first);
            int width = pe64 ? 8 : 4;
            // Thunks are 8 bytes in PE32+ and 4 in PE32. At most 8192 per DLL are read, and a zero
            // thunk ends the list.
            for (int t = 0; thunk >= 0 && t < 8192 && thunk + (t + 1) * width <= b.Length; t++)
            {
                ulong value = pe64 ? BitConverter.ToUInt64(b, thunk + t * width) : BitConverter.ToUInt32(b, thunk + t * width);
                if (value == 0) break;
                // The top bit marks an import by ordinal, which has no name.
                if ((value & (pe64 ? 1UL << 63 : 1UL << 31)) != 0) continue;
                int byName = Offset((long)(value & 0x7FFFFFFF));
                // A name import points to a 2-byte hint followed by the ASCII name, hence the +2.
                if (byName >= 0 && byName + 2 < b.Length) names.Add(Ascii(byName + 2));
            }
        }
        return names;
    }

    private static string? ProcessImagePath(int pid)
    {
        // Limited query access only: the image name, nothing of the process's memory.
        var h = OpenProcess(0x1000, false, pid);
        // A zero handle means OpenProcess failed, for example for an exited process or one that
        // denies access.
        if (h == 0) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, which then cuts the string.
            int size = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Parent and start time of the running programs. Unsigned programs from user, temporary or
    /// removable locations are marked suspicious for the network check, and a program started by
    /// a block-listed one is reported. lsass and PIDs up to 4 are skipped; every other process is
    /// opened with limited query rights.
    /// </summary>
    private void ProcessForensics()
    {
        var procs = new Dictionary<int, (string Name, int Parent)>();
        // Flag 0x2 takes a process snapshot; -1 is the invalid-handle return.
        var snap = CreateToolhelp32Snapshot(0x2, 0);
        if (snap == -1) { _notes.Add("The process list (toolhelp) cannot be read."); return; }
        try
        {
            // dwSize must hold the structure size before the first Process32FirstW call.
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
                procs[(int)entry.th32ProcessID] = (entry.szExeFile, (int)entry.th32ParentProcessID);
        }
        finally { CloseHandle(snap); }

        foreach (var (pid, (name, parent)) in procs)
        {
            // PIDs up to 4 are the idle and System processes. lsass is skipped before any handle
            // is opened to it.
            if (pid <= 4 || name.Equals("lsass.exe", StringComparison.OrdinalIgnoreCase)) continue;
            _items++;
            // A parent PID missing from the snapshot gets the placeholder name.
            string parentName = procs.TryGetValue(parent, out var pp) ? pp.Name : "exited process";
            // A process started by a block-listed parent is reported unless the child itself is a
            // game.
            if (NameHit(parentName) is { } ph && !IsGame(Path.GetFileNameWithoutExtension(name)))
                Add(ph.Severity, "Process forensics", ph.Name, $"{name} (PID {pid}) was started by {parentName} (PID {parent}).");
            var path = ProcessImagePath(pid);
            // Processes that cannot be queried, or that run from system or Store locations, stop
            // here.
            if (path == null || IsSystemOrStorePath(path, out _)) continue;
            var loc = InUserWritable(path) ? "user" : Location(path);
            if (loc is not ("user" or "temp" or "removable") || IsValidlySigned(path)) continue;
            _suspiciousPids.Add(pid);
            DateTime? start = null;
            // StartTime can fail for an exited or protected process. The uptime is then left out
            // of the text.
            Try(() => { using var p = Process.GetProcessById(pid); start = p.StartTime; });
            // A user-folder program is low; a temporary or removable one is medium.
            AddFile(loc == "user" ? "low" : "medium", "Process forensics", "Unsigned program running " + LocationText(loc),
                $"{path} (PID {pid}, parent: {parentName} PID {parent}{(start is { } s ? $", running for {FormatSpan((DateTime.Now - s).TotalSeconds)}" : "")})", path);
        }
    }

    /// <summary>
    /// Modules in the game that are neither Windows files, nor the game's own, nor on the allowed
    /// list, nor validly signed. From a user folder they are reported as high.
    /// </summary>
    private void GameModuleWhitelist(List<Process> games)
    {
        // Each FiveM folder ends in a single backslash, so the prefix test matches only files
        // inside it and not a sibling folder with the same leading name.
        var fivem = FiveMAppDirs().Select(d => d.TrimEnd('\\') + "\\").ToList();
        foreach (var g in games)
        {
            List<string> files = new();
            // Reading Modules can throw, for example for an exited game or one that denies access.
            // That game is skipped.
            try { foreach (ProcessModule m in g.Modules) if (!string.IsNullOrEmpty(m.FileName)) files.Add(m.FileName); }
            catch { continue; }
            foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _items++;
                var name = Path.GetFileName(file);
                // The allowed-DLL set is looked up with a lowercased name, and the vanilla GTA set
                // with the name as it is.
                if (IsSystemOrStorePath(file, out _) || _allowedDlls.Contains(name.ToLowerInvariant()) || VanillaGtaDlls.Contains(name)) continue;
                // Files inside a FiveM folder are passed over unless they lie in a plugins
                // subfolder.
                if (fivem.Any(d => file.StartsWith(d, StringComparison.OrdinalIgnoreCase)) && !file.Contains(@"\plugins\", StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(file) || IsValidlySigned(file)) continue;
                var loc = InUserWritable(file) ? "user" : Location(file);
                // User, temporary and removable locations give high, and anything else gives
                // medium. The location text is omitted for "other".
                Add(loc is "user" or "temp" or "removable" ? "high" : "medium", "Unknown module in the game", name,
                    $"{g.ProcessName}: {file} (unsigned, not on the allowed list{(loc == "other" ? "" : ", " + LocationText(loc))})");
            }
        }
    }

    /// <summary>Visible, click-through, always-on-top windows that cover the screen (overlays), of unsigned programs.</summary>
    private void OverlayWindows()
    {
        // These are the GWL_EXSTYLE index and the topmost, transparent and layered extended-style
        // bits.
        const int GwlExStyle = -20, WsExTopmost = 0x8, WsExTransparent = 0x20, WsExLayered = 0x80000;
        int screenW = GetSystemMetrics(0), screenH = GetSystemMetrics(1);
        var found = new List<(uint Pid, string Title)>();
        EnumWindows((h, _) =>
        {
            long ex = GetWindowLongPtrW(h, GwlExStyle);
            // All three style bits must be set. Returning true keeps EnumWindows going.
            if (!IsWindowVisible(h) || (ex & (WsExTopmost | WsExTransparent | WsExLayered)) != (WsExTopmost | WsExTransparent | WsExLayered)) return true;
            // The window must span at least 90% of the primary screen both ways; on 1920x1080 that
            // is at least 1728 by 972 pixels.
            if (!GetWindowRect(h, out var r) || (r.Right - r.Left) < screenW * 0.9 || (r.Bottom - r.Top) < screenH * 0.9) return true;
            GetWindowThreadProcessId(h, out var pid);
            var sb = new StringBuilder(256);
            GetWindowTextW(h, sb, sb.Capacity);
            found.Add((pid, sb.ToString()));
            return true;
        }, 0);
        foreach (var (pid, title) in found)
        {
            _items++;
            string process = "";
            // The process name stays empty when the process cannot be opened.
            Try(() => { using var p = Process.GetProcessById((int)pid); process = p.ProcessName; });
            var path = ProcessImagePath((int)pid) ?? "";
            // Only a known, validly signed image is skipped, so a window whose path cannot be read
            // is still reported.
            if (path != "" && IsValidlySigned(path)) continue;
            var hit = NameHit(process + ".exe") ?? FreeTextHit(title);
            // Without a block-list hit on the process name or title, an image in a user-writable
            // folder is high and anything else medium.
            Add(hit?.Severity ?? (InUserWritable(path) ? "high" : "medium"), "Overlay window", hit?.Name ?? "Transparent full-screen overlay window",
                $"{process}.exe (\"{title}\") {path}: a transparent, always-on-top, full-screen window of an unsigned program.".Replace("  ", " "));
        }
    }

    /// <summary>Win32 services, Run/RunOnce entries of the machine and every user, and the Startup folders.</summary>
    private void ServicesAndAutoruns()
    {
        using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            foreach (var name in services?.GetSubKeyNames() ?? Array.Empty<string>())
                Try(() =>
                {
                    // Type bits 0x10 and 0x20 mark Win32 services with their own or a shared
                    // process. A service without an int Type or a string ImagePath is skipped.
                    using var svc = services!.OpenSubKey(name);
                    // Kernel and file-system drivers (type 1 and 2) are the driver check's.
                    if (svc?.GetValue("Type") is not int type || (type & 0x30) == 0 || svc.GetValue("ImagePath") is not string image) return;
                    _items++;
                    var path = CommandPath(image);
                    // A block-list hit on the service name or program path wins. Otherwise only an
                    // existing, unsigned program from a user folder is reported.
                    if ((NameHit(name) ?? PathHit(path)) is { } h)
                        AddFile(DriverSeverity(h.Severity, path), "Service / driver", h.Name, $"Service {name}: {image}", path);
                    else if (InUserWritable(path) && File.Exists(path) && !IsValidlySigned(path))
                        AddFile("medium", "Service / driver", "Unsigned service from a user folder", $"Service {name}: {image}", path);
                });

        // Run and RunOnce are read from both machine registry views and from each user hive that
        // UserSids lists.
        var runKeys = new List<(RegistryKey Root, string Path)>();
        foreach (var sub in new[] { "Run", "RunOnce" })
        {
            runKeys.Add((Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\" + sub));
            runKeys.Add((Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\" + sub));
            foreach (var sid in UserSids()) runKeys.Add((Registry.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\" + sub));
        }
        foreach (var (root, keyPath) in runKeys)
            Try(() =>
            {
                using var k = root.OpenSubKey(keyPath);
                foreach (var value in k?.GetValueNames() ?? Array.Empty<string>())
                {
                    if (k!.GetValue(value) is not string command) continue;
                    _items++;
                    CheckAutostart($@"{root.Name}\{keyPath}\{value}", CommandPath(command), command);
                }
            });

        // These are the all-users Startup folder plus the Startup folder of every profile. Folders
        // that do not exist are filtered below.
        var startups = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) };
        Try(() => startups.AddRange(Directory.EnumerateDirectories(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Users"))
            .Select(u => Path.Combine(u, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"))));
        foreach (var dir in startups.Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(dir))
                Try(() =>
                {
                    _items++;
                    // A shortcut is read as bytes and each program path found in it is checked, so
                    // a shortcut with no such path gives no check. Any other file is checked
                    // itself.
                    var targets = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ExtractPaths(File.ReadAllBytes(file)).ToList() : new List<string> { file };
                    foreach (var target in targets) CheckAutostart("Startup folder: " + file, target, target);
                });
    }

    /// <summary>
    /// Shared by the Run keys and Startup folders. A block-list hit keeps its severity; otherwise
    /// an existing unsigned program in a user folder is low.
    /// </summary>
    private void CheckAutostart(string where, string path, string command)
    {
        if (PathHit(path) is { } h)
            AddFile(h.Severity, "Autostart", h.Name, $"{where}: {command}", path);
        else if (InUserWritable(path) && File.Exists(path) && !IsValidlySigned(path))
            AddFile("low", "Autostart", "Unsigned program starts with Windows from a user folder", $"{where}: {command}", path);
    }

    /// <summary>Uninstall entries of the machine and every user: name, location and uninstaller.</summary>
    private void InstalledPrograms()
    {
        const string Uninstall = @"Microsoft\Windows\CurrentVersion\Uninstall";
        var keys = new List<(RegistryKey Root, string Path)> { (Registry.LocalMachine, @"SOFTWARE\" + Uninstall), (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\" + Uninstall) };
        keys.AddRange(UserSids().Select(sid => (Registry.Users, sid + @"\Software\" + Uninstall)));
        foreach (var (root, keyPath) in keys)
            Try(() =>
            {
                using var k = root.OpenSubKey(keyPath);
                foreach (var sub in k?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var app = k!.OpenSubKey(sub);
                    if (app == null) continue;
                    _items++;
                    // DisplayName falls back to the subkey name.
                    var name = app.GetValue("DisplayName") as string ?? sub;
                    var location = app.GetValue("InstallLocation") as string ?? "";
                    // The checks run in order: display name, install folder, icon path,
                    // uninstaller path, and the first hit is used. Entries with no hit are counted
                    // but not reported.
                    var hit = FreeTextHit(name) ?? PathHit(location)
                        ?? PathHit(CommandPath(app.GetValue("DisplayIcon") as string)) ?? PathHit(CommandPath(app.GetValue("UninstallString") as string));
                    if (hit != null)
                        Add(hit.Severity, "Installed program", hit.Name, $"{name}{(location != "" ? " (" + location + ")" : "")}");
                }
            });
    }

    /// <summary>Loaded kernel drivers matched against the block list (names, folders, hashes).</summary>
    private void LoadedDrivers()
    {
        // There is room for 2048 driver addresses. needed is in bytes, so it is divided by the
        // pointer size and capped at the array length.
        var addrs = new nint[2048];
        if (!EnumDeviceDrivers(addrs, addrs.Length * IntPtr.Size, out int needed)) { _notes.Add("Loaded kernel drivers cannot be listed."); return; }
        for (int i = 0; i < Math.Min(addrs.Length, needed / IntPtr.Size); i++)
        {
            var sb = new StringBuilder(1024);
            if (GetDeviceDriverFileNameW(addrs[i], sb, sb.Capacity) == 0) continue;
            // The driver name comes as a kernel path and is converted to a drive-letter path
            // before matching.
            var path = DriverDosPath(sb.ToString());
            _items++;
            if (PathHit(path) is { } h)
                Add(DriverSeverity(h.Severity, path), "Loaded kernel driver", h.Name, path);
            // The hash check runs for every listed driver, also after a name or folder hit.
            CheckHash(path, "Loaded kernel driver", trustSigned: false);
        }
    }

    /// <summary>The programs scheduled tasks start (System32\Tasks); read only.</summary>
    private void ScheduledTasks()
    {
        var root = Path.Combine(WindowsDir, "System32", "Tasks");
        foreach (var file in EnumFiles(root, 8, 5000))
            Try(() =>
            {
                _items++;
                var xml = File.ReadAllText(file);
                // The path relative to the Tasks folder serves as the task name.
                var task = file.Substring(root.Length);
                // Each Exec action yields its Command and, when present inside the same Exec, its
                // Arguments. The negative lookaheads keep a match from running into the next Exec.
                foreach (Match m in Regex.Matches(xml, @"<Exec>(?:(?!</Exec>).)*?<Command>(.*?)</Command>(?:(?:(?!</Exec>).)*?<Arguments>(.*?)</Arguments>)?.*?</Exec>", RegexOptions.Singleline))
                {
                    // XML escapes such as &amp; are decoded before matching.
                    var command = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                    var args = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
                    var path = CommandPath(command);
                    // A hit on the command path wins. Otherwise the first argument path with a hit
                    // is used, so a file passed to an interpreter can still match.
                    var hit = PathHit(path) ?? ExtractArgumentPaths(args).Select(PathHit).FirstOrDefault(x => x != null);
                    if (hit != null)
                        AddFile(hit.Severity, "Scheduled task", hit.Name, $"Task {task}: {command} {args}".Trim(), path);
                    else if (InUserWritable(path) && File.Exists(path) && !IsValidlySigned(path))
                        AddFile("medium", "Scheduled task", "Task starts an unsigned program from a user folder", $"Task {task}: {command} {args}".Trim(), path);
                }
            });
    }

    /// <summary>
    /// Environment variables such as %APPDATA% are expanded before the path pattern runs.
    /// </summary>
    private static IEnumerable<string> ExtractArgumentPaths(string args) =>
        WidePathRx.Matches(Environment.ExpandEnvironmentVariables(args)).Select(m => CommandPath(m.Value));

    /// <summary>Firewall rules that block the game or the domains it needs.</summary>
    private void FirewallRules()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
        if (k == null) return;
        // The FiveM folders and the GTA folders in _gtaDirs each get one trailing backslash for
        // the prefix test below.
        var gameDirs = FiveMAppDirs().Concat(_gtaDirs).Select(d => d.TrimEnd('\\') + "\\").ToList();
        foreach (var value in k.GetValueNames())
        {
            if (k.GetValue(value) is not string rule) continue;
            _items++;
            // A rule is a '|'-separated list of key=value fields. Parts without '=' are dropped,
            // keys ignore case and repeated keys keep every value; One returns the first value or
            // an empty string.
            var fields = rule.Split('|').Select(f => f.Split('=', 2)).Where(f => f.Length == 2)
                .GroupBy(f => f[0], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(f => f[1]).ToList(), StringComparer.OrdinalIgnoreCase);
            string One(string key) => fields.TryGetValue(key, out var v) ? v[0] : "";
            // Only active blocking rules go on; a rule with no Active field is not treated as
            // inactive.
            if (!One("Action").Equals("Block", StringComparison.OrdinalIgnoreCase) || One("Active").Equals("FALSE", StringComparison.OrdinalIgnoreCase)) continue;
            var app = Environment.ExpandEnvironmentVariables(One("App"));
            var name = One("Name");
            bool game = app != "" && (IsGame(Path.GetFileNameWithoutExtension(app)) || gameDirs.Any(d => app.StartsWith(d, StringComparison.OrdinalIgnoreCase)));
            // This finds a protected domain named in the rule's name or description; default means
            // none matched.
            var domain = _protected.FirstOrDefault(p => (name + " " + One("Desc")).Contains(p.Domain, StringComparison.OrdinalIgnoreCase));
            if (!game && domain == default) continue;
            // A rule blocking the game is high. One naming a protected domain takes that domain's
            // severity.
            Add(game ? "high" : domain.Severity, "Firewall", game ? "Firewall rule blocks the game" : "Firewall rule blocks a game service",
                $"Rule \"{name}\" ({One("Dir")}): blocks {(game ? app : domain.Domain)}.");
        }
    }

    /// <summary>
    /// Disk serials from two Windows sources, WMI and the storage driver, compared (terms 4.7);
    /// only fingerprints of the serials are shown.
    /// </summary>
    private void MachineIdentity()
    {
        // Each WMI disk row is paired with the serial the storage driver returns for the same disk
        // index.
        foreach (var row in Wmi("SELECT Index, Model, SerialNumber FROM Win32_DiskDrive"))
        {
            if (!int.TryParse(row.GetValueOrDefault("Index"), out var index)) continue;
            _items++;
            var wmiSerial = row.GetValueOrDefault("SerialNumber") ?? "";
            var raw = DiskSerialIoctl(index);
            // The two serials are compared only when both sources give one, and SameDiskSerial
            // decides whether they agree.
            if (string.IsNullOrEmpty(raw) || wmiSerial == "" || SameDiskSerial(wmiSerial, raw)) continue;
            Add("high", "HWID mismatch", "Disk serial differs between sources",
                $"Disk {index} ({row.GetValueOrDefault("Model")}): WMI fingerprint {IdHash(wmiSerial)}, storage driver fingerprint {IdHash(raw)}. The hardware data is filtered or spoofed.");
        }
    }
}
