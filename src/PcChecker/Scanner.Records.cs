/*
 * Private data shapes for the scanner: device times, keyword hits, weighted progress stages,
 * per-volume state, executable header fields, prefetch runs, per-program run lists and archive
 * index entries.
 */
using Microsoft.Win32.SafeHandles;

namespace PcChecker;

public partial class Scanner
{
    /// <summary>
    /// Arrival and Removal are nullable, so either time may be unknown.
    /// </summary>
    private record DeviceRec(string Id, string Name, DateTime? Arrival, DateTime? Removal);
    private record KwHit(string Name, string Severity);

    // A scan step with its group and weight for the progress display.
    private sealed record Stage(int Group, int Weight, string Label, string Name, Action Act);

    private sealed class UsnVolume
    {
        public SafeFileHandle? Handle;
        public string Drive = "";
        /// <summary>
        /// Each entry's Parent is a key of the same long type, so entries chain toward a root.
        /// </summary>
        public readonly Dictionary<long, (string Name, long Parent)> Dirs = new();
        public readonly Dictionary<long, string> Resolved = new();
        /// <summary>
        /// Like Dirs, but each entry also carries a timestamp.
        /// </summary>
        public readonly Dictionary<long, (string Name, long Parent, DateTime Time)> PendingOld = new();
    }

    private sealed record PeInfo(uint TimeDateStamp, uint SizeOfImage, string[] SectionNames);
    private sealed record PrefetchRec(string ExeName, List<DateTime> RunTimes, string? Path);
    /// <summary>
    /// Runs pairs each timestamp with a volume string.
    /// </summary>
    private sealed class ProgramAgg { public string Name = ""; public string? Path; public List<(DateTime ts, string vol)> Runs = new(); }

    // RPF archive index entry: name, offset/compressed size/size, encryption marker
    private sealed record RpfEntry(string Name, bool IsDir, bool Resource, long Offset, int CompSize, int Size, uint Enc);
}
