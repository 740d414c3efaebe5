using System.Text.Json.Nodes;
using MyApp.App.ViewModels;
using MyApp.Core.Services;
using Updater;

namespace MyApp.Tests;

/// <summary>
/// The program as its start joins it, in a temporary install: stubs/ipatool where the program looks
/// for ipatool (with its state beside it), and the shipped licence options with the server URL
/// pointed at the given stand-in (or none).
/// </summary>
public sealed class AppHarness : IDisposable
{
    public static readonly string Root = FindRoot();
    private readonly string _dir = Directory.CreateTempSubdirectory("myapp-").FullName;
    public AppPaths Paths { get; }
    public TestPlatform Platform { get; } = new();
    public string StatePath { get; }

    public AppHarness(string state, string? licenseServerUrl = null, int? freeLimit = null)
    {
        Paths = new AppPaths(Path.Combine(_dir, "base"), Path.Combine(_dir, "data"), Path.Combine(_dir, "Apps"));
        string tool = Paths.GetExecutableEntryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        File.Copy(Path.Combine(Root, "stubs", "ipatool"), tool);
        StatePath = Path.Combine(Path.GetDirectoryName(tool)!, "state.json");
        File.WriteAllText(StatePath, state);
        var options = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "MyApp.App.ViewModels", Composition.LicenseFileName)))!;
        options["serverUrl"] = licenseServerUrl ?? "";
        if (freeLimit is int limit) options["freeLimit"] = limit;
        File.WriteAllText(Path.Combine(Paths.BaseDirectory(), Composition.LicenseFileName), options.ToJsonString());
    }

    /// <summary>Starts the program: the view model posts its UI work inline, and every confirmation is answered yes.</summary>
    public MainViewModel Start()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try
        {
            var vm = Composition.CreateMainViewModel(Platform, Paths);
            vm.Confirm = (_, _) => true;
            return vm;
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    /// <summary>The log as the view shows it, after the log timer's tick.</summary>
    public string Log(MainViewModel vm)
    {
        Platform.TickAll();
        return vm.LogText;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static string FindRoot()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MyApp.sln"))) root = Path.GetDirectoryName(root)!;
        return root;
    }

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }
}

/// <summary>The test's platform: a clipboard, timers ticked by hand, images as their bytes, a folder picker answering with PickedFolder.</summary>
public sealed class TestPlatform : IPlatformServices
{
    private readonly List<TestTimer> _timers = new();
    public string? Clipboard { get; private set; }
    public string? PickedFolder { get; set; }

    public void SetClipboardText(string text) => Clipboard = text;
    public IUiTimer CreateTimer(TimeSpan interval) { var t = new TestTimer(); lock (_timers) _timers.Add(t); return t; }
    public object? CreateImage(byte[] png) => png;
    public Task<string?> PickFolderAsync(string? startFolder) => Task.FromResult(PickedFolder);

    public void TickAll()
    {
        List<TestTimer> timers;
        lock (_timers) timers = _timers.Where(t => t.Running).ToList();
        foreach (var t in timers) t.Fire();
    }

    public sealed class TestTimer : IUiTimer
    {
        public bool Running { get; private set; }
        public event Action? Tick;
        public void Start() => Running = true;
        public void Stop() => Running = false;
        public void Fire() => Tick?.Invoke();
    }
}
