/*
 * Describes one listed file or folder, with a video check by extension.
 */
namespace App.Search;

public sealed record FileEntry(string Name, string Location, long Size, DateTime Modified, bool IsDirectory)
{
    public bool IsVideo => Path.GetExtension(Name).ToLowerInvariant() is ".mov" or ".mp4" or ".m4v";
}
