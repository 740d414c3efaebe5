/*
 * Each incoming bundle is paired with the catalog entries that describe it. MatchBundles first
 * tries an exact lookup through an optional bundle-to-id map. If that finds nothing, it falls back
 * to comparing name keys. NameKeys builds those keys from NormalizeName, which folds case,
 * punctuation and letter variants so that differently written titles compare equal. MatchResult
 * carries the bundle, its candidate list and whether the match is unique, and it compares by value
 * except for the list, which is compared by reference.
 */
using System.Globalization;
using System.Text;
using App.Text;
using MyApp.Core.Catalog;

namespace App.Search;

/// <summary>
/// Результат сопоставления пакета с позициями каталога.
/// </summary>
public sealed class MatchResult : System.IEquatable<MatchResult>
{
    public AppEntry GetBundle()
    {
        return bundle;
    }

    public void SetBundle(AppEntry value)
    {
        bundle = value;
    }

    public System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp> GetApps()
    {
        return apps;
    }

    public void SetApps(System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp> value)
    {
        apps = value;
    }

    /// <summary><c>true</c>, если найдена ровно одна позиция каталога.</summary>
    public bool GetIsUnique()
    {
        return isUnique;
    }

    public void SetIsUnique(bool value)
    {
        isUnique = value;
    }

    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(StringTable.StringEntry620());
        stringBuilder.Append(StringTable.k());
        // AppendFields always returns true, so a space is always written before the closing brace.
        if (this.AppendFields(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool AppendFields(System.Text.StringBuilder builder)
    {
        // This throws InsufficientExecutionStackException when the stack is nearly exhausted,
        // rather than overflowing if nested values format themselves recursively.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.StringEntry621());
        builder.Append(this.GetBundle());
        builder.Append(StringTable.StringEntry622());
        // A List's ToString gives its type name, so the output shows no individual catalog
        // entries.
        builder.Append(this.GetApps());
        builder.Append(StringTable.StringEntry623());
        builder.Append(this.GetIsUnique().ToString());
        return true;
    }

    public static bool operator !=(MatchResult left, MatchResult right)
    {
        return !(left == right);
    }

    public static bool operator ==(MatchResult left, MatchResult right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // List equality here is reference equality, so two results holding different lists with
        // the same contents hash and compare as different. This matches Equals below.
        return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<AppEntry>.Default.GetHashCode(bundle)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp>>.Default.GetHashCode(apps)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isUnique);
    }

    public override bool Equals(object obj)
    {
        return this.Equals(obj as MatchResult);
    }

    public bool Equals(MatchResult other)
    {
        return ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<AppEntry>.Default.Equals(bundle, other.bundle) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp>>.Default.Equals(apps, other.apps) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isUnique, other.isUnique));
    }

    public MatchResult Clone()
    {
        return new MatchResult(this);
    }

    /// <summary>
    /// The clone gets the same list instance, so adding to or removing from the clone's list also
    /// changes the original's list.
    /// </summary>
    private MatchResult(MatchResult original)
    {
        bundle = original.bundle;
        apps = original.apps;
        isUnique = original.isUnique;
    }

    public void Deconstruct(out AppEntry Bundle, out System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp> Apps, out bool IsUnique)
    {
        Bundle = this.GetBundle();
        Apps = this.GetApps();
        IsUnique = this.GetIsUnique();
    }

    private AppEntry bundle;

    private System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp> apps;

    private bool isUnique;

    public MatchResult(AppEntry bundle, System.Collections.Generic.List<MyApp.Core.Catalog.CatalogApp> apps, bool isUnique)
    {
        this.bundle = bundle;
        this.apps = apps;
        this.isUnique = isUnique;
    }

    private System.Type EqualityContract
    {
        get
        {
            return typeof(MatchResult);
        }
    }
}

/// <summary>
/// Сопоставление пакетов с позициями каталога: сначала по известному идентификатору, затем по имени.
/// </summary>
public static class AppMatcher
{
    public static List<MatchResult> MatchBundles(IEnumerable<AppEntry> bundles, IReadOnlyList<CatalogApp> catalog, IReadOnlyDictionary<string, string> trackIdByBundle = null)
    {
        List<MatchResult> results = new List<MatchResult>();
        foreach (AppEntry bundle in bundles)
        {
            // Without a map, or when the bundle's id is not a key in it, matching goes straight to
            // names.
            if (trackIdByBundle != null && trackIdByBundle.TryGetValue(bundle.BundleId, out string trackId))
            {
                // Take(1) keeps only the first catalog entry with that id, so the count is 1
                // whenever any entry matches. It is 0 only when none does, and then name matching
                // runs instead.
                List<CatalogApp> byTrackId = catalog.Where(app => app.Id == trackId).Take(1).ToList();
                if (byTrackId.Count == 1)
                {
                    results.Add(new MatchResult(bundle, byTrackId, true));
                    continue;
                }
            }
            // A catalog entry matches when it shares any key with the bundle. For example, "Game:
            // Deluxe" gives {"gamedeluxe", "game"}, so a catalog entry named "Game" matches it
            // through the shared key "game".
            HashSet<string> nameKeys = NameKeys(bundle.Name);
            // NameKeys is recomputed for every catalog entry for every bundle, so the work grows
            // as bundles times catalog size.
            List<CatalogApp> byName = catalog.Where(app => NameKeys(app.Name).Overlaps(nameKeys)).ToList();
            // Zero or several name matches both give false. With zero matches, the result still
            // holds the bundle, with an empty list.
            results.Add(new MatchResult(bundle, byName, byName.Count == 1));
        }
        return results;
    }

    /// <summary>
    /// Ключи имени: всё имя и его часть до первого разделителя (<c>:</c>, <c>—</c>, <c>–</c>, <c>|</c>).
    /// </summary>
    private static System.Collections.Generic.HashSet<string> NameKeys(string name)
    {
        System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string> { NormalizeName(name) };
        // The search finds the first of these separators, or returns -1 if there is none. Index 0
        // is excluded because the prefix before it would be empty.
        int separatorIndex = name.IndexOfAny(new [] { ':', '—', '–', '|' });
        if (separatorIndex > 0)
        {
            keys.Add(NormalizeName(name.Substring(0, separatorIndex)));
        }
        // The removal runs after both keys are added, so it can drop the full-name key, the prefix
        // key or both.
        keys.Remove(StringTable.J());
        return keys;
    }

    /// <summary>
    /// Только буквы и цифры в нижнем регистре; <c>ё</c> заменяется на <c>е</c>.
    /// </summary>
    internal static string NormalizeName(string name)
    {
        StringBuilder stringBuilder = new StringBuilder(name.Length);
        // FormKC first folds compatibility characters, such as full-width letters, into their
        // ordinary forms, so the letter test and lowercasing see standard characters.
        string normalized = name.Normalize(NormalizationForm.FormKC);
        int index = 0;
        while (index < normalized.Length)
        {
            char c = normalized[index];
            if (char.IsLetterOrDigit(c))
            {
                // The invariant culture keeps the result independent of the machine's current
                // culture.
                stringBuilder.Append(char.ToLower(c, CultureInfo.InvariantCulture));
            }
            index++;
        }
        // Lowercasing has already turned Ё into ё, so this one replacement covers both cases. For
        // example, "Ёлка 2!" becomes "елка2".
        return stringBuilder.ToString().Replace('ё', 'е');
    }
}
