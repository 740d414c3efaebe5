/*
 * Loads the build ids of the selected app into Versions and then fills in each row's readable
 * version name, one call at a time, newest first. VersionsDownloadAsync turns the ticked rows into
 * catalog entries for the download service. _versionsCts is shared by opening, downloading and
 * CloseVersions, so any of them stops a name lookup that is still running. _versionsApp carries
 * the app chosen when the dialog opened through to the download step.
 */
using CommunityToolkit.Mvvm.Input;
using MyApp.Core.Catalog;

namespace MyApp.App.ViewModels;

/// <summary>The versions window: pick older versions of one app and download them.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Replaced on every open after the old one is cancelled, so each open has a fresh token.
    /// </summary>
    private CancellationTokenSource? _versionsCts;

    [RelayCommand(CanExecute = nameof(CanOpenVersions))]
    private async Task OpenVersionsAsync()
    {
        var item = _all.FirstOrDefault(a => a.IsSelected);
        if (item is null) return;
        if (!IsLoggedIn) { Log("Сначала войдите в аккаунт Apple (кнопка «Войти»)."); OpenLogin(); return; }
        _versionsCts?.Cancel();
        // The local cts keeps this run tied to its own token after a later open replaces the
        // field, so an older loop sees its own cancellation and stops.
        var cts = _versionsCts = new CancellationTokenSource();
        _versionsApp = item.App;
        Versions.Clear();
        VersionsTitle = "Версии: " + item.Name;
        VersionsHint = "Отметьте нужные версии и нажмите «Скачать выбранные версии». Номера версий подгружаются по одному, начиная с новых.";
        IsVersionsOpen = true;
        try
        {
            var ids = await _ipatool.ListVersionsAsync(item.Id, cts.Token);
            // Ids that do not parse as numbers sort as 0 and fall to the end. For example, ids 7,
            // x and 12 are ordered 12, 7, x.
            var rows = ids.OrderByDescending(id => long.TryParse(id, out var n) ? n : 0).Select(id => new VersionRow(id)).ToList();
            // All rows are added before any name is fetched, so the list shows the ids at once and
            // each name replaces its id as its lookup finishes.
            foreach (var row in rows) Versions.Add(row);
            if (rows.Count == 0) VersionsHint = "Список версий пуст.";
            foreach (var row in rows)
            {
                // Checked before each call, so closing the dialog stops further lookups, and rows
                // not yet reached keep showing their id.
                if (cts.IsCancellationRequested || !IsVersionsOpen) break;
                row.Version = await _ipatool.GetVersionNameAsync(item.Id, row.Id, cts.Token) ?? row.Id;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            VersionsHint = "Не удалось получить версии: " + ex.Message;
            Log("Версии: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task VersionsDownloadAsync()
    {
        var rows = Versions.Where(r => r.IsSelected).ToList();
        if (rows.Count == 0 || _versionsApp is null) { VersionsHint = "Отметьте хотя бы одну версию."; return; }
        if (!IsLoggedIn) { Log("Сначала войдите в аккаунт Apple (кнопка «Войти»)."); OpenLogin(); return; }
        CheckResult check = _license.CheckQuota(rows.Count);
        if (!check.Allowed) { Log(check.Reason); OpenLicense(check.Reason); return; }
        // The dialog is closed and its lookup cancelled before the download starts; the download
        // uses _cts, which the finally block disposes and clears.
        _versionsCts?.Cancel();
        IsVersionsOpen = false;
        _cts = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            var entries = rows.Select(r => new CatalogEntry(_versionsApp, r.Id, r.Version)).ToList();
            DownloadResult res = await _downloads.DownloadAsync(entries, Log,
                (i, n, name) => _ui.Post(_ => ProgressText = $"[{i}/{n}] {name}", null), _cts.Token);
            TrackDownloads(res.Files);
            Log(res.Cancelled ? "Операция отменена." : "Готово.");
            if (!res.Cancelled) ShowDone(res);
            // Runs even after a cancelled batch, so a license prompt is not lost when the user
            // stops early.
            if (res.LicenseRequired is not null) OpenLicense(res.LicenseRequired);
        }
        catch (Exception e) { Log("Ошибка: " + e.Message); }
        finally { IsBusy = false; ProgressText = ""; _cts.Dispose(); _cts = null; UpdateLicenseUi(); }
    }

    [RelayCommand]
    private void CloseVersions()
    {
        _versionsCts?.Cancel();
        IsVersionsOpen = false;
    }
}
