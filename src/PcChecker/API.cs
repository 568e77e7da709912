/*
 * Plain data classes describe the reply to a scan start. StartResponse holds a mode, a session
 * token, server time, an optional clock offset and a Blocklist. The Blocklist groups lists of
 * keyword, hash, signer, size and PE entries, plus bare string lists. A new instance holds no null
 * except in Hint and ClockOffsetSec, because every other string and list starts as empty or a
 * fixed value.
 */
namespace PcChecker;

public class KeywordEntry {
    public string Name { get; set; } = "";
    /// <summary>
    /// Severity is a free string: keyword and size entries start at "medium", while hash and PE
    /// entries start at "high".
    /// </summary>
    public string Severity { get; set; } = "medium";
}

public class HashEntry {
    /// <summary>
    /// The three hash fields stand side by side and all start empty, so any of them may be left
    /// unset.
    /// </summary>
    public string Hash { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public string Name { get; set; } = "";
    public string Severity { get; set; } = "high";
}

public class Blocklist {
    public List<KeywordEntry> Keywords { get; set; } = new();
    public List<KeywordEntry> Exact { get; set; } = new();
    public List<KeywordEntry> Domains { get; set; } = new();
    public List<KeywordEntry> MemoryStrings { get; set; } = new();
    public List<HashEntry> Hashes { get; set; } = new();
    /// <summary>
    /// These string lists hold bare values, with no name or severity attached.
    /// </summary>
    public List<string> AllowedPluginDlls { get; set; } = new();
    public List<string> IgnorePaths { get; set; } = new();
    public List<string> ScanExtensions { get; set; } = new();
    public List<string> TrustedPublishers { get; set; } = new();
    public List<KeywordEntry> ProtectedDomains { get; set; } = new();
    public List<KeywordEntry> HardwareIds { get; set; } = new();
    public List<KeywordEntry> MacroStrings { get; set; } = new();
    public List<SignerEntry> ExpectedSigners { get; set; } = new();
    public List<SizeEntry> FileSizes { get; set; } = new();
    public List<PeEntry> PeFingerprints { get; set; } = new();
    public List<KeywordEntry> NetworkStrings { get; set; } = new();
    public List<KeywordEntry> ExplorerStrings { get; set; } = new();
    public List<KeywordEntry> EvasionTools { get; set; } = new();
    public List<KeywordEntry> VulnerableDrivers { get; set; } = new();
}

public class SignerEntry {
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
}
public class SizeEntry {
    public string Name { get; set; } = "";
    /// <summary>
    /// Size has no initializer, so it starts at zero.
    /// </summary>
    public long Size { get; set; }
    public string Severity { get; set; } = "medium";
    public string? Hint { get; set; }
}
public class PeEntry {
    public string Name { get; set; } = "";
    /// <summary>
    /// Timestamp and SizeOfImage also start at zero when no value is set.
    /// </summary>
    public long Timestamp { get; set; }
    public long SizeOfImage { get; set; }
    public string Severity { get; set; } = "high";
}

public class StartResponse {
    public bool Ok { get; set; }
    public string Mode { get; set; } = "fast";
    public string SessionToken { get; set; } = "";
    public Blocklist Blocklist { get; set; } = new();
    public long ServerTimeMs { get; set; }
    /// <summary>
    /// Unlike ServerTimeMs, this is nullable, so an unset offset stays null rather than reading as
    /// zero.
    /// </summary>
    public double? ClockOffsetSec { get; set; }
}
