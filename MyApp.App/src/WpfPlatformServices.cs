/*
 * Provides WPF versions of the platform services: clipboard text, UI timers, PNG decoding into
 * images and folder picking. Timers wrap DispatcherTimer, so each Tick runs on the dispatcher
 * thread.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using MyApp.Core.Services;

namespace MyApp.App;

/// <summary>Реализация платформенных сервисов на WPF.</summary>
public sealed class WpfPlatformServices : IPlatformServices
{
    public void SetClipboardText(string text) => Clipboard.SetText(text);

    public IUiTimer CreateTimer(System.TimeSpan interval) => new Timer(interval);

    public object? CreateImage(byte[] png)
    {
        // Decoding errors, including a null or invalid byte array, are caught and return null
        // instead of throwing.
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream inside EndInit, so the image no longer needs the
            // stream afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(png);
            img.EndInit();
            // Freezing makes the bitmap read-only, so other threads can use it.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    public Task<string?> PickFolderAsync(string? startFolder)
    {
        var dlg = new OpenFolderDialog { Title = "Папка с файлами IPA" };
        // A start folder that is blank or missing is ignored, and the dialog keeps its default
        // location.
        if (!string.IsNullOrWhiteSpace(startFolder) && Directory.Exists(startFolder))
            dlg.InitialDirectory = startFolder;
        // The dialog blocks until closed, so the task is already complete. Cancel, or a null
        // result, gives null.
        return Task.FromResult<string?>(dlg.ShowDialog() == true ? dlg.FolderName : null);
    }

    /// <summary>Адаптер таймера на <see cref="DispatcherTimer"/>.</summary>
    private sealed class Timer : IUiTimer
    {
        private readonly DispatcherTimer _timer;
        public Timer(System.TimeSpan interval)
        {
            _timer = new DispatcherTimer { Interval = interval };
            // Forwards each dispatcher tick to Tick. If nothing is subscribed, the tick is
            // dropped.
            _timer.Tick += (_, _) => Tick?.Invoke();
        }
        public event System.Action? Tick;
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }
}
