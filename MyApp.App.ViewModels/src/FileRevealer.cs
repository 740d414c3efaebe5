using System.Diagnostics;

namespace AppSupport;

/// <summary>Shows files in the system's file manager.</summary>
public static class FileRevealer
{
    /// <summary>Opens the folder with the last existing file selected, or just the folder.</summary>
    public static void RevealInExplorer(string folder, IReadOnlyList<string> files)
    {
        string? file = files.LastOrDefault(File.Exists);
        if (file != null && OperatingSystem.IsWindows())
            Process.Start("explorer.exe", $"/select,\"{file}\"");
        else if (file != null && OperatingSystem.IsMacOS())
            Process.Start("open", ["-R", file]);
        else
            FileLauncher.Open(folder);
    }
}

/// <summary>Opens a file or folder with the program the system assigns to it.</summary>
public static class FileLauncher
{
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
