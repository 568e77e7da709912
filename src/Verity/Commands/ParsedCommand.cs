namespace Verity.Commands;

public struct ParsedCommand
{
    public CommandType Type;
    /// <summary>
    /// Null for every type except Kill.
    /// </summary>
    public string Argument; // Kill target name, if any

    public ParsedCommand(CommandType type, string argument = null)
    {
        Type = type;
        Argument = argument;
    }
}
