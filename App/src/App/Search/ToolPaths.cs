namespace App.Search;

/// <summary>Finds a helper tool in its folder, or leaves it to PATH.</summary>
public static class ToolPaths
{
    private static string PathIn(string dir, string tool) => Path.Combine(dir, OperatingSystem.IsWindows() ? tool + ".exe" : tool);

    public static bool FileExists(string dir, string tool) => !string.IsNullOrWhiteSpace(dir) && File.Exists(PathIn(dir, tool));

    public static string ResolvePath(string dir, string tool) => FileExists(dir, tool) ? PathIn(dir, tool) : tool;
}
