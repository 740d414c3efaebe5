namespace Updater;

/// <summary>
/// Count of free downloads used, kept as a number in a file in the licence directory. IO errors
/// are swallowed: an unreadable file counts as zero used.
/// </summary>
public sealed class UsageQuota
{
    private readonly string path;

    public UsageQuota(string licenseDirectory, UsagePolicy policy, string deviceFingerprint) => path = Path.Combine(licenseDirectory, "usage.count");

    public int GetUsed()
    {
        try { return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out int used) && used > 0 ? used : 0; }
        catch { return 0; }
    }

    public void Add(int count)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, (GetUsed() + count).ToString());
        }
        catch { }
    }
}
