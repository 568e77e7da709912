/*
 * Positional record for one memory trace: process, kind, text and severity strings.
 */
namespace PcChecker;

public record MemoryTrace(string Process, string Kind, string Text, string Severity);
