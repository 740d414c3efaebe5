using System.Text;
using App.Text;

namespace App.Search;

/// <summary>
/// Варианты написания строки для поиска: строка в нижнем регистре и её посимвольные замены по таблицам.
/// </summary>
public static class Transliterator
{
    private static readonly Dictionary<char, string> PrimaryMap = ParseMap(StringTable.StringEntry610());

    private static readonly Dictionary<char, string> SecondaryMap = ParseMap(StringTable.StringEntry611());

    private static readonly Dictionary<char, string> GlyphMap = ParseMap(StringTable.StringEntry612());

    /// <summary>Обратная таблица: первый символ замены → исходный символ.</summary>
    private static readonly Dictionary<char, string> ReverseGlyphMap = GlyphMap.ToDictionary(pair => pair.Value[0], pair => pair.Key.ToString());

    /// <summary>
    /// Таблица замен из строки вида «x=abc y=d»: ключ — первый символ записи, значение — всё после «=».
    /// </summary>
    private static Dictionary<char, string> ParseMap(string table)
    {
        Dictionary<char, string> map = new Dictionary<char, string>();
        foreach (string entry in table.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = entry.IndexOf('=');
            // A repeated key overwrites the earlier entry. An entry without "=" maps its first
            // character to the whole entry, because IndexOf returns -1.
            map[entry[0]] = entry.Substring(separator + 1);
        }
        return map;
    }

    public static List<string> GetVariants(string value)
    {
        string lower = value.ToLowerInvariant();
        string primary = ApplyMap(lower, PrimaryMap);
        string secondary = ApplyMap(lower, SecondaryMap);
        // Distinct keeps first occurrences in order, so the lowercased input always comes first
        // and variants that coincide appear once.
        return (from variant in new string[]{ lower, primary, secondary, primary.Replace(StringTable.StringEntry608(), StringTable.StringEntry609()), secondary.Replace(StringTable.StringEntry608(), StringTable.StringEntry609())
        }.Distinct()
        select variant).ToList();
    }

    /// <summary>
    /// Each character is replaced on its own, and characters absent from the map pass through
    /// unchanged.
    /// </summary>
    private static string ApplyMap(string value, Dictionary<char, string> map)
    {
        StringBuilder stringBuilder = new StringBuilder();
        string lower = value.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            char current = lower[i];
            string replacement;
            stringBuilder.Append(map.TryGetValue(current, out replacement) ? replacement : current.ToString());
        }
        return stringBuilder.ToString();
    }

    /// <summary>Буква русского алфавита: А–я, Ё, ё.</summary>
    private static bool IsCyrillic(char c)
    {
        // Code points 1040–1103 cover А–я in one run. Ё (1025) and ё (1105) lie outside that run
        // and need their own checks.
        return c >= 1072 ? (c <= 1103 || c == 1105) : (c >= 1040 || c == 1025);
    }
}
