namespace Updater;

/// <summary>Supplies the time licence checks use; the clock is injected so tests can set it.</summary>
public sealed class UsageTracker
{
    private readonly Func<DateTime> now;

    public UsageTracker(string licenseDirectory, UsagePolicy policy, string deviceFingerprint, Func<DateTime> now) => this.now = now;

    public DateTime GetTime() => now();
}
