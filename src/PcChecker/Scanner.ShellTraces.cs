using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PcChecker;

/// <summary>
/// Scanner - shell traces: the .lnk shortcuts in AppData\Roaming\...\Recent and the
/// Jump Lists keep the full path of files the user has opened, even if the file is
/// later deleted.
/// </summary>
public partial class Scanner
{
    // collects paths ending in a script/program extension from the binary blob
    // (UTF-16 and Latin-1 decodings both pass through this)
    private static IEnumerable<string> ExtractPaths(byte[] b)
    {
        // A path decoded from both the UTF-16 and Latin-1 reading is kept once; case is ignored,
        // so the same path differing only in case also counts once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in new[] { Encoding.Unicode.GetString(b), Encoding.Latin1.GetString(b) })
            foreach (Match m in WidePathRx.Matches(s))
            {
                // Trailing dots and spaces are trimmed first, or the extension test below would
                // miss a match that the regex captured with padding after it.
                var p = m.Value.TrimEnd('.', ' ');
                if (Regex.IsMatch(p, @"\.(exe|dll|sys|asi|lua|ahk|bat|cmd|ps1|rar|zip|7z|ct)$", RegexOptions.IgnoreCase))
                    seen.Add(p);
            }
        return seen;
    }

    private void ShellTraces()
    {
        // Every profile folder under the system drive's Users directory is walked, not only the
        // current user, so traces of other accounts count too.
        foreach (var dir in Directory.EnumerateDirectories(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "Users")))
        {
            var recent = Path.Combine(dir, @"AppData\Roaming\Microsoft\Windows\Recent");
            if (!Directory.Exists(recent)) continue;

            var sources = new List<(string Path, string Kind)>();
            // Each enumeration is wrapped on its own, so an unreadable Recent folder still lets
            // the Jump List folders be scanned, and the reverse.
            Try(() => sources.AddRange(Directory.EnumerateFiles(recent, "*.lnk").Select(f => (f, "LNK"))));
            foreach (var sub in new[] { "AutomaticDestinations", "CustomDestinations" })
                Try(() => sources.AddRange(Directory.EnumerateFiles(Path.Combine(recent, sub)).Select(f => (f, "Jump List"))));
            // At most 3000 trace files per profile are read, which bounds the time spent on a huge
            // Recent folder.
            foreach (var (file, kind) in sources.Take(3000))
            {
                Try(() =>
                {
                    var fi = new FileInfo(file);
                    // Empty files and files over 8 MiB are skipped before the whole file is read
                    // into memory, and they are not counted as items.
                    if (fi.Length == 0 || fi.Length > 8 * 1024 * 1024) return;
                    _items++;
                    foreach (var p in ExtractPaths(File.ReadAllBytes(file)))
                    {
                        var hit = PathHit(p);
                        if (hit == null) continue;
                        // The path comes from the trace, so a missing file here means it was
                        // opened once and later removed or moved.
                        bool gone = !File.Exists(p);
                        Add(hit.Severity, "Recent files", hit.Name,
                            $"{kind}: {p} (trace: {fi.LastWriteTime:yyyy-MM-dd HH:mm}{(gone ? ", file since deleted" : "")})");
                    }
                });
            }
        }
    }
}
