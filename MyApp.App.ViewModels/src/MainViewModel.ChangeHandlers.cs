/*
 * Handles changes to the view model's observable properties. Setting toggles are copied to the
 * settings object and saved to the settings file at once. Source and filter changes refresh their
 * dependent flags, then reload or refilter. Busy and loading flags re-check command availability,
 * and the install panel starts or stops a device poll timer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MyApp.App.ViewModels;

/// <summary>主窗口视图模型。</summary>
public sealed partial class MainViewModel : ObservableObject
{
    partial void OnDeleteRecentOnExitChanged(bool value)
    {
        // Saves on every change rather than on exit.
        _settings.DeleteRecentOnExit = value;
        _settings.Save(_paths.GetSettingsPath());
    }

    partial void OnAutoLogoutChanged(bool value)
    {
        _settings.AutoLogout = value;
        _settings.Save(_paths.GetSettingsPath());
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(ShowSearchHint));
        ApplyFilter();
    }

    partial void OnSourceIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsPopularSource));
        OnPropertyChanged(nameof(IsMineSource));
        OnPropertyChanged(nameof(IsPhoneSource));
        // Skipped while _initializing so setting the starting index does not trigger a load; the
        // task is discarded, not awaited.
        if (!_initializing) _ = LoadSourceAsync();
    }

    partial void OnDateNewestFirstChanged(bool value) => OnPropertyChanged(nameof(DateHeader));

    partial void OnIsBusyChanged(bool value)
    {
        if (value)
        {
            // 进度条切回不确定态并清空进度文字
            IsProgressIndeterminate = true;
            // Progress resets only when work starts; leaving busy keeps the last values.
            ProgressValue = 0;
            ProgressDetail = "";
        }
        OnPropertyChanged(nameof(CanShowFullHistory));
        // 忙碌态变化要同步刷新依赖 !IsBusy 的命令（如版本下载按钮的可用性）
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(CanOpenVersions));
        // These commands depend on IsBusy, and their CanExecute is not re-queried unless notified.
        DownloadCommand.NotifyCanExecuteChanged();
        OpenVersionsCommand.NotifyCanExecuteChanged();
        OpenInstallCommand.NotifyCanExecuteChanged();
        VersionsDownloadCommand.NotifyCanExecuteChanged();
        InstallRunCommand.NotifyCanExecuteChanged();
        DeleteSelectedIpaCommand.NotifyCanExecuteChanged();
        RestoreRunCommand.NotifyCanExecuteChanged();
    }

    // ---- 安装/卸载弹层 ----

    partial void OnIsInstallOpenChanged(bool value)
    {
        if (value)
        {
            // The timer is created once and reused each time the panel opens.
            _devicePoll ??= _platform.CreateTimer(TimeSpan.FromSeconds(4));
            // Removing before adding keeps exactly one PollTick handler, even after opening the
            // panel three times.
            _devicePoll.Tick -= PollTick;
            _devicePoll.Tick += PollTick;
            _devicePoll.Start();
        }
        else
        {
            // Null-conditional because the panel can close before the timer was ever created.
            _devicePoll?.Stop();
            IsIpaListOpen = false;   // 关弹层顺便收起 IPA 列表
        }
    }

    partial void OnIsInstallLoadingChanged(bool value)
    {
        InstallRunCommand.NotifyCanExecuteChanged();
        DeleteSelectedIpaCommand.NotifyCanExecuteChanged();
    }

    // ---- 媒体提取弹层 ----

    partial void OnMediaFolderChanged(string value)
    {
        // Skips the save when settings are not loaded or the path is unchanged.
        if (_settings == null || _settings.MediaFolderPath == value) return;
        _settings.MediaFolderPath = value;
        _settings.Save(_paths.GetSettingsPath());
    }

    partial void OnMediaFilterChanged(int value)
    {
        OnPropertyChanged(nameof(IsMediaFilterAll));
        OnPropertyChanged(nameof(IsMediaFilterPhoto));
        OnPropertyChanged(nameof(IsMediaFilterVideo));
        ApplyMediaFilter();
    }

    partial void OnIsMediaWorkingChanged(bool value) => MediaExportCommand.NotifyCanExecuteChanged();

    // ---- 恢复文件弹层 ----

    partial void OnIsRestoreLoadingChanged(bool value) => RestoreRunCommand.NotifyCanExecuteChanged();

    partial void OnSendFailureStatsChanged(bool value)
    {
        _settings.SendFailureStats = value;
        _settings.Save(_paths.GetSettingsPath());
    }
}
