/*
 * Drives three flows for the main screen. The first downloads the checked apps, trying for each
 * one its App Store ID, then a bundle lookup, then a purchase-history name match, then an exact
 * name search. The second restores offloaded iPhone apps by matching them against purchase
 * history, then downloading and installing them one at a time. The rest is service status, the
 * download-tool update offer, phone polling and the simple-mode action, which chains download,
 * install window and install. Long flows check the license quota first, share _cts, IsBusy and
 * ProgressText, and reset all three in finally.
 */
using System.Text;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyApp.Core.Catalog;
using AppSupport;

namespace MyApp.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each row ends as one entry in done (with a file) or in failed, and the summary dialog lists
    /// both. Rows that need a confirmation dialog wait for it before the loop moves on.
    /// </summary>
    private async Task DownloadPhoneSelectedAsync(IEnumerable<AppItem>? source = null)
    {
        // Список приложений для проверки. Если ничего не задано, берётся текущая галочка.
        var selected = source?.ToList() ?? _all.Where(a => a.IsSelected).ToList();
        // These early returns happen before the quota check, so an empty selection, a missing
        // login or a missing bundle downloader consumes nothing.
        if (selected.Count == 0) { Log("Выберите приложения в списке."); return; }
        if (!IsLoggedIn)
        {
            Log("Сначала войдите в аккаунт Apple (кнопка «Войти»).");
            OpenLogin();
            return;
        }
        if (_ipatool is not BundleIdDownloader downloader)
        {
            Log("Скачивание по bundle ID недоступно в этой сборке.");
            return;
        }
        // Quota is requested once for the whole batch, for example 3 checked rows ask for 3, even
        // if some of them later fail.
        var licenseInfo = _license.CheckQuota(selected.Count);
        if (!licenseInfo.Allowed)
        {
            Log(licenseInfo.Reason!);
            OpenLicense(licenseInfo.Reason!);
            return;
        }

        // _cts is a shared field, so the finally block disposes it and sets it back to null for
        // the next flow.
        _cts = new CancellationTokenSource();
        IsBusy = true;
        var done = new List<string>();
        var failed = new List<string>();
        var files = new List<string>();
        try
        {
            // Purchase history is loaded lazily, at most once per run, and reused by later rows. A
            // null result stays null, so the next row that needs it tries again.
            List<CatalogApp>? history = null;
            for (int i = 0; i < selected.Count; i++)
            {
                var row = selected[i];
                var name = row.Name;
                var bundle = row.Id;
                ProgressText = $"[{i + 1}/{selected.Count}] {name}";

                // Показанные в UI приложения сначала качаются по тому App Store ID, с каким они показаны.
                if (!string.IsNullOrWhiteSpace(row.AppStoreId))
                {
                    try
                    {
                        // The file name is SafeFileName(name), an underscore and the App Store ID,
                        // inside AppsDir.
                        var idPath = Path.Combine(_paths.AppsDir, SafeFileName(name) + "_" + row.AppStoreId + ".ipa");
                        var idDl = await downloader.DownloadAppAsync(row.AppStoreId, idPath, msg => Log(msg), _cts.Token);
                        // Success skips every later step for this row. A failure or exception only
                        // logs and falls through to the bundle lookup.
                        if (idDl.Ok) { done.Add(name); files.Add(idPath); continue; }
                        Log($"Скачивание по App Store ID: {IpaToolParser.CleanOutput(idDl.Error).Trim()}");
                    }
                    catch (Exception ex) { Log($"Скачивание по App Store ID: {ex.Message}"); }
                }

                LexiconEntry? store = null;
                try
                {
                    // A lookup failure is logged and leaves store null, which sends the row on to
                    // the history and search fallbacks.
                    var found = await StoreSearch.LookupAsync([bundle], _cts.Token);
                    found.TryGetValue(bundle, out store);
                }
                catch (Exception ex) { Log($"Проверка App Store: {ex.Message}"); }

                CatalogApp? historyMatch = null;
                if (store is null && IsLoggedIn)
                {
                    history ??= await GetHistoryAsync();
                    if (history is not null)
                    {
                        // App Store может не отдавать bundle ID, которого уже нет в продаже.
                        // Ищем это приложение в истории покупок по названию и предлагаем его IPA.
                        var phoneNorm = StoreSearch.Normalize(name);
                        // Candidates need a normalized name of at least 4 characters and a
                        // CommonPrefixLength of at least 5 against the row's normalized name. The
                        // highest value wins, with ties broken by name order.
                        historyMatch = history.Select(app => (app, key: StoreSearch.Normalize(app.Name)))
                            .Where(x => x.key.Length >= 4 && CommonPrefixLength(x.key, phoneNorm) >= 5)
                            .OrderByDescending(x => CommonPrefixLength(x.key, phoneNorm))
                            .ThenBy(x => x.app.Name)
                            .Select(x => x.app)
                            .FirstOrDefault();
                        // Declining records the row as cancelled and skips it, without trying the
                        // name search below.
                        if (historyMatch is not null &&
                            !(await AskAsync("Похожее приложение в истории",
                                $"Bundle {bundle} в App Store не найден.\n\nВ истории покупок есть «{historyMatch.Name}» (ID {historyMatch.Id}).\n\nСкачать его IPA?")))
                        {
                            failed.Add(name + ": отменено");
                            continue;
                        }
                    }
                }

                if (store is null && historyMatch is null)
                {
                    // This search is not wrapped in its own try, so an exception here ends the
                    // whole loop in the outer catch, and no summary is shown.
                    var results = await StoreSearch.SearchAsync(name, "ru", 5, _cts.Token);
                    // Only a result whose normalized name equals the row's normalized name is
                    // offered, and it is offered only after the user agrees.
                    var exact = results.FirstOrDefault(x => StoreSearch.Normalize(x.Name) == StoreSearch.Normalize(name));
                    if (exact is not null)
                    {
                        if (await AskAsync("Приложение не найдено по bundle ID",
                                $"Bundle {bundle} в App Store нет.\n\nНайдено «{exact.Name}» ({exact.BundleId}).\n\nСкачать его IPA?"))
                        {
                            store = exact;
                        }
                        else
                        {
                            failed.Add(name + ": отменено");
                            continue;
                        }
                    }
                }

                // No store entry and no history match means the row failed as not in the App
                // Store.
                if (store is null && historyMatch is null)
                {
                    failed.Add(name + ": нет в App Store");
                    continue;
                }
                // History downloads are named name_history_ID.ipa. Store downloads use the store
                // name plus the bundle with dots replaced, so com.example.app becomes
                // com_example_app, and the row's bundle is used when the store gave none.
                var path = historyMatch is not null
                    ? Path.Combine(_paths.AppsDir, SafeFileName(name) + "_history_" + historyMatch.Id + ".ipa")
                    : Path.Combine(_paths.AppsDir, SafeFileName(store!.Name) + "_" +
                        (string.IsNullOrWhiteSpace(store.BundleId) ? bundle : store.BundleId).Replace('.', '_') + ".ipa");
                IpaTransferResult dl;
                if (historyMatch is not null)
                    dl = await downloader.DownloadAppAsync(historyMatch.Id, path, msg => Log(msg), _cts.Token);
                else
                    dl = await downloader.DownloadBundleAsync(store!.BundleId, path, msg => Log(msg), _cts.Token);
                // The summary records the history or store name, which can differ from the row's
                // own name.
                if (dl.Ok) { done.Add(historyMatch?.Name ?? store!.Name); files.Add(path); }
                else
                {
                    // Only the first line of the cleaned error text is kept, so each failure stays
                    // one line in the summary.
                    var err = IpaToolParser.CleanOutput(dl.Error).Trim().Split('\n').FirstOrDefault() ?? "";
                    failed.Add($"{name}: {err}");
                }
            }

            // Reached only when the loop completes. Cancellation or an exception skips tracking
            // and the dialog.
            TrackDownloads(files);
            DoneTitle = $"Скачано: {done.Count}" + (failed.Count > 0 ? $", ошибок: {failed.Count}" : "");
            var sb = new StringBuilder();
            foreach (var f in files) sb.AppendLine("  • " + Path.GetFileName(f));
            foreach (var f in failed) sb.AppendLine("  • " + f);
            DoneText = sb.ToString().TrimEnd();
            // The dialog's install button is enabled only if at least one file was downloaded.
            DoneCanInstall = files.Count > 0;
            IsDoneOpen = true;
        }
        catch (OperationCanceledException) { Log("Скачивание отменено."); }
        catch (Exception ex) { Log($"Скачивание с iPhone: {ex.Message}"); }
        finally
        {
            // This runs on every exit path, including cancellation, so the busy state and progress
            // text never stay stuck.
            IsBusy = false;
            ProgressText = "";
            _cts?.Dispose();
            _cts = null;
            UpdateLicenseUi();
        }
    }

    [RelayCommand]
    private async Task ClosePhoneAppsAsync()
    {
        // Closing the phone apps window reopens the install window with an empty list of new
        // files.
        IsPhoneAppsOpen = false;
        await OpenInstallCoreAsync([]);
    }

    [RelayCommand]
    private async Task OpenRestoreAsync()
    {
        // The panel opens and its old rows and missing text are cleared before the preconditions
        // are checked, so a failed check still shows an empty panel with a hint.
        var device = SelectedDevice();
        IsInstallOpen = false;
        IsPhoneAppsOpen = false;
        IsRestoreOpen = true;
        RestoreRows.Clear();
        RestoreMissing = "";
        if (device is null)
        {
            RestoreHint = "Подключите iPhone и отметьте его в окне «На устройство», затем откройте это окно снова.";
            return;
        }
        if (PhoneAppsReader is null)
        {
            RestoreHint = "Чтение приложений с iPhone недоступно в этой версии.";
            return;
        }
        if (!IsLoggedIn)
        {
            RestoreHint = "Для поиска в истории покупок нужен вход в аккаунт Apple (кнопка «Войти»).";
            return;
        }
        // RestoreRunAsync installs to this captured device, not to whatever is selected later.
        _restoreDevice = device;
        IsRestoreLoading = true;
        try
        {
            RestoreHint = "Читаем список приложений с iPhone…";
            IReadOnlyList<AppEntry> phoneApps;
            try
            {
                phoneApps = await PhoneAppsReader.ListAppsAsync(device.Udid, false);
            }
            catch (Exception ex)
            {
                RestoreHint = ex.Message;
                Log($"Приложения iPhone: {ex.Message}");
                return;
            }
            // Only offloaded apps are matched; installed ones are counted in the log only.
            var offloaded = phoneApps.Where(p => p.IsOffloaded).ToList();
            Log($"На iPhone приложений: {phoneApps.Count}, из них сгружено: {offloaded.Count}");
            if (offloaded.Count == 0)
            {
                RestoreHint = $"На iPhone {phoneApps.Count} приложений, сгруженных (с облачком) среди них нет.";
                return;
            }

            RestoreHint = "Загружаем историю покупок аккаунта…";
            var history = await GetHistoryAsync();
            if (history is null)
            {
                RestoreHint = "Не удалось получить историю покупок. Подробности в журнале.";
                return;
            }

            RestoreHint = "Ищем сгруженные приложения в истории покупок…";
            var ids = new Dictionary<string, string>();
            // If the lookup fails, ids stays an empty dictionary and matching still runs with it.
            try { ids = await TrackIdLookup.Invoke(offloaded.Select(p => p.BundleId), CancellationToken.None); }
            catch (Exception ex) { Log($"Поиск в App Store: {ex.Message}"); }
            var matches = AppMatcher.MatchBundles(offloaded, history, ids);
            // seen removes duplicates by app Id across all matches, so an app matched by two
            // bundles appears once, under the first bundle's name and icon.
            var seen = new HashSet<string>();
            foreach (var match in matches)
                foreach (var app in match.GetApps())
                    if (seen.Add(app.Id))
                    {
                        object? icon = null;
                        var iconBytes = match.GetBundle().Icon;
                        // An icon image is created only for non-empty bytes; otherwise the row has
                        // a null icon.
                        if (iconBytes is { Length: > 0 })
                            icon = _platform.CreateImage(iconBytes);
                        var restoreRow = new RestoreRow(match.GetBundle().Name, app, match.GetIsUnique(), icon);
                        // Each row's property changes are routed to RestoreRowChanged.
                        restoreRow.PropertyChanged += RestoreRowChanged;
                        RestoreRows.Add(restoreRow);
                    }
            // A bundle counts as missing when its match returned no apps at all.
            var missing = matches.Where(m => m.GetApps().Count == 0).Select(m => m.GetBundle().Name).ToList();
            RestoreMissing = missing.Count == 0 ? ""
                : "Не нашлись в истории покупок: " + string.Join(", ", missing) + ".";
            RestoreHint = RestoreRows.Count > 0
                ? $"Сгружено на iPhone: {offloaded.Count}, найдено в истории: {matches.Count(m => m.GetApps().Count > 0)}. " +
                    "Показаны только приложения с тем же названием. " +
                    "Отметьте нужные (если названий несколько, выберите правильное) и нажмите «Скачать и установить»."
                : "Ни одно сгруженное приложение не найдено в истории покупок этого аккаунта.";
            // The advice is appended only when something is missing, after the list of names.
            if (missing.Count > 0)
                RestoreMissing += " Скорее всего, они куплены с другого Apple ID (на iPhone бывают приложения с разных аккаунтов): войдите в тот аккаунт. " +
                    "Либо в вашей истории они называются иначе, тогда найдите их вручную в списке «История покупок».";
        }
        finally
        {
            IsRestoreLoading = false;
            // Re-evaluates CanRestoreRun now that loading has ended and the rows have changed.
            RestoreRunCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Both the download flow and the restore window get history through here; null means it could
    /// not be loaded.
    /// </summary>
    private Task<List<CatalogApp>?> GetHistoryAsync() => LoadHistoryAsync(true, false);

    [RelayCommand]
    private async Task CloseRestoreAsync()
    {
        IsRestoreOpen = false;
        await OpenInstallCoreAsync([]);
    }

    [RelayCommand(CanExecute = nameof(CanRestoreRun))]
    private async Task RestoreRunAsync()
    {
        // Only the checked rows are restored, and nothing happens without a device captured by
        // OpenRestoreAsync.
        var apps = RestoreRows.Where(r => r.IsSelected).Select(r => r.App).ToList();
        var device = _restoreDevice;
        if (apps.Count == 0 || device is null) return;
        // Quota is checked for all checked apps up front; a refusal closes the restore panel and
        // opens the license window.
        var licenseInfo = _license.CheckQuota(apps.Count);
        if (!licenseInfo.Allowed)
        {
            IsRestoreOpen = false;
            Log(licenseInfo.Reason!);
            OpenLicense(licenseInfo.Reason!);
            return;
        }
        IsRestoreOpen = false;
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            var done = new List<string>();
            var failed = new List<string>();
            var cancelled = false;
            // Each app is downloaded and installed before the next begins, so an IPA can be
            // deleted as soon as its own install succeeds.
            for (var i = 0; i < apps.Count && !cancelled; i++)
            {
                var app = apps[i];
                var total = apps.Count;
                var dl = await _downloads.DownloadAsync([app], Log, (_, _, name) => _ui.Post(_ => ProgressText = $"[{i + 1}/{total}] Скачивание: {name}", null), _cts.Token);

                // A license demand ends the loop without setting cancelled, so the summary of the
                // apps done so far is still shown.
                if (dl.LicenseRequired is not null) { OpenLicense(dl.LicenseRequired); break; }
                if (dl.Cancelled) { cancelled = true; break; }
                failed.AddRange(dl.Failed.Select(f => $"{f.Name}: {f.Error}"));

                // The IPA list is re-read and narrowed to the paths this download reported,
                // compared without regard to case.
                var files = _install.ListIpaFiles(null).Where(f => dl.Files.Any(x => string.Equals(x, f.FullName, StringComparison.OrdinalIgnoreCase))).ToList();
                // No file means the download failed for this app, which was already added to
                // failed, so the loop moves on.
                if (files.Count == 0) continue;

                // A refusal here stops the run, but the downloaded files are still tracked.
                var accepted = _license.CheckNewLines(files.Select(f => f.Name));
                if (!accepted.Allowed)
                {
                    Log(accepted.Reason!);
                    OpenLicense(accepted.Reason!);
                    TrackDownloads(dl.Files);
                    break;
                }

                _ui.Post(_ => ProgressText = $"[{i + 1}/{total}] Установка на iPhone: {app.Name}", null);
                var res = await _install.InstallAsync(files, [device], Log, null, _cts.Token);
                done.AddRange(res.Succeeded);
                failed.AddRange(res.Failed);
                // Cancellation during install tracks the files and stops; cancelled also
                // suppresses the summary below.
                if (res.Cancelled) { cancelled = true; TrackDownloads(dl.Files); break; }
                // The IPA is deleted only when every install succeeded and at least one did;
                // otherwise the files are kept and tracked.
                if (res.Failed.Count == 0 && res.Succeeded.Count > 0)
                {
                    foreach (var f in files)
                    {
                        try
                        {
                            File.Delete(f.FullName);
                            Log("Файл удалён из Apps (приложение уже на iPhone): " + f.Name);
                        }
                        catch (Exception ex)
                        {
                            Log("Не удалось удалить файл " + f.Name + ": " + ex.Message);
                        }
                    }
                    ShowToast($"Установлено: {app.Name} ({i + 1}/{total})", 3);
                }
                else
                    TrackDownloads(dl.Files);
            }
            Log(cancelled ? "Операция отменена." : "Готово.");
            // The summary appears only when the run was not cancelled and produced at least one
            // result.
            if (!cancelled && (done.Count > 0 || failed.Count > 0))
                ShowInstallDone(done, failed);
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

    /// <summary>The summary of an install run: what was installed on the iPhone and what failed.</summary>
    private void ShowInstallDone(List<string> done, List<string> failed)
    {
        // A blank line separates the failures from the successes only when both sections are
        // present.
        var sb = new StringBuilder();
        if (done.Count > 0)
        {
            sb.AppendLine("Установлено на iPhone:");
            foreach (var n in done) sb.AppendLine("  " + n);
        }
        if (failed.Count > 0)
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine("Не удалось:");
            foreach (var n in failed) sb.AppendLine("  " + n);
        }
        // Three titles: all succeeded, for example "Установлено: 2"; none succeeded; or mixed with
        // both counts.
        DoneTitle = failed.Count == 0 ? $"Установлено: {done.Count}"
            : done.Count == 0 ? "Не удалось установить"
            : $"Установлено: {done.Count}, не удалось: {failed.Count}";
        DoneText = sb.ToString().TrimEnd();
        // Install is disabled because these files were already installed or failed to install.
        DoneCanInstall = false;
        IsDoneOpen = true;
    }

    /// <summary>Подключается к сервису: экран подписывается на уведомления трекера.</summary>
    private void AttachService(ServiceHooks? service)
    {
        _service = service;
        _sendFailureStats = _settings.SendFailureStats;
        // Tracker notifications are posted through _ui before UpdateNotice runs, so the notice
        // properties change on the UI context.
        if (service is not null)
            service.Tracker.Subscribe(() => _ui.Post(_ =>
            {
                UpdateNotice();
            }, null));
    }

    private void UpdateNotice()
    {
        // A server notice takes priority over the soft hint; with neither, the notice is cleared
        // and hidden.
        if (_serverNotice.Length > 0)
        {
            NoticeText = _serverNotice;
            IsNoticeVisible = true;
        }
        else if (_service?.Tracker.IsSoft == true)
        {
            NoticeText = SoftHint;
            IsNoticeVisible = true;
        }
        else
        {
            NoticeText = "";
            IsNoticeVisible = false;
        }
    }

    private async Task CheckServiceAsync()
    {
        // Without an attached service nothing is checked; a null status leaves the current notice
        // unchanged.
        if (_service is null) return;
        try
        {
            var status = await _service.Client.GetAsync(_service.Platform);
            if (status is null) return;
            // A policy without a banner clears any earlier server notice.
            _serverNotice = status.GetPolicy().HasBanner ? status.GetPolicy().Text : "";
            UpdateNotice();
            // The update offer is shown only when the status names a tool and the updater says it
            // needs updating.
            if (status.Tool is { } tool && _service.Updater.NeedsUpdate(tool))
            {
                await OfferToolUpdateAsync(tool);
            }
        }
        catch (Exception ex) { Log("Проверка состояния сервиса: " + ex.Message); }
    }

    private async Task OfferToolUpdateAsync(PackageInfo tool)
    {
        // The offer is skipped while another operation is busy.
        if (_service is null || IsBusy) return;
        // «Позже» не спрашивает об этой версии заново; о сломанной утилите спрашиваем всегда.
        if (!tool.Broken && _settings.SkippedToolVersion == tool.Id) return;
        // A broken tool gets a warning text; otherwise the version's notes are added when there
        // are any.
        var text = tool.Broken
            ? $"Вышла новая версия утилиты загрузки ({tool.Version}). Текущая, скорее всего, перестала работать из-за изменений на стороне Apple.\n\nОбновить сейчас? Файл проверяется по контрольной сумме и подписи, при ошибке останется прежняя версия."
            : $"Доступна новая версия утилиты загрузки приложений ({tool.Version}).{(tool.Notes.Length > 0 ? "\n\n" + tool.Notes : "")}\n\nОбновить сейчас? Файл проверяется по контрольной сумме и подписи, при ошибке останется прежняя версия.";
        if (!await AskAsync("Обновление утилиты загрузки", text))
        {
            // Declining records this tool Id, which the skip check above then uses to stop asking
            // about it.
            _settings.SkippedToolVersion = tool.Id;
            _settings.ToolLogUploaded = _paths.ToolLogUploaded;
            return;
        }
        _cts = new CancellationTokenSource();
        IsBusy = true;
        ProgressText = "Обновление утилиты загрузки…";
        try
        {
            var progress = new Progress<(long done, long total)>(p =>
            {
                IsProgressIndeterminate = false;
                // Progress is a percentage of bytes, and sizes are shown in whole MiB by integer
                // division. For example, 52428800 of 104857600 gives 50 and "50 из 100 МБ".
                ProgressValue = p.total > 0 ? p.done * 100.0 / p.total : 0;
                ProgressDetail = $"{p.done / 1048576} из {p.total / 1048576} МБ";
            });
            var outcome = await _service.Updater.DownloadAsync(tool, progress, _cts.Token);
            Log(outcome.Detail);
            ShowToast(outcome.Ok ? "Утилита загрузки обновлена" : "Не удалось обновить утилиту: " + outcome.Detail, 6);
            // After a successful update the tracker is cleared and the notice is recomputed.
            if (outcome.Ok) { _service.Tracker.Clear(); UpdateNotice(); }
        }
        catch (Exception ex) { Log("Обновление утилиты: " + ex.Message); }
        finally
        {
            IsBusy = false;
            ProgressText = "";
            _cts?.Dispose();
            _cts = null;
        }
    }
    /// <summary>
    /// A plain auto-property that raises no change notification.
    /// </summary>
    public bool SimpleMode { get; set; }
    public string SimpleSelectedText => SelectedCount > 0 ? $"Выбрано приложений: {SelectedCount}" : "";
    /// <summary>
    /// Computed from other properties, so callers must call NotifySimpleEmpty when those properties
    /// change.
    /// </summary>
    public bool SimpleEmpty => IsLoggedIn && !IsBusy && Shown.Count == 0;
    public void NotifySimpleEmpty() => OnPropertyChanged(nameof(SimpleEmpty));

    /// <summary>
    /// Reports the inverse of PhoneConnected.
    /// </summary>
    public bool PhoneDisconnected => !PhoneConnected;

    public void StartPhonePoll()
    {
        // Repeat calls are ignored once the timer exists. Ticks every 3 seconds, plus one
        // immediate poll.
        if (_phoneTimer is not null) return;
        _phoneTimer = _platform.CreateTimer(TimeSpan.FromSeconds(3));
        _phoneTimer.Tick += () => PhonePollAsync();
        _phoneTimer.Start();
        _ = PhonePollAsync();
    }

    private async Task PhonePollAsync()
    {
        // The tick handler does not await, so _phoneBusy keeps polls from overlapping. Polling
        // also pauses during other long operations.
        if (_phoneBusy || IsBusy || IsInstallLoading || IsDriverInstalling) return;
        _phoneBusy = true;
        try
        {
            RefreshDriverState();
            // Any failure here, including in RefreshDriverState, lands in the catch and marks the
            // phone disconnected. Icons are pulled without waiting for them.
            var list = await _deviceService.GetDevicesAsync();
            PhoneConnected = list.Count > 0;
            if (PhoneConnected) _ = PullPhoneIconsAsync();
        }
        catch { PhoneConnected = false; }
        finally { _phoneBusy = false; }
    }

    [RelayCommand]
    private async Task PhoneLampAsync()
    {
        SimpleHint = "";
        // This poll can return early while something is busy, in which case PhoneConnected keeps
        // its previous value.
        await PhonePollAsync();
        if (PhoneConnected) return;
        // The driver is offered only while the phone is still not seen.
        if (await AskAsync("Айфон не виден",
            "Компьютер не видит айфон. Установить драйвер Apple Mobile Device Support?\n\nЕсли драйвер уже стоит, подключи айфон проводом, разблокируй его и нажми «Доверять»."))
            await InstallDriverDirectAsync();
    }

    [RelayCommand]
    private async Task ReloadListAsync()
    {
        // Reloading is ignored while busy or logged out.
        if (IsBusy || !IsLoggedIn) return;
        await LoadSourceAsync();
    }

    [RelayCommand]
    private async Task SimpleGoAsync()
    {
        // Действие «Обновить»: подтянуть недостающие приложения и сразу поставить выбранные.
        if (IsBusy) return;
        SimpleHint = "";
        if (!IsLoggedIn) { OpenLogin(); return; }
        // At least one app must be checked before devices are looked up.
        if (!_all.Any(a => a.IsSelected))
        {
            SimpleHint = "Клацни по нужному приложению в списке, поставь галочку.";
            return;
        }
        var devices = new List<DeviceEntry>();
        // A device lookup failure is logged and treated as no devices.
        try { devices = await _deviceService.GetDevicesAsync(); }
        catch (Exception ex) { Log("Поиск устройств: " + ex.Message); }
        if (devices.Count == 0)
        {
            // Driver state is refreshed first so the hint can say whether the driver is missing or
            // the phone is simply not trusted.
            RefreshDriverState();
            SimpleHint = DriverMissing
                ? "Компьютер не видит айфон: не хватает драйвера Apple Mobile Device Support. Нажми «Поставить драйвер» ниже."
                : "Не вижу айфон. Подключи его проводом, разблокируй и нажми на нём «Доверять».";
            return;
        }
        // Reset before the download so files from an earlier run cannot trigger an install; the
        // check below reads the list as DownloadCommand leaves it.
        _lastNewFiles = [];
        await DownloadCommand.ExecuteAsync(null);
        if (_lastNewFiles.Count == 0)
        {
            // The retry hint is skipped when a done or license dialog is already open and explains
            // the outcome.
            if (!IsDoneOpen && !IsLicenseOpen) SimpleHint = "Не получилось скачать. Попробуй ещё раз.";
            return;
        }
        await OpenInstallCoreAsync(_lastNewFiles);
        // Only the first device row is left selected, so the install goes to exactly one device.
        foreach (var d in DeviceRows) d.IsSelected = false;
        if (DeviceRows.Count > 0) DeviceRows[0].IsSelected = true;
        await InstallRunCommand.ExecuteAsync(null);
    }
}
