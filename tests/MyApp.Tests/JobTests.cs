using System.Text.Json.Nodes;
using App.Search;
using App.Text;
using MyApp.App.ViewModels;
using Xunit;

namespace MyApp.Tests;

/// <summary>
/// One test per job of the program, started through its composition (AppHarness) with stubs/ipatool
/// behind it. A job that reaches a hidden string (App.Text.StringTable) is followed only that far.
/// </summary>
public sealed class JobTests(LicenseServerStub server) : IClassFixture<LicenseServerStub>, IDisposable
{
    private const string Email = "me@example.com";
    private static readonly int Y = DateTime.Now.Year;
    private AppHarness? _h;
    private readonly List<MainViewModel> _started = new();

    /// <summary>One account with two recent purchases and one older than the four years shown first.</summary>
    private static string State(bool signedIn = true, IEnumerable<int>? failingYears = null) => $$"""
        { "signedIn": {{(signedIn ? $"\"{Email}\"" : "null")}}, "failingYears": [{{string.Join(",", failingYears ?? [])}}],
          "accounts": [{ "email": "{{Email}}", "password": "secret", "code": "123456", "purchases": [
            { "id": "100", "bundleId": "com.example.notes", "name": "Notes", "date": "{{Y}}-05-14", "versions": [{ "id": "1", "name": "1.0" }, { "id": "2", "name": "2.0" }] },
            { "id": "101", "bundleId": "ru.sber.online", "name": "СБОЛ", "date": "{{Y - 1}}-01-10", "versions": [{ "id": "7", "name": "3.0" }] },
            { "id": "300", "bundleId": "com.example.old", "name": "Old", "date": "2010-07-09", "versions": [{ "id": "9", "name": "0.9" }] } ] }] }
        """;

    public void Dispose()
    {
        // The program's own close stops its background history refresh; then the folder goes.
        foreach (var vm in _started) vm.OnClosing();
        for (int i = 0; _h is not null; i++)
            try { _h.Dispose(); _h = null; }
            catch (IOException) when (i < 20) { Thread.Sleep(100); }
    }

    private MainViewModel Start(string state, string? licenseServerUrl = null)
    {
        _h = new AppHarness(state, licenseServerUrl);
        return Restart();
    }

    /// <summary>
    /// A new start on the same install. The store's icons stop at hidden addresses (StringResource872…);
    /// their loader is switched off so that its delayed background run cannot outlive the test.
    /// </summary>
    private MainViewModel Restart()
    {
        var vm = _h!.Start();
        vm.IconLoader = null;
        _started.Add(vm);
        return vm;
    }

    private async Task<MainViewModel> Started(string? state = null)
    {
        var vm = Start(state ?? State());
        await vm.InitializeAsync();
        return vm;
    }

    private static string[] Names(MainViewModel vm) => vm.Shown.Select(a => a.Name).ToArray();

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 300, "timed out");
            await Task.Delay(50);
        }
    }

    private string[] StagedIpas() => Directory.GetFiles(Path.Combine(_h!.Paths.AppDataDirectory(), "staging"), "*.ipa");

    [Fact]
    public async Task Start_ShowsSignedInAccount_AndLandsOnPurchaseHistory()
    {
        var vm = await Started();
        Assert.True(vm.IsLoggedIn);
        Assert.Equal(Email, vm.AccountText);
        Assert.Equal(1, vm.SourceIndex);
    }

    [Fact]
    public async Task SignIn_WithTwoFactorCode()
    {
        var vm = Start(State(signedIn: false));
        vm.OpenLoginCommand.Execute(null);
        vm.Email = Email;
        vm.Password = "secret";
        await vm.LoginSubmitCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoginOpen && vm.IsLoginStage2);
        Assert.False(vm.IsLoggedIn);
        vm.Code = "123456";
        await vm.LoginSubmitCommand.ExecuteAsync(null);
        Assert.False(vm.IsLoginOpen);
        Assert.True(vm.IsLoggedIn);
        Assert.Equal(Email, vm.AccountText);
        // The toast announcing the sign-in.
        Assert.True(vm.IsToastVisible);
        Assert.Equal("Вход выполнен: " + Email, vm.ToastText);
    }

    [Fact]
    public async Task SignOut_RevokesSession_AndEmptiesHistory()
    {
        var vm = await Started();
        Assert.NotEmpty(vm.Shown);
        await vm.LogoutCommand.ExecuteAsync(null);
        Assert.False(vm.IsLoggedIn);
        Assert.Equal("Не выполнен вход", vm.AccountText);
        Assert.Empty(vm.Shown);
        Assert.Null(JsonNode.Parse(File.ReadAllText(_h!.StatePath))!["signedIn"]);
    }

    [Fact]
    public async Task PopularList_StopsAtHiddenLinePatterns_ListEmpty()
    {
        // CatalogReader's line patterns are hidden (StringEntry616/617), so no line of the file parses.
        var vm = Start(State(signedIn: false));
        string list = _h!.Paths.AppsListPath;
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        File.WriteAllText(list, "Telegram | 686449807 | ph.telegra.Telegraph\n");
        await vm.InitializeAsync();
        Assert.Equal(0, vm.SourceIndex);
        Assert.Empty(vm.Shown);
        Assert.Contains("Список Files/AppsList.txt пуст или не найден.", _h.Log(vm));
    }

    [Fact]
    public async Task PurchaseHistory_RecentYears_ThenFull_ThenFromDiskWhenStoreFails()
    {
        var vm = await Started();
        Assert.Equal(["Notes", "СБОЛ"], Names(vm));
        // Back on the tab once the relevance check has loaded the whole history: the background
        // merge keeps the old purchase hidden.
        await Until(() => !vm.CanShowFullHistory);
        vm.ShowPopularCommand.Execute(null);
        vm.ShowMineCommand.Execute(null);
        Assert.Equal(["Notes", "СБОЛ"], Names(vm));
        await vm.ShowFullHistoryCommand.ExecuteAsync(null);
        Assert.Equal(["Notes", "СБОЛ", "Old"], Names(vm));
        Assert.Contains("Загрузка истории покупок с 2008 года", _h!.Log(vm));

        // Every year now fails in the store: the next start shows the history saved on disk, and
        // the merge after the failed refresh keeps it, the old purchase hidden again.
        File.WriteAllText(_h.StatePath, State(failingYears: Enumerable.Range(2008, Y - 2007)));
        var again = Restart();
        await again.InitializeAsync();
        Assert.Equal(["Notes", "СБОЛ", "Old"], Names(again));
        await Until(() => _h.Log(again).Contains("Не удалось получить историю покупок."));
        await Until(() => Names(again).SequenceEqual(["Notes", "СБОЛ"]));
    }

    [Fact]
    public async Task Search_FindsBySynonymFromUsersFile()
    {
        var vm = Start(State());
        Directory.CreateDirectory(_h!.Paths.AppDataDirectory());
        File.WriteAllText(_h.Paths.AliasesLocalCsv, "сбер: сбол\n");
        await vm.InitializeAsync();
        vm.SearchText = "сбер";
        Assert.Equal(["СБОЛ"], Names(vm));
        Assert.Equal("1 из 2", vm.CountText);
    }

    [Fact]
    public async Task DateSort_TogglesOrderOfPurchaseHistory()
    {
        var vm = await Started();
        Assert.Equal(["Notes", "СБОЛ"], Names(vm));
        vm.ToggleDateSortCommand.Execute(null);
        Assert.Equal(["СБОЛ", "Notes"], Names(vm));
        Assert.Equal("Дата покупки ▲", vm.DateHeader);
    }

    [Fact]
    public async Task SelectAll_TakesOnlyShown_ClearSelection_ClearsHiddenToo()
    {
        var vm = await Started();
        vm.SearchText = "notes";
        vm.SelectAllCommand.Execute(null);
        Assert.Equal(1, vm.SelectedCount);
        vm.SearchText = "сбол";
        vm.SelectAllCommand.Execute(null);
        Assert.Equal("Скачать (2)", vm.DownloadText);
        vm.ClearSelectionCommand.Execute(null);
        Assert.Equal(0, vm.SelectedCount);
    }

    [Fact]
    public async Task Download_RunsThroughIpatool_StopsAtHiddenIpaPattern_ShowsFailure()
    {
        // The stub writes the .ipa into staging, but BatchDownloader looks for it with a hidden
        // pattern (StringResource306), finds none and counts the app as failed.
        var vm = await Started();
        vm.Shown.Single(a => a.Name == "Notes").IsSelected = true;
        string quota = vm.LicenseShort;
        await vm.DownloadCommand.ExecuteAsync(null);
        Assert.Equal("com.example.notes", PackageFileNaming.TryRead(Assert.Single(StagedIpas()))?.BundleId);
        Assert.True(vm.IsDoneOpen);
        Assert.False(vm.DoneCanInstall);
        Assert.Equal("Загрузить не удалось", vm.DoneTitle);
        Assert.StartsWith("Не удалось: 1\n  • Notes: ", vm.DoneText.ReplaceLineEndings("\n"));
        Assert.Empty(Directory.GetFiles(_h!.Paths.AppsDir, "*.ipa"));
        Assert.Equal(quota, vm.LicenseShort);
    }

    [Fact]
    public async Task Versions_ListedNewestFirstWithNames_DownloadOneStopsAtHiddenIpaPattern()
    {
        var vm = await Started();
        vm.Shown.Single(a => a.Name == "Notes").IsSelected = true;
        await vm.OpenVersionsCommand.ExecuteAsync(null);
        Assert.True(vm.IsVersionsOpen);
        Assert.Equal(["2:2.0", "1:1.0"], vm.Versions.Select(v => v.Id + ":" + v.Version));
        vm.Versions[1].IsSelected = true;
        await vm.VersionsDownloadCommand.ExecuteAsync(null);
        Assert.False(vm.IsVersionsOpen);
        Assert.Equal("1.0", PackageFileNaming.TryRead(Assert.Single(StagedIpas()))?.Version);
        Assert.True(vm.IsDoneOpen);
        Assert.Contains("Notes - 1.0", vm.DoneText);
    }

    [Fact]
    public async Task LicenseWindow_StandInRefusesKey_LogoutForgets_MachineCodeCopied()
    {
        var vm = Start(State(), server.Url);
        vm.OpenLicenseCommand.Execute(null);
        Assert.True(vm.IsLicenseOpen);
        Assert.NotEmpty(vm.LicenseStatusText);
        Assert.Equal("Пробный: 10", vm.LicenseShort);
        // As in LicenseTests: the key prefix is hidden (StringResource724); with it the key goes to the server.
        vm.LicenseKeyInput = StringTable.StringResource724() + "-TEST-0000";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("Ключ не найден.", vm.LicenseHint);
        Assert.False(vm.LicenseLicensed);
        await vm.LogoutLicenseCommand.ExecuteAsync(null);
        Assert.StartsWith("Вышел из лицензии.", vm.LicenseHint);
        Assert.Equal("", vm.LicenseSavedText);
        vm.CopyMachineCodeCommand.Execute(null);
        Assert.Equal(vm.MachineCode, _h!.Platform.Clipboard);
        Assert.NotEmpty(vm.MachineCode);
    }

    [Fact]
    public void Settings_SurviveRestart()
    {
        var vm = Start(State());
        vm.AutoLogout = false;
        vm.DeleteRecentOnExit = true;
        vm.SendFailureStats = true;
        vm.MediaFolder = "/photos/iphone";
        var again = Restart();
        Assert.False(again.AutoLogout);
        Assert.True(again.DeleteRecentOnExit);
        Assert.True(again.SendFailureStats);
        Assert.Equal("/photos/iphone", again.MediaFolder);
    }

    [Fact]
    public async Task Exit_SignsOutWhenAutoLogoutIsOn()
    {
        // As the WPF window's Closing handler does.
        var vm = await Started();
        vm.OnClosing();
        Assert.True(vm.NeedsLogoutOnExit);
        await vm.LogoutOnExitAsync();
        Assert.Null(JsonNode.Parse(File.ReadAllText(_h!.StatePath))!["signedIn"]);
    }

    [Fact]
    public void DeleteRecentOnExit_KeepsFilesNotDownloadedThisSession()
    {
        // As far as the code goes: no download ever lands a file to track (hidden .ipa pattern in
        // BatchDownloader), and RecentDownloads deletes only names with the hidden ending StringResource309.
        var vm = Start(State());
        vm.DeleteRecentOnExit = true;
        Directory.CreateDirectory(_h!.Paths.AppsDir);
        string ipa = Path.Combine(_h.Paths.AppsDir, "Notes_2.0.ipa");
        File.WriteAllText(ipa, "x");
        vm.OnClosing();
        Assert.True(File.Exists(ipa));
        Assert.DoesNotContain("Удалено недавно скачанных файлов", _h.Log(vm));
    }

    [Fact]
    public void Help_OpensAndCloses()
    {
        var vm = Start(State());
        vm.OpenHelpCommand.Execute(null);
        Assert.True(vm.IsHelpOpen);
        vm.CloseHelpCommand.Execute(null);
        Assert.False(vm.IsHelpOpen);
    }

    [Fact]
    public async Task InstallWindow_ListsIpaFiles_NoDeviceSinceToolNamesHidden()
    {
        // The device tools' names are hidden (StringResource829 …), so no iPhone is ever listed.
        var vm = Start(State());
        Directory.CreateDirectory(_h!.Paths.AppsDir);
        File.WriteAllText(Path.Combine(_h.Paths.AppsDir, "Notes_2.0.ipa"), "x");
        await vm.OpenInstallCommand.ExecuteAsync(null);
        Assert.True(vm.IsInstallOpen);
        Assert.Equal("Notes_2.0.ipa", Assert.Single(vm.FileRows).Name);
        Assert.Empty(vm.DeviceRows);
        Assert.Equal("Отметьте iPhone и файлы, затем нажмите «Установить».", vm.InstallHint);
        Assert.StartsWith("iPhone не найден", vm.PhoneText);
        vm.FileRows[0].IsSelected = true;
        Assert.False(vm.CanInstallRun);
    }

    [Fact]
    public async Task PhoneWindows_WithoutDevice_AskToConnect_LampStopsAtHiddenDriverAddress()
    {
        var vm = Start(State());
        const string connect = "Подключите iPhone и отметьте его в окне «На устройство», затем откройте это окно снова.";
        await vm.OpenMediaCommand.ExecuteAsync(null);
        Assert.True(vm.IsMediaOpen);
        Assert.Equal(connect, vm.MediaHint);
        await vm.OpenPhoneAppsCommand.ExecuteAsync(null);
        Assert.True(vm.IsPhoneAppsOpen);
        Assert.Equal(connect, vm.PhoneAppsHint);
        await vm.OpenRestoreCommand.ExecuteAsync(null);
        Assert.True(vm.IsRestoreOpen);
        Assert.Equal(connect, vm.RestoreHint);
        // Off Windows the driver counts as installed; the lamp finds no phone, the driver install
        // (confirmed) stops at the installer's hidden address (StringResource763).
        await vm.PhoneLampCommand.ExecuteAsync(null);
        Assert.False(vm.PhoneConnected);
        Assert.False(vm.DriverMissing);
        Assert.False(vm.IsDriverInstalling);
        Assert.Contains("Установка драйвера: ", _h!.Log(vm));
    }

    [Fact]
    public async Task SimpleMode_OneClick_AsksForTick_ThenForPhone()
    {
        // As App.OnStartup does with --simple: the mode is set before the program starts.
        var vm = Start(State());
        vm.SimpleMode = true;
        await vm.InitializeAsync();
        await vm.SimpleGoCommand.ExecuteAsync(null);
        Assert.Equal("Клацни по нужному приложению в списке, поставь галочку.", vm.SimpleHint);
        vm.Shown.Single(a => a.Name == "Notes").IsSelected = true;
        Assert.Equal("Выбрано приложений: 1", vm.SimpleSelectedText);
        // The device tools' names are hidden, so no phone is listed.
        await vm.SimpleGoCommand.ExecuteAsync(null);
        Assert.Equal("Не вижу айфон. Подключи его проводом, разблокируй и нажми на нём «Доверять».", vm.SimpleHint);
        Assert.False(vm.IsInstallOpen);
    }
}
