/*
 * Collects traces of programs that were run, deleted or hidden from per-user and machine registry
 * keys, binary caches, Prefetch, FiveM and GTA V folders, Defender exclusions, the hosts file, USB
 * history, the NTFS USN journal, the Recycle Bin and the DNS cache. Each finding goes through Add
 * or AddFile with a severity, every examined entry increments _items, and a source that cannot be
 * read adds a line to _notes. Most sources run inside Try or try/catch, so one failing source does
 * not stop the others. FiveM fills _gtaDirs from CitizenFX.ini and the registry before it scans
 * those folders. Usn reads the journal through fsutil via ReadUsnJournal, and UsnReason turns the
 * reason bits into text.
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
    /// Reads three per-user locations for each SID returned by UserSids, each in its own Try so a
    /// missing or unreadable key skips only that source. It then reads BAM under HKLM, which holds
    /// one subkey per SID, and a BAM failure adds a single note.
    /// </summary>
    private void RegistryTraces()
    {
        foreach (var sid in UserSids())
        {
            // 1. MuiCache - every program the user has run
            Try(() =>
            {
                // The suffix is appended straight to the SID with no backslash, because the user's
                // classes hive is loaded under HKEY_USERS as its own key named SID_Classes.
                using var mk = Registry.Users.OpenSubKey(
                    sid + @"_Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
                ScanValues(mk, "MuiCache", null, true);
            });

            // 2. UserAssist - programs started from Explorer (ROT13 names)
            Try(() =>
            {
                using var ua = Registry.Users.OpenSubKey(
                    sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
                // OpenSubKey returns null when the key does not exist, so a user without
                // UserAssist is skipped quietly.
                if (ua == null) return;
                foreach (var guid in ua.GetSubKeyNames())
                {
                    // Each GUID subkey keeps its entries as value names under Count, and GUIDs
                    // without Count are skipped.
                    using var cnt = ua.OpenSubKey(guid + @"\Count");
                    if (cnt == null) continue;
                    foreach (var name in cnt.GetValueNames())
                    {
                        // Value names are stored ROT13-encoded, so they are decoded before
                        // ArtifactPath sees them. For example, a name beginning "P:\" decodes to
                        // "C:\".
                        string p = ArtifactPath(Rot13(name));
                        string details = null;
                        // The value data is parsed in its own Try, so a malformed value leaves
                        // details null and the path is still reported.
                        Try(() => details = UserAssistDetails(cnt.GetValue(name)));
                        ScanArtifact("Forensic trace (UserAssist)", "Windows UserAssist", p, details);
                    }
                }
            });

            // 3. Compatibility Assistant Store per user
            Try(() =>
            {
                using var ac = Registry.Users.OpenSubKey(
                    sid + @"\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store");
                ScanValues(ac, "Forensic trace (AppCompat)", null, false);
            });
        }

        // 4. BAM
        try
        {
            // Any exception while opening or walking this key ends the whole BAM loop with one
            // note, so later SIDs are not read.
            using var bam = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings");
            if (bam != null)
                foreach (var sid in bam.GetSubKeyNames())
                {
                    using var d = bam.OpenSubKey(sid);
                    ScanBam(d);
                }
        }
        catch { _notes.Add("BAM traces cannot be read."); }
    }

    // --- ShimCache ---

    // serialized caches: UTF-16 paths searched at even and odd offsets
    private void ScanBlobPaths(byte[] blob, string category)
    {
        // UTF-16 strings inside a binary blob may start on an odd byte. Decoding only from offset
        // 0 would pair their bytes wrongly, so both alignments are decoded and searched.
        foreach (int off in new[] { 0, 1 })
        {
            // The length is rounded down to an even byte count so GetString never gets a dangling
            // half character. An 11-byte blob gives 10 bytes at offset 0 and 10 at offset 1, and
            // an empty or 1-byte blob is skipped at both offsets.
            int len = (blob.Length - off) & ~1;
            if (len <= 0) continue;
            string u = Encoding.Unicode.GetString(blob, off, len);
            foreach (Match m in ArtifactPathRx.Matches(u))
                ScanArtifact(category, category, m.Value, null);
        }
    }

    private void Shimcache()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCompatCache");
            // A missing key or a value that is not a byte array is skipped without a note; only an
            // exception produces one.
            if (k?.GetValue("AppCompatCache") is byte[] blob)
                ScanBlobPaths(blob, "Forensic trace (ShimCache)");
        }
        catch { _notes.Add("ShimCache cannot be read."); }
    }

    private void Amcache()
    {
        // ReadAmcacheBytes signals failure with null, and that ends the Amcache check after a
        // note.
        byte[] data = ReadAmcacheBytes();
        if (data == null) { _notes.Add("Amcache cannot be read (locked by Windows or too large)."); return; }
        ScanBlobPaths(data, "Forensic trace (Amcache)");
    }

    // --- Prefetch: evidence of programs run earlier ---

    private void Prefetch()
    {
        Try(() =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            // Only an integer value of exactly 0 is flagged. A missing or non-integer value raises
            // nothing, and Try swallows read errors.
            if (k?.GetValue("EnablePrefetcher") is int v && v == 0)
                Add("medium", "Anti-forensic", "Prefetch kikapcsolva", "Windows Prefetch is disabled (EnablePrefetcher = 0).");
        });

        try
        {
            var dir = Path.Combine(WindowsDir, "Prefetch");
            var files = Directory.GetFiles(dir, "*.pf");
            // Uptime in minutes comes from milliseconds since boot, so 1,800,000 ms gives 30.
            // Fewer than 20 .pf files after more than 10 minutes of uptime is reported: as high
            // with 0 files, as medium otherwise (5 files after 30 minutes is medium).
            double upMin = Environment.TickCount64 / 60000.0;
            // Background: few files in the folder -> deliberate folder cleanup
            if (files.Length < 20 && upMin > 10)
                Add(files.Length == 0 ? "high" : "medium", "Anti-forensic",
                    $"The Prefetch folder is (almost) empty",
                    $"Only {files.Length} Prefetch files exist although the PC has been up for {upMin:0} minutes. A used Windows install normally has hundreds: likely wiped.");
            foreach (var f in files)
            {
                _items++;
                var name = Path.GetFileName(f);                      // PROGRAM.EXE-1E2D3C4B.pf
                // Prefetch names are the executable name, a dash, eight hex digits and .pf. The
                // greedy group keeps earlier dashes, so "MY-TOOL.EXE-1E2D3C4B.pf" yields
                // "MY-TOOL.EXE". A name that does not fit this shape is matched whole.
                var m = Regex.Match(name, @"^(.+)-[0-9A-Fa-f]{8}\.pf$");
                var prog = m.Success ? m.Groups[1].Value : name;
                // The program name is matched with NameHit, and the .pf file's last write time is
                // shown as the approximate last run.
                var hit = NameHit(prog);
                if (hit != null)
                    Add(hit.Severity, "Prefetch", hit.Name,
                        $"{prog} (last run approx.: {File.GetLastWriteTime(f):yyyy-MM-dd HH:mm})");
            }
        }
        catch { _notes.Add("The Prefetch folder cannot be read."); }
    }

    // --- FiveM / GTA V ---

    private IEnumerable<string> FiveMAppDirs()
    {
        // The case-insensitive set removes the same folder when it is found through several of the
        // three routes below.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // the default install location, for every user
        Try(() =>
        {
            // Walks the Users folder on the system drive, so a system directory of
            // C:\Windows\System32 gives C:\Users. An enumeration error ends this route but keeps
            // the folders already added.
            foreach (var u in Directory.EnumerateDirectories(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users")))
            {
                var p = Path.Combine(u, "AppData", "Local", "FiveM", "FiveM.app");
                if (Directory.Exists(p)) dirs.Add(p);
            }
        });
        Try(() =>
        {
            // Also covers the current user's local application data, which may lie outside the
            // Users folder of the system drive.
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "FiveM", "FiveM.app");
            if (Directory.Exists(local)) dirs.Add(local);
        });
        // the folder of the running FiveM
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Only processes whose name starts with FiveM are examined. Reading MainModule can
                // throw for processes this one cannot open, and the empty catch skips those. The
                // finally disposes every Process object, including skipped ones.
                if (!p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)) continue;
                var exe = p.MainModule?.FileName;
                var dir = exe == null ? null : Path.GetDirectoryName(exe);
                if (dir == null) continue;
                // If the executable sits inside FiveM.app, that folder is used. If it sits one
                // level above it, the FiveM.app child is used, so ...\FiveM\FiveM.exe gives
                // ...\FiveM\FiveM.app.
                if (string.Equals(Path.GetFileName(dir), "FiveM.app", StringComparison.OrdinalIgnoreCase)) dirs.Add(dir);
                else if (Directory.Exists(Path.Combine(dir, "FiveM.app"))) dirs.Add(Path.Combine(dir, "FiveM.app"));
            }
            catch { }
            finally { p.Dispose(); }
        }
        return dirs;
    }

    private void FiveM()
    {
        // The order matters here: FiveM folders are read first because CitizenFX.ini can add GTA V
        // paths to _gtaDirs, then the registry adds more, and only then is each GTA folder
        // scanned.
        var appDirs = FiveMAppDirs().ToList();
        if (appDirs.Count == 0) _notes.Add("The FiveM folder was not found in the usual locations.");

        foreach (var root in appDirs)
        {
            // plugins: .asi / .dll
            Try(() => ScanFiveMRoot(root));
            // CitizenFX.ini: IVPath is the GTA V folder
            Try(() =>
            {
                var ini = Path.Combine(root, "CitizenFX.ini");
                if (!File.Exists(ini)) return;
                foreach (var line in File.ReadLines(ini))
                {
                    var t = line.Trim();
                    if (t.StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The slice drops the 7 characters of "IVPath=", and the trims remove
                        // spaces and quotes, so IVPath="D:\Games\GTAV" yields D:\Games\GTAV. Only
                        // folders that exist are kept.
                        var p = t[7..].Trim().Trim('"');
                        if (Directory.Exists(p)) _gtaDirs.Add(p);
                    }
                }
            });
        }

        // GTA V: the Rockstar Games registry entries
        Try(() =>
        {
            // Checks both the 32-bit WOW6432Node view and the native view. Each install value is
            // trimmed before the existence check and before it is stored.
            foreach (var key in new[] { @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
                                        @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV",
                                        @"SOFTWARE\Rockstar Games\Grand Theft Auto V" })
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                if (k == null) continue;
                foreach (var v in new[] { "InstallFolder", "InstallFolderSteam", "InstallFolderEpic" })
                    if (k.GetValue(v) is string s && Directory.Exists(s.Trim())) _gtaDirs.Add(s.Trim());
            }
        });

        // Iterates a copy of _gtaDirs, and each folder is scanned in its own Try so one unreadable
        // folder does not stop the rest.
        foreach (var gta in _gtaDirs.ToList())
            Try(() => ScanGtaFolder(gta));

        if (_gtaDirs.Count == 0)
            _notes.Add("The GTA V folder was not found in the registry or the FiveM settings.");
    }

    private void ScanFiveMRoot(string root)
    {
        Try(() =>
        {
            var plugins = Path.Combine(root, "plugins");
            if (!Directory.Exists(plugins)) return;
            // Walks the plugins folder recursively with lowercased names, so the .asi/.dll suffix
            // test and the _allowedDlls lookup compare lowercase text. A NameHit is reported with
            // its own severity, an unlisted .asi or .dll is reported as medium, and other files
            // are only counted.
            foreach (var f in Directory.EnumerateFiles(plugins, "*", SearchOption.AllDirectories))
            {
                _items++;
                var name = Path.GetFileName(f).ToLowerInvariant();
                var hit = NameHit(name);
                if (hit != null) AddFile(hit.Severity, "FiveM plugin", hit.Name, f, f);
                else if (name.EndsWith(".asi") || name.EndsWith(".dll"))
                    if (!_allowedDlls.Contains(name))
                        AddFile("medium", "FiveM plugin", "Ismeretlen plugin", f, f);
            }
        });
        Try(() =>
        {
            var mods = Path.Combine(root, "mods");
            if (!Directory.Exists(mods)) return;
            foreach (var f in Directory.EnumerateFiles(mods, "*", SearchOption.AllDirectories))
            {
                _items++;
                // Files in mods are reported only on a name hit; no extension rule applies here.
                var hit = NameHit(Path.GetFileName(f));
                if (hit != null) AddFile(hit.Severity, "FiveM mods", hit.Name, f, f);
            }
        });
    }

    private void ScanGtaFolder(string gta)
    {
        // Recursion stops at depth 3, inaccessible folders are skipped instead of throwing, and
        // reparse points are not followed, so junctions cannot lead the walk outside the game
        // folder or into loops.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        foreach (var f in Directory.EnumerateFiles(gta, "*", opts))
        {
            _items++;
            var name = Path.GetFileName(f);
            var ext = Path.GetExtension(name);
            // A FileNameHit wins and skips the rules below. Otherwise the first matching rule
            // applies: any .asi at any depth, the two proxy-DLL lists only in the root, an ASI
            // loader name at any depth, then an .rpf whose path contains \mods\.
            var hit = FileNameHit(name);
            if (hit != null) { AddFile(hit.Severity, "GTA V folder", hit.Name, f, f); continue; }
            // only proxy DLLs in the game's root folder count
            bool inRoot = string.Equals(Path.GetDirectoryName(f), gta.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (ext.Equals(".asi", StringComparison.OrdinalIgnoreCase))
                AddFile("medium", "GTA V folder", "ASI plugin in the game folder", f, f);
            else if (inRoot && ProxyDllMedium.Contains(name))
                AddFile("medium", "GTA V folder", "Proxy DLL with a system DLL name in the game folder (possible DLL hijacking)", f, f);
            else if (inRoot && ProxyDllLow.Contains(name))
                AddFile("low", "GTA V folder", "Graphics proxy DLL in the game folder (ReShade/ENB or cheat)", f, f);
            else if (AsiLoaders.Contains(name))
                AddFile("low", "GTA V folder", "ASI / Script Hook loader in the game folder", f, f);
            else if (ext.Equals(".rpf", StringComparison.OrdinalIgnoreCase) && f.Contains(@"\mods\", StringComparison.OrdinalIgnoreCase))
                AddFile("medium", "GTA V folder", "Modified RPF in the mods folder", f, f);
        }
    }

    // --- Windows Defender ---

    // "C:\", "C:\Users", "C:\ProgramData" or a user folder: too broad an exclusion
    private static bool IsBroadExclusion(string path)
    {
        // Trimming and removing trailing backslashes turns "C:\" into "C:", and any result of 2 or
        // fewer characters counts as broad. The regex matches exactly one folder under a drive's
        // Users, so "C:\Users\Name" is broad and "C:\Users\Name\Tools" is not.
        var p = path.Trim().TrimEnd('\\');
        if (p.Length <= 2) return true;
        if (p.EndsWith(@"\Users", StringComparison.OrdinalIgnoreCase)) return true;
        if (p.EndsWith(@"\ProgramData", StringComparison.OrdinalIgnoreCase)) return true;
        return Regex.IsMatch(p, @"^[A-Za-z]:\\Users\\[^\\]+$", RegexOptions.IgnoreCase);
    }

    private void Defender()
    {
        // Reads four exclusion lists under both the normal key and the policy key. Any exception
        // returns at once after a note, which also skips the empty-list note at the end.
        int total = 0;
        foreach (var root in new[] { @"SOFTWARE\Microsoft\Windows Defender\Exclusions",
                                     @"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions" })
        {
            string source = root.Contains("Policies") ? "policy" : "user";
            foreach (var kind in new[] { "Paths", "Processes", "Extensions", "IpAddresses" })
            {
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(root + "\\" + kind);
                    if (k == null) continue;
                    foreach (var v in k.GetValueNames())
                    {
                        _items++;
                        total++;
                        string label = kind switch
                        {
                            "Paths" => "folder/file",
                            "Processes" => "folyamat",
                            "Extensions" => "extension",
                            _ => "IP address"
                        };
                        string location = $"{label}: {v} ({source})";
                        // A PathHit takes priority and replaces the generic entry. Otherwise a
                        // path is suspicious when it is broad or when InUserWritable accepts it
                        // with one trailing backslash. An extension is suspicious when it names an
                        // executable-type file, with or without a leading dot: "exe" and ".EXE"
                        // match, ".exe2" does not. Processes and IP addresses are never suspicious
                        // and are only reported as info.
                        var hit = PathHit(v);
                        if (hit != null)
                        {
                            Add(hit.Severity, "Defender exclusion", hit.Name, location);
                            continue;
                        }
                        bool suspicious = kind switch
                        {
                            "Paths" => IsBroadExclusion(v) || InUserWritable(v.TrimEnd('\\') + "\\"),
                            "Extensions" => Regex.IsMatch(v, @"^\.?(exe|dll|sys|bat|cmd|ps1|asi)$", RegexOptions.IgnoreCase),
                            _ => false
                        };
                        Add(suspicious ? "medium" : "info", "Defender exclusion",
                            suspicious ? "Suspicious Defender exclusion" : "Defender exclusion", location);
                    }
                }
                catch
                {
                    _notes.Add("Windows Defender exclusions cannot be read (access restriction or Tamper Protection).");
                    return;
                }
            }
        }

        // This note is reached only when every key opened without error and none held any value.
        if (total == 0)
            _notes.Add("The Windows Defender exclusion list is empty (or Tamper Protection hides the entries).");
    }

    // --- hosts file ---

    private void HostsFile()
    {
        try
        {
            var hosts = Path.Combine(WindowsDir, "System32", "drivers", "etc", "hosts");
            if (!File.Exists(hosts)) return;
            foreach (var raw in File.ReadLines(hosts))
            {
                // Text after '#' is dropped and the rest is trimmed and split on whitespace. A
                // line needs an address plus at least one host name, and each such line counts as
                // one item.
                var line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line[..hash];
                line = line.Trim();
                if (line.Length == 0) continue;
                var parts = line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                _items++;
                // Each host after the address is lowercased and compared with the watched and
                // protected lists, either exactly or as a subdomain. "cdn.example.com" matches
                // "example.com", but "badexample.com" does not, because the suffix includes the
                // dot. One host can raise several findings.
                foreach (var host in parts.Skip(1).Select(x => x.ToLowerInvariant()))
                {
                    foreach (var (dom, severity) in _domains)
                        if (host == dom || host.EndsWith("." + dom))
                            Add(severity, "Hosts file", dom, line);
                    foreach (var (dom, severity) in _protected)
                        if (host == dom || host.EndsWith("." + dom))
                            Add(severity, "Anti-forensic", "Protected domain in the hosts file (redirect or block)", line);
                }
            }
        }
        catch { _notes.Add("The hosts file cannot be read."); }
    }

    // --- kernel-level code integrity ---
    private void CodeIntegrity()
    {
        // Length is set to the marshalled size of the structure, and the same size is passed as
        // the buffer length. A nonzero return status leaves the options unread and adds a note
        // instead.
        var info = new SYSTEM_CODEINTEGRITY_INFORMATION { Length = (uint)Marshal.SizeOf<SYSTEM_CODEINTEGRITY_INFORMATION>() };
        int rc = NtQuerySystemInformation(0x67, ref info, (int)info.Length, out _);
        if (rc != 0) { _notes.Add("The kernel code integrity state cannot be queried."); return; }
        _items++;
        // Each flag is tested on its own, so a system can get several findings at once: a clear
        // enabled bit and a set test-signing bit are high, and a set debug bit is medium.
        uint o = info.CodeIntegrityOptions;
        const uint CI_ENABLED = 0x01, CI_TESTSIGN = 0x02, CI_DEBUG = 0x80;
        if ((o & CI_ENABLED) == 0)
            Add("high", "Anti-forensic", "Kernel code integrity disabled", "Windows does not verify kernel driver signatures (Code Integrity is off).");
        if ((o & CI_TESTSIGN) != 0)
            Add("high", "Anti-forensic", "Test signing mode (Test Mode)", "Windows runs in test signing mode: unsigned kernel drivers can be loaded.");
        if ((o & CI_DEBUG) != 0)
            Add("medium", "Anti-forensic", "Kernel debug mode", "The system runs in debug mode.");
    }

    // --- USB device history (Enum\USB) ---

    private void UsbDevices()
    {
        try
        {
            // Each subkey of Enum\USB names a device type, and its instance subkeys hold the
            // descriptions. A null key means there is no USB history to read.
            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb == null) return;
            foreach (var vp in usb.GetSubKeyNames())
            {
                _items++;
                string desc = "";
                Try(() =>
                {
                    using var dev = usb.OpenSubKey(vp);
                    if (dev == null) return;
                    foreach (var inst in dev.GetSubKeyNames())
                    {
                        using var ik = dev.OpenSubKey(inst);
                        // DeviceDesc is preferred and FriendlyName is the fallback. The first
                        // non-empty value among the instances is used, and the return leaves only
                        // the lambda. Text after the last ';' is kept, so "@usb.inf,%dev%;USB
                        // Composite Device" becomes "USB Composite Device".
                        var d = ik?.GetValue("DeviceDesc") as string ?? ik?.GetValue("FriendlyName") as string;
                        if (string.IsNullOrEmpty(d)) continue;
                        desc = d.Contains(';') ? d[(d.LastIndexOf(';') + 1)..] : d;
                        return;
                    }
                });
                // Only the first matching hardware-ID prefix is reported. The description is then
                // checked separately with FreeTextHit, and a high severity from it is lowered to
                // medium.
                foreach (var (pat, severity) in _hwIds)
                    if (vp.StartsWith(pat, StringComparison.OrdinalIgnoreCase))
                    { Add(severity, "USB device history", pat, (vp + " " + desc).Trim()); break; }
                var hit = FreeTextHit(desc);
                if (hit != null)
                    Add(hit.Severity == "high" ? "medium" : hit.Severity, "USB device history", hit.Name, (vp + " " + desc).Trim());
            }
        }
        catch { _notes.Add("USB device history cannot be read."); }
    }

    // USN_REASON_* bits in readable form
    private static string UsnReason(uint r)
    {
        // The named bits are listed in a fixed order, so a record with both the create and delete
        // bits set gives "create, delete". A value with none of the four bits gives "modify".
        var parts = new List<string>();
        if ((r & ReasonCreate) != 0) parts.Add("create");
        if ((r & ReasonDelete) != 0) parts.Add("delete");
        if ((r & 0x00001000) != 0) parts.Add("rename (old name)");   // RENAME_OLD
        if ((r & ReasonRenameNew) != 0) parts.Add("rename (new name)");
        return parts.Count == 0 ? "modify" : string.Join(", ", parts);
    }

    // --- USN journal: traces of deleted and renamed files ---

    /// <summary>
    /// Reads fsutil's CSV output line by line. An empty <paramref name="startArg"/> means the start of the journal.
    /// Stops the process at the time limit. Returns the number of lines read.
    /// </summary>
    private long ReadUsnJournal(string drive, string startArg, HashSet<string> seen, Stopwatch sw)
    {
        // startArg is either empty or ends in a space, so the arguments read "usn readjournal C:
        // csv" or "usn readjournal C: startusn=123 csv".
        using var proc = Process.Start(new ProcessStartInfo("fsutil.exe", $"usn readjournal {drive} {startArg}csv")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        });
        // Standard error is drained asynchronously into a no-op handler, so a full error pipe
        // cannot stall fsutil while standard output is read synchronously here.
        proc.ErrorDataReceived += (_, _) => { };
        proc.BeginErrorReadLine();
        long lines = 0;
        string line;
        while ((line = proc.StandardOutput.ReadLine()) != null)
        {
            lines++;
            // The clock is checked only once every 65,536 lines to keep the loop cheap. The
            // stopwatch is shared by both reads in Usn, so a second pass spends what is left of
            // the same budget. Kill(true) ends fsutil and any child processes, and an error from
            // an already exited process is ignored.
            if ((lines & 0xFFFF) == 0 && sw.Elapsed.TotalSeconds > _usnSeconds)
            {
                try { proc.Kill(true); } catch { }
                _notes.Add("The USN journal scan is partial because of the time limit.");
                break;
            }
            // Lines without a dot cannot hold a file name that passes the length-and-dot filter
            // below, so they are skipped before splitting. Each field from 5 to 120 characters
            // that contains a dot is tested with FileNameHit.
            if (line.IndexOf('.') < 0) continue;
            string[] cols = null;
            foreach (var field in line.Split(','))
            {
                var name = field.Trim().Trim('"');
                if (name.Length < 5 || name.Length > 120 || name.IndexOf('.') < 0) continue;
                var hit = FileNameHit(name);
                if (hit == null) continue;
                // The line is split again only after the first hit and then reused. The reason is
                // the first column that fits UsnReasonRx, parsed as hex, and stays 0 (shown as
                // "modify") when no column fits.
                cols ??= line.Split(',');
                uint reason = 0;
                foreach (var col in cols)
                {
                    var v = col.Trim().Trim('"');
                    if (UsnReasonRx.IsMatch(v)) { reason = Convert.ToUInt32(v, 16); break; }
                }
                var reasonText = UsnReason(reason);
                // The seen set ignores case and is shared by both reads, so the same file name
                // with the same reason text is reported once.
                if (!seen.Add(name + "|" + reasonText)) continue;
                var time = UsnTimeRx.Match(line);
                Add(hit.Severity, "USN Journal", hit.Name,
                    $"{name} ({reasonText}{(time.Success ? ", " + time.Value : "")})");
            }
        }
        // The line count is capped at 1,073,741,823 before the int cast so the item counter cannot
        // overflow, while the full count is still returned.
        _items += (int)Math.Min(1073741823L, lines);
        return lines;
    }

    private void Usn()
    {
        try
        {
            // The root of the system drive loses its backslash, so "C:\" becomes "C:". A failed
            // queryjournal is reported as an anti-forensic finding instead of a note.
            var drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
            var (info, exitCode) = RunCapture("fsutil.exe", "usn queryjournal " + drive, 15);
            if (exitCode != 0)
            {
                Add("medium", "Anti-forensic", "USN journal unavailable",
                    "The USN journal of drive " + drive + " was deleted, disabled or cannot be read.");
                return;
            }
            string startArg = "";
            if (!_deep)
            {
                // fast mode: only the last ~192 MB of the journal
                try
                {
                    // Fast mode treats the second and third hex numbers in the queryjournal output
                    // as the first USN and the next USN, and starts 192 MiB before the next one.
                    // With first 0x0 and next 0x20000000 (512 MiB), the start is 335544320. For a
                    // journal smaller than 192 MiB the start equals the first USN, startArg stays
                    // empty and the whole journal is read.
                    var hex = Regex.Matches(info, "0x[0-9A-Fa-f]+").Select(m => m.Value).ToList();
                    if (hex.Count >= 3)
                    {
                        long first = Convert.ToInt64(hex[1], 16);
                        long next = Convert.ToInt64(hex[2], 16);
                        long start = Math.Max(first, next - 192L * 1024 * 1024);
                        if (start > first) startArg = $"startusn={start} ";
                    }
                }
                catch { startArg = ""; }
            }
            var sw = Stopwatch.StartNew();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If a read from a start offset returns fewer than 5 lines, the journal is read again
            // from its beginning with the same seen set and stopwatch. Deep mode always reads from
            // the beginning.
            if (ReadUsnJournal(drive, startArg, seen, sw) < 5 && startArg != "")
                ReadUsnJournal(drive, "", seen, sw);
        }
        catch
        {
            _notes.Add("The USN journal cannot be read.");
        }
    }

    // --- Recycle Bin: the $I records keep the original path and deletion time of deleted files ---

    private void RecycleBin()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
            try
            {
                foreach (var sidDir in Directory.EnumerateDirectories(Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin")))
                    foreach (var f in Directory.EnumerateFiles(sidDir, "$I*"))
                    {
                        _items++;
                        Try(() =>
                        {
                            var rec = ParseRecycleInfo(File.ReadAllBytes(f));
                            if (rec == null) return;
                            var (path, deleted, _) = rec.Value;
                            // The deletion time is shown only when the parsed record carries a
                            // DateTime.
                            string when = deleted is DateTime d ? $" (deleted: {d:yyyy-MM-dd HH:mm})" : "";
                            var hit = PathHit(path);
                            if (hit != null)
                                Add(hit.Severity, "Recycle Bin", hit.Name, path + when);
                        });
                    }
            }
            catch { _notes.Add("The Recycle Bin on " + drive.Name + " cannot be read."); }
        }
    }

    // --- DNS-cache: a figyelt domainek nyomai ---

    private void Dns()
    {
        // Nothing is read when no domains are watched. Host-like tokens (a dot followed by at
        // least two letters) are taken from the ipconfig output, lowercased and deduplicated. Each
        // one reports only its first matching watched domain, using the same exact-or-subdomain
        // rule as the hosts file.
        if (_domains.Count == 0) return;
        try
        {
            var dns = RunCapture("ipconfig.exe", "/displaydns", 20).Output;
            var seen = new HashSet<string>();
            foreach (Match m in Regex.Matches(dns, @"[A-Za-z0-9][A-Za-z0-9._-]*\.[A-Za-z]{2,}"))
            {
                string name = m.Value.ToLowerInvariant();
                if (!seen.Add(name)) continue;
                _items++;
                foreach (var (dom, severity) in _domains)
                    if (name == dom || name.EndsWith("." + dom))
                    { Add(severity, "DNS cache", dom, name); break; }
            }
        }
        catch { _notes.Add("The DNS cache cannot be read."); }
    }

    // --- word-boundary byte pattern search (ASCII and UTF-16) ---

    private static bool IsWordByte(byte b)
        => (b >= '0' && b <= '9') || (b >= 'a' && b <= 'z');

    /// <summary>
    /// Returns true at the first occurrence of pat whose neighbours on both sides are not word
    /// bytes, and only digits and lowercase ASCII letters count as word bytes. In ASCII mode "aim"
    /// is found in " aim." but not in "xaim". For UTF-16 little-endian text, the neighbouring
    /// character's low byte sits at p-2 or at end, with its zero high byte at p-1 or end+1. A match
    /// at the very start or end of the span has no neighbour on that side. After a rejected match
    /// the search resumes one byte later.
    /// </summary>
    private static bool ContainsWord(ReadOnlySpan<byte> span, byte[] pat, bool wide)
    {
        int i = 0;
        while (i <= span.Length - pat.Length)
        {
            int rel = span.Slice(i).IndexOf(pat);
            if (rel < 0) return false;
            int p = i + rel, end = p + pat.Length;
            bool lbOk = wide ? (p >= 2 && span[p - 1] == 0 && IsWordByte(span[p - 2]))
                             : (p >= 1 && IsWordByte(span[p - 1]));
            bool rbOk = wide ? (end + 1 < span.Length && span[end + 1] == 0 && IsWordByte(span[end]))
                             : (end < span.Length && IsWordByte(span[end]));
            if (!lbOk && !rbOk) return true;
            i = p + 1;
        }
        return false;
    }
}
