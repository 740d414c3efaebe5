namespace App.Search;

/// <summary>
/// License details: enabled features, extra key/value pairs, whether the license
/// is valid, and a message to show.
/// </summary>
public sealed record LicenseInfo(List<string> Features, List<StringPair> Pairs, bool IsValid, string LicenseMessage);
