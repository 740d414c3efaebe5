/*
 * Loads the app list from one of three sources chosen by SourceIndex (0 is the local list file, 2
 * is the apps read from a connected phone, and any other value is the account's purchase history).
 * It wraps the loaded entries in AppItem objects held in _all, and filters them through search
 * text and aliases into Shown. Selection changes on any item raise a fixed set of dependent
 * property and command notifications. Downloads send the selected items to the batch downloader
 * under a cancellation source, record the resulting files, and refresh each item's local-IPA flag;
 * a 10-second timer repeats that refresh. Log output is either turned into progress values or
 * buffered under a lock and flushed to LogText by a 250 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppSupport;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyApp.Core.Catalog;

namespace MyApp.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private bool _dateNewestFirst = true;
    private SynonymMap _aliases = SynonymMap.Default;
    private string _aliasStamp = "?";
    private readonly RecentDownloads _recent = new();
    /// <summary>
    /// The full, unfiltered list; Shown is only the filtered and ordered view of it, and selection
    /// state is always read from this list.
    /// </summary>
    private List<AppItem> _all = new();

    public ObservableCollection<AppItem> Shown { get; } = new();

    [ObservableProperty] private string _accountText = "Проверка входа...";
    [ObservableProperty] private bool _autoLogout = true;
    [ObservableProperty] private string _searchText = "", _countText = "";
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsProgressDeterminate))] private bool _isProgressIndeterminate = true;
    [ObservableProperty] private string _progressDetail = "";
    [ObservableProperty] private string _logText = "";

    public bool IsLoggedOut => !IsLoggedIn;
    public bool ShowSearchHint => string.IsNullOrEmpty(SearchText);
    public bool IsIdle => !IsBusy;

    public bool IsProgressDeterminate => !IsProgressIndeterminate;

    /// <summary>
    /// Counts over _all rather than Shown, so items hidden by the search stay selected and are
    /// still downloaded: with 3 items selected and a search that hides 2 of them, the count stays
    /// 3.
    /// </summary>
    public int SelectedCount => _all.Count(a => a.IsSelected);
    public string DownloadText => SelectedCount > 0 ? $"Скачать ({SelectedCount})" : "Скачать";
    public bool CanDownload => !IsBusy && SelectedCount > 0;
    public bool CanOpenVersions => !IsBusy && SelectedCount == 1;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsLoginStage2))] private bool _isLoginStage1 = true;
    [ObservableProperty] private string _loginTitle = "Вход в аккаунт Apple";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LoginButtonText))] private string _loginSubmitText = "Войти";
    [ObservableProperty] private string _loginHint = LoginHint1;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _code = "";
    public string Password { get; set; } = "";
    public bool IsLoginStage2 => !IsLoginStage1;
    public bool IsLoginIdle => !IsLoginBusy;
    public string LoginButtonText => IsLoginBusy ? "Подождите…" : LoginSubmitText;
    private string _pendingEmail = "", _pendingPassword = "";

    [ObservableProperty] private string _licenseStatusText = "", _licenseHint = "", _licenseKeyInput = "", _licenseShort = "";
    public string MachineCode => _license.GetProductName();
    /// <summary>
    /// True only when license options exist and have a non-blank ServerUrl.
    /// </summary>
    public bool CanBuy => !string.IsNullOrWhiteSpace(_license.Options?.ServerUrl);
    public bool LicensingEnabled => _license.Options is not null;

    [ObservableProperty] private string _doneTitle = "", _doneText = "";
    private List<string> _lastNewFiles = new();
    [ObservableProperty] private string _toastText = "";

    /// <summary>
    /// Hooks supplied by the view; AskAsync prefers ConfirmAsync when both are set.
    /// </summary>
    public Func<string, string, bool>? Confirm { get; set; }
    public Func<string, string, Task<bool>>? ConfirmAsync { get; set; }

    private async Task<bool> AskAsync(string title, string text)
    {
        if (ConfirmAsync is not null) return await ConfirmAsync(title, text);
        return Confirm is null || Confirm(title, text);   // без окна — считаем, что подтвердили
    }

    /// <summary>
    /// Fire-and-forget. Each call takes a new id, so an older call's delay never hides a newer
    /// toast. If toast A starts at 0 s and toast B at 2 s, A's timer ends at 4 s with id 1 against
    /// 2 and does nothing, and B hides at 6 s.
    /// </summary>
    private async void ShowToast(string text, int seconds = 4)
    {
        int id = ++_toastId;
        ToastText = text;
        IsToastVisible = true;
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        if (id == _toastId) IsToastVisible = false;
    }

    private readonly List<string> _logLines = new();
    private readonly object _logGate = new();

    /// <summary>
    /// Creates the flush timer once; later calls return at once. Log posts this to the captured UI
    /// context, so the timer is created from there.
    /// </summary>
    private void EnsureLogTimer()
    {
        if (_logTimer != null) return;
        _logTimer = _platform.CreateTimer(TimeSpan.FromMilliseconds(250));
        _logTimer.Tick += () =>
        {
            string? full = null;
            lock (_logGate)
            {
                // The join happens under the lock because Log can add lines from other threads;
                // LogText is then assigned outside the lock, and only when something changed since
                // the last tick.
                if (_logDirty) { full = string.Join(Environment.NewLine, _logLines); _logDirty = false; }
            }
            if (full != null) LogText = full;
        };
        _logTimer.Start();
    }

    /// <summary>
    /// Strips the raw output with CleanOutput and trims trailing whitespace, then drops lines that
    /// end up empty. While IsBusy is set, a line that parses as progress updates the progress
    /// properties and is not stored in the log.
    /// </summary>
    public void Log(string line)
    {
        string text = IpaToolParser.CleanOutput(line).TrimEnd();
        if (text.Length == 0) return;
        if (IsBusy && ProgressParser.TryParseProgress(text, out double p, out string detail))
        {
            _ui.Post(_ => { IsProgressIndeterminate = false; ProgressValue = p; ProgressDetail = detail; }, null);
            return;
        }
        lock (_logGate)
        {
            _logLines.Add(text);
            // Drops the oldest lines so the buffer keeps at most MaxLogLines. Adding one line past
            // the limit removes exactly the first line.
            if (_logLines.Count > MaxLogLines) _logLines.RemoveRange(0, _logLines.Count - MaxLogLines);
            _logDirty = true;
        }
        _ui.Post(_ => EnsureLogTimer(), null);
    }

    private readonly Dictionary<string, object> _iconImages = new();
    private readonly HashSet<string> _iconTried = new();
    private readonly Dictionary<string, List<AppEntry>> _phoneIcons = new();
    private string _phoneIconsKey = "";

    [ObservableProperty] private string _installHint = "";
    [NotifyPropertyChangedFor(nameof(PhoneText))]
    [NotifyPropertyChangedFor(nameof(CanInstallRun))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedIpa))]
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DriverMissing))][NotifyPropertyChangedFor(nameof(DriverStatusText))][NotifyPropertyChangedFor(nameof(CanInstallDriver))] private bool _driverInstalled = true;
    [ObservableProperty] private bool _driverProgressIndeterminate = true;

    private List<MediaRow> _mediaAll = new();
    public ObservableCollection<MediaRow> MediaShown { get; } = new();
    [ObservableProperty] private string _mediaHint = "";
    [ObservableProperty] private string _mediaFolder = DefaultMediaFolder();
    private List<string> _mediaCopied = new();

    /// <summary>
    /// Defaults to the store search resolver; the property can be replaced.
    /// </summary>
    public Func<IEnumerable<string>, CancellationToken, Task<Dictionary<string, string>>>? TrackIdLookup { get; set; }
        = (ids, ct) => StoreSearch.ResolveIdsAsync(ids, ct);

    public ObservableCollection<RestoreRow> RestoreRows { get; } = new();
    [ObservableProperty] private string _restoreHint = "", _restoreMissing = "";

    public ObservableCollection<PhoneAppRow> PhoneAppRows { get; } = new();
    [ObservableProperty] private string _phoneAppsHint = "";
    private string _serverNotice = "";
    [ObservableProperty] private string _noticeText = "";
    [ObservableProperty] private string _simpleHint = "";

    public ObservableCollection<VersionRow> Versions { get; } = new();
    [ObservableProperty] private string _versionsTitle = "Версии приложения";
    [ObservableProperty] private string _versionsHint = "Отметьте нужные версии и нажмите «Скачать выбранные версии». Номера версий подгружаются по одному, начиная с новых.";

    [ObservableProperty] private string _licenseSavedText = "";
    [ObservableProperty] private string _referralLink = "", _referralStats = "", _backgroundHint = "";

    public ObservableCollection<DeviceRow> DeviceRows { get; } = new();
    public ObservableCollection<FileRow> FileRows { get; } = new();

    /// <summary>
    /// AutoLogout, the media folder (only when the saved path is non-blank) and DeleteRecentOnExit
    /// are copied into backing fields directly, so no change notification is raised for them during
    /// construction.
    /// </summary>
    public MainViewModel(
        AppPaths paths, IpaTool ipatool, SecureFileStore keychain, string passphrase, LicenseCache license,
        BatchDownloader downloads, IDeviceClient deviceService, InstallService install, AppleDriver driver, AppSettings settings, Diagnostics diagnostics,
        ITunesInstaller driverInstaller, IPlatformServices platform,
        ServiceHooks? service = null)
    {
        _platform = platform;
        _driverInstaller = driverInstaller;
        _diagnostics = diagnostics;
        _settings = settings;
        _autoLogout = settings.AutoLogout;
        if (!string.IsNullOrWhiteSpace(settings.MediaFolderPath)) _mediaFolder = settings.MediaFolderPath;
        _deleteRecentOnExit = settings.DeleteRecentOnExit;
        _paths = paths; _ipatool = ipatool; _keychain = keychain; _passphrase = passphrase;
        _license = license; _downloads = downloads; _deviceService = deviceService;
        _install = install; _driver = driver;
        // When constructed without a current context, it falls back to a plain
        // SynchronizationContext, whose Post queues work to the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // NoDevices is re-evaluated whenever a device row is added or removed.
        DeviceRows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(NoDevices));
        AttachService(service);
    }

    /// <summary>
    /// Must run once after construction. It warns if the ipatool entry file is missing, checks the
    /// account, switches to purchase history (SourceIndex 1) when signed in, and loads the chosen
    /// source. It then starts phone polling in simple mode, refreshes and initializes licensing,
    /// and checks the service. The license UI is updated both before and after the licensing calls.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!System.IO.File.Exists(_paths.GetExecutableEntryPath())) Log("Не найден ipatool: " + _paths.GetExecutableEntryPath());
        UpdateLicenseUi();
        _initializing = true;
        // _initializing is set only around the account check and source switch, and the finally
        // clears it even if the check throws.
        try { await RefreshAccountAsync(); if (IsLoggedIn) SourceIndex = 1; }
        finally { _initializing = false; }
        await LoadSourceAsync();
        if (SimpleMode) StartPhonePoll();
        // A failed license refresh is only logged, so initialization carries on; the license
        // InitializeAsync call after it is not wrapped.
        try { await _license.RefreshLicenseAsync(default(CancellationToken)); } catch (Exception e) { Log("Лицензия: " + e.Message); }
        await _license.InitializeAsync(default(CancellationToken));
        UpdateLicenseUi();
        await CheckServiceAsync();
    }

    /// <summary>
    /// Any exception leaves the view signed out. The license key is set to the account email when
    /// signed in and to null otherwise.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        try
        {
            AccountInfo st = await _ipatool.GetAccountAsync(default);
            IsLoggedIn = st.IsLoggedIn;
            AccountText = (st is not null && st.IsLoggedIn ? st.Email : null) ?? "Не выполнен вход";
            _license.SetLicenseKey(st is not null && st.IsLoggedIn ? st.Email : null);
        }
        catch (Exception e) { IsLoggedIn = false; AccountText = "Не выполнен вход"; Log("Проверка входа: " + e.Message); }
    }

    /// <summary>
    /// Each branch either returns after its own SetItems call or falls through to the final
    /// SetItems. The history branch reached while signed out ends with an empty list after logging
    /// a hint.
    /// </summary>
    private async Task LoadSourceAsync()
    {
        var items = new List<CatalogApp>();
        if (SourceIndex == 0)
        {
            // Entries from the list file are de-duplicated by id before display.
            items = CatalogReader.DistinctById(CatalogReader.LoadFile(_paths.AppsListPath));
            if (items.Count == 0) Log("Список Files/AppsList.txt пуст или не найден.");
        }
        else if (SourceIndex == 2)
        {
            if (PhoneAppsReader is null) { Log("Чтение приложений с iPhone недоступно в этой версии."); SetItems(new()); return; }
            // Devices are queried only when no rows exist yet. A failed query is logged, and the
            // missing device is then reported by the next check.
            if (DeviceRows.Count == 0)
                try { foreach (DeviceEntry d in await _deviceService.GetDevicesAsync(default)) DeviceRows.Add(new DeviceRow(d)); } catch (Exception e) { Log("Поиск устройств: " + e.Message); }
            DeviceEntry? dev = SelectedDevice();
            if (dev is null) { Log("Подключите iPhone и отметьте его в окне «На устройство»."); SetItems(new()); return; }
            try
            {
                List<AppEntry> raw = await PhoneAppsReader.ListAppsAsync(dev.Udid, false, default);
                // Phone apps are sorted offloaded first, then by name ignoring case.
                items = raw.OrderByDescending(a => a.IsOffloaded).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(a => new CatalogApp(a.Name, a.BundleId, "", a.AppleId, a.AppStoreId)).ToList();
                Log($"Приложений на iPhone: {items.Count}");
                SetItems(items);
            }
            catch (Exception e) { Log("Приложения iPhone: " + e.Message); SetItems(new()); }
            return;
        }
        else if (!IsLoggedIn)
        {
            Log("Для истории покупок нужен вход в аккаунт Apple (кнопка «Войти»).");
        }
        else
        {
            // Uses the in-memory history cache when it belongs to the current account text;
            // otherwise it reads the per-account history file from the app data folder.
            List<CatalogApp>? cached = _historyCache is { } c && c.Account == AccountText
                ? c.Apps
                : HistoryStore.Load(HistoryStore.PathFor(_paths.AppDataDirectory(), AccountText))?.Apps;
            if (cached is { Count: > 0 })
            {
                // The "history-view" file holds the last list SetItems displayed for this account,
                // so the previous view reappears before the background refresh replaces it.
                List<CatalogApp>? view = HistoryStore.Load(HistoryStore.PathFor(Path.Combine(_paths.AppDataDirectory(), "history-view"), AccountText))?.Apps;
                SetItems(view is { Count: > 0 } ? view : cached);
                // Not awaited: the cached list stays on screen while the history is refreshed.
                RefreshHistoryInBackgroundAsync(AccountText);
                return;
            }
            // With no cache, the full history is loaded and filtered down to relevant apps. A null
            // result falls back to the empty list, and a relevance check is started afterwards.
            List<CatalogApp>? full = await LoadHistoryAsync(false, false);
            items = FilterRelevant(full ?? items);
            SetItems(items);
            StartRelevanceCheck();
            return;
        }
        SetItems(items);
    }

    /// <summary>
    /// Keeps the selection across reloads by Id. If a and b were selected and the new list has a
    /// and c, only a stays selected. Handlers are detached from the old items so they no longer
    /// trigger selection updates.
    /// </summary>
    private void SetItems(List<CatalogApp> items)
    {
        var selected = _all.Where(a => a.IsSelected).Select(a => a.Id).ToHashSet();
        foreach (AppItem old in _all) old.PropertyChanged -= OnItemChanged;
        _all = items.Select(i => new AppItem(i)).ToList();
        foreach (AppItem a in _all) { a.IsSelected = selected.Contains(a.Id); a.PropertyChanged += OnItemChanged; }

        // Only the purchase-history source, while signed in, saves the displayed list as the
        // "history-view" file that LoadSourceAsync reads back.
        if (IsLoggedIn && SourceIndex == 1)
            HistoryStore.Save(HistoryStore.PathFor(Path.Combine(_paths.AppDataDirectory(), "history-view"), AccountText), 2008, items);

        ApplyFilter();
        RefreshIpaPresence();
    }

    private void OnItemChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(AppItem.IsSelected)) UpdateSelectionState(); }

    private void ApplyFilter()
    {
        // Matches on name and id, widened by the current alias map.
        var shown = SearchFilter.Apply(_all, SearchText, a => a.Name, a => a.Id, CurrentAliases());
        Shown.Clear();
        foreach (AppItem a in OrderForDisplay(shown)) Shown.Add(a);
        OnPropertyChanged(nameof(DateHeader));
        // A blank or whitespace-only search shows just the total; otherwise it shows found versus
        // total, for example "12 из 40".
        CountText = SearchText.Trim().Length == 0 ? $"{_all.Count}" : $"{shown.Count} из {_all.Count}";
        OnPropertyChanged(nameof(CanShowFullHistory));
        OnPropertyChanged(nameof(SimpleEmpty));
        UpdateSelectionState();
        RequestIcons();
    }

    /// <summary>
    /// Called after every selection or filter change, because these computed properties and command
    /// states have no change notifications of their own.
    /// </summary>
    private void UpdateSelectionState()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SimpleSelectedText));
        OnPropertyChanged(nameof(DownloadText));
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(CanOpenVersions));
        DownloadCommand.NotifyCanExecuteChanged();
        OpenVersionsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand] private void SelectAll() { foreach (AppItem a in Shown) a.IsSelected = true; }   // только найденное по поиску
    /// <summary>
    /// Unlike SelectAll, this clears items hidden by the search as well.
    /// </summary>
    [RelayCommand] private void ClearSelection() { foreach (AppItem a in _all) a.IsSelected = false; }

    /// <summary>
    /// A phone source hands off to the phone download path. Otherwise the method needs a non-empty
    /// selection and a signed-in account, and it checks the license quota against the number of
    /// selected apps before any work starts.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        if (SourceIndex == 2) { await DownloadPhoneSelectedAsync(null); return; }
        var selected = _all.Where(a => a.IsSelected).Select(a => a.App).ToList();
        if (selected.Count == 0) { Log("Выберите приложения в списке."); return; }
        if (!IsLoggedIn) { Log("Сначала войдите в аккаунт Apple (кнопка «Войти»)."); OpenLogin(); return; }
        CheckResult check = _license.CheckQuota(selected.Count);
        if (!check.Allowed) { Log(check.Reason); OpenLicense(check.Reason); return; }

        // The source is disposed and nulled in the finally, so Cancel after completion does
        // nothing.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            // A history load still in flight is awaited first, so the download does not overlap
            // it.
            if (_historyInflight is { IsCompleted: false })
            {
                ProgressText = "Подождите, догружаю список покупок…";
                await WaitHistoryAsync();
            }
            DownloadResult res = await _downloads.DownloadAsync(selected, Log,
                (i, n, name) => _ui.Post(_ => ProgressText = $"[{i}/{n}] {name}", null), _cts.Token);
            TrackDownloads(res.Files);
            Log(res.Cancelled ? "Операция отменена." : "Готово.");
            if (!res.Cancelled)
            {
                // In simple mode a fully successful download with at least one file only remembers
                // the files; any failure or an empty result opens the summary dialog instead.
                if (SimpleMode && res.Files.Count > 0 && res.Failed.Count == 0) { _lastNewFiles = res.Files; }
                else ShowDone(res);
            }
            if (res.LicenseRequired is not null) OpenLicense(res.LicenseRequired!);
        }
        catch (Exception e) { Log("Ошибка: " + e.Message); }
        finally { IsBusy = false; ProgressText = ""; _cts.Dispose(); _cts = null; UpdateLicenseUi(); }
    }

    [RelayCommand]
    private void Cancel() { _cts?.Cancel(); Log("Отмена..."); }

    private void ShowDone(DownloadResult res)
    {
        // Nothing to report when there are neither files nor failures; _lastNewFiles is left
        // unchanged in that case.
        if (res.Files.Count == 0 && res.Failed.Count == 0) return;
        _lastNewFiles = res.Files;
        var sb = new System.Text.StringBuilder();
        if (res.Files.Count > 0)
        {
            sb.AppendLine($"Загружено: {res.Files.Count}");
            foreach (string f in res.Files) sb.AppendLine("  • " + Path.GetFileName(f));
        }
        if (res.Failed.Count > 0)
        {
            sb.AppendLine($"Не удалось: {res.Failed.Count}");
            foreach (DownloadFailure f in res.Failed) sb.AppendLine($"  • {f.Name}: {f.Error}");
        }
        DoneTitle = res.Files.Count > 0 ? "IPA-файл загружен" : "Загрузить не удалось";
        DoneText = sb.ToString().TrimEnd();
        // Install is offered only when at least one file arrived.
        DoneCanInstall = res.Files.Count > 0;
        IsDoneOpen = true;
    }

    [RelayCommand]
    private async Task DoneInstallAsync() { IsDoneOpen = false; await OpenInstallCoreAsync(_lastNewFiles); }

    [RelayCommand] private void CloseDone() => IsDoneOpen = false;

    [RelayCommand]
    private void OpenAliases()
    {
        try
        {
            System.IO.Directory.CreateDirectory(_paths.AppDataDirectory());
            // Writes the commented template only when the file is absent, encoded as UTF-8 with a
            // byte-order mark.
            if (!System.IO.File.Exists(_paths.AliasesLocalCsv))
                System.IO.File.WriteAllText(_paths.AliasesLocalCsv,
                    "# Свои синонимы для поиска. Формат одной строки:  слово для поиска: что ещё показывать\n# Пример:  альфа: апгрейд, =вместе\n#   - слово из списка ищется внутри названия приложения;\n#   - знак = перед словом значит: название целиком совпадает (например, =онлайн);\n#   - строки с # в начале пропускаются.\n# Изменения подхватываются сразу, перезапускать программу не нужно.\n\n",
                    new UTF8Encoding(true));
            // After an in-app edit, the stamp is reset and the list re-filtered straight away;
            // otherwise the file is opened through the shell.
            if (EditAliases is not null) { EditAliases(_paths.AliasesLocalCsv); _aliasStamp = "?"; ApplyFilter(); }
            else Process.Start(new ProcessStartInfo(_paths.AliasesLocalCsv) { UseShellExecute = true });
            Log("Файл синонимов поиска: " + _paths.AliasesLocalCsv);
        }
        catch (Exception e) { Log("Не удалось открыть файл синонимов: " + e.Message); }
    }

    /// <summary>
    /// Subject and body are escaped with EscapeDataString, so spaces become %20 and each CRLF
    /// becomes %0D%0A. The email address is inserted as given.
    /// </summary>
    public static string SupportMailto(string email, string version, string os)
    {
        string subject = "My_App " + version + ": вопрос";
        string body = "Здравствуйте! Опишите, что случилось: что нажимали и что увидели (можно приложить скриншот).\r\n\r\n\r\n---\r\nПароль Apple ID и код лицензии в письме не указывайте.\r\n"
            + $"Версия My_App: {version}\r\nСистема: {os}\r\n";
        return $"mailto:{email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    [RelayCommand]
    private void WriteSupport()
    {
        Version? v = typeof(MainViewModel).Assembly.GetName().Version;
        string version = v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        // Falls back to the built-in support address when license options are absent or the
        // configured address is blank.
        string email = string.IsNullOrWhiteSpace(_license.Options?.SupportEmail) ? DefaultSupportEmail : _license.Options!.SupportEmail!;
        OpenUrl(SupportMailto(email, version, System.Runtime.InteropServices.RuntimeInformation.OSDescription));
        LicenseHint = "Открылось письмо для поддержки (" + email + "). Если почтовая программа не открылась, напишите на этот адрес сами.";
    }

    /// <summary>
    /// Recorded paths are added without duplicates, then local IPA flags are re-checked.
    /// </summary>
    private void TrackDownloads(IEnumerable<string> files)
    {
        _recent.AddUnique(files);
        RefreshIpaPresence();
    }

    /// <summary>
    /// The first call creates a 10-second timer that calls this method again. The busy flag makes
    /// overlapping calls return at once, and the finally clears it even after a failure.
    /// </summary>
    private async void RefreshIpaPresence()
    {
        if (_checkingIpaPresence) return;
        _checkingIpaPresence = true;
        if (_ipaPresenceTimer == null)
        {
            _ipaPresenceTimer = _platform.CreateTimer(TimeSpan.FromSeconds(10));
            _ipaPresenceTimer.Tick += RefreshIpaPresence;
            _ipaPresenceTimer.Start();
        }
        try
        {
            // Folder scanning runs on the thread pool. Any error is swallowed, so the periodic
            // check keeps running.
            HashSet<string> present = await Task.Run(() => FileManifest.CollectIds(_paths.AppsDir));
            // Items whose id is absent get false, so a deleted file clears its flag on the next
            // pass.
            foreach (AppItem a in _all) a.HasLocalIpa = present.Contains(a.Id);
        }
        catch { }
        finally { _checkingIpaPresence = false; }
    }

    private void DeleteRecentIfEnabled()
    {
        // Does nothing unless the setting is on and at least one recent file has been recorded.
        // The count is logged only when something was actually deleted.
        if (!DeleteRecentOnExit || _recent.Count == 0) return;
        List<string> deleted = _recent.DeleteRecentFiles(_paths.AppsDir, null);
        if (deleted.Count > 0) Log($"Удалено недавно скачанных файлов: {deleted.Count}");
    }
}
