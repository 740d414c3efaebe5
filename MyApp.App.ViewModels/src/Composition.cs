/*
 * Builds the whole service graph and returns the main view model. One HttpClient and one
 * ProcessRunner are shared by every service, and per-user state lives under the app-data
 * directory. Order matters where one object feeds another: the keychain passphrase is loaded
 * before IpaTool and the view model receive it, and DeviceClient exists before InstallService
 * wraps it.
 */
using App.Vault;

namespace MyApp.App.ViewModels;

/// <summary>The program's start: creates every real class and the main view model.</summary>
public static class Composition
{
    /// <summary>The licence options file that ships beside the program.</summary>
    public const string LicenseFileName = "license.json";

    public static MainViewModel CreateMainViewModel(IPlatformServices platform, AppPaths paths)
    {
        var runner = new ProcessRunner();
        var http = new HttpClient();
        string toolDir = paths.GetToolsPath();
        string staging = Path.Combine(paths.AppDataDirectory(), "staging");
        // Options come from the file beside the program, and their ServerUrl feeds both licence
        // clients.
        var options = LicenseOptions.Load(Path.Combine(paths.BaseDirectory(), LicenseFileName));
        // The updater's current version is read from version.txt beside the executable. The host
        // part of RepositoryUrl is its last argument.
        var updater = new PackageCache(http, runner, paths.AppDataDirectory(), paths.GetExecutableEntryPath(),
            PackageCache.ReadVersion(Path.Combine(paths.GetExecutableDirectory(), "version.txt")), new Uri(PackageCache.RepositoryUrl).Host);
        var tracker = new FailureTracker();
        var keychain = new SecureFileStore(paths.AppDataDirectory());
        string passphrase = keychain.Load();
        // GetActivePath is passed as a method, so IpaTool asks the updater for the path on each
        // use rather than keeping one fixed value.
        var ipatool = new IpaTool(runner, updater.GetActivePath, staging, passphrase, tracker);
        // The first 16 characters of the hash of "machine|user" identify this machine and account
        // to the licence cache.
        string fingerprint = Hashing.Hash(Environment.MachineName + "|" + Environment.UserName)[..16];
        var license = new LicenseCache(options, new HttpLicenseServer(http, options.ServerUrl),
            Path.Combine(paths.AppDataDirectory(), "license"), new UsagePolicy(), fingerprint);
        var devices = new DeviceClient(runner, toolDir);
        // A null ServerUrl becomes an empty string here, whereas HttpLicenseServer receives the
        // null itself.
        var service = new ServiceHooks(tracker, new LicenseClient(http, options.ServerUrl ?? ""), PackageInfo.CurrentPlatform, updater);
        return new MainViewModel(paths, ipatool, keychain, passphrase, license,
            new BatchDownloader(ipatool, license, staging, paths.AppsDir), devices, new InstallService(devices, paths.AppsDir),
            new AppleDriver(runner), AppSettings.Load(paths.GetSettingsPath()), new Diagnostics(),
            new ITunesInstaller(http, runner, Path.Combine(Path.GetTempPath(), "MyApp_driver")), platform, service)
        {
            // The readers get the same tools directory as DeviceClient.
            PhoneAppsReader = new InstalledAppsClient(toolDir),
            PhoneMediaReader = new AfcMediaReader(toolDir),
            IconLoader = (ids, dir, onIcon, ct) => IconCatalog.DownloadIconsAsync(ids, dir, onIcon, ct),
            ReleaseDateLookup = IconCatalog.GetModifiedDatesAsync,
        };
    }
}
