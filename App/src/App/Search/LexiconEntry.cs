namespace App.Search;

// A single entry returned by the reference service; free when it carries no positive score.
public sealed record LexiconEntry(string Id, string Name, decimal Score, string BundleId, string Author, string Url)
{
    /// <summary>
    /// A score of zero or below counts as free, and a missing or non-numeric score parses to zero,
    /// so such entries are free too.
    /// </summary>
    public bool IsFree => Score <= decimal.Zero;
}
