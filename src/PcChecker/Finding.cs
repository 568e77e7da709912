/*
 * Positional record for one finding: severity, category, name and detail strings.
 */
namespace PcChecker;

public record Finding(string Severity, string Category, string Name, string Detail);
