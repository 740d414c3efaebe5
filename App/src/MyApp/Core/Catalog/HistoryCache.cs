namespace MyApp.Core.Catalog;

/// <summary>
/// Purchase history held for one account: the apps, the oldest year it is complete from, and
/// whether it was fetched this session with no year missing.
/// </summary>
public sealed record HistoryCache(string Account, List<CatalogApp> Apps, int FromYear, bool Fresh)
{
    public HistoryCache() : this("", new(), 0, false) { }

    /// <summary>The store's history begins in 2008.</summary>
    public bool IsFull => FromYear <= 2008;
}
