/*
 * Remembers the paths of downloaded files and deletes those that lie in a given folder, carry the
 * expected suffix and were written within the last 24 hours.
 */
using App.Text;
namespace App.Search;
public sealed class RecentDownloads
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    private readonly List<string> _files = new();
    public int Count => _files.Count;
    /// <summary>
    /// Skips blank paths and case-insensitive duplicates, keeping the first-seen order.
    /// </summary>
    public void AddUnique(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path) && !_files.Contains(path, StringComparer.OrdinalIgnoreCase))
                _files.Add(path);
        }
    }
    public List<string> DeleteRecentFiles(string folder, DateTime? now = null)
    {
        var deleted = new List<string>();
        // With now at 12:00, the cutoff is 12:00 the previous day; a file last written at 11:59
        // that day is kept, and one written at 12:00 or later is deleted.
        DateTime cutoff = (now ?? DateTime.Now) - MaxAge;
        string root;
        try
        {
            // The trailing separator stops a folder named apps from matching paths under a sibling
            // apps2. An invalid folder path deletes nothing.
            root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch
        {
            return deleted;
        }
        // Paths stay in the list after deletion, and a failure skips only that path. The result
        // holds file names, not full paths.
        foreach (var path in _files.ToList())
        {
            try
            {
                string full = Path.GetFullPath(path);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (!full.EndsWith(StringTable.StringResource309(), StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(full)) continue;
                if (File.GetLastWriteTime(full) < cutoff) continue;
                File.Delete(full);
                deleted.Add(Path.GetFileName(full));
            }
            catch { }
        }
        return deleted;
    }
}
