using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using App.Text;
using MyApp.App.ViewModels;
using MyApp.Core.Catalog;
using Xunit;

namespace MyApp.Tests;

/// <summary>
/// The view-model rules the jobs rest on, through the program as Composition builds it. Each test
/// runs on one thread of its own, as the program does on its UI thread; background work still
/// pending when the test ends is dropped with that thread.
/// </summary>
public sealed class ViewModelRulesTests
{
    private const string A = "a@example.com", B = "b@example.com";
    private static readonly int Y = DateTime.Now.Year;

    private static object Buy(string id, string name, int yearsAgo) =>
        new { id, bundleId = "com.example." + id, name, date = $"{Y - yearsAgo}-03-01", versions = new[] { new { id = "1", name = "1.0" } } };

    private static object Account(string email, string code, params object[] purchases) => new { email, password = "pw", code, purchases };

    private static string State(string? signedIn, params object[] accounts) =>
        JsonSerializer.Serialize(new { signedIn, failingYears = Array.Empty<int>(), accounts });

    private static string[] Ids(MainViewModel vm) => vm.Shown.Select(a => a.Id).ToArray();

    private static async Task Until(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(what);
            await Task.Delay(20);
        }
    }

    [Fact]
    public void Search_MatchesNameFragment_Id_Spelling_AndSynonym() => UiThread.Run(async () =>
    {
        using var h = new AppHarness(State(A, Account(A, "", Buy("100", "Super Notes", 1), Buy("200", "Ёлка Планер", 2), Buy("300", "Atlas Maps", 0))));
        Directory.CreateDirectory(h.Paths.AppDataDirectory());
        File.WriteAllText(h.Paths.AliasesLocalCsv, "карты: atlas\n");
        var vm = h.Start();
        await vm.InitializeAsync();
        Assert.Equal(3, vm.Shown.Count);

        // Transliterator's tables are hidden strings, so it gives no other-script variant here;
        // the spelling cases are the name normalisation's (case, punctuation, ё as е).
        foreach (var (query, expected) in new[] { ("NOTES", "100"), ("super-notes", "100"), ("елка", "200"), ("30", "300"), ("карты", "300") })
        {
            vm.SearchText = query;
            Assert.Equal([expected], Ids(vm));
            Assert.Equal("1 из 3", vm.CountText);
        }
        vm.SearchText = " ";
        Assert.Equal(3, vm.Shown.Count);
    });

    [Fact]
    public void CachedHistory_ShownFirst_MergedInBackground_KeepsSelection_AndDateOrder() => UiThread.Run(async () =>
    {
        using var h = new AppHarness(State(A, Account(A, "", Buy("100", "Notes", 1), Buy("300", "Atlas", 0))));
        // The account's history as an earlier session saved it: Notes, and an undated app the store no longer lists.
        HistoryStore.Save(HistoryStore.PathFor(h.Paths.AppDataDirectory(), A), Y - 3,
            [new CatalogApp("Notes", "100", $"01.03.{Y - 1}"), new CatalogApp("Kept", "900")]);
        var vm = h.Start();
        string[]? first = null;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(vm.CountText) || first is not null || vm.Shown.Count == 0) return;
            first = Ids(vm);   // the cached list, before the background refresh can answer
            vm.Shown.Single(a => a.Id == "100").IsSelected = true;
        };
        await vm.InitializeAsync();
        await Until(() => vm.Shown.Any(a => a.Id == "300"), "background refresh");

        Assert.Equal(["100", "900"], first!);
        Assert.Equal(["300", "100", "900"], Ids(vm));   // merged once each: newest first, undated last
        // The account's cache holds the merge too, not only the list on screen.
        Assert.Equal(["300", "100", "900"], HistoryStore.Load(HistoryStore.PathFor(h.Paths.AppDataDirectory(), A))!.Value.Apps.Select(a => a.Id));
        Assert.True(vm.Shown.Single(a => a.Id == "100").IsSelected);
        Assert.Equal(1, vm.SelectedCount);
        Assert.EndsWith("▼", vm.DateHeader);

        vm.ToggleDateSortCommand.Execute(null);
        Assert.Equal(["100", "300", "900"], Ids(vm));   // oldest first, undated still last
        Assert.EndsWith("▲", vm.DateHeader);
    });

    [Fact]
    public void SecondAccount_SigningIn_SeesOnlyItsOwnHistory() => UiThread.Run(async () =>
    {
        using var h = new AppHarness(State(A, Account(A, "", Buy("100", "Alpha", 0)), Account(B, "", Buy("500", "Bravo", 0))));
        var vm = h.Start();
        await vm.InitializeAsync();
        Assert.Equal(["100"], Ids(vm));
        // Let the first account's background check of its whole history finish first.
        await Until(() => !vm.CanShowFullHistory, "full history of the first account");

        vm.OpenLoginCommand.Execute(null);
        vm.Email = B;
        vm.Password = "pw";
        await vm.LoginSubmitCommand.ExecuteAsync(null);

        Assert.Equal(B, vm.AccountText);
        Assert.Equal(["500"], Ids(vm));
    });

    [Fact]
    public void Login_Stages_AndTheirHints() => UiThread.Run(async () =>
    {
        using var h = new AppHarness(State(null, Account(A, "123456")));
        var vm = h.Start();
        await vm.InitializeAsync();
        vm.OpenLoginCommand.Execute(null);

        async Task Submit(string email, string password, string code, string hint, bool stage1)
        {
            (vm.Email, vm.Password, vm.Code) = (email, password, code);
            await vm.LoginSubmitCommand.ExecuteAsync(null);
            Assert.Equal(hint, vm.LoginHint);
            Assert.Equal(stage1, vm.IsLoginStage1);
            Assert.True(vm.IsLoginOpen);
        }

        await Submit("", "", "", "Введите Apple ID и пароль.", true);
        await Submit(A, "wrong", "", "Неверный Apple ID или пароль.", true);
        await Submit(A, "pw", "", "Apple отправила код на ваше устройство. Введите его и нажмите «Подтвердить».", false);
        Assert.Equal("Подтвердить", vm.LoginButtonText);
        await Submit(A, "pw", " ", "Введите код подтверждения.", false);
        await Submit(A, "pw", "000000", "Неверный код подтверждения: запросите новый и введите его.", true);
        Assert.False(vm.IsLoggedIn);

        await Submit(A, "pw", "", "Apple отправила код на ваше устройство. Введите его и нажмите «Подтвердить».", false);
        vm.Code = "123456";
        await vm.LoginSubmitCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        Assert.False(vm.IsLoginOpen);
        Assert.Equal(A, vm.AccountText);
    });

    [Fact]
    public void Download_BeyondFreeQuota_OpensLicenceWindow_AndDownloadsNothing() => UiThread.Run(async () =>
    {
        using var h = new AppHarness(State(A, Account(A, "", Buy("100", "Notes", 0), Buy("300", "Atlas", 1))), freeLimit: 1);
        var vm = h.Start();
        await vm.InitializeAsync();
        vm.SelectAllCommand.Execute(null);
        Assert.Equal(2, vm.SelectedCount);

        await vm.DownloadCommand.ExecuteAsync(null);

        Assert.True(vm.IsLicenseOpen);
        // One free download left, two asked for: the reason names both counts.
        Assert.StartsWith($"{StringTable.QuotaRemainingPrefix()}1{StringTable.QuotaRequestedInfix()}2", vm.LicenseHint);
        Assert.Contains(vm.LicenseHint, h.Log(vm));
        Assert.False(vm.IsDoneOpen);
        Assert.Equal("Пробный: 1", vm.LicenseShort);
        Assert.False(Directory.Exists(h.Paths.AppsDir) && Directory.EnumerateFileSystemEntries(h.Paths.AppsDir).Any());
        Assert.False(Directory.Exists(Path.Combine(h.Paths.AppDataDirectory(), "staging")));
    });

    [Fact]
    public void Settings_WrittenOnToggle_ReadBackOnStart()
    {
        using var h = new AppHarness(State(null));
        var vm = h.Start();
        Assert.True(vm.AutoLogout);
        Assert.False(File.Exists(h.Paths.GetSettingsPath()));

        vm.AutoLogout = false;
        var again = h.Start();
        Assert.False(again.AutoLogout);

        again.DeleteRecentOnExit = true;
        var third = h.Start();
        Assert.True(third.DeleteRecentOnExit);
        Assert.False(third.AutoLogout);
    }

    /// <summary>A thread with a single-threaded synchronization context, as the program's UI thread.</summary>
    private sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { queue.Add((d, state)); } catch (InvalidOperationException) { }   // the test is over
        }

        public static void Run(Func<Task> body)
        {
            var context = new UiThread();
            Task? task = null;
            Exception? posted = null;   // thrown by posted work, e.g. an async void handler
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(context);
                task = body();
                // Runs posted work until the test's own work is done; what is posted after that is dropped.
                while (!task.IsCompleted)
                    if (context.queue.TryTake(out var work, 20))
                        try { work.Item1(work.Item2); } catch (Exception e) { posted ??= e; }
                context.queue.CompleteAdding();
            });
            thread.Start();
            thread.Join();
            task!.GetAwaiter().GetResult();
            if (posted is not null) throw posted;
        }
    }
}
