namespace Verity.Voice
{
    /// <summary>
    /// Result of <see cref="TriggerMatcher.Match"/>: whether a wake word was found, which
    /// configured trigger it matched, what was actually heard, how similar it was, and the rest
    /// of the request.
    /// </summary>
    public struct TriggerMatch
    {
        public bool Found;
        public string Query;
        public string Trigger;
        public string? Heard;
        public float Score;
        public int StartToken;
        public int TokenCount;
    }
}
