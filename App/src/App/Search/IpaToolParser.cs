using System.Text.RegularExpressions;

namespace App.Search;

/// <summary>
/// Reads what the ipatool command-line tool prints.
/// </summary>
public static partial class IpaToolParser
{
    [GeneratedRegex(@"\x1B\[[0-?]*[ -/]*[@-~]|\x1B|\r")]
    private static partial Regex Escapes();

    /// <summary>Drops terminal colour and cursor codes and carriage returns; null gives "".</summary>
    public static string CleanOutput(string? text) => text is null ? "" : Escapes().Replace(text, "");

    /// <summary>
    /// Text for the login failures the tool reports in a known way (wrong password, wrong code,
    /// locked account); null for any other output.
    /// </summary>
    public static string? FriendlyLoginError(string? output)
    {
        string text = CleanOutput(output).ToLowerInvariant();
        if (text.Contains("locked") || text.Contains("disabled"))
            return "Apple ID заблокирован или отключён: разблокируйте его на iforgot.apple.com.";
        if (text.Contains("code") && (text.Contains("invalid") || text.Contains("incorrect") || text.Contains("wrong")))
            return "Неверный код подтверждения: запросите новый и введите его.";
        if (text.Contains("password") || text.Contains("credentials"))
            return "Неверный Apple ID или пароль.";
        return null;
    }
}
