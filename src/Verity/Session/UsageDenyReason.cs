namespace Verity.Session
{
    /// <summary>
    /// Why the host refused to start a session.
    /// </summary>
    public enum UsageDenyReason
    {
        NotInShip,
        AlreadyInUse,
        HostUnreachable
    }
}
