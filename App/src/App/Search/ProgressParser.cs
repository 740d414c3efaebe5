using System.Text.RegularExpressions;
using Updater;

namespace App.Search;

/// <summary>
/// Parses installer percent lines like "63% (225.3 MB)" or "PROGRESS: 63".
/// Strips escape codes first. Only the integer part of a percent is kept, and the
/// parenthesised MB text is returned for speed display. First-match wins:
/// structured "PROGRESS: N" is checked before the bare-percentage pattern.
/// </summary>
public static partial class ProgressParser
{
    /// <summary>
    /// Structured line at the start of the text: `PROGRESS: 12` (also `PROGRESS:  14`).
    /// </summary>
    [GeneratedRegex("^PROGRESS:\\s*(\\d{1,3})")]
    private static partial Regex ProgressColonPattern();

    /// <summary>
    /// The lookbehind stops "1234%" matching as "234"; the decimal part is matched but not
    /// captured, so "63.7%" gives 63.
    /// </summary>
    [GeneratedRegex("(?<!\\d)(\\d{1,3})(?:[.,]\\d+)?\\s*%")]
    private static partial Regex BarePercentPattern();

    /// <summary>
    /// Captures the parenthesised size text containing "MB": `NN% (size)`.
    /// </summary>
    [GeneratedRegex("\\(([^)]*MB[^)]*)\\)")]
    private static partial Regex MbPattern();

    /// <summary>
    /// Try to parse a progress percent from a line, stripping escape codes first.
    /// Returns true only for percentages up to 100.
    /// </summary>
    public static bool TryParseProgress(string line, out double percent, out string speedText)
    {
        percent = 0;
        speedText = "";

        var clean = IpaToolParser.CleanOutput(line).Trim();

        // Checked first so "PROGRESS: 63" is read as a structured line, even if it also contains a
        // percent sign.
        var structured = ProgressColonPattern().Match(clean);
        if (structured.Success)
        {
            percent = double.Parse(structured.Groups[1].Value);
            // Three digits allow up to 999, so values above 100 are rejected here.
            return percent <= 100;
        }

        var m = BarePercentPattern().Match(clean);
        if (!m.Success)
        {
            return false;
        }

        percent = double.Parse(m.Groups[1].Value);
        if (percent > 100)
        {
            return false;
        }

        // Size text is read only for bare-percent lines; structured lines leave it empty.
        var mbMatch = MbPattern().Match(clean);
        if (mbMatch.Success)
        {
            speedText = mbMatch.Groups[1].Value;
        }

        return true;
    }
}
