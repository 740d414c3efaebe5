namespace App.Search;

/// <summary>Filters a list by the search box: by id, by name in any spelling, or by the user's synonyms.</summary>
public static class SearchFilter
{
    /// <summary>Blank text keeps everything; the order of the items is kept.</summary>
    public static List<T> Apply<T>(IEnumerable<T> items, string text, Func<T, string> name, Func<T, string> id, SynonymMap aliases)
    {
        string query = text.Trim();
        if (query.Length == 0) return items.ToList();
        var keys = Transliterator.GetVariants(query).Select(AppMatcher.NormalizeName).Where(k => k.Length > 0).ToList();
        return items.Where(item =>
        {
            string normalized = AppMatcher.NormalizeName(name(item));
            return id(item).Contains(query, StringComparison.OrdinalIgnoreCase)
                || keys.Any(normalized.Contains)
                || aliases.Matches(query, name(item));
        }).ToList();
    }
}
