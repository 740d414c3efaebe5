namespace App.Search;

/// <summary>
/// A key with its value.
/// </summary>
public sealed record StringPair(string Key, string Value);
