using App.Search;

namespace Updater;

/// <summary>
/// What the program checks with its service: the status client, the tool updater, the platform
/// name it reports, and the tracker of failures in a row.
/// </summary>
public sealed class ServiceHooks(FailureTracker tracker, IArchiveReader client, string platform, PackageCache updater)
{
    public FailureTracker Tracker { get; } = tracker;
    public IArchiveReader Client { get; } = client;
    public string Platform { get; } = platform;
    public PackageCache Updater { get; } = updater;
}

/// <summary>Diagnostics the program keeps; the view models only hold it.</summary>
public sealed class Diagnostics { }
