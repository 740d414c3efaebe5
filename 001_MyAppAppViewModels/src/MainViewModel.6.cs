using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyApp.App.Views;
using MyApp.App.Windows;
using MyApp.Services.AppInfo;
using MyApp.Services.Backup;
using MyApp.Services.Device;
using MyApp.Services.Driver;
using MyApp.Services.Files;
using MyApp.Services.ImService;
using MyApp.Services.Install;
using MyApp.Services.Platform;
using MyApp.Services.Recent;

namespace MyApp.App.ViewModels;

/// <summary>主窗口视图模型。</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IPlatformService _platform;
    private readonly IPathService _paths;
    private readonly ISettingsStore _settings;

    private bool _initializing;

    [ObservableProperty] private bool _deleteRecentOnExit;

    /// <summary>
    /// Each preference toggle writes the whole settings file right away, so a change survives even
    /// if the app closes unexpectedly.
    /// </summary>
    partial void OnDeleteRecentOnExitChanged(bool value)
    {
        _settings.DeleteRecentOnExit = value;
        _settings.Save(_paths.SettingsPath);
    }

    [ObservableProperty] private bool _autoLogout;

    partial void OnAutoLogoutChanged(bool value)
    {
        _settings.AutoLogout = value;
        _settings.Save(_paths.SettingsPath);
    }

    [ObservableProperty] private string _searchText = "";

    partial void OnSearchTextChanged(string value)
    {
        // ShowSearchHint depends on the search text, so it is re-raised before the list is
        // filtered again.
        OnPropertyChanged(nameof(ShowSearchHint));
        ApplyFilter();
    }

    [ObservableProperty] private int _sourceIndex;

    partial void OnSourceIndexChanged(int value)
    {
        // The three source flags are computed from SourceIndex and are refreshed together so
        // exactly one tab looks selected.
        OnPropertyChanged(nameof(IsPopularSource));
        OnPropertyChanged(nameof(IsMineSource));
        OnPropertyChanged(nameof(IsPhoneSource));
        // Skips reloading while _initializing is set, so restoring the saved source index at
        // startup doesn't start a load before setup finishes.
        if (!_initializing) _ = LoadSourceAsync();
    }
    [ObservableProperty] private bool _dateNewestFirst = true;

    partial void OnDateNewestFirstChanged(bool value) => OnPropertyChanged(nameof(DateHeader));

    [ObservableProperty] private bool _isBusy;

    partial void OnIsBusyChanged(bool value)
    {
        // Progress is reset only when work starts. When it ends, the last value and text stay
        // visible.
        if (value)
        {
            // 进度条切回不确定态并清空进度文字
            IsProgressIndeterminate = true;
            ProgressValue = 0;
            ProgressDetail = "";
        }
        // These derived properties and command states depend on IsBusy, so each must be re-raised
        // here or the bound buttons keep a stale enabled state.
        OnPropertyChanged(nameof(CanShowFullHistory));
        // 忙碌态变化要同步刷新依赖 !IsBusy 的命令（如版本下载按钮的可用性）
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(CanVersions));
        DownloadCommand.NotifyCanExecuteChanged();
        OpenVersionsCommand.NotifyCanExecuteChanged();
        OpenInstallCommand.NotifyCanExecuteChanged();
        VersionsDownloadCommand.NotifyCanExecuteChanged();
        InstallRunCommand.NotifyCanExecuteChanged();
        DeleteSelectedIpaCommand.NotifyCanExecuteChanged();
        RestoreRunCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty] private string _referralStats = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReferralNotLoaded))]
    private bool _referralLoaded;

    [ObservableProperty] private string _backgroundHint = "";

    // ---- 安装/卸载弹层 ----
    [ObservableProperty] private bool _isInstallOpen;

    partial void OnIsInstallOpenChanged(bool value)
    {
        if (value)
        {
            // The device timer is created only on first open and reused afterwards, so closing the
            // panel just stops it instead of disposing it.
            _devicePoll ??= _platform.CreateTimer(TimeSpan.FromSeconds(4));
            // Removing the handler before adding it keeps one PollTick subscription; without this,
            // each reopen would add another handler and poll several times per tick.
            _devicePoll.Tick -= PollTick;
            _devicePoll.Tick += PollTick;
            _devicePoll.Start();
        }
        else
        {
            // Null-conditional because the panel can report closed before it was ever opened, when
            // no timer exists yet.
            _devicePoll?.Stop();
            // Closing the install panel also collapses the IPA list, so it isn't already open the
            // next time the panel opens.
            IsIpaListOpen = false;   // 关弹层顺便收起 IPA 列表
        }
    }

    [ObservableProperty] private string _installHint = HintText.DefaultInstall;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhoneText))]
    [NotifyPropertyChangedFor(nameof(CanInstallRun))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedIpa))]
    private bool _driverInstalled;

    [ObservableProperty] private bool _isInstallLoading;

    partial void OnIsInstallLoadingChanged(bool value)
    {
        // Install and delete are also blocked while the install list loads, so their CanExecute is
        // refreshed here as well.
        InstallRunCommand.NotifyCanExecuteChanged();
        DeleteSelectedIpaCommand.NotifyCanExecuteChanged();
    }
    [ObservableProperty] private bool _isIpaListOpen;
    [ObservableProperty] private bool _macToolsMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedIpa))]
    private bool _isDriverInstalling;

    [ObservableProperty] private double _driverProgress;
    [ObservableProperty] private bool _driverProgressIndeterminate = true;

    // ---- 媒体提取弹层 ----
    [ObservableProperty] private bool _isMediaOpen;
    [ObservableProperty] private bool _isMediaBigOpen;
    [ObservableProperty] private string _mediaHint = HintText.DefaultMedia;
    [ObservableProperty] private string _mediaFolder = "";

    partial void OnMediaFolderChanged(string value)
    {
        // The null check lets MediaFolder be set while _settings is still unassigned. The equality
        // check avoids rewriting the settings file when the stored folder is assigned back
        // unchanged.
        if (_settings == null || _settings.MediaFolderPath == value) return;
        _settings.MediaFolderPath = value;
        _settings.Save(_paths.SettingsPath);
    }
    [ObservableProperty] private int _mediaFilter;

    partial void OnMediaFilterChanged(int value)
    {
        OnPropertyChanged(nameof(IsMediaFilterAll));
        OnPropertyChanged(nameof(IsMediaFilterPhoto));
        OnPropertyChanged(nameof(IsMediaFilterVideo));
        ApplyMediaFilter();
    }
    [ObservableProperty] private bool _isMediaWorking;

    /// <summary>
    /// Refreshes the export command so it can't be started again while an export runs.
    /// </summary>
    partial void OnIsMediaWorkingChanged(bool value) => MediaExportCommand.NotifyCanExecuteChanged();
    [ObservableProperty] private bool _mediaCanOpenFolder;

    // ---- 恢复文件弹层 ----
    [ObservableProperty] private bool _isRestoreOpen;
    [ObservableProperty] private bool _isRestoreLoading;
    [ObservableProperty] private string _restoreHint = HintText.DefaultRestore;
    [ObservableProperty] private string _restoreMissing = HintText.DefaultRestoreMissing;

    /// <summary>
    /// Refreshes the restore command so it can't run while restore data is still loading.
    /// </summary>
    partial void OnIsRestoreLoadingChanged(bool value) => RestoreRunCommand.NotifyCanExecuteChanged();

    // ---- 第三方 APP 弹层 ----
    [ObservableProperty] private bool _isPhoneAppsOpen;
    [ObservableProperty] private string _phoneAppsHint = HintText.PhoneAppsNotCollected;

    // ---- 提示文字 ----
    [ObservableProperty] private string _noticeText = "";

    [ObservableProperty] private bool _isNoticeVisible;
    [ObservableProperty] private bool _sendFailureStats;

    partial void OnSendFailureStatsChanged(bool value)
    {
        _settings.SendFailureStats = value;
        _settings.Save(_paths.SettingsPath);
    }
    [ObservableProperty] private string _simpleHint = HintText.RefreshHint;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhoneDisconnected))]
    private bool _phoneConnected;

    // ---- 旧版本弹层 ----
    [ObservableProperty] private bool _isVersionsOpen;
    [ObservableProperty] private string _versionsTitle = "旧版本";
    [ObservableProperty] private string _versionsHint = HintText.PickApp;
}
