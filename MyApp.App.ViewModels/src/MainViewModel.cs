using System.IO;
using AppSupport;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MyApp.Core.Catalog;
using MyApp.Core.IpaTool;
using System.Threading;

namespace MyApp.App.ViewModels;

/// <summary>Главная «страница» приложения.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    // Текст окна «Как пользоваться»
    [ObservableProperty] private bool _isHelpOpen;

    public const string HelpText = @"1. Вход. Нажмите «Войти» и введите Apple ID и пароль (если включена двухфакторная проверка, затем код от Apple). Пароль нигде не сохраняется.

2. Список приложений. Две кнопки слева над списком: «Популярные приложения» (готовый список для быстрого поиска) и «Мои приложения» (всё, что вы скачивали на этот Apple ID, в том числе приложения, удалённые из App Store). «Мои приложения» сначала показывают покупки за последние 4 года, чтобы открыться быстро; если нужного нет, нажмите синюю ссылку «Показать всю историю»: загрузятся покупки с 2008 года. Клик по заголовку «Дата покупки» меняет порядок.

3. Поиск. Введите часть названия или номер. Слово «сбер» найдёт и «СБОЛ», и «Онлайн» (синонимы поиска, свои правила добавляются кнопкой внизу этого окна).

4. Скачивание. Отметьте галочками нужные приложения (можно несколько) и нажмите «Скачать». Нужна не последняя версия? Нажмите «Выбрать версию». Готовые файлы .ipa лежат в папке Apps, кнопка «Открыть папку» откроет её и выделит только что скачанное.

5. Установка на iPhone. Подключите iPhone кабелем, разблокируйте его и нажмите «Доверять этому компьютеру». В программе нажмите «На устройство», отметьте iPhone и нужные файлы, нажмите «Установить». Значок папки справа над списком файлов позволяет взять файлы из другой папки. На Windows для связи с iPhone нужен драйвер Apple, программа подскажет, если его нет.

6. Приложения на iPhone. Кнопка «Приложения на iPhone» показывает весь список приложений телефона со значками. Кнопка «Сгруженные приложения» находит приложения с облачком (в том числе удалённые из App Store) в истории покупок того же Apple ID. Отметьте нужные: программа скачает и установит их по одному, а файл после установки удалит из папки Apps. Если приложение не нашлось, возможно, оно куплено с другого Apple ID: войдите в него.

7. Фото и видео. В окне «На устройство» кнопка «Фото и видео» показывает снимки и ролики с iPhone. Отметьте нужные, при необходимости выберите папку (значок папки) и нажмите «Выгрузить на компьютер». На телефоне ничего не удаляется. Если включено «Фото iCloud» с оптимизацией места, на телефоне могут лежать только уменьшенные копии: выгрузится то, что есть.

8. iPhone не виден. Кнопки «iPhone не виден?» (проверка драйвера, USB и службы) и «Починить связь» (перезапуск службы Apple) появляются, когда телефон не найден. Проверьте кабель и разблокируйте экран.

9. Галочки внизу окна: выходить из аккаунта при закрытии и удалять недавно скачанные файлы (за последние сутки).

10. Лицензия и поддержка. Кнопка с названием тарифа вверху открывает окно лицензии: покупка, ввод кода, «Написать в поддержку».";
    /// <summary>
    /// An instance wrapper, so bindings that need an instance member can show the constant.
    /// </summary>
    public string HelpBodyText => HelpText;

    // Куда уходит письмо «Написать в поддержку» из окна лицензии.
    public const string DefaultSupportEmail = "support@helpdesk.example";

    // Очищать последние скачанные файлы при закрытии программы.
    [ObservableProperty] private bool _deleteRecentOnExit;
    private IUiTimer _ipaPresenceTimer;
    /// <summary>
    /// Keeps presence checks from overlapping when a timer tick fires during an unfinished check.
    /// </summary>
    private bool _checkingIpaPresence;


    private readonly AppPaths _paths;
    private readonly IpaTool _ipatool;
    private readonly SecureFileStore _keychain;
    private readonly string _passphrase;
    private readonly LicenseCache _license;
    private readonly BatchDownloader _downloads;
    private readonly InstallService _install;
    private readonly AppleDriver _driver;
    private readonly AppSettings _settings;
    private readonly Diagnostics _diagnostics;
    /// <summary>
    /// The captured UI context, which lets background work post property changes back to the UI
    /// thread.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly IPlatformServices _platform;

    private CancellationTokenSource? _cts, _mediaCts;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoggedOut))]
    private bool _isLoggedIn;

    /// <summary>
    /// 0 is popular, 1 purchases and 2 the phone; the date header and date sorting check for 1.
    /// </summary>
    [ObservableProperty] private int _sourceIndex;   // 0 популярные, 1 мои покупки, 2 iPhone
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isBusy;
    /// <summary>
    /// A percentage from 0 to 100, not a fraction from 0 to 1.
    /// </summary>
    [ObservableProperty] private double _progressValue;   // 0-100
    [ObservableProperty] private bool _isLogExpanded;

    // Окно входа
    [ObservableProperty] private bool _isLoginOpen;
    /// <summary>
    /// Both dependants are raised with it, so the login button text and its enabled state switch
    /// together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoginIdle)), NotifyPropertyChangedFor(nameof(LoginButtonText))]
    private bool _isLoginBusy;

    // Подсказки окна входа (меняются вместе с этапом).
    // Подсказка в окне входа, вторая строка объясняет Apple-код на устройство.
    private const string LoginHint1 = "Данные передаются только в ipatool и нигде не сохраняются. Если включена двухфакторная проверка, Apple пришлёт код на ваше устройство, и он запросится следующим шагом.";
    private const string LoginHint2 = "Apple отправила код на ваше устройство. Введите его и нажмите «Подтвердить».";

    // Окно лицензии
    [ObservableProperty] private bool _isLicenseOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LicenseTitle))]
    private bool _licenseLicensed;
    [ObservableProperty] private bool _isLicenseBusy;

    // Окно скачивания завершено.
    [ObservableProperty] private bool _isDoneOpen;
    [ObservableProperty] private bool _doneCanInstall;
    private bool _initializing;
    [ObservableProperty] private bool _isToastVisible;
    /// <summary>
    /// Counts up each time a toast is shown, so hiding a stale toast can be told apart from the
    /// current one.
    /// </summary>
    private int _toastId;
    /// <summary>
    /// A cap on the log buffer so a long session does not grow the log without limit.
    /// </summary>
    private const int MaxLogLines = 1500;
    /// <summary>
    /// Marks pending log changes so a timer can push them to the view in batches instead of on
    /// every line.
    /// </summary>
    private bool _logDirty;
    private IUiTimer _logTimer;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReferral))]
    [NotifyPropertyChangedFor(nameof(ReferralNotLoaded))]
    private bool _referralLoaded;
    private HistoryCache _historyCache = new();
    /// <summary>
    /// Null until a relevance check has run, which tells "not yet checked" apart from "checked,
    /// none found".
    /// </summary>
    private HashSet<string>? _relevantOld;   // сгруженные покупки, найденные на сервере
    private bool _showAllHistory;            // показан полный список истории
    private bool _relevanceRunning;
    /// <summary>
    /// Shares one in-flight history request so callers arriving close together await the same task
    /// instead of each starting a request.
    /// </summary>
    private Task<List<CatalogApp>>? _historyInflight;   // общий запрос истории
    private CancellationTokenSource? _bgCts;
    private CancellationTokenSource? _iconCts;           // загрузка значков приложений
    /// <summary>
    /// Caps the number of icons fetched in one pass to limit requests to the store.
    /// </summary>
    private const int IconBatchLimit = 150;              // не больше за один проход
    private bool _phoneIconsBusy;
    [ObservableProperty] private bool _isInstallOpen;
    [ObservableProperty] private bool _isInstallLoading;
    private IUiTimer? _devicePoll;
    /// <summary>
    /// Skips a device poll tick while the previous one is still running, so slow checks do not pile
    /// up.
    /// </summary>
    private bool _pollBusy;

    // Файлы в папке Apps
    [ObservableProperty] private bool _isIpaListOpen;
    private readonly IDeviceClient _deviceService;

    private readonly ITunesInstaller _driverInstaller;

    // Если homebrew не починился сам, даём кнопку «Показать, как установить Homebrew».
    [ObservableProperty] private bool _macToolsMissing;

    // Команда для установки инструментов Mac одной строкой в Терминале.
    public const string BrewCommand = "brew install libimobiledevice ideviceinstaller";

    /// <summary>
    /// An empty string means no folder has been picked for the window yet.
    /// </summary>
    private string _installFolder = "";   // папка, с которой работает окно

    // Установка драйвера на Windows (Apple Mobile Device Support).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstallDriver))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelectedIpa))]
    private bool _isDriverInstalling;
    private CancellationTokenSource? _driverCts;

    [ObservableProperty] private double _driverProgress;
    private DeviceEntry? _mediaDevice;

    // Большое окно «Фото и видео» отдельно от окна «На устройство».
    [ObservableProperty] private bool _isMediaOpen;
    [ObservableProperty] private bool _isMediaBigOpen;
    [ObservableProperty] private int _mediaFilter;
    [ObservableProperty] private bool _isMediaWorking;
    [ObservableProperty] private bool _mediaCanOpenFolder;    // выгрузка завершилась
    private CancellationTokenSource? _thumbCts;               // загрузка миниатюр

    // Окно «Сгруженные приложения».
    [ObservableProperty] private bool _isRestoreOpen;
    [ObservableProperty] private bool _isRestoreLoading;   
    private DeviceEntry? _restoreDevice;
    // Окно приложений на телефоне.
    [ObservableProperty] private bool _isPhoneAppsOpen;
    private ServiceHooks _service;

    [ObservableProperty] private bool _isNoticeVisible;
    [ObservableProperty] private bool _sendFailureStats;

    public const string SoftHint =
        "Скачивание или вход несколько раз подряд не удаются, и ошибка не похожа на неверный пароль. Возможно, Apple изменила схему доступа. Подождите: мы следим за этим и сообщим на сайте.";

    // Телефон: кабель включён и телефон подключён.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PhoneDisconnected))]
    private bool _phoneConnected;

    // Следим за телефоном в фоне без блокировки интерфейса.
    private IUiTimer? _phoneTimer;
    /// <summary>
    /// Stops a new phone check from starting while the previous one is unfinished.
    /// </summary>
    private bool _phoneBusy;   // не накапливаем проверки друг за другом

    // Окно выбора версии одного приложения.
    private CatalogApp? _versionsApp;      // приложение, у которого открыта история версий
    [ObservableProperty] private bool _isVersionsOpen;

    [RelayCommand]
    private void OpenHelp() => IsHelpOpen = true;

    [RelayCommand]
    private void CloseHelp() => IsHelpOpen = false;



    // Переключает программный sort по дате.
    [RelayCommand]
    private void ToggleDateSort()
    {
        // Only the purchase list (SourceIndex 1) has dates, so the toggle does nothing on the
        // popular list.
        if (SourceIndex != 1) return;
        DateNewestFirst = !DateNewestFirst;
        // The filter is applied again so the new order reaches the visible rows at once.
        ApplyFilter();
    }

    // Кликабельные заголовки таблицы
    public string DateHeader => SourceIndex == 1 && _all.Any(a => a.Date is not null)
        ? "Дата покупки " + (DateNewestFirst ? "▼" : "▲")
        : "Дата покупки";


    // Порядок строк.
    private IEnumerable<AppItem> OrderForDisplay(IEnumerable<AppItem> items)
    {
        // Date ordering applies only to the purchase list with an empty search box; while
        // searching, rows keep the order they arrive in.
        bool noFilter = SourceIndex == 1 && SearchText.Trim().Length == 0;
        // Undated rows always sink to the bottom: MinValue sorts them last when newest comes
        // first, and MaxValue sorts them last when oldest comes first.
        return noFilter
            ? (DateNewestFirst
                ? items.OrderByDescending(a => a.Date ?? DateTime.MinValue)
                : items.OrderBy(a => a.Date ?? DateTime.MaxValue))
            : items;
    }

    public string VersionText =>
        typeof(MainViewModel).Assembly.GetName().Version is { } v ? $"v{v.Major}.{v.Minor}.{v.Build}" : "";
    
    
    /// <summary>
    /// Re-reads the alias store only when either CSV file changes; the cache key joins both
    /// last-write stamps, e.g. "638400000000000000|-" when the shared file is absent.
    /// </summary>
    private SynonymMap CurrentAliases()
    {
        // A missing or unreadable file maps to "-", so the file vanishing also changes the key and
        // forces a reload, and an IO error here never reaches the search.
        static string Stamp(string p)
        {
            try { return File.Exists(p) ? File.GetLastWriteTimeUtc(p).Ticks.ToString() : "-"; }
            catch { return "-"; }
        }
        // The local file is stamped first, in the same order as SynonymMap.Load receives the
        // paths, so an edit to either one alone invalidates the cache.
        var key = Stamp(_paths.AliasesLocalCsv) + "|" + Stamp(_paths.AliasesCsv);
        if (key != _aliasStamp)
        {
            // The stamp is stored only after the load returns, so if Load throws, the next call
            // tries the load again.
            _aliases = SynonymMap.Load(_paths.AliasesLocalCsv, _paths.AliasesCsv);
            _aliasStamp = key;
        }
        return _aliases;
    }
   public Action<string>? EditAliases { get; set; }
}
