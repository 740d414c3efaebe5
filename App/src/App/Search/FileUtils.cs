/*
 * File helpers for sorting paths by extension, picking a destination path that does not overwrite
 * a different file, and formatting byte counts.
 */
using App.Text;

namespace App.Search;

public static class FileUtils
{
    /// <summary>
    /// The rejected set is checked first, so an extension in both sets gives false. Null means the
    /// extension is in neither set. Matching ignores case and includes the leading dot.
    /// </summary>
    public static bool? ClassifyExtension(string path)
    {
        string extension = Path.GetExtension(path);

        if (RejectedExtensions.Contains(extension))
            return false;

        if (AcceptedExtensions.Contains(extension))
            return true;

        return null;
    }

    /// <summary>
    /// An existing file of the same size is treated as the same file, and its path is returned.
    /// Otherwise numbered names are tried: if a.jpg exists with another size, the next is a, then
    /// the separator, then 1, then .jpg. The loop has no upper bound.
    /// </summary>
    public static string UniqueFilePath(string directory, string fileName, long size)
    {
        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path) || new FileInfo(path).Length == size)
            return path;

        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        for (int counter = 1; ; counter++)
        {
            path = Path.Combine(directory, $"{stem}{StringTable.CopySuffixSeparator()}{counter}{extension}");
            if (!File.Exists(path) || new FileInfo(path).Length == size)
                return path;
        }
    }

    /// <summary>
    /// Values below 1 MiB are shown in whole KiB with a floor of 1. For example, 500 bytes gives 1
    /// and 1536 bytes gives 1. Larger values are divided as doubles and use the shared format
    /// string.
    /// </summary>
    public static string FormatByteSize(long bytes)
    {
        if (bytes >= 1073741824L)
            return (bytes / 1073741824d).ToString(StringTable.StringEntry581()) + StringTable.StringEntry583();

        if (bytes >= 1048576L)
            return (bytes / 1048576d).ToString(StringTable.StringEntry581()) + StringTable.StringEntry582();

        return $"{Math.Max(1L, bytes / 1024L)}{StringTable.StringEntry580()}";
    }

    private static readonly HashSet<string> RejectedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.StringEntry584(),
        StringTable.StringEntry585(),
        StringTable.StringEntry586(),
        StringTable.StringEntry587(),
        StringTable.StringEntry588(),
        StringTable.StringEntry589(),
        StringTable.StringEntry590(),
        StringTable.StringEntry591(),
        StringTable.StringEntry592(),
        StringTable.StringEntry593(),
    };

    private static readonly HashSet<string> AcceptedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.StringEntry594(),
        StringTable.StringEntry595(),
        StringTable.StringEntry596(),
        StringTable.StringEntry597(),
        StringTable.StringEntry598(),
    };
}
