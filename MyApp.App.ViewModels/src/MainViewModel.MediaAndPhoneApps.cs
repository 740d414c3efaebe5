/*
 * Drives two phone panels: browsing and exporting photos and videos from a connected device, and
 * listing the device's apps so an offloaded app can be downloaded and reinstalled or an IPA
 * fetched by bundle ID. Media operations share `_mediaCts`, which each operation creates, then
 * disposes and nulls in `finally`. App downloads use `_cts` together with the `IsBusy` guard.
 * Progress callbacks from readers and downloaders go through `_ui.Post` before they touch bound
 * properties. Opening the media panel replaces the rows and starts thumbnail loading in the
 * background, export and preview work on those rows, and closing cancels both tokens and returns
 * to the install panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppSupport;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyApp.Core;
using MyApp.Core.Catalog;

namespace MyApp.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // ----- Фото и видео с устройства -------------------------------------

    [RelayCommand]
    private async Task OpenMediaAsync()
    {
        // The device is resolved before the panels switch. When nothing is ticked,
        // `SelectedDevice` falls back to the only row, so a single connected phone works without
        // selecting it.
        var device = SelectedDevice();
        IsInstallOpen = false;
        IsPhoneAppsOpen = false;
        IsRestoreOpen = false;
        IsMediaOpen = true;
        // Stops a thumbnail load from the previous list before rows are replaced; its queued
        // callbacks check that token and drop their images.
        _thumbCts?.Cancel();
        // Unsubscribing the old rows keeps their later property changes from reaching
        // `MediaRowChanged` after the list is replaced.
        foreach (var r in _mediaAll) r.PropertyChanged -= MediaRowChanged;
        _mediaAll = new List<MediaRow>();
        MediaCanOpenFolder = false;
        // Filtering the empty list clears the visible rows at once, even when the device checks
        // below return early.
        ApplyMediaFilter();

        if (device is null)
        {
            MediaHint = "Подключите iPhone и отметьте его в окне «На устройство», затем откройте это окно снова.";
            return;
        }
        if (PhoneMediaReader is null)
        {
            MediaHint = "Чтение фото и видео с iPhone недоступно в этой версии.";
            return;
        }

        _mediaDevice = device;
        // _mediaCts is shared by the media operations alone, so an app download running meanwhile
        // keeps its _cts; CancelMedia and CloseMediaAsync cancel whatever token is stored here.
        _mediaCts = new CancellationTokenSource();
        IsMediaWorking = true;
        MediaHint = "Читаем список фото и видео с iPhone… Телефон должен быть разблокирован.";
        try
        {
            // The reader reports a running file count. Posting through `_ui` keeps `MediaHint`
            // updates on the UI context.
            var files = await PhoneMediaReader.ListAsync(device.Udid,
                n => _ui.Post(_ => MediaHint = $"Читаем список с iPhone… просмотрено файлов: {n}", null),
                _mediaCts.Token);
            // Newest files come first, and ties on `Modified` are broken by ordinal name. Example:
            // `IMG_10.JPG` precedes `IMG_2.JPG` because '1' < '2'.
            _mediaAll = files
                .OrderByDescending(f => f.Modified)
                .ThenBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => new MediaRow(f))
                .ToList();
            // Rows are subscribed only after they are built, so their property changes reach
            // `MediaRowChanged`.
            foreach (var r in _mediaAll) r.PropertyChanged += MediaRowChanged;
            ApplyMediaFilter();
            // Not awaited: thumbnails keep arriving after `IsMediaWorking` turns false, and
            // exceptions from the reader call are logged inside `LoadThumbnailsAsync`.
            _ = LoadThumbnailsAsync(device.Udid);
            // The photo count is the total minus videos. Example: 120 files with 15 videos shows
            // 105 photos and 15 videos.
            int videos = files.Count(f => f.IsVideo);
            MediaHint = files.Count == 0
                ? "На iPhone нет фото и видео, доступных с компьютера. Если включено «Фото iCloud» с оптимизацией места, оригиналов на телефоне может не быть."
                : $"Фото: {files.Count - videos}, видео: {videos}. Отметьте нужные и нажмите «Выгрузить на компьютер». На телефоне ничего не удаляется.";
        }
        catch (OperationCanceledException)
        {
            // Reached through `CancelMedia` or `CloseMediaAsync`. `_mediaAll` was only reassigned
            // after `ListAsync` returned, so it stays empty here.
            MediaHint = "Чтение списка отменено.";
        }
        catch (Exception ex)
        {
            MediaHint = ex.Message;
            Log("Фото и видео: " + ex.Message);
        }
        finally
        {
            // Runs on every path. Nulling the token turns a later `CancelMedia` into a no-op.
            IsMediaWorking = false;
            _mediaCts?.Dispose();
            _mediaCts = null;
        }
    }

    /// <summary>
    /// Each call captures its own token source in `cts`, so posts from a superseded load are
    /// discarded even after `_thumbCts` points at a newer one.
    /// </summary>
    private async Task LoadThumbnailsAsync(string udid)
    {
        if (PhoneMediaReader is null) return;
        _thumbCts?.Cancel();
        var cts = _thumbCts = new CancellationTokenSource();
        // The lookup and file list are snapshots of `_mediaAll` taken now, so thumbnails are
        // matched to rows by `Location` only within this list.
        var byPath = _mediaAll.ToDictionary(r => r.File.Location, r => r);
        var files = _mediaAll.Select(r => r.File).ToList();
        try
        {
            await PhoneMediaReader.ThumbnailsAsync(udid, files, (f, bytes) =>
                _ui.Post(_ =>
                {
                    // The check runs on the UI thread at delivery, so posts that were queued
                    // before cancellation are still dropped.
                    if (cts.IsCancellationRequested) return;
                    if (byPath.TryGetValue(f.Location, out var row)) row.Thumb = _platform.CreateImage(bytes);
                }, null), cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log("Миниатюры: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ChooseMediaFolderAsync()
    {
        // The picker starts at the current folder. A blank or whitespace result leaves
        // `MediaFolder` unchanged.
        var folder = await _platform.PickFolderAsync(MediaFolder);
        if (!string.IsNullOrWhiteSpace(folder)) MediaFolder = folder;
    }

    [RelayCommand(CanExecute = nameof(CanMediaExport))]
    private async Task MediaExportAsync()
    {
        // Exports only ticked rows. It returns silently when none are ticked or when no device was
        // remembered by `OpenMediaAsync`.
        var chosen = _mediaAll.Where(r => r.IsSelected).Select(r => r.File).ToList();
        if (chosen.Count == 0 || _mediaDevice is null || PhoneMediaReader is null) return;

        _mediaCts = new CancellationTokenSource();
        IsMediaWorking = true;
        MediaCanOpenFolder = false;
        // The summed byte size is only used for the starting hint, formatted by `FileUtils`.
        long total = chosen.Sum(f => f.Size);
        MediaHint = $"Выгружаем {chosen.Count} файл(ов), {FileUtils.FormatByteSize(total)}…";
        try
        {
            // The percent uses integer math, and a zero size shows 100 to avoid dividing by zero.
            // Example: 750 of 2000 bytes gives 75000/2000 = 37%.
            var copied = await PhoneMediaReader.ExportAsync(_mediaDevice.Udid, chosen, MediaFolder,
                (i, n, name, bytes, size) => _ui.Post(_ =>
                    MediaHint = $"[{i}/{n}] {name}: {(size > 0 ? bytes * 100 / size : 100)}%", null),
                _mediaCts.Token);
            // Kept so `RevealMedia` can point at the files from the last export.
            _mediaCopied = copied;
            MediaCanOpenFolder = copied.Count > 0;
            MediaHint = $"Готово: выгружено файлов {copied.Count} в папку {MediaFolder}. На телефоне ничего не изменено.";
            Log($"Фото и видео: выгружено {copied.Count} в {MediaFolder}");
            // Clearing selection after success raises each row's change through the
            // `MediaRowChanged` subscription.
            foreach (var r in _mediaAll) r.IsSelected = false;
        }
        catch (OperationCanceledException)
        {
            // Files copied before the cancel stay in the target folder; only the rest are skipped.
            MediaHint = "Выгрузка остановлена. Уже скопированные файлы остались в папке.";
        }
        catch (Exception ex)
        {
            MediaHint = ex.Message;
            Log("Фото и видео: " + ex.Message);
        }
        finally
        {
            IsMediaWorking = false;
            _mediaCts?.Dispose();
            _mediaCts = null;
        }
    }

    [RelayCommand]
    private void CancelMedia()
    {
        // Cancels whichever media operation currently holds `_mediaCts`. When idle the field is
        // null and nothing happens.
        _mediaCts?.Cancel();
    }

    [RelayCommand]
    private async Task OpenMediaFileAsync(MediaRow? row)
    {
        // Guards against reuse while another media operation is running, because starting one
        // would overwrite the shared _mediaCts.
        if (row is null || _mediaDevice is null || PhoneMediaReader is null || IsMediaWorking) return;
        // Safe to replace here only because the `IsMediaWorking` guard above ensures no other
        // media operation holds the token.
        _mediaCts = new CancellationTokenSource();
        IsMediaWorking = true;
        // The previous hint is saved so it can be restored after the preview opens or is
        // cancelled.
        string keep = MediaHint;
        MediaHint = "Открываем " + row.Name + "… Телефон должен быть разблокирован.";
        try
        {
            // The preview reuses `ExportAsync` with a one-element array, copying into a fixed
            // subfolder of the temp directory.
            string temp = Path.Combine(Path.GetTempPath(), "MyApp_preview");
            var copied = await PhoneMediaReader.ExportAsync(_mediaDevice.Udid,
                new[] { row.File }, temp,
                (i, n, name, bytes, size) => _ui.Post(_ => MediaHint = $"{name}: {(size > 0 ? bytes * 100 / size : 100)}%", null),
                _mediaCts.Token);
            // Opens the first copied path only when the export returned one.
            if (copied.Count > 0) FileLauncher.Open(copied[0]);
            MediaHint = keep;
        }
        catch (OperationCanceledException)
        {
            MediaHint = keep;
        }
        catch (Exception ex)
        {
            MediaHint = "Не удалось открыть файл: " + ex.Message;
            Log("Фото и видео: " + ex.Message);
        }
        finally
        {
            IsMediaWorking = false;
            _mediaCts?.Dispose();
            _mediaCts = null;
        }
    }

    [RelayCommand]
    private void RevealMedia()
    {
        // Passes the folder and the last exported list. A failure is only logged, and the command
        // does not throw.
        try { FileRevealer.RevealInExplorer(MediaFolder, _mediaCopied); }
        catch (Exception ex) { Log("Не удалось открыть папку: " + ex.Message); }
    }

    [RelayCommand]
    private async Task CloseMediaAsync()
    {
        // Cancels both media and thumbnail work first; running operations then finish through
        // their own `catch` and `finally`.
        _mediaCts?.Cancel();
        _thumbCts?.Cancel();
        IsMediaBigOpen = false;
        IsMediaOpen = false;
        // Closing the media panel always leads back into the install panel.
        await OpenInstallCoreAsync();
    }

    // ----- Восстановление удалённых приложений на устройстве -------------

    public bool CanRestoreRun => IsIdle && !IsRestoreLoading && RestoreRows.Any(r => r.IsSelected);

    /// <summary>
    /// Only `IsSelected` changes re-query `RestoreRunCommand`, so other row edits do not refresh
    /// its enabled state.
    /// </summary>
    private void RestoreRowChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RestoreRow.IsSelected)) RestoreRunCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Подключённое устройство, отмеченное в окне «На устройство».</summary>
    private DeviceEntry? SelectedDevice()
    {
        // A ticked row wins. With no tick and exactly one row, that row is used; with several
        // unticked rows the result is null.
        DeviceEntry? d = DeviceRows.FirstOrDefault(r => r.IsSelected)?.Device;
        if (d is null && DeviceRows.Count == 1) d = DeviceRows[0].Device;
        return d;
    }

    /// <summary>Задаётся хостом (напр. iOS): список приложений с устройства по USB.</summary>
    public IReleaseCatalog? PhoneAppsReader { get; set; }

    [RelayCommand]
    private async Task OpenPhoneAppsAsync()
    {
        var device = SelectedDevice();
        IsInstallOpen = false;
        IsPhoneAppsOpen = true;
        // The old list is cleared before the checks, so an early return never shows apps from an
        // earlier device.
        PhoneAppRows.Clear();
        if (device is null)
        {
            PhoneAppsHint = "Подключите iPhone и отметьте его в окне «На устройство», затем откройте это окно снова.";
            return;
        }
        if (PhoneAppsReader is null)
        {
            PhoneAppsHint = "Чтение приложений с iPhone недоступно в этой версии.";
            return;
        }
        PhoneAppsHint = "Читаем список приложений с iPhone…";
        try
        {
            var apps = await PhoneAppsReader.ListAppsAsync(device.Udid, true);
            // Offloaded apps sort first, because true ranks above false in descending order. Names
            // then sort case-insensitively in the current culture.
            foreach (var a in apps.OrderByDescending(a => a.IsOffloaded).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
                PhoneAppRows.Add(new PhoneAppRow(a, a.Icon is { Length: > 0 } ? _platform.CreateImage(a.Icon) : null));
            int offloaded = apps.Count(a => a.IsOffloaded);
            PhoneAppsHint = $"Приложений на iPhone: {apps.Count}, из них сгружено (с облачком): {offloaded}. Сгруженные показаны первыми.";
        }
        catch (Exception ex)
        {
            PhoneAppsHint = ex.Message;
            Log("Приложения iPhone: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task LoadPhoneAppAsync(PhoneAppRow? row)
    {
        if (row is null)
        {
            PhoneAppsHint = "Выберите приложение в списке.";
            return;
        }
        if (!row.App.IsOffloaded)
        {
            PhoneAppsHint = "Это приложение уже установлено на iPhone — загружать нечего.";
            return;
        }
        // Guards run in order, so the first unmet condition sets the hint. `IsBusy` is checked
        // before `_cts` is replaced below.
        if (IsBusy)
        {
            PhoneAppsHint = "Дождитесь окончания текущей операции и попробуйте снова.";
            return;
        }
        var device = SelectedDevice();
        if (device is null)
        {
            PhoneAppsHint = "Подключите iPhone и отметьте его в окне «На устройство».";
            return;
        }
        if (!IsLoggedIn)
        {
            PhoneAppsHint = "Для загрузки нужен вход в аккаунт Apple (кнопка «Войти»).";
            return;
        }

        var phone = row.App;
        Log($"Загрузка с iPhone: {phone.Name} ({phone.BundleId})");
        // `_cts` is shared with other busy operations; the `IsBusy` check above keeps this from
        // overwriting a running one.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            PhoneAppsHint = $"Ищем «{phone.Name}» в истории покупок…";
            var history = await GetHistoryAsync();
            if (history is null)
            {
                PhoneAppsHint = "Не удалось получить историю покупок.";
                return;
            }
            var ids = new Dictionary<string, string>();
            try
            {
                // The track-ID lookup is optional. Any failure leaves the empty map, and matching
                // proceeds with the history alone.
                ids = await TrackIdLookup(new[] { phone.BundleId }, _cts.Token);
            }
            catch { }
            // Takes the first catalog app from the matches for this one bundle. If nothing
            // matched, the app was not bought with this account.
            var app = AppMatcher.MatchBundles(new[] { phone }, history, ids).SelectMany(m => m.GetApps()).FirstOrDefault();
            if (app is null)
            {
                PhoneAppsHint = $"«{phone.Name}» не найдено в истории покупок: вероятно, оно куплено с другого Apple ID.";
                return;
            }
            // The quota for one download is checked before any network transfer. A refusal closes
            // the panel and opens the license view.
            var license = _license.CheckQuota(1);
            if (!license.Allowed)
            {
                IsPhoneAppsOpen = false;
                OpenLicense(license.Reason);
                return;
            }
            ProgressText = "Скачивание: " + app.Name;
            var batch = await _downloads.DownloadAsync(new[] { app }, Log, (cur, tot, name) =>
                _ui.Post(_ => ProgressText = "Скачивание: " + name, null), _cts.Token);
            // The batch is examined in order: license demand, then cancellation, then the first
            // failure's error.
            if (batch.LicenseRequired is not null)
            {
                IsPhoneAppsOpen = false;
                OpenLicense(batch.LicenseRequired);
                return;
            }
            if (batch.Cancelled)
            {
                PhoneAppsHint = "Загрузка отменена.";
                return;
            }
            if (batch.Failed.Count > 0)
            {
                PhoneAppsHint = "Не удалось скачать «" + phone.Name + "»: " + batch.Failed[0].Error;
                return;
            }
            // Re-lists the Apps folder and keeps only entries whose full path matches a batch
            // path, ignoring case, to get the file objects `InstallAsync` takes.
            var files = _install.ListIpaFiles(null).Where(f => batch.Files.Any(p => string.Equals(p, f.FullName, StringComparison.OrdinalIgnoreCase))).ToList();
            if (files.Count == 0)
            {
                PhoneAppsHint = "IPA скачан, но файл не найден в папке Apps.";
                return;
            }
            // A second license check runs on the downloaded file names before installing.
            var licenseOk = _license.CheckNewLines(files.Select(f => f.Name).ToArray());
            if (!licenseOk.Allowed)
            {
                IsPhoneAppsOpen = false;
                OpenLicense(licenseOk.Reason);
                return;
            }
            ProgressText = "Установка на iPhone: " + app.Name;
            // Installs to this single device. Success means at least one UDID appears in
            // `InstalledUdids`.
            var result = await _install.InstallAsync(files, new[] { device }, Log, null, _cts.Token);
            if (result.InstalledUdids.Count > 0)
            {
                foreach (var f in files) // установленное не храним
                {
                    // Deletion errors are swallowed, so a locked file cannot turn a successful
                    // install into an error.
                    try { File.Delete(f.FullName); }
                    catch { }
                }
                PhoneAppsHint = $"«{phone.Name}» установлено на iPhone.";
                ShowToast("Установлено: " + phone.Name, 3);
            }
            else
            {
                // When the install fails, the IPA stays on disk and is tracked like any other
                // download.
                TrackDownloads(batch.Files);
                PhoneAppsHint = $"«{phone.Name}» не установилось. Подробности в журнале.";
            }
        }
        catch (OperationCanceledException)
        {
            PhoneAppsHint = "Загрузка отменена.";
        }
        catch (Exception ex)
        {
            PhoneAppsHint = "Ошибка: " + ex.Message;
            Log("Загрузка приложения с iPhone: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns inside `try`.
            IsBusy = false;
            ProgressText = "";
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>Длина общего префикса двух строк.</summary>
    private static int CommonPrefixLength(string a, string b)
    {
        // Compares up to the shorter length. Example: "telegram" and "telegrafx" share 6
        // characters.
        int n = Math.Min(a.Length, b.Length), i = 0;
        while (i < n && a[i] == b[i]) i++;
        return i;
    }

    /// <summary>Имя файла из названия приложения: убираем запрещённые для файловых систем символы.</summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_'. A blank or whitespace result becomes "app";
        // otherwise the result is trimmed, so "A/B " yields "A_B".
        string s = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(s) ? "app" : s.Trim();
    }

    /// <summary>Скачивание IPA по bundle ID.</summary>
    [RelayCommand]
    private async Task DownloadIpaAsync(PhoneAppRow? row)
    {
        if (row is null) { PhoneAppsHint = "Выберите приложение в списке."; return; }
        if (IsBusy) { PhoneAppsHint = "Дождитесь окончания текущей операции."; return; }
        if (!IsLoggedIn) { PhoneAppsHint = "Для скачивания нужен вход в аккаунт Apple (кнопка «Войти»)."; return; }
        // The pattern match binds `downloader` for the bundle-ID path, while the history path
        // below still calls `_ipatool` directly.
        if (_ipatool is not BundleIdDownloader downloader) { PhoneAppsHint = "Скачивание по bundle ID недоступно в этой сборке."; return; }

        // The quota is checked before `IsBusy` is set, so a refusal leaves no busy state to reset.
        var license = _license.CheckQuota(1);
        if (!license.Allowed) { IsPhoneAppsOpen = false; OpenLicense(license.Reason); return; }

        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            // 1) берём официальные данные из App Store по bundle ID
            LexiconEntry? store = null;
            try
            {
                // A lookup failure is only logged; `store` stays null and the fallbacks below run.
                var found = await StoreSearch.LookupAsync(new[] { row.BundleId }, _cts.Token);
                found.TryGetValue(row.BundleId, out store);
            }
            catch (Exception ex)
            {
                Log("Проверка App Store: " + ex.Message);
            }

            // 2) если App Store не сработал — ищем в истории покупок Apple ID
            CatalogApp? historyMatch = null;
            // The purchase-history fallback runs only when the store lookup found nothing.
            if (store is null && IsLoggedIn)
            {
                try
                {
                    var history = await GetHistoryAsync();
                    if (history is not null)
                    {
                        string phoneNorm = StoreSearch.Normalize(row.Name);
                        // Fuzzy match on normalized names. A candidate needs at least 4 characters
                        // and a prefix of at least 5 shared with the phone name; the longest
                        // prefix wins and ties go by name. Example: "weatherplus" against
                        // "weatherpro" shares 8 and qualifies, while "weave" shares 3 and is
                        // skipped.
                        historyMatch = history
                            .Select(app => (app, norm: StoreSearch.Normalize(app.Name)))
                            .Where(x => x.norm.Length >= 4 && CommonPrefixLength(x.norm, phoneNorm) >= 5)
                            .OrderByDescending(x => CommonPrefixLength(x.norm, phoneNorm))
                            .ThenBy(x => x.app.Name)
                            .Select(x => x.app)
                            .FirstOrDefault();
                    }
                }
                catch (Exception ex)
                {
                    Log("История покупок: " + ex.Message);
                }

                if (historyMatch is not null)
                {
                    // The history match is used only after explicit confirmation. Declining
                    // returns, and `finally` still resets the busy state.
                    if (!await AskAsync("Похожее приложение в истории",
                        $"Bundle {row.BundleId} в App Store не найден.\n\n" +
                        $"В истории покупок есть «{historyMatch.Name}» (ID {historyMatch.Id}, куплено {historyMatch.PurchaseDate}).\n\n" +
                        "Возможно, это то же приложение под другим названием. Скачать его IPA?"))
                    {
                        PhoneAppsHint = "Скачивание отменено.";
                        return;
                    }
                    Log($"Bundle {row.BundleId}: в истории найдено {historyMatch.Name} (ID {historyMatch.Id})");
                }
            }

            // 3) если ничего не подошло — предлагаем кандидата по названию
            if (store is null && historyMatch is null)
            {
                // A name search is the last resort. Only a candidate whose normalized name equals
                // the phone name's is offered.
                var cands = await StoreSearch.SearchAsync(row.Name, "ru", 5, _cts.Token);
                var exact = cands.FirstOrDefault(x => StoreSearch.Normalize(x.Name) == StoreSearch.Normalize(row.Name));
                if (exact is not null)
                {
                    if (!await AskAsync("Приложение не найдено по bundle ID",
                        $"Bundle {row.BundleId} в App Store нет.\n\nНайдено приложение с тем же названием: «{exact.Name}» ({exact.BundleId}).\n\nСкачать его IPA?"))
                    {
                        PhoneAppsHint = "Скачивание отменено.";
                        return;
                    }
                    // A confirmed name match replaces `store`, so the download below uses its
                    // bundle ID instead of the row's.
                    store = exact;
                    Log($"Bundle {row.BundleId} не найден; по названию «{row.Name}» выбрано {exact.Name} ({exact.BundleId})");
                }
            }

            // Neither the store, the history nor the name search produced an app.
            if (store is null && historyMatch is null)
            {
                PhoneAppsHint = $"«{row.Name}» (bundle {row.BundleId}) нет в App Store: приложение удалено из магазина, доступно в другом регионе или установлено не из App Store. Официально скачать IPA для него нельзя — только бэкап с устройства (iMazing/3uTools).";
                Log("App Store: " + row.BundleId + " не найден");
                return;
            }

            // The history match takes priority. At least one of the two values is non-null at this
            // point.
            string appName = historyMatch?.Name ?? store!.Name;
            // History files are named "name_history_Id.ipa". Store files are named from the name
            // and bundle, with dots turned into underscores, falling back to the row's bundle when
            // the store's is blank. Example: "Notes Pro" with bundle "com.example.notes" gives
            // "Notes Pro_com_example_notes.ipa".
            string path = historyMatch is not null
                ? Path.Combine(_paths.AppsDir,
                    SafeFileName(historyMatch.Name) + "_history_" + historyMatch.Id + ".ipa")
                : Path.Combine(_paths.AppsDir,
                    SafeFileName(store!.Name) + "_" +
                    ((!string.IsNullOrWhiteSpace(store.BundleId)) ? store.BundleId : row.BundleId).Replace('.', '_') + ".ipa");
            PhoneAppsHint = "Скачиваем IPA: " + appName + "…";
            ProgressText = "Скачивание: " + appName;
            Log(historyMatch is not null
                ? $"Скачивание IPA из истории: {historyMatch.Name} (ID {historyMatch.Id}) → {path}"
                : "Скачивание IPA по bundle ID: " + store!.BundleId + " → " + path);
            // A history match downloads by catalog Id through `_ipatool`; otherwise the bundle-ID
            // downloader fetches by `BundleId`.
            var result = historyMatch is not null
                ? await _ipatool.DownloadAppAsync(historyMatch.Id, path, Log, _cts.Token)
                : await downloader.DownloadBundleAsync(store!.BundleId, path, Log, _cts.Token);
            if (result.Ok)
            {
                TrackDownloads(new[] { path });
                PhoneAppsHint = "IPA скачан: " + Path.GetFileName(path) + ". Файл лежит в папке Apps, его можно установить через «На устройство».";
                ShowToast("IPA скачан: " + row.Name, 3);
            }
            else
            {
                // The raw error is humanized, trimmed and cut to 250 characters to keep the hint
                // short.
                string reason = IpaToolParser.Humanize(result.Error).Trim();
                if (reason.Length > 250) reason = reason[..250];
                PhoneAppsHint = "Не удалось скачать «" + row.Name + "»: " + reason;
                Log("Скачивание IPA: " + reason);
            }
        }
        catch (OperationCanceledException)
        {
            PhoneAppsHint = "Скачивание отменено.";
        }
        catch (Exception ex)
        {
            PhoneAppsHint = "Ошибка скачивания: " + ex.Message;
            Log("Скачивание IPA: " + ex.Message);
        }
        finally
        {
            // Always clears the busy state, the progress text and the shared token, whichever
            // branch ended the download.
            IsBusy = false;
            ProgressText = "";
            _cts?.Dispose();
            _cts = null;
        }
    }
}
