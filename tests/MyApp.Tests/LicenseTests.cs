/*
 * Tests license activation and the free-quota rules against a local license-server script that
 * refuses every activation. IClassFixture shares one LicenseServerStub across the tests of the
 * class; it starts the script with python3 on a free loopback port and waits until the port
 * accepts connections. Each test builds its own LicenseCache in a fresh temp folder from the
 * shipped license.json, with the server URL swapped in. An empty URL makes activation fail with a
 * fixed message instead of a server reply; the quota and token tests use it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using App.Text;
using App.Vault;
using Updater;
using Xunit;

namespace MyApp.Tests;

/// <summary>Runs stubs/license-server (always refuses) on a free port for the test class.</summary>
public sealed class LicenseServerStub : IDisposable
{
    private readonly Process process;

    public LicenseServerStub()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MyApp.sln"))) root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("MyApp.sln");
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // the script can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(root, "stubs", "license-server"), port.ToString() } })!;
        Url = $"http://127.0.0.1:{port}";
        // Tries to connect every 100 ms. After 100 failed tries the exception filter no longer
        // matches and the SocketException escapes, failing the fixture, so the wait lasts about
        // ten seconds at most.
        for (int i = 0; ; i++)
        {
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public string Url { get; }

    public void Dispose() { process.Kill(); process.Dispose(); }
}

public sealed class LicenseTests(LicenseServerStub stub) : IClassFixture<LicenseServerStub>, IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("license-tests").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Builds the cache as the program does, from a copy of the shipped license.json with the given server URL.</summary>
    private LicenseCache Create(string serverUrl)
    {
        // The shipped license.json is read from the test output folder, and only serverUrl is
        // changed, so every other option is exactly what the program ships with.
        JsonNode json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license.json")))!;
        json["serverUrl"] = serverUrl;
        string file = Path.Combine(dir, "license.json");
        File.WriteAllText(file, json.ToJsonString());
        LicenseOptions options = LicenseOptions.Load(file);
        return new LicenseCache(options, new HttpLicenseServer(new HttpClient(), options.ServerUrl), Path.Combine(dir, "licence"), new UsagePolicy(), "test-device");
    }

    // The key prefix is hidden (StringTable.StringResource724); taking it from there sends the key down ImportKeyAsync's online path.
    private static readonly string Key = StringTable.StringResource724() + "-TEST-0000";

    [Fact]
    public async Task StandInRefusesActivationAndShowsTheReason()
    {
        LicenseCache license = Create(stub.Url);
        ActivationResult result = await license.ImportKeyAsync(Key);
        Assert.False(result.IsValid());
        // The message is the localized text for invalid_key, so the server's refusal reaches the
        // user. The cache keeps no license and stores no key.
        Assert.Equal(ErrorMessages.Localize("invalid_key"), result.GetMessage());
        Assert.False(license.GetStatus().HasLicense());
        Assert.Null(license.StoredKey);
    }

    [Fact]
    public async Task WithoutServerUrlActivationFailsUnsent()
    {
        LicenseCache license = Create("");
        ActivationResult result = await license.ImportKeyAsync(Key);
        Assert.False(result.IsValid());
        Assert.Equal(StringTable.StringEntry705(), result.GetMessage());
        Assert.False(license.GetStatus().HasLicense());
    }

    [Fact]
    public void FreeQuotaCountsDownThenRefuses()
    {
        LicenseCache license = Create("");
        // limit is whatever remains on a fresh cache. After one use, asking for the other limit -
        // 1 is still allowed; once those are recorded too, the next check fails with a non-empty
        // reason.
        int limit = license.GetStatus().GetRemaining();
        license.RecordUsage(1);
        Assert.Equal(limit - 1, license.GetStatus().GetRemaining());
        Assert.True(license.CheckQuota(limit - 1).Allowed);
        license.RecordUsage(limit - 1);
        CheckResult check = license.CheckQuota();
        Assert.False(check.Allowed);
        Assert.NotEmpty(check.Reason);
    }

    [Fact]
    public void FileMissingFromUsageLogIsRefused()
    {
        LicenseCache license = Create("");
        license.RecordUsage(license.GetStatus().GetRemaining());
        license.AppendLogEntry("a.ipa");
        // With the quota used up, a list made only of names already in the usage log passes, while
        // any name missing from the log causes a refusal.
        Assert.True(license.CheckNewLines(["a.ipa"]).Allowed);
        Assert.False(license.CheckNewLines(["a.ipa", "b.ipa"]).Allowed);
    }

    [Fact]
    public async Task TokenThatDoesNotVerifyLeavesProgramUnlicensed()
    {
        // Signed by a throwaway key of the test's own: the shipped public key has no private key anywhere.
        byte[] payload = Encoding.UTF8.GetBytes($$"""{"plan":"pro","expiry":"{{DateTime.Now.AddYears(1):s}}","device":"test-device"}""");
        using RSA rsa = RSA.Create(2048);
        // The token is a base64 payload, a dot, and a base64 PKCS#1 SHA-256 signature of that
        // payload. It is well formed, yet it must fail just like the plain garbage string.
        string forged = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        LicenseCache license = Create("");
        foreach (string token in new[] { forged, "garbage" })
            Assert.False((await license.ImportKeyAsync(token)).IsValid());
        Assert.False(license.GetStatus().HasLicense());
    }
}
