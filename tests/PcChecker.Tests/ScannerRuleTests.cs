/*
 * Tests Scanner's private rules through reflection, against a fixed blocklist with three keywords,
 * one exact name and one ignored folder. Call and CallStatic find a non-public method by name and
 * invoke it. Hit turns the private keyword-hit object into a (name, severity) pair, and Findings
 * reads the private findings list. The cases cover name and path matching, pulling paths out of
 * shortcut bytes, memory patterns, correlation and risk scoring, scheduled tasks, recycle-bin
 * records and RPF archive indexes.
 */
using System.Reflection;
using System.Text;
using Xunit;

namespace PcChecker.Tests;

/// <summary>The scanner's platform-neutral rules, reached as Run reaches them (they are private).</summary>
public class ScannerRuleTests
{
    private static readonly Blocklist List = new()
    {
        Keywords = { new() { Name = "Mod Menu", Severity = "high" }, new() { Name = "abc", Severity = "high" }, new() { Name = "Inject", Severity = "low" } },
        Exact = { new() { Name = "loader.exe", Severity = "medium" } },
        IgnorePaths = { @"games\safe" },
    };

    /// <summary>
    /// The lookup goes by name alone, so each method reached this way must have a single overload.
    /// Exceptions thrown inside the method arrive wrapped in a TargetInvocationException.
    /// </summary>
    private static object? Call(object target, string name, params object?[] args) =>
        typeof(Scanner).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    private static object? CallStatic(string name, params object?[] args) =>
        typeof(Scanner).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>A keyword hit as (name, severity), or null.</summary>
    private static (string, string)? Hit(object? kwHit) => kwHit == null ? null
        : ((string)kwHit.GetType().GetProperty("Name")!.GetValue(kwHit)!, (string)kwHit.GetType().GetProperty("Severity")!.GetValue(kwHit)!);

    [Fact]
    public void KeywordsAndExactNamesMatchAsTheBlockListLoadsThem()
    {
        var s = new Scanner(List);
        // "Mod Menu" still matches with different case and a hyphen where the keyword has a space.
        Assert.Equal(("Mod Menu", "high"), Hit(Call(s, "Hit", "Eulen_MOD-menu v2")));
        // The keyword "abc" inside the longer run "xxabcxx" does not hit.
        Assert.Null(Hit(Call(s, "Hit", "xxabcxx")));
        // The exact name is matched without regard to case.
        Assert.Equal(("loader.exe", "medium"), Hit(Call(s, "NameHit", "LOADER.EXE")));
        Assert.Equal(("Mod Menu", "high"), Hit(Call(s, "FreeTextHit", "Best mod menu ever")));
        // The keyword "Inject" does not hit the longer word "injected" in free text.
        Assert.Null(Hit(Call(s, "FreeTextHit", "injected")));
        Assert.Null(Hit(Call(s, "FileNameHit", "modmenu.txt")));
        // The same file name misses in a normal scan. In a deep scan it hits, with the keyword's
        // high severity lowered to low.
        Assert.Equal(("Mod Menu", "low"), Hit(Call(new Scanner(List, deep: true), "FileNameHit", "modmenu.txt")));
    }

    [Fact]
    public void PathsMatchByFileAndFolderButNotByUserNameOrIgnoredFolder()
    {
        var s = new Scanner(List);
        // A folder named like the keyword is enough for a path hit.
        Assert.Equal(("Mod Menu", "high"), Hit(Call(s, "PathKeywordHit", @"C:\Tools\Mod Menu\run.txt")));
        // A user-profile folder named modmenu is not matched.
        Assert.Null(Hit(Call(s, "PathKeywordHit", @"C:\Users\modmenu\Desktop\notes.txt")));
        // The ignored folder "games\safe" matches "Games\Safe" despite the case.
        Assert.True((bool)Call(s, "IsIgnored", @"C:\Games\Safe\modmenu.exe")!);
        Assert.Null(Hit(Call(s, "PathHit", @"C:\Games\Safe\modmenu.exe")));
        // A file one folder deeper, under FiveM inside the ignored folder, still hits.
        Assert.Equal(("Mod Menu", "high"), Hit(Call(s, "PathHit", @"C:\Games\Safe\FiveM\modmenu.exe")));
        // A deep scan ignores no folder.
        Assert.False((bool)Call(new Scanner(List, deep: true), "IsIgnored", @"C:\Games\Safe\modmenu.exe")!);
    }

    [Fact]
    public void ShortcutAndJumpListTargetsArePulledOutAndMatched()
    {
        // The bytes mix UTF-16 strings with a Latin-1 one. Only the two program paths come back:
        // notes.txt is left out and the trailing ". " after inject.dll is trimmed.
        var bytes = Encoding.Unicode.GetBytes("\0\u0001junk\0C:\\Users\\bob\\Downloads\\ModMenu.exe\0C:\\Users\\bob\\notes.txt\0")
            .Concat(Encoding.Latin1.GetBytes("\0D:\\tools\\inject.dll. \0")).ToArray();
        var paths = ((IEnumerable<string>)CallStatic("ExtractPaths", bytes)!).ToList();
        Assert.Equal(new[] { @"C:\Users\bob\Downloads\ModMenu.exe", @"D:\tools\inject.dll" }, paths);
        var s = new Scanner(List);
        Assert.Equal(new[] { "Mod Menu", "Inject" }, paths.Select(p => Hit(Call(s, "PathHit", p))!.Value.Item1));
    }

    [Fact]
    public void MemoryPatternsCarryTheAsciiBytesAsAsciiAndTheUtf16BytesAsWide()
    {
        // Arguments are the keywords, no exact names and two false flags. The first pattern comes
        // from "Mod Menu", lowered to "mod menu".
        var pattern = ((System.Collections.IEnumerable)Call(new Scanner(List), "BuildPatterns", List.Keywords, Array.Empty<KeywordEntry>(), false, false)!).Cast<object>().First();
        Assert.Equal(Encoding.ASCII.GetBytes("mod menu"), (byte[])pattern.GetType().GetProperty("Ascii")!.GetValue(pattern)!);
        Assert.Equal(Encoding.Unicode.GetBytes("mod menu"), (byte[])pattern.GetType().GetProperty("Wide")!.GetValue(pattern)!);
    }

    private static List<Finding> Findings(Scanner s) =>
        (List<Finding>)typeof(Scanner).GetField("_findings", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s)!;

    [Fact]
    public void CorrelationNeedsTwoSignalsAndTheScoreFollowsTheSeverities()
    {
        var s = new Scanner(List);
        // A memory hit on its own gives no correlation finding.
        Call(s, "Add", "high", "Memory", "Mod Menu", "GTA5: the string is present");
        Call(s, "Correlate");
        Assert.DoesNotContain(Findings(s), f => f.Category == "Correlation");
        // With a second signal, injected code, Correlate adds a critical finding.
        Call(s, "Add", "medium", "Injected code", "Unbacked thread", "GTA5: thread outside any module");
        Call(s, "Correlate");
        Assert.Contains(Findings(s), f => f.Severity == "critical" && f.Name == "Injected cheat in the game");
        Assert.Equal((69, "critical"), ((int, string))Call(s, "RiskScore")!);

        var quiet = new Scanner(List);
        // No findings give a score of 0 and the verdict "clean".
        Assert.Equal((0, "clean"), ((int, string))Call(quiet, "RiskScore")!);
        for (int i = 0; i < 20; i++) Call(quiet, "Add", "low", "File", "x", "low " + i);
        // Twenty low findings reach only 15 and a low verdict. Five medium findings on top lift
        // the score to 45 and the verdict to high.
        Assert.Equal((15, "low"), ((int, string))Call(quiet, "RiskScore")!);
        for (int i = 0; i < 5; i++) Call(quiet, "Add", "medium", "File", "x", "medium " + i);
        Assert.Equal((45, "high"), ((int, string))Call(quiet, "RiskScore")!);
    }

    [Fact]
    public void EachScheduledTaskActionIsCheckedWithItsOwnArguments()
    {
        // On Linux WindowsDir is empty, so the scan reads System32/Tasks under the working folder.
        var windows = (string)typeof(Scanner).GetField("WindowsDir", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // A unique folder name under the tasks folder keeps this file apart and lets the finally
        // block delete it.
        var tasks = Directory.CreateDirectory(Path.Combine(windows, "System32", "Tasks", "PcCheckerTest" + Guid.NewGuid().ToString("N")));
        try
        {
            // Two Exec actions sit in one task. Only the second carries an argument naming
            // "cheat", and the first has no arguments at all.
            File.WriteAllText(Path.Combine(tasks.FullName, "Two"), @"<Exec><Command>C:\a.exe</Command></Exec><Exec><Command>C:\b.exe</Command><Arguments>-x C:\Users\u\cheat.exe</Arguments></Exec>");
            var s = new Scanner(new Blocklist { Keywords = { new() { Name = "cheat", Severity = "high" } } });
            Call(s, "ScheduledTasks");
            // Single proves the first action is not flagged: its command is not joined to the
            // other action's arguments.
            var finding = Assert.Single(Findings(s), f => f.Category == "Scheduled task");
            Assert.EndsWith(@"Two: C:\b.exe -x C:\Users\u\cheat.exe", finding.Detail);
        }
        finally { tasks.Delete(true); }
    }

    [Fact]
    public void RecycleBinRecordsAreParsedInBothVersions()
    {
        var deleted = new DateTime(2026, 5, 6, 7, 8, 9);
        // Version 2 layout: the version, the size 1234, the deletion FILETIME, then a character
        // count of 21 (20 path characters plus the terminator) and the UTF-16 path.
        var v2 = BitConverter.GetBytes(2L).Concat(BitConverter.GetBytes(1234L)).Concat(BitConverter.GetBytes(deleted.ToFileTime()))
            .Concat(BitConverter.GetBytes(21)).Concat(Encoding.Unicode.GetBytes(@"C:\cheats\loader.exe" + "\0")).ToArray();
        Assert.Equal((@"C:\cheats\loader.exe", (DateTime?)deleted, 1234L), ((string, DateTime?, long)?)CallStatic("ParseRecycleInfo", v2));

        // The version 1 layout has no count field. The path fills a fixed 520-byte field, padded
        // with zeros here, and a zero deletion time gives a null date.
        var v1 = BitConverter.GetBytes(1L).Concat(BitConverter.GetBytes(99L)).Concat(BitConverter.GetBytes(0L))
            .Concat(Encoding.Unicode.GetBytes(@"D:\a.rar")).Concat(new byte[520]).ToArray();
        Assert.Equal((@"D:\a.rar", (DateTime?)null, 99L), ((string, DateTime?, long)?)CallStatic("ParseRecycleInfo", v1));
        // Twenty bytes is shorter than the 24-byte header, so no record is returned.
        Assert.Null(CallStatic("ParseRecycleInfo", new byte[20]));
    }

    [Fact]
    public void RpfArchiveIndexesAreReadOrRefused()
    {
        // The names table starts with an empty name at offset 0, used by the root, and
        // "weapons.meta" starts at offset 1.
        var names = Encoding.ASCII.GetBytes("\0weapons.meta\0");
        var toc = new byte[32];
        BitConverter.GetBytes(0x7FFFFF00).CopyTo(toc, 4);                 // entry 0: the root directory
        BitConverter.GetBytes((ushort)1).CopyTo(toc, 16);                 // entry 1: weapons.meta
        toc[18] = 0; toc[19] = 0; toc[20] = 0; toc[21] = 3;               // stored raw, at block 3
        BitConverter.GetBytes(700).CopyTo(toc, 24);
        // The header holds the magic, the entry count 2, the names length and the encryption
        // field, followed by the 16-byte entries and the names.
        byte[] Archive(uint magic, uint enc) => BitConverter.GetBytes(magic).Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes(names.Length))
            .Concat(BitConverter.GetBytes(enc)).Concat(toc).Concat(names).ToArray();

        // The third slot receives the method's out argument, which reflection writes back into
        // this array after Invoke.
        object?[] args = { new MemoryStream(Archive(0x52504637, 0)), 0L, null };
        var entries = ((System.Collections.IEnumerable)CallStatic("ReadRpfToc", args)!).Cast<object>().ToList();
        string Name(object e) => (string)e.GetType().GetProperty("Name")!.GetValue(e)!;
        Assert.Equal(new[] { "", "weapons.meta" }, entries.Select(Name));
        Assert.True((bool)entries[0].GetType().GetProperty("IsDir")!.GetValue(entries[0])!);
        // Block 3 times 512 bytes gives the offset 1536.
        Assert.Equal(1536L, entries[1].GetType().GetProperty("Offset")!.GetValue(entries[1]));
        Assert.Equal(700, entries[1].GetType().GetProperty("Size")!.GetValue(entries[1]));

        // A nonzero encryption field makes the reader return null and report "encrypted".
        args = new object?[] { new MemoryStream(Archive(0x52504637, 0x0FFEFFEF)), 0L, null };
        Assert.Null(CallStatic("ReadRpfToc", args));
        Assert.Equal("encrypted", args[2]);
        args = new object?[] { new MemoryStream(Archive(0x52504636, 0)), 0L, null };
        // A different magic is refused as "not RPF7".
        Assert.Null(CallStatic("ReadRpfToc", args));
        Assert.Equal("not RPF7", args[2]);
    }
}
