namespace Updater;

/// <summary>A package's id and name.</summary>
public sealed record PackageRef(string Id, string Name);
