/*
 * Parses synonym rules of the form "keyword: term, =term" and uses them to decide whether a search
 * query should also match an application name. Load reads whichever files exist and hands their
 * text to Parse, which builds one rule per valid line. Matches tries every rule in turn. A rule
 * fires when the query is a fragment of one of its non-exact terms. The name then matches if it
 * contains a non-exact term or equals an exact one. Both comparisons run over Transliterator
 * variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Search;

public sealed class SynonymMap {
    public static SynonymMap Default {
        get { return defaultInstance; }
    }
    public int Count {
        get { return rules.Count; }
    }
    /// <summary>
    /// IsExact is set by a leading "=" and means the whole name must equal the term.
    /// </summary>
    private sealed record SynonymTerm(string Text, bool IsExact);

    private sealed record SynonymRule(string Keyword, List<SynonymTerm> Terms);

    private readonly List<SynonymRule> rules = [];

    /// <summary>
    /// Help header explaining the line format, the "=" prefix and "#" comments.
    /// </summary>
    public const string HelpText = "# Свои синонимы для поиска. Формат одной строки:  слово для поиска: что ещё показывать\n# Пример:  альфа: апгрейд, =вместе\n#   - слово из списка ищется внутри названия приложения;\n#   - знак = перед словом значит: название целиком совпадает (например, =онлайн);\n#   - строки с # в начале пропускаются.\n# Изменения подхватываются сразу, перезапускать программу не нужно.\n\n";
    /// <summary>
    /// Has no rules, so Matches on Default is always false.
    /// </summary>
    private static readonly SynonymMap defaultInstance = new();

    public static SynonymMap Parse(params string[] texts) {
        var map = new SynonymMap();
        foreach (var text in texts) {
            foreach (var rawLine in text.Split('\n')) {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var colon = line.IndexOf(':');
                // Skips lines without a colon or starting with one.
                if (colon <= 0) continue;
                var keyword = line.Substring(0, colon).Trim();
                if (keyword.Length == 0) continue;
                // The keyword itself is the first non-exact term, so queries inside it trigger the
                // rule and names containing it match.
                var terms = new List<SynonymTerm> { new(keyword, false) };
                foreach (var part in line.Substring(colon + 1).Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                    var term = part.Trim();
                    bool exact = term.StartsWith('=');
                    // A bare "=" leaves an empty term, which the next check drops.
                    if (exact) term = term.Substring(1).Trim();
                    if (term.Length > 0) terms.Add(new SynonymTerm(term, exact));
                }
                map.rules.Add(new SynonymRule(keyword, terms));
            }
        }
        return map;
    }

    public static SynonymMap Load(params string[] files) {
        var texts = new List<string>();
        foreach (var file in files)
            try { if (System.IO.File.Exists(file)) texts.Add(System.IO.File.ReadAllText(file)); } catch { }
        return Parse(texts.ToArray());
    }

    private static bool AnyFragmentMatch(string text, string fragments) {
        var words = Transliterator.GetVariants(text);
        // True when some variant of fragments occurs inside some variant of text; empty variants
        // never count.
        return Transliterator.GetVariants(fragments).Any(fragment => fragment.Length > 0 && words.Any(word => word.Contains(fragment)));
    }

    private static bool AnyWordMatch(string text, string candidates) {
        var words = Transliterator.GetVariants(text.Trim());
        // Needs an equal variant after trimming, not containment.
        return Transliterator.GetVariants(candidates.Trim()).Any(words.Contains);
    }

    private static bool IsTriggered(SynonymRule rule, string query)
        => query.Length >= 3 && rule.Terms.Any(term => !term.IsExact && AnyFragmentMatch(term.Text, query));

    public bool Matches(string query, string name) {
        query = query.Trim();
        // Queries under 3 characters after trimming, such as "al", never match.
        if (query.Length < 3 || rules.Count == 0) return false;

        foreach (var rule in rules)
            if (IsTriggered(rule, query) && rule.Terms.Any(term => term.IsExact ? AnyWordMatch(name, term.Text) : AnyFragmentMatch(name, term.Text))) return true;

        return false;
    }
}
