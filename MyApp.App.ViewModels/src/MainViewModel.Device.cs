/*
 * Drives the install-to-device panel, Apple driver setup, phone app icons and the photo/video
 * filter of the main view model. Device and file rows send their IsSelected changes to one handler
 * that re-raises the dependent flags and command states, so the handler must be detached whenever
 * rows are dropped. Opening the panel and each poll tick refresh the driver state, then sync
 * devices by Udid. Installing checks the licence first and runs under its own cancellation source.
 * Driver setup downloads, prepares and runs the installers, and cleans up temporary files whatever
 * happens.
 */
using CommunityToolkit.Mvvm.Input;
using MyApp.Core.Catalog;

namespace MyApp.App.ViewModels;

/// <summary>The install window, the Apple driver, phone icons and the photo filter.</summary>
public sealed partial class MainViewModel
{
    public bool DriverMissing => !DriverInstalled;
    public string DriverStatusText => DriverInstalled ? "" : "Не найден драйвер Apple Mobile Device Support: без него Windows не видит iPhone.";
    public bool CanInstallDriver => !DriverInstalled && !IsDriverInstalling;
    public bool NoDevices => DeviceRows.Count == 0;
    public bool ReferralNotLoaded => !ReferralLoaded;

    /// <summary>
    /// A missing driver takes priority over missing devices. When both are present the text is
    /// empty.
    /// </summary>
    public string PhoneText => !DriverInstalled ? "Нет драйвера Apple Mobile Device Support: установите его кнопкой ниже."
        : NoDevices ? "iPhone не найден: подключите кабелем, разблокируйте, нажмите «Доверять»." : "";

    /// <summary>
    /// Needs a device from SelectedDevice() and at least one ticked file, besides being idle, not
    /// loading and having the driver.
    /// </summary>
    public bool CanInstallRun => IsIdle && !IsInstallLoading && DriverInstalled && SelectedDevice() is not null && FileRows.Any(f => f.IsSelected);
    public bool CanDeleteSelectedIpa => IsIdle && !IsInstallLoading && !IsDriverInstalling && FileRows.Any(f => f.IsSelected);

    /// <summary>Задаётся хостом: фото и видео с устройства по USB.</summary>
    public IPhoneMediaReader? PhoneMediaReader { get; set; }

    /// <summary>
    /// An iPhone subfolder inside the user's Pictures folder.
    /// </summary>
    private static string DefaultMediaFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "iPhone");

    private void RefreshDriverState()
    {
        DriverInstalled = AppleDriver.IsDriverInstalled();
        // Mac tools count as missing only on macOS, when the device service reports no support.
        MacToolsMissing = Platform.IsMacOS() && !_deviceService.IsSupported;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task OpenInstallAsync() => OpenInstallCoreAsync();

    private async Task OpenInstallCoreAsync(IEnumerable<string>? select = null)
    {
        // The panel shows at once in a loading state. The finally block clears IsInstallLoading
        // even if syncing or listing throws.
        IsInstallOpen = true;
        IsInstallLoading = true;
        try
        {
            RefreshDriverState();
            await SyncDevicesAsync();
            var wanted = select?.ToList() ?? new List<string>();
            // An explicit selection switches back to the default folder; "" stands for it and is
            // passed to ListIpaFiles as null.
            if (wanted.Count > 0) _installFolder = "";
            // Explicit names win; otherwise the paths ticked before the reload are kept. Both are
            // compared ignoring case.
            var keep = wanted.Count > 0 ? wanted.ToHashSet(StringComparer.OrdinalIgnoreCase)
                : FileRows.Where(f => f.IsSelected).Select(f => f.File.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ReloadFiles(keep);
            InstallHint = FileRows.Count == 0
                ? "В папке нет файлов .ipa: сначала скачайте приложения."
                : "Отметьте iPhone и файлы, затем нажмите «Установить».";
        }
        catch (Exception ex) { InstallHint = ex.Message; Log("На устройство: " + ex.Message); }
        finally { IsInstallLoading = false; }
    }

    private void ReloadFiles(HashSet<string> ticked)
    {
        // Handlers are detached before clearing, so dropped rows stop triggering updates.
        foreach (var f in FileRows) f.PropertyChanged -= InstallRowChanged;
        FileRows.Clear();
        foreach (var file in _install.ListIpaFiles(_installFolder is "" ? null : _installFolder))
        {
            // Ticks carry over by full path.
            var row = new FileRow(file) { IsSelected = ticked.Contains(file.FullName) };
            row.PropertyChanged += InstallRowChanged;
            FileRows.Add(row);
        }
        NotifyInstallState();
    }

    /// <summary>
    /// Only IsSelected changes affect install state; other property changes are ignored.
    /// </summary>
    private void InstallRowChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FileRow.IsSelected)) NotifyInstallState();
    }

    /// <summary>
    /// Re-raises every flag and command state that depends on ticks, devices or driver state.
    /// </summary>
    private void NotifyInstallState()
    {
        OnPropertyChanged(nameof(CanInstallRun));
        OnPropertyChanged(nameof(CanDeleteSelectedIpa));
        OnPropertyChanged(nameof(PhoneText));
        InstallRunCommand.NotifyCanExecuteChanged();
        DeleteSelectedIpaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Adds new devices and drops gone ones by Udid, keeping the ticks.</summary>
    private async Task SyncDevicesAsync()
    {
        var devices = await _deviceService.GetDevicesAsync();
        // ToList takes a snapshot, because DeviceRows is changed while the removals run.
        foreach (var gone in DeviceRows.Where(r => devices.All(d => d.Udid != r.Device.Udid)).ToList())
        {
            gone.PropertyChanged -= InstallRowChanged;
            DeviceRows.Remove(gone);
        }
        // New devices are appended. An existing row object is kept, so its tick survives even if
        // other device details changed.
        foreach (var d in devices.Where(d => DeviceRows.All(r => r.Device.Udid != d.Udid)))
        {
            var row = new DeviceRow(d);
            row.PropertyChanged += InstallRowChanged;
            DeviceRows.Add(row);
        }
        NotifyInstallState();
    }

    /// <summary>
    /// Being async void, it must not let exceptions escape, so all of them are caught and logged.
    /// _pollBusy keeps ticks from overlapping.
    /// </summary>
    private async void PollTick()
    {
        // Skipped while a previous tick, a job, a panel load or driver setup is running, so device
        // syncs never run concurrently.
        if (_pollBusy || IsBusy || IsInstallLoading || IsDriverInstalling) return;
        _pollBusy = true;
        try
        {
            RefreshDriverState();
            await SyncDevicesAsync();
        }
        catch (Exception ex) { Log("Поиск устройств: " + ex.Message); }
        finally { _pollBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanInstallRun))]
    private async Task InstallRunAsync()
    {
        var files = FileRows.Where(f => f.IsSelected).Select(f => f.File).ToList();
        var devices = DeviceRows.Where(r => r.IsSelected).Select(r => r.Device).ToList();
        // With no ticked device, the one from SelectedDevice() is used alone.
        if (devices.Count == 0 && SelectedDevice() is { } only) devices.Add(only);
        if (files.Count == 0 || devices.Count == 0) return;
        // The licence is checked against the file names before any work. A refusal logs the reason
        // and opens the licence view.
        var check = _license.CheckNewLines(files.Select(f => f.Name));
        if (!check.Allowed) { Log(check.Reason); OpenLicense(check.Reason); return; }
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            var res = await _install.InstallAsync(files, devices, Log,
                (i, n, name) => _ui.Post(_ => ProgressText = $"[{i}/{n}] Установка: {name}", null), _cts.Token);
            // A cancelled run only logs; the finally block still resets the busy state and the
            // licence display.
            if (res.Cancelled) { Log("Операция отменена."); return; }
            InstallHint = res.Failed.Count == 0 ? $"Установлено: {res.Succeeded.Count}." : $"Установлено: {res.Succeeded.Count}, не удалось: {res.Failed.Count}. Подробности в журнале.";
            foreach (var f in res.Failed) Log("Не установлено: " + f);
            // Full success shows a toast. Any failure opens the summary of what succeeded and what
            // failed.
            if (res.Failed.Count == 0) { Log(InstallHint); ShowToast(InstallHint, 3); }
            else ShowInstallDone(res.Succeeded, res.Failed);
        }
        catch (Exception ex) { Log("Ошибка: " + ex.Message); }
        finally
        {
            IsBusy = false;
            ProgressText = "";
            _cts?.Dispose();
            _cts = null;
            UpdateLicenseUi();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelectedIpa))]
    private async Task DeleteSelectedIpaAsync()
    {
        var files = FileRows.Where(f => f.IsSelected).Select(f => f.File).ToList();
        if (files.Count == 0 || !await AskAsync("Удалить файлы", $"Удалить отмеченные файлы .ipa ({files.Count}) с компьютера?")) return;
        // Each file is deleted on its own, so one failure is logged and the rest still go.
        foreach (var f in files)
            try { f.Delete(); }
            catch (Exception ex) { Log("Не удалось удалить файл " + f.Name + ": " + ex.Message); }
        // Ticks are cleared after deletion.
        ReloadFiles(new HashSet<string>());
        RefreshIpaPresence();
    }

    /// <summary>Значок папки: файлы для установки из другой папки.</summary>
    [RelayCommand]
    private async Task ChooseInstallFolderAsync()
    {
        // The dialog starts in the chosen folder, or in AppsDir while "" means the default.
        var folder = await _platform.PickFolderAsync(_installFolder is "" ? _paths.AppsDir : _installFolder);
        if (string.IsNullOrWhiteSpace(folder)) return;
        _installFolder = folder;
        ReloadFiles(new HashSet<string>());
    }

    [RelayCommand]
    private void ToggleIpaList() => IsIpaListOpen = !IsIpaListOpen;

    [RelayCommand]
    private void CopyBrewCommand()
    {
        try { _platform.SetClipboardText(BrewCommand); ShowToast("Команда скопирована: вставьте её в Терминал.", 4); }
        catch { }
    }

    [RelayCommand(CanExecute = nameof(CanInstallDriver))]
    private Task InstallDriverAsync() => InstallDriverDirectAsync();

    /// <summary>Downloads Apple's installer, takes its device driver packages out and installs them.</summary>
    private async Task InstallDriverDirectAsync()
    {
        // A second call during setup returns at once, which also guards calls that bypass the
        // command's CanExecute.
        if (IsDriverInstalling) return;
        IsDriverInstalling = true;
        _driverCts = new CancellationTokenSource();
        try
        {
            DriverProgressIndeterminate = true;
            Log("Скачивание драйвера Apple Mobile Device Support…");
            await _driverInstaller.DownloadAsync((done, total) => _ui.Post(_ =>
            {
                // A total of 0 means the size is unknown, so the bar turns indeterminate.
                // Otherwise it is a percentage: 25 MB done of 100 MB gives 25.
                DriverProgressIndeterminate = total == 0;
                DriverProgress = total > 0 ? done * 100.0 / total : 0;
            }, null), _driverCts.Token);
            // Preparing and running the installers report no progress, so the bar stays
            // indeterminate.
            DriverProgressIndeterminate = true;
            var installers = await _driverInstaller.PrepareInstallersAsync(_driverCts.Token);
            int code = await _driverInstaller.RunMsiInstallersAsync(installers, _driverCts.Token);
            // The exit code is judged by ITunesInstaller.IsSuccessExitCode. Any other code becomes
            // an error that names it.
            if (!ITunesInstaller.IsSuccessExitCode(code)) throw new InvalidOperationException("установщик вернул код " + code);
            Log("Драйвер Apple установлен.");
            ShowToast("Драйвер Apple установлен", 4);
        }
        catch (OperationCanceledException) { Log("Установка драйвера отменена."); }
        catch (Exception ex)
        {
            Log("Установка драйвера: " + ex.Message);
            ShowToast("Не удалось установить драйвер: " + ex.Message, 6);
        }
        finally
        {
            // Temporary files are removed on success, failure and cancel alike. The driver state
            // is refreshed last, so DriverMissing reflects the outcome.
            _driverInstaller.CleanupTempFiles();
            IsDriverInstalling = false;
            _driverCts.Dispose();
            _driverCts = null;
            RefreshDriverState();
        }
    }

    /// <summary>Fills missing list icons from the phone's own app icons, matched by id, bundle or name.</summary>
    private async Task ApplyPhoneIconsAsync(string udid)
    {
        if (PhoneAppsReader is null) return;
        var missing = _all.Where(a => a.Icon == null).ToList();
        // The key joins the device and the count of iconless apps. For example, "udid|5" seen
        // twice in a row skips the second pass, while a new device or a different count runs
        // again.
        string key = udid + "|" + missing.Count;
        if (missing.Count == 0 || key == _phoneIconsKey) return;
        _phoneIconsKey = key;
        // App lists are read once per Udid and cached for the view model's lifetime.
        if (!_phoneIcons.TryGetValue(udid, out var apps))
            _phoneIcons[udid] = apps = await PhoneAppsReader.ListAppsAsync(udid, true);
        foreach (var item in missing)
        {
            // Matching is tried by AppStoreId, then BundleId, then exact name, and the first hit
            // wins.
            var app = apps.FirstOrDefault(p => p.AppStoreId == item.Id) ?? apps.FirstOrDefault(p => p.BundleId == item.Id)
                ?? apps.FirstOrDefault(p => p.Name == item.Name);
            // Skipped when the app has no icon bytes or the platform cannot create an image from
            // them.
            if (app?.Icon is not { Length: > 0 } png || _platform.CreateImage(png) is not { } img) continue;
            // The image is also stored by Id, besides being set on the item.
            _iconImages[item.Id] = img;
            item.Icon = img;
        }
    }

    private void ApplyMediaFilter()
    {
        MediaShown.Clear();
        // Filter 0 shows every row, 1 only non-video rows and 2 only video rows.
        foreach (var r in _mediaAll.Where(r => MediaFilter == 0 || r.File.IsVideo == (MediaFilter == 2)))
            MediaShown.Add(r);
        MediaExportCommand.NotifyCanExecuteChanged();
    }

    private void MediaRowChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MediaRow.IsSelected)) MediaExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ticks are read from _mediaAll, not MediaShown, so ticked rows hidden by the filter still
    /// enable export.
    /// </summary>
    private bool CanMediaExport => !IsMediaWorking && _mediaDevice is not null && PhoneMediaReader is not null && _mediaAll.Any(r => r.IsSelected);

    /// <summary>
    /// These work like radio buttons: setting true selects that filter, and setting false is
    /// ignored, so unticking one button never clears the filter.
    /// </summary>
    public bool IsMediaFilterAll { get => MediaFilter == 0; set { if (value) MediaFilter = 0; } }
    public bool IsMediaFilterPhoto { get => MediaFilter == 1; set { if (value) MediaFilter = 1; } }
    public bool IsMediaFilterVideo { get => MediaFilter == 2; set { if (value) MediaFilter = 2; } }
}
