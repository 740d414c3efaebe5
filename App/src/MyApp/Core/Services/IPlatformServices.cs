namespace MyApp.Core.Services;

/// <summary>What the view models need from the windowing platform.</summary>
public interface IPlatformServices
{
    void SetClipboardText(string text);
    IUiTimer CreateTimer(TimeSpan interval);
    /// <summary>An image the views can show, or null when the bytes can't be decoded.</summary>
    object? CreateImage(byte[] png);
    /// <summary>The folder the user picked, or null when cancelled.</summary>
    Task<string?> PickFolderAsync(string? startFolder);
}

/// <summary>A timer that ticks on the UI thread.</summary>
public interface IUiTimer
{
    event Action? Tick;
    void Start();
    void Stop();
}
