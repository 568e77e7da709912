/*
 * Positional record for one deletion event: time, action, path, source and severity.
 */
namespace PcChecker;

public record DeletionEntry(string Time, string Action, string Path, string Source, string Severity);
