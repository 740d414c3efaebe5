using System.Text.Json;

namespace Updater;

/// <summary>The user's preferences, kept as one JSON file.</summary>
public sealed class AppSettings
{
    public bool AutoLogout { get; set; } = true;
    public bool DeleteRecentOnExit { get; set; }
    public string? MediaFolderPath { get; set; }
    public bool SendFailureStats { get; set; }
    public string? SkippedToolVersion { get; set; }
    public string? ToolLogUploaded { get; set; }

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static AppSettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    /// <summary>Writes the whole file; a write that fails is dropped.</summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
