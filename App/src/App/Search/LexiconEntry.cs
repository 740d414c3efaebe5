namespace App.Search;

// A single entry returned by the reference service; free when it carries no positive price.
public sealed record LexiconEntry(string Id, string Name, decimal Price, string BundleId, string Author, string Url)
{
    /// <summary>
    /// A price of zero or below counts as free, and a missing or non-numeric price parses to zero,
    /// so such entries are free too.
    /// </summary>
    public bool IsFree => Price <= decimal.Zero;
}
