/*
 * Runs the account, licence and purchase-history side of the main view model. Login is a two-stage
 * form: stage 1 sends the Apple ID and password, and stage 2 resends them with a confirmation
 * code. Signing in or out clears the in-memory history cache and the relevance set, so the next
 * history load starts over for the new account. History loads are serialized through
 * `_historyInflight`; each one fetches only the missing year ranges, merges them with the disk
 * copy and saves the result. Old purchases are then filtered against first-release dates, and
 * icons are fetched in debounced batches with a fallback to a connected phone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
    // ---------------- вход в аккаунт ----------------
    [RelayCommand]
    private void OpenAppsFolder()
    {
        try
        {
            // The folder is created first so the shell always has an existing path to open, even
            // before anything has been downloaded.
            Directory.CreateDirectory(_paths.AppsDir);
            Process.Start(new ProcessStartInfo(_paths.AppsDir) { UseShellExecute = true });
        }
        catch (Exception ex) { Log("Не удалось открыть папку: " + ex.Message); }
    }

    [RelayCommand]
    private void RevealDownloaded()
    {
        try
        {
            Directory.CreateDirectory(_paths.AppsDir);
            // `_lastNewFiles` is passed along so the revealer can point at the files from the last
            // download rather than only the folder.
            FileRevealer.RevealInExplorer(_paths.AppsDir, _lastNewFiles);
        }
        catch (Exception ex) { Log("Не удалось открыть папку: " + ex.Message); }
    }

    [RelayCommand]
    private void OpenLogin()
    {
        // Reopening always restarts at stage 1 and drops any old code. The typed Apple ID is left
        // in `Email` so it is prefilled.
        ShowLoginStage(1);
        Code = "";
        IsLoginOpen = true;
    }

    [RelayCommand]
    private void CloseLogin()
    {
        IsLoginOpen = false;
        // Cancelling clears every secret field, including the password held for stage 2, so
        // nothing from this attempt outlives the panel.
        Password = "";
        Code = "";
        _pendingPassword = "";
    }

    private void ShowLoginStage(int stage)
    {
        // Any stage other than 1 is shown with the confirmation-code texts.
        IsLoginStage1 = stage == 1;
        LoginTitle = stage == 1 ? "Вход в аккаунт Apple" : "Код подтверждения";
        LoginSubmitText = stage == 1 ? "Войти" : "Подтвердить";
        LoginHint = stage == 1 ? LoginHint1 : LoginHint2;
    }

    [RelayCommand]
    private async Task LoginSubmitAsync()
    {
        // This guard keeps a second click from starting a parallel login while one is in flight.
        if (IsLoginBusy) return;

        string email, password, code = "";
        if (IsLoginStage1)
        {
            email = Email.Trim();
            password = Password;
            if (email.Length == 0 || password.Length == 0)
            {
                LoginHint = "Введите Apple ID и пароль.";
                return;
            }
        }
        else
        {
            // In stage 2 the Apple ID and password come from the values stored when Apple asked
            // for a code, not from the form fields. Only the code is read from the UI.
            email = _pendingEmail;
            password = _pendingPassword;
            code = Code.Trim();
            if (code.Length == 0)
            {
                LoginHint = "Введите код подтверждения.";
                return;
            }
        }

        // Панель входа НЕ закрывается до успеха: при ошибке можно сразу повторить,
        // а код подтверждения живёт несколько минут и сеть может на секунду «мигнуть».
        IsLoginBusy = true;
        // An empty code means this is a stage-1 attempt, so the busy hint and the log line are
        // chosen from the code length.
        LoginHint = code.Length == 0 ? "Выполняется вход, подождите…" : "Проверяем код, подождите…";
        Log(code.Length == 0 ? "Вход в аккаунт Apple..." : "Проверка кода подтверждения...");
        try
        {
            var result = await _ipatool.LoginAsync(email, password, code, Log);
            if (result.IsSuccess)
            {
                // Credentials are saved only after a successful login, never for a failed or
                // half-finished one.
                _keychain.Save(_passphrase);
                IsLoginOpen = false;
                Password = "";
                _pendingPassword = "";
                Code = "";
                // The tool's quit and the account refresh run together. `AccountText` used in the
                // messages below is read after both finish.
                await Task.WhenAll(
                    _ipatool.QuitAsync(),
                    RefreshAccountAsync());
                Log("Вход выполнен: " + AccountText);
                ShowToast("Вход выполнен: " + AccountText, 4);
                // All three resets make history and relevance be rebuilt for the new account. The
                // list is reloaded only when the purchases source is showing.
                _historyCache = null;
                _relevantOld = null;   // новый аккаунт — проверяем снова
                _showAllHistory = false;
                if (SourceIndex == 1)
                    await LoadSourceAsync();
                return;
            }

            if (result.NeedsCode)
            {
                // The credentials are kept so the stage-2 submit can resend them together with the
                // code.
                _pendingEmail = email;
                _pendingPassword = password;
                Log("Apple отправила код подтверждения на ваше устройство.");
                ShowLoginStage(2);
                return;
            }

            // A network failure while checking a code keeps the form on stage 2 with the pending
            // credentials intact, because the same code can be sent again.
            if (result.IsRetryable && code.Length > 0)
            {
                LoginHint = "Не удалось связаться с серверами Apple. Код ещё действует несколько минут: нажмите «Подтвердить» ещё раз.";
                return;
            }

            Log("Вход не выполнен.");
            // Any other failure returns to stage 1 and forgets the pending password. The hint
            // prefers a friendly parsed error and falls back to a generic one.
            ShowLoginStage(1);
            _pendingPassword = "";
            LoginHint = result.IsRetryable
                ? "Не удалось связаться с серверами Apple. Проверьте интернет, VPN или прокси и брандмауэр."
                : IpaToolParser.FriendlyLoginError(result.Output) ?? "Вход не удался: проверьте Apple ID и пароль (подробности в журнале).";
        }
        catch (Exception ex)
        {
            Log("Ошибка входа: " + ex.Message);
            LoginHint = "Ошибка входа: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so the form never stays
            // locked.
            IsLoginBusy = false;
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // Здесь «выход» = отозвать сессию Apple ID и удалить данные входа.
        if (!await AskAsync("Выход из аккаунта",
            "Выйти из аккаунта на этом устройстве?\n\n" +
            "Сессия Apple ID будет отозвана, сохранённые данные входа в программе удалены.")) return;
        // `IsBusy` is restored in `finally` even if the refresh throws. The final log and the
        // reload happen only after a normal finish.
        IsBusy = true;
        try
        {
            // Cancel first, then wait: a history load still running could otherwise store or show
            // the previous account's purchases after the reset below.
            _bgCts?.Cancel();              // остановить фоновую подгрузку истории
            await WaitHistoryAsync();      // и дождаться её (иначе она могла бы вернуть данные аккаунта)
            // A failed remote logout is only logged. Local credentials and cached history are
            // removed regardless.
            try { await _ipatool.LogoutAsync(); }
            catch (Exception ex) { Log("Выход: " + ex.Message); }
            _keychain.Delete();
            _historyCache = null;          // чужой аккаунт — историю прошлого забываем
            _relevantOld = null;
            _showAllHistory = false;
            Email = "";
            Password = "";
            _pendingPassword = "";
            Code = "";
            await RefreshAccountAsync();
        }
        finally
        {
            IsBusy = false;
        }
        Log("Выход выполнен. Данные входа на этом устройстве удалены.");
        if (SourceIndex == 1) await LoadSourceAsync();
    }

    // ---------------- выход при закрытии ----------------
    public bool NeedsLogoutOnExit => AutoLogout && IsLoggedIn;

    public void PrepareForUpdate()
    {
        // Cancels foreground and background work only. Unlike `OnClosing`, it leaves timers, media
        // and cleanup alone.
        _cts?.Cancel();
        _bgCts?.Cancel();
    }

    public void OnClosing()
    {
        // The timer is stopped and every running operation cancelled before recent files are
        // deleted, so nothing is still writing to them.
        _ipaPresenceTimer?.Stop();
        _cts?.Cancel();
        _mediaCts?.Cancel();
        _bgCts?.Cancel();
        DeleteRecentIfEnabled();
    }

    public async Task LogoutOnExitAsync()
    {
        try
        {
            // Waits at most 10 seconds for the remote logout. `WhenAny` does not rethrow the
            // logout task's exception, and the empty catch keeps exit from failing.
            await Task.WhenAny(_ipatool.LogoutAsync(), Task.Delay(TimeSpan.FromSeconds(10)));
        }
        catch { }
    }

    // ---------------- лицензия ----------------
    private void UpdateLicenseUi()
    {
        // Every licence field is derived from this one status snapshot. An unconfigured status
        // gives an empty short label and is never shown as licensed.
        var st = _license.GetStatus();
        LicenseStatusText = st.Description();
        LicenseShort = !st.IsConfigured() ? "" :
            st.HasLicense() ? "Лицензия" : $"Пробный: {st.GetRemaining()}";
        LicenseLicensed = st.IsConfigured() && st.HasLicense();
        // The stored key is shown only when a licence is active and a key is actually stored.
        LicenseSavedText = LicenseLicensed && !string.IsNullOrEmpty(_license.StoredKey) ? "Твой ключ: " + _license.StoredKey : "";
        // `LicensingEnabled` is computed elsewhere, so a change is raised here by hand for
        // bindings to re-read it.
        OnPropertyChanged(nameof(LicensingEnabled));
    }

    [RelayCommand]
    private void OpenLicense(string? reason = null)
    {
        // The status is refreshed before showing the panel so it never opens with stale text.
        UpdateLicenseUi();
        var prices = string.IsNullOrWhiteSpace(_license.ProductInfo) ? "" :
            "Тарифы: " + _license.ProductInfo + ". ";
        if (SimpleMode)
        {
            // Takes the number written before "₽ в месяц" in the product info, allowing spaces
            // inside it. If there is no match, a fixed amount is used.
            var monthly = Regex.Match(_license.ProductInfo ?? "", @"(\d[\d\s]*?)\s*₽\s*в\s*месяц");
            prices = "Тариф на месяц " + (monthly.Success ? monthly.Groups[1].Value.Trim() : "699") + " ₽ для тебя, моё солнышко. ";
        }
        // A caller-supplied reason replaces the default hint, including the prices.
        LicenseHint = string.IsNullOrWhiteSpace(reason)
            ? prices + "Вставьте полученный ключ и нажмите «Активировать»."
            : reason;
        IsLicenseOpen = true;
    }

    [RelayCommand]
    private void CloseLicense() => IsLicenseOpen = false;

    public string LicenseTitle => LicenseLicensed ? "Лицензия" : "Нужна лицензия";

    [RelayCommand]
    private async Task LogoutLicenseAsync()
    {
        if (!await AskAsync("Выйти из лицензии",
            "Программа забудет лицензию на этом компьютере. Чтобы вернуть её, придётся снова ввести ключ.\n\nКлюч записан? Выйти?"))
            return;
        // Only the local cache is cleared. The status is then re-read so the UI drops to trial or
        // unlicensed at once.
        _license.ClearCache();
        UpdateLicenseUi();
        LicenseHint = "Вышел из лицензии. Чтобы вернуться, вставь ключ и нажми «Активировать».";
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Blank or whitespace input is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            LicenseHint = "Вставьте ключ.";
            return;
        }
        IsLicenseBusy = true;
        LicenseHint = "Проверка ключа...";
        try
        {
            var result = await _license.ImportKeyAsync(LicenseKeyInput);
            // The UI is refreshed whatever the result, and the input is cleared only on success so
            // a mistyped key can be corrected.
            UpdateLicenseUi();
            if (result.IsValid())
            {
                LicenseKeyInput = "";
                LicenseHint = "Лицензия активирована.";
            }
            else
            {
                LicenseHint = result.GetMessage();
            }
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        try
        {
            // Clipboard errors are caught and reported in the hint instead of propagating out of
            // the command.
            _platform.SetClipboardText(MachineCode);
            LicenseHint = "Код устройства скопирован.";
        }
        catch { LicenseHint = "Не удалось скопировать."; }
    }

    [RelayCommand]
    private void Buy()
    {
        // Simple mode and developer mode open different payment links. A missing server or URL
        // ends up as a no-op in `OpenUrl`.
        OpenUrl(SimpleMode ? _license.Server?.PaymentUrl : _license.Server?.DeveloperPaymentUrl);
    }

    // ---------------- реферал ----------------
    public bool HasReferral => ReferralLoaded;

    [RelayCommand]
    private async Task InviteAsync()
    {
        // Without a stored key there is no referral code to fetch, so only the terms page is
        // opened.
        if (!_license.HasStoredKey())
        {
            OpenUrl(_license.Server?.ReferralTermsUrl);
            return;
        }
        IsLicenseBusy = true;
        LicenseHint = "Загрузка бонусов...";
        try
        {
            var stats = await _license.FetchLicenseDetailsAsync();
            // A null result or an empty code is treated as a failed fetch, and any earlier
            // referral state is left as it was.
            if (stats == null || string.IsNullOrEmpty(stats.Code))
            {
                LicenseHint = "Не удалось получить бонусы: проверьте интернет и повторите.";
                return;
            }
            // The link is built from the fetched code. It becomes an empty string when no server
            // is configured.
            ReferralLink = _license.Server?.ReferralLink(stats.Code) ?? "";
            ReferralStats = stats.Window + $" Друг получает {stats.Invitee} дн., вы — {stats.Inviter} дн. после его первой оплаты.";
            ReferralLoaded = true;
            LicenseHint = "Отправьте ссылку другу: бонусные дни начисляются, когда он впервые оплатит лицензию.";
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    [RelayCommand]
    private void CopyReferralLink()
    {
        try
        {
            _platform.SetClipboardText(ReferralLink);
            LicenseHint = "Ссылка скопирована.";
        }
        catch { LicenseHint = "Не удалось скопировать."; }
    }

    private void OpenUrl(string? url)
    {
        // A null or blank URL is ignored silently. A launch failure shows the URL in the hint so
        // it can be opened by hand.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { LicenseHint = "Не удалось открыть ссылку: " + url; }
    }

    public bool CanShowFullHistory
    {
        get
        {
            // The button is offered only on the purchases source, when idle, and when the cached
            // history belongs to the signed-in account and is not already complete.
            if (SourceIndex != 1 || IsBusy) return false;
            var h = _historyCache;
            if (h == null || h.Account != AccountText) return false;
            return !h.IsFull;
        }
    }

    public bool IsPopularSource => SourceIndex == 0;
    public bool IsMineSource => SourceIndex == 1;
    public bool IsPhoneSource => SourceIndex == 2;

    // ---------------- «показывать только актуальное» ----------------

    // Можно ли узнать дату ПЕРВОГО выпуска.
    // Без этого история показывается без отсечения.
    public Func<IEnumerable<string>, System.Threading.CancellationToken, Task<Dictionary<string, DateTime>>>? ReleaseDateLookup { get; set; }

    /// <summary>
    /// Accepts day.month.year with or without leading zeros. A date that does not parse gives null.
    /// </summary>
    private static int? PurchaseYear(CatalogApp a)
        => DateTime.TryParseExact(a.PurchaseDate, new[] { "d.M.yyyy", "dd.MM.yyyy" },
                                  System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var d) ? d.Year : null;

    // Покупки за последние 4 года считаются свежими без проверки; более старые
    // проверяются по дате своего первого выпуска: вышло раньше окна — скрывается.
    private static bool IsRecentPurchase(CatalogApp a)
    {
        var year = PurchaseYear(a);
        // The window is the current year and the three before it. A purchase whose date cannot be
        // parsed counts as recent and is never hidden.
        return year == null || year >= DateTime.Now.Year - 4 + 1;
    }

    private List<CatalogApp> FilterRelevant(List<CatalogApp> apps)
    {
        // Without a release-date lookup, or after the user has asked for the full list, nothing is
        // filtered.
        if (_showAllHistory || ReleaseDateLookup == null) return apps;
        // Before the relevance check finishes, `_relevantOld` is null, so every old purchase is
        // hidden until the check marks some as relevant.
        return apps.Where(a => IsRecentPurchase(a) || (_relevantOld?.Contains(a.Id) ?? false)).ToList();
    }

    private void StartRelevanceCheck()
    {
        // It starts only once per account state. A finished result, a check already running, the
        // full-history view or being signed out all skip it.
        if (ReleaseDateLookup == null || _relevanceRunning || _relevantOld != null || _showAllHistory || !IsLoggedIn) return;
        _relevanceRunning = true;
        // Fire-and-forget. The account is captured so results that arrive after a sign-in or
        // sign-out are dropped.
        _ = RelevanceCheckAsync(AccountText);
    }

    private async Task RelevanceCheckAsync(string account)
    {
        try
        {
            // The full history from 2008 is needed to find every old purchase. `quiet` keeps the
            // window usable while it loads.
            var all = await LoadHistoryAsync(full: true, quiet: true);
            if (all == null || account != AccountText) return;   // вошли/вышли — отменили
            var old = all.Where(a => !IsRecentPurchase(a)).ToList();
            // An empty set, rather than null, marks the check as done so it is not started again.
            if (old.Count == 0) { _relevantOld = new(); return; }

            var dates = await ReleaseDateLookup!(old.Select(a => a.Id), CancellationToken.None);
            // A null lookup result leaves `_relevantOld` null, so a later `StartRelevanceCheck`
            // tries again.
            if (dates == null) return;
            if (account != AccountText) return;

            var since = DateTime.Now.AddYears(-4);
            // An old purchase stays visible if its first release falls within the last four years
            // or if no release date was found for it.
            _relevantOld = old.Where(a => !dates.TryGetValue(a.Id, out var rel) || rel >= since)
                              .Select(a => a.Id).ToHashSet();
            Log($"Старые покупки, актуальные за последние 4 года: {_relevantOld.Count} из {old.Count}.");

            // показать результат отсечения, НЕ сбрасывая выбор
            if (SourceIndex == 1 && !_showAllHistory)
            {
                // `SetItems` rebuilds the list, so the selected ids are saved first and restored
                // on the matching new items.
                var keep = _all.Where(a => a.IsSelected).Select(a => a.Id).ToHashSet();
                SetItems(FilterRelevant(all));
                foreach (var a in _all) if (keep.Contains(a.Id)) a.IsSelected = true;
            }
        }
        catch (Exception ex) { Log("Проверка старых покупок: " + ex.Message); }
        finally { _relevanceRunning = false; }
    }

    [RelayCommand]
    private void ShowPopular()
    {
        SourceIndex = 0;
    }

    [RelayCommand]
    private void ShowMine()
    {
        SourceIndex = 1;
    }

    [RelayCommand]
    private void ShowPhone()
    {
        SourceIndex = 2;
    }

    [RelayCommand]
    private async Task ShowFullHistoryAsync()
    {
        // Bails out off the purchases source or while busy. A failed or cancelled load (null)
        // leaves the current list and the filter mode untouched.
        if (SourceIndex != 1 || IsBusy) return;
        var apps = await LoadHistoryAsync(full: true);
        if (apps == null) return;
        // Set before `SetItems` so that later background refreshes also stop filtering old
        // purchases.
        _showAllHistory = true;
        SetItems(apps);
    }

    private async Task RefreshHistoryInBackgroundAsync(string account)
    {
        try
        {
            // Fetches only the recent window, and the result is used only if the same account is
            // still signed in and the purchases source is still showing.
            var apps = await LoadHistoryAsync(false, quiet: true);
            if (apps != null && IsLoggedIn && AccountText == account && SourceIndex == 1)
            {
                // склеиваем с тем, что уже есть; старые покупки отсекаются, как при обычной загрузке
                SetItems(FilterRelevant(HistoryFetcher.SortApps(CatalogReader.DistinctById(apps.Concat(_all.Select(x => x.App))))));
                // After the merge, old purchases are checked against release dates if that has not
                // been done yet for this account.
                StartRelevanceCheck();
            }
        }
        catch (Exception ex)
        {
            Log("Фоновое обновление истории: " + ex.Message);
        }
    }

    // ------------- загрузка истории покупок -------------
    // quiet = фоновое обновление: без блокировки окна.
    private async Task<List<CatalogApp>?> LoadHistoryAsync(bool full, bool quiet = false)
    {
        // Две загрузки истории не идут одновременно: новая ждёт окончания предыдущей.
        while (_historyInflight is { IsCompleted: false } running)
            try { await running; } catch { }
        // The new load is recorded only after the loop sees no running task. Waiting in a loop
        // covers a load started by another caller in the meantime.
        var task = LoadHistoryCoreAsync(full, quiet);
        _historyInflight = task;
        return await task;
    }

    private async Task WaitHistoryAsync()
    {
        // Waits for any history load, including ones queued after the one first seen. Their errors
        // are swallowed here.
        while (_historyInflight is { IsCompleted: false } running)
            try { await running; } catch { }
    }

    private async Task<List<CatalogApp>?> LoadHistoryCoreAsync(bool full, bool quiet)
    {
        var currentYear = DateTime.Now.Year;
        // A full load reaches back to 2008. Otherwise it covers the current year and the three
        // before it, so for current year Y, `wantFrom` is Y−3.
        var wantFrom = full ? 2008 : currentYear - 4 + 1;
        var account = AccountText;
        // A cache from another account is ignored, as if nothing were cached.
        var have = _historyCache is { Account: var a } && a == account ? _historyCache : null;
        // С диска история читается один раз за сессию.
        var diskPath = HistoryStore.PathFor(_paths.AppDataDirectory(), account);
        // The disk copy is read only when nothing is cached for this account. It is marked not
        // fresh, so recent years are always re-fetched this session.
        if (have == null && IsLoggedIn)
        {
            var ondisk = HistoryStore.Load(diskPath);
            if (ondisk is (var fromYear, var savedApps))
                have = _historyCache = new HistoryCache(account, savedApps, fromYear, false);
        }
        // A fresh cache that reaches back far enough is returned without any network request.
        if (have is { Fresh: true } && have.FromYear <= wantFrom)
            return have.Apps;

        // Что нужно догрузить: если история уже есть на диске, не стираем её из-за сети:
        // текущий и прошлый год (новые покупки), и годы глубже уже загруженного.
        var ranges = new List<(int From, int To)>();
        if (have == null) ranges.Add((wantFrom, currentYear));
        else
        {
            // Example: a stale cache from Y−3 with a full request gives the ranges (Y−1, Y) for
            // new purchases and (2008, Y−4) for the older years not yet loaded.
            if (!have.Fresh) ranges.Add((Math.Max(2008, currentYear - 1), currentYear));
            if (have.FromYear > wantFrom) ranges.Add((wantFrom, have.FromYear - 1));
        }

        var cts = new System.Threading.CancellationTokenSource();
        // An operation that loads the history on its way (a download from the phone) keeps its
        // own token and busy state once the load ends.
        var outerCts = _cts;
        // The caller's token and busy flag are saved and restored in `finally`, so a load nested
        // inside a longer operation does not end that operation's cancel or busy state.
        bool outerBusy = IsBusy;
        if (quiet)
        {
            // A newer background load cancels the previous one. A foreground load takes `_cts`
            // instead, so the Cancel button stops it.
            _bgCts?.Cancel();
            _bgCts = cts;
            BackgroundHint = "Обновляю историю покупок…";
        }
        else
        {
            _cts = cts;
            IsBusy = true;
            ProgressText = full && have != null ? "Загрузка всей истории покупок..." : "Загрузка истории покупок...";
        }
        try
        {
            Log(have is { Fresh: false }
                    ? "История покупок найдена на диске: обновляем только последние годы..."
                    : (full
                        ? "Загрузка истории покупок с 2008 года..."
                        : "Загрузка истории покупок за последние 4 года (кнопка «Отмена» останавливает загрузку)..."));
            List<CatalogApp>? merged = have?.Apps;
            // The completeness year starts at the deeper of the requested and cached coverage, and
            // is raised if any range comes back with missing years.
            var completeFrom = Math.Min(wantFrom, have?.FromYear ?? wantFrom);
            var partial = false;
            foreach (var (from, to) in ranges)
            {
                var result = await HistoryFetcher.GetPurchaseHistoryAsync(_ipatool, (i, n, year) =>
                {
                    if (!quiet) ProgressText = $"История покупок: {year} год ({i} из {n})";
                }, cts.Token, to, from);
                // After each range the account is checked again. A sign-out or an account switch
                // mid-load discards everything.
                if (!IsLoggedIn || AccountText != account) return null;
                if (result.Cancelled) { Log("Загрузка истории покупок отменена."); return null; }
                if (!result.Success)
                {
                    // Не удалось: остаётся то, что было на диске, а не ничего.
                    Log("Не удалось получить историю покупок.");
                    if (result.Output.Length > 0) Log(result.Output);
                    // On a failed request the disk copy is returned if it already covers the
                    // requested years. Otherwise the caller gets null rather than partial data.
                    return have is { FromYear: var fy } && fy <= wantFrom ? have.Apps : null;
                }
                if (result.MissingYears.Count > 0)
                {
                    partial = true;
                    completeFrom = Math.Max(completeFrom, result.CompleteFrom(from));
                    Log("История получена не полностью. Не загружены годы: " + string.Join(", ", result.MissingYears) + ". Повторите загрузку всей истории.");
                }
                var before = merged ?? new List<CatalogApp>();
                // Each range's apps are merged ahead of what came before, then de-duplicated by id
                // and sorted.
                merged = HistoryFetcher.SortApps(CatalogReader.DistinctById(result.Apps.Concat(before)));
            }
            merged ??= new List<CatalogApp>();
            if (!IsLoggedIn || AccountText != account) return null;   // вышли, пока шла загрузка
            // A partial result is cached as not fresh, so the next request fetches again instead
            // of trusting it.
            _historyCache = new HistoryCache(account, merged, completeFrom, !partial);
            HistoryStore.Save(diskPath, _historyCache.FromYear, merged);
            Log($"История покупок загружена: {merged.Count}");
            return merged;
        }
        catch (Exception ex)
        {
            Log("История покупок: " + ex.Message);
            return null;
        }
        finally
        {
            if (quiet)
            {
                BackgroundHint = "";
                // `_bgCts` is cleared only if it still holds this load's source. A newer
                // background load that replaced it keeps its own.
                if (ReferenceEquals(_bgCts, cts)) _bgCts = null;
                cts.Dispose();
            }
            else
            {
                IsBusy = outerBusy;
                ProgressText = "";
                cts.Dispose();
                _cts = outerCts;
            }
        }
    }

    // Загрузка значков приложений.

    public Func<IReadOnlyList<string>, string, Action<string, byte[]>, System.Threading.CancellationToken, Task>?
        IconLoader { get; set; }

    private void RequestIcons()
    {
        // Icons already in memory are applied first without any loading. Only items still without
        // an icon are sent to the loader.
        foreach (var a in Shown)
            if (a.Icon == null && _iconImages.TryGetValue(a.Id, out var img))
                a.Icon = img;
        if (IconLoader == null)
            return;
        // At most `IconBatchLimit` untried ids are sent per request. Ids already tried are
        // skipped, so a failed icon is not requested again and again.
        var ids = Shown.Where(a => a.Icon == null && !_iconTried.Contains(a.Id)).Take(IconBatchLimit).Select(a => a.Id).ToList();
        if (ids.Count == 0) return;
        // Cancelling the previous batch and the 350 ms delay below act as a debounce: rapid calls
        // leave only the last batch running.
        _iconCts?.Cancel();
        var cts = _iconCts = new System.Threading.CancellationTokenSource();
        _ = LoadIconsAsync(ids, cts);
    }

    private async Task LoadIconsAsync(List<string> ids, System.Threading.CancellationTokenSource cts)
    {
        try
        {
            // Ids are marked as tried only after the delay. A batch cancelled during the delay
            // never marks them.
            await Task.Delay(350, cts.Token);
            foreach (var id in ids)
                _iconTried.Add(id);
            await IconLoader!(ids, System.IO.Path.Combine(_paths.AppDataDirectory(), "icons"), (id, bytes) =>
            {
                // Results are posted to the UI context. A batch cancelled in the meantime drops
                // late results, and the image is cached and set on every item with that id.
                _ui.Post(_ =>
                {
                    if (cts.IsCancellationRequested) return;
                    var img = _platform.CreateImage(bytes);
                    if (img == null) return;
                    _iconImages[id] = img;
                    foreach (var a in _all)
                        if (a.Id == id) a.Icon = img;
                }, null);
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled batch un-marks its ids so a later request can try them again.
            foreach (var id in ids)
                _iconTried.Remove(id);
            return;
        }
        catch (Exception ex)
        {
            Log("Значки: " + ex.Message);
        }
        // After a batch ends without cancellation, icons still missing are tried from the phone.
        if (!cts.IsCancellationRequested)
            _ = PullPhoneIconsAsync();
    }

    // Значков с Apple не дали — пробуем взять их с подключённого iPhone.
    private bool NeedsPhoneIcons => PhoneAppsReader != null && _all.Any(a => a.Icon == null && _iconTried.Contains(a.Id));

    public async Task PullPhoneIconsAsync()
    {
        // The busy flag stops overlapping phone reads. Nothing is done when no tried app is still
        // missing an icon or there is no phone reader.
        if (_phoneIconsBusy || !NeedsPhoneIcons) return;
        _phoneIconsBusy = true;
        try
        {
            var devices = await _deviceService.GetDevicesAsync();
            if (devices.Count == 0) return;
            // Only the first connected device is used.
            await ApplyPhoneIconsAsync(devices[0].Udid);
        }
        catch (Exception ex)
        {
            Log("Значки с iPhone: " + ex.Message);
        }
        finally
        {
            _phoneIconsBusy = false;
        }
    }
}
