namespace MyApp.App.ViewModels;

// Empty-icon fallback: a deterministic letter + colour computed from the app
// name. Deterministic (not Random) so an app keeps the same avatar across runs.
public static class IconPlaceholder
{
    private static readonly string[] Palette =
    {
        "#E5484D", "#F76B15", "#E5A00D", "#30A46C", "#12A594", "#0091FF",
        "#3E63DD", "#6E56CF", "#AB4ABA", "#D6409F", "#8D6E63", "#546E7A"
    };

    public static string Letter(string name)
    {
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }
        // Used when the name has no letter or digit, including an empty name.
        return "•";
    }

    public static string Color(string name)
    {
        var hash = 0;
        // Trimmed and lower-cased first, so "App" and " app " get the same colour; overflow simply
        // wraps.
        foreach (var c in name.Trim().ToLowerInvariant()) hash = hash * 31 + c;
        // Masking the sign bit keeps the index non-negative after overflow.
        return Palette[(hash & int.MaxValue) % Palette.Length];
    }
}
