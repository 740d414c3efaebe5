/*
 * Integration tests that drive IpaTool against an ipatool script. Each test gets its own copy of
 * the script in a fresh temp folder, next to a state.json that holds one account with four
 * purchases and 2021 as a failing year. The constructor walks up from the test output folder to
 * the folder holding MyApp.sln and copies stubs/ipatool from there. It then builds IpaTool with a
 * staging folder inside the temp folder; Dispose deletes the whole folder. The state starts signed
 * out, so tests that need an account sign in first.
 */
using System.Collections.Concurrent;
using App.Search;
using MyApp.Core.IpaTool;
using Updater;
using Xunit;

namespace MyApp.Tests;

/// <summary>IpaTool against the ipatool stand-in; each test has its own copy of it and its own state file.</summary>
public sealed class IpaToolTests : IDisposable
{
    private const string Email = "me@example.com";
    private const string State = """
        { "signedIn": null, "failingYears": [2021],
          "accounts": [{ "email": "me@example.com", "password": "secret", "code": "123456", "purchases": [
            { "id": "101", "bundleId": "com.example.atlas", "name": "Atlas", "date": "2023-01-10", "versions": [{ "id": "7", "name": "3.0" }] },
            { "id": "100", "bundleId": "com.example.notes", "name": "Notes", "date": "2023-05-14", "versions": [{ "id": "1", "name": "1.0" }, { "id": "2", "name": "2.0" }] },
            { "id": "200", "bundleId": "com.example.game", "name": "Game", "date": "2021-02-01", "versions": [{ "id": "5", "name": "1.0" }] },
            { "id": "300", "bundleId": "com.example.old", "name": "Old", "date": "2020-07-09", "versions": [{ "id": "9", "name": "0.9" }] } ] }] }
        """;
    private readonly string _dir = Directory.CreateTempSubdirectory("ipatool-").FullName;
    private readonly IpaTool _tool;

    public IpaToolTests()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MyApp.sln"))) root = Path.GetDirectoryName(root)!;
        string stub = Path.Combine(_dir, "ipatool");
        File.Copy(Path.Combine(root, "stubs", "ipatool"), stub);
        File.WriteAllText(Path.Combine(_dir, "state.json"), State);
        // The staging path is where DownloadVersionAsync leaves its file, which the last download
        // test reads back.
        _tool = new IpaTool(new ProcessRunner(), () => stub, Path.Combine(_dir, "staging"), "passphrase");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The defaults match the account's password and code in State, so a bare SignInAsync()
    /// succeeds.
    /// </summary>
    private Task<LoginResult> SignInAsync(string password = "secret", string code = "123456") => _tool.LoginAsync(Email, password, code);

    [Fact]
    public async Task SignIn_RefusesWrongPassword_AsksForCode_ThenAcceptsIt()
    {
        var wrong = await SignInAsync("nope", "");
        // A wrong password fails outright without asking for a code; FriendlyLoginError then turns
        // the raw output into the user-facing message.
        Assert.False(wrong.IsSuccess || wrong.NeedsCode);
        Assert.Equal("Неверный Apple ID или пароль.", IpaToolParser.FriendlyLoginError(wrong.Output));
        Assert.True((await SignInAsync(code: "")).NeedsCode);
        Assert.StartsWith("Неверный код", IpaToolParser.FriendlyLoginError((await SignInAsync(code: "000000")).Output));
        Assert.True((await SignInAsync()).IsSuccess);
    }

    [Fact]
    public async Task Account_FollowsSignInAndRevoke()
    {
        Assert.False((await _tool.GetAccountAsync()).IsLoggedIn);
        await SignInAsync();
        Assert.Equal(new AccountInfo(true, Email), await _tool.GetAccountAsync());
        await _tool.LogoutAsync();
        Assert.Equal(new AccountInfo(false, null), await _tool.GetAccountAsync());
    }

    [Fact]
    public async Task History_OfYearRange_PutsFailingYearInMissingYears()
    {
        await SignInAsync();
        var years = new List<int>();
        // Years run from 2023 down to 2020. 2021 fails in the script, so it lands in MissingYears,
        // and CompleteFrom(2020) gives 2022, the oldest year above the gap. Game, bought in 2021,
        // is therefore absent. SortApps puts newer dates first: Notes (2023-05-14), Atlas
        // (2023-01-10), Old (2020-07-09).
        var result = await HistoryFetcher.GetPurchaseHistoryAsync(_tool, (i, n, year) => years.Add(year), default, 2023, 2020);
        Assert.True(result.Success);
        Assert.Equal([2023, 2022, 2021, 2020], years);
        Assert.Equal([2021], result.MissingYears);
        Assert.Equal(2022, result.CompleteFrom(2020));
        Assert.Equal(["Notes", "Atlas", "Old"], HistoryFetcher.SortApps(result.Apps).Select(a => a.Name));
    }

    [Fact]
    public async Task Download_ById_WritesIpa_AndVersionDownloadFillsStaging()
    {
        await SignInAsync();
        string path = Path.Combine(_dir, "notes.ipa");
        var lines = new ConcurrentBag<string>();
        // No version is given, so the newest one is fetched: app 100 has versions 1.0 and 2.0, and
        // the file read back reports 2.0. A ConcurrentBag collects the lines, so adding from
        // whatever thread reports output needs no lock.
        var result = await _tool.DownloadAppAsync("100", path, lines.Add, default);
        Assert.True(result.Ok, result.Error);
        Assert.Equal(new PackageFileInfo("com.example.notes", "2.0", "Notes"), PackageFileNaming.TryRead(path));
        Assert.Contains(lines, l => ProgressParser.TryParseProgress(l, out double p, out _) && p == 100);
        // An unknown app id fails, and a null line callback is accepted.
        Assert.False((await _tool.DownloadAppAsync("999", path, null, default)).Ok);
        Assert.True((await _tool.DownloadVersionAsync("100", "1", _ => { }, default)).IsSuccess());
        // Single throws unless the version download left exactly one file in staging, and that
        // file must carry the requested 1.0.
        Assert.Equal("1.0", PackageFileNaming.TryRead(Directory.GetFiles(Path.Combine(_dir, "staging")).Single())?.Version);
    }
}
