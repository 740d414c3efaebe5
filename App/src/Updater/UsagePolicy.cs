namespace Updater;

/// <summary>Passed to the usage tracker and quota; it has no settings yet.</summary>
public sealed class UsagePolicy { }
