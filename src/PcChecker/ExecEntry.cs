/*
 * Positional record for one execution trace; Exists and nullable Size describe the file.
 */
namespace PcChecker;

public record ExecEntry(string Name, string Path, string Time, string Source, string Signature, string Publisher, bool Exists, long? Size);
