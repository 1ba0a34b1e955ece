/*
 * Drives the main window of a broadcast-preparation tool. It owns many service objects and turns
 * their results into bindable text, numbers and collections. The central flow runs from the
 * primary button: PrepareAsync walks eleven steps (measure, protect, optimize, re-check,
 * preflight, OBS measurement, verdict), sets State to Active and starts MonitorLoop; StopAsync or
 * ReturnIdle then undo the temporary changes and return to Idle. State is the shared switch: most
 * commands may run only while Idle, its setter refreshes command availability, and MonitorLoop
 * keeps looping only while Active. Refresh is the common sampling call; it also debounces the
 * health theme, recomputes start advice and, outside Idle, starts throttled background jobs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;

namespace StreamBoost
{
    /// <summary>
    /// ObservableObject supplies SetProperty and OnPropertyChanged. Many properties below are
    /// computed from fields, so each method that changes such a field must raise the dependent
    /// property names itself. DisposeAsync must be awaited so both loops stop and temporary changes
    /// are restored.
    /// </summary>
    public sealed class MainViewModel : ObservableObject, IAsyncDisposable
    {
        /// <summary>
        /// One catalog instance is shared: the constructor passes it to the protection and
        /// optimization services, and its Critical list filters user additions in
        /// AddUserProtectedProgramsAsync.
        /// </summary>
        private readonly DetectionCatalog _catalog = new();
        private readonly SettingsService _settingsService = new();
        /// <summary>
        /// Assigned in the constructor rather than inline because it is built from _catalog and
        /// _settingsService; _optimizer below is built the same way.
        /// </summary>
        private readonly ProcessProtectionService _protection;
        private readonly SystemMonitorService _monitor = new();
        private readonly OptimizationService _optimizer;
        private readonly NetworkOptimizationService _network = new();
        private readonly CleanupService _cleanup = new();
        private readonly WindowsHealthService _health = new();
        private readonly ObsClient _obs = new();
        private readonly ObsConfigurationRecommendationService _obsRecommendationService = new();
        private readonly AudioProtectionService _audio = new();
        private readonly BottleneckAnalyzer _bottleneck = new();
        private readonly InternetSpeedTestService _speedTest = new();
        private readonly PcInfoService _pcInfoService = new();
        private readonly DriverInspectionService _driverInspection = new();
        private readonly WindowsStartupService _windowsStartup = new();
        private readonly SafeMemoryOptimizationService _memoryOptimization = new();
        private readonly ThemeService _theme = new();
        private readonly BroadcastPreflightService _preflight = new();
        private readonly BroadcastAnomalyMonitor _anomalyMonitor = new();
        private readonly BroadcastSessionTracker _sessionTracker = new();
        private readonly BroadcastRecommendationService _recommendationService = new();
        private readonly BroadcastHistoryService _historyService = new();
        private readonly BroadcastStartAdvisorService _startAdvisor = new();
        private readonly BroadcastPreparationService _preparationService = new();
        private readonly BroadcastProfileLearningService _profileLearningService = new();
        private readonly BroadcastEnvironmentDetectionService _environmentDetectionService = new();
        private readonly BroadcastWindowsTuningService _windowsTuning = new();
        private readonly GameBarOptimizationService _gameBarOptimization = new();
        private readonly ProgramWatchdogService _programWatchdog = new();
        /// <summary>
        /// Each interval pairs with a last-run timestamp that starts at DateTimeOffset.MinValue.
        /// Now minus MinValue is far larger than 5 minutes or 20 seconds, so the first check after
        /// a session starts is due at once.
        /// </summary>
        private static readonly TimeSpan EventImportInterval = TimeSpan.FromMinutes(5);
        private DateTimeOffset _lastEventImport = DateTimeOffset.MinValue;
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(20);
        private DateTimeOffset _lastWatchdogScan = DateTimeOffset.MinValue;
        private static readonly TimeSpan PriorityReapplyInterval = TimeSpan.FromSeconds(20);
        private DateTimeOffset _lastPriorityApply = DateTimeOffset.MinValue;

        /// <summary>
        /// The single in-memory copy of the settings. User-facing setters change it and then call
        /// _settingsService.Save. Some refresh helpers (RefreshBroadcastProfiles,
        /// RefreshMyBroadcastPrograms) write normalized values into it without saving, and those
        /// values are persisted by the next save.
        /// </summary>
        private StreamBoostSettings _settings;
        private SystemSnapshot _snapshot = SystemSnapshot.Empty;
        private ObsStatus _obsStatus = ObsStatus.NotFound;
        /// <summary>
        /// _operationCts cancels the current one-off job (prepare, cleanup, repair, measurement, PC
        /// check). _monitorCts and _watcherCts belong to MonitorLoop and WatchObs, whose tasks are
        /// kept so DisposeAsync can wait for them.
        /// </summary>
        private CancellationTokenSource? _operationCts, _monitorCts, _watcherCts;
        private Task? _monitorTask, _watcherTask;
        /// <summary>
        /// _disposing is set when DisposeAsync starts and is checked by both loops; _disposed makes
        /// a later DisposeAsync return at once. _obsWasRunning is WatchObs's previous reading of
        /// the OBS process, used to react to the not-running to running edge.
        /// </summary>
        private bool _disposing, _disposed, _obsWasRunning;
        /// <summary>
        /// _obsWasStreaming is WatchObs's previous WebSocket streaming reading while Idle. The next
        /// three fields belong to an Active session: whether the OBS process was seen, whether a
        /// real WebSocket stream was seen, and how many consecutive status reads showed the stream
        /// stopped. MonitorLoop uses them to decide when a broadcast has ended.
        /// </summary>
        private bool _obsWasStreaming;
        private bool _obsSeenDuringActive;
        private bool _obsStreamingSeenDuringActive;
        private int _obsStreamingStopStreak;
        private AppRunState _state;

        private string _headline = "방송을 시작하기 전에 PC 상태를 확인합니다.";
        private string _statusMessage = "아래 방송 준비하기 버튼만 누르면 나머지는 자동으로 진행됩니다.";
        private string _bottleneckTitle = "현재 상태 확인 중";
        private string _bottleneckMessage = "PC 상태를 자동으로 확인합니다.";
        private int _progressPercent;
        private int _windowsIssues;
        private int _audioDevices;
        private string _audioSummary = "자동 확인";
        private string _operationTitle = "진행 상황";
        private string _operationStage = "대기";
        private string _operationCountText = "";
        private long _cleanupEstimate;
        private InternetSpeedTestResult _speedResult = InternetSpeedTestResult.Empty;
        private ObsConfiguration _obsConfiguration = ObsConfiguration.NotFound("아직 방송 측정하지 않았습니다.");
        private ObsConfigurationRecommendation _obsRecommendation = ObsConfigurationRecommendation.Empty;
        private PcHardwareInfo _pcInfo = PcHardwareInfo.Empty;
        private IReadOnlyList<DriverStatusInfo> _drivers = Array.Empty<DriverStatusInfo>();
        /// <summary>
        /// When true, the progress panel stays visible in Idle or Active so a finished result
        /// remains on screen. PinCompletedProgress sets it; BeginOperation and ClearPinnedProgress
        /// clear it.
        /// </summary>
        private bool _keepProgressVisible;
        private bool _pcInfoVisible;
        private bool _speedResultVisible;
        private bool _obsSettingComparisonVisible;
        private string _obsSettingComparisonMessage = "방송 준비하기를 누르면 마지막에 OBS 설정을 함께 확인합니다.";
        private bool _preflightVisible;
        private string _preflightTitle = "방송 시작 전 자동 점검";
        private string _preflightSummary = "방송 준비하기를 누르면 마지막 단계에서 자동으로 확인합니다.";
        private string _preflightStatusText = "대기";
        private string _preflightLevel = "check";
        /// <summary>
        /// Normalized names of protected processes whose reason mentions audio when preparation
        /// finished. MonitorLoop compares later snapshots with this set to detect that all of them
        /// have gone.
        /// </summary>
        private readonly HashSet<string> _activeAudioProcessBaseline = new(StringComparer.OrdinalIgnoreCase);
        private string _broadcastAlertTitle = "방송 상태 안정";
        private string _broadcastAlertMessage = "현재 지속되는 이상 징후가 없습니다.";
        private string _broadcastAlertLevel = "good";
        private string _newBroadcastProfileName = "";
        private BroadcastHistoryTrend _broadcastHistoryTrend = BroadcastHistoryTrend.Empty;
        private BroadcastProfileLearningInsight _broadcastLearningInsight = BroadcastProfileLearningInsight.Empty;
        private BroadcastEnvironmentInsight _broadcastEnvironmentInsight = BroadcastEnvironmentInsight.Unknown;
        /// <summary>
        /// Placeholder advice and assessment shown before the first analysis.
        /// UpdateBroadcastStartAdvice and ApplyPreparationAssessment replace them.
        /// </summary>
        private BroadcastStartAdvice _broadcastStartAdvice = new("확인", "현재 상태를 확인하고 있습니다", "실시간 측정이 완료되면 방송 시작 추천을 자동으로 갱신합니다.", "자동 안정형", OptimizationMode.Auto, "네트워크 자동 확인");
        private BroadcastPreparationAssessment _preparationAssessment = new("attention", "방송 준비 전", "방송 준비하기를 누르면 최종 상태를 자동으로 판정합니다.", OptimizationMode.Auto, "자동 모드", "자동 안정형", Array.Empty<PreflightCheckItem>());
        /// <summary>
        /// _healthGrade is the grade on screen and in the theme. _pendingHealthGrade and
        /// _pendingHealthSamples hold a candidate grade and how many consecutive samples agreed
        /// with it, so UpdateHealthTheme can delay changes that are not Bad.
        /// </summary>
        private HealthGrade _healthGrade;
        private HealthGrade _pendingHealthGrade;
        private int _pendingHealthSamples;
        private bool _expert;
        private bool _startWithWindows;
        private bool _liveDashboardMode;
        /// <summary>
        /// Incremented on every UpdateLiveWidgetSettings call, so a view can react to a save even
        /// when every normalized value stayed the same.
        /// </summary>
        private int _liveWidgetSettingsRevision;
        private bool _broadcastAlertVisible;
        private BroadcastSessionReport? _lastBroadcastReport;
        private BroadcastProfileDefinition? _selectedBroadcastProfile;
        private BroadcastRecommendation? _lastBroadcastRecommendation;
        /// <summary>
        /// Set by ApplyLastRecommendationAsync. The next successful preparation passes it to the
        /// session tracker and then clears it, so only that one session is marked as following a
        /// recommendation.
        /// </summary>
        private bool _recommendationAppliedForNextBroadcast;
        /// <summary>
        /// The optimization strength actually used for the current session. It comes from the
        /// preparation assessment and can differ from _settings.Mode. The session tracker and
        /// ReapplyBroadcastPriority read it.
        /// </summary>
        private OptimizationMode _activeOptimizationMode;

        /// <summary>
        /// The step list shown by the progress panel. BeginOperation replaces its contents for each
        /// job; StartStep and CompleteStep address entries by index, and ReportOperationProgress
        /// matches them by title.
        /// </summary>
        public ObservableCollection<ProgressStep> Steps { get; } = new();
        public ObservableCollection<ProtectedProcessInfo> ProtectedProcesses { get; } = new();
        public ObservableCollection<string> UserProtectedPrograms { get; } = new();
        public ObservableCollection<RegisteredBroadcastProgram> MyBroadcastPrograms { get; } = new();
        public ObservableCollection<StartupProgramInfo> StartupPrograms { get; } = new();
        public ObservableCollection<PreflightCheckItem> PreflightChecks { get; } = new();
        public ObservableCollection<string> RecentMessages { get; } = new();
        public ObservableCollection<BroadcastProfileDefinition> BroadcastProfiles { get; } = new();
        public ObservableCollection<BroadcastHistoryEntry> BroadcastHistory { get; } = new();
        /// <summary>
        /// Labels bound to the mode picker. SelectedModeLabel translates them to OptimizationMode,
        /// and any other text maps to Auto.
        /// </summary>
        public IReadOnlyList<string> ModeOptions { get; } = new[] { "자동", "최소", "중간", "최대" };
        public ObservableCollection<ObsSettingComparison> ObsSettingComparisons { get; } = new();

        public MainViewModel()
        {
            // Settings must be loaded first, because every later statement in the constructor
            // reads them.
            _settings = _settingsService.Load();
            _expert = _settings.ExpertMode;
            // The real Windows startup registration is taken as the source of truth. If the saved
            // flag disagrees with it, the saved flag is corrected and written back at once.
            _startWithWindows = _windowsStartup.IsEnabled();
            if (_settings.StartWithWindows != _startWithWindows)
            {
                _settings.StartWithWindows = _startWithWindows;
                _settingsService.Save(_settings);
            }
            _protection = new ProcessProtectionService(_catalog, _settingsService);
            _optimizer = new OptimizationService(_catalog, _settingsService);
            // FixedPalette is assigned before the first Apply so that call already sees the user's
            // palette choice. The real grade is applied later, when InitializeAsync calls
            // UpdateHealthTheme(true).
            _theme.FixedPalette = _settings.ThemePalette;
            _theme.Apply(HealthGrade.Good);
            // The primary button gets no can-execute predicate, and the returned task is
            // discarded. PrimaryActionAsync decides what to do for each State, including
            // cancelling a running preparation.
            PrimaryCommand = new RelayCommand(() => _ = PrimaryActionAsync());
            // Cleanup is allowed while Active, but CleanupAsync then refuses with a message, as it
            // also does while OBS reports streaming. The predicates below read State, so the State
            // setter calls RaiseCommands on every transition.
            CleanupCommand = new AsyncRelayCommand(CleanupAsync, () => State is AppRunState.Idle or AppRunState.Active);
            RepairCommand = new AsyncRelayCommand(RepairAsync, () => State == AppRunState.Idle);
            BroadcastMeasurementCommand = new AsyncRelayCommand(RunBroadcastMeasurementAsync, () => State == AppRunState.Idle);
            PcStatusCommand = new AsyncRelayCommand(ShowPcStatusAsync, () => State == AppRunState.Idle);
            OpenDriverUpdatePageCommand = new ParameterRelayCommand(parameter => OpenDriverUpdatePage(parameter));
            AddProtectedProgramCommand = new AsyncRelayCommand(AddProtectedProgramAsync);
            RemoveProtectedProgramCommand = new ParameterRelayCommand(RemoveProtectedProgram);
            AddMyBroadcastProgramCommand = new AsyncRelayCommand(AddMyBroadcastProgramAsync);
            RemoveMyBroadcastProgramCommand = new ParameterRelayCommand(RemoveMyBroadcastProgram);
            RefreshStartupProgramsCommand = new RelayCommand(RefreshStartupPrograms);
            ToggleStartupProgramCommand = new ParameterRelayCommand(ToggleStartupProgram);
            ToggleLiveDashboardCommand = new RelayCommand(ToggleLiveDashboard, () => State == AppRunState.Active);
            ToggleExpertCommand = new RelayCommand(ToggleExpert);
            OpenLogsCommand = new RelayCommand(OpenLogs);
            ApplyBroadcastProfileCommand = new AsyncRelayCommand(ApplySelectedBroadcastProfileAsync, () => State == AppRunState.Idle);
            SaveBroadcastProfileCommand = new RelayCommand(SaveCurrentBroadcastProfile, () => State == AppRunState.Idle);
            // Built-in profiles can't be deleted. Because this predicate also reads
            // SelectedBroadcastProfile, that property's setter raises this command's
            // CanExecuteChanged itself.
            DeleteBroadcastProfileCommand = new RelayCommand(DeleteSelectedBroadcastProfile, () => State == AppRunState.Idle && SelectedBroadcastProfile is { IsBuiltIn: false });
            // This predicate depends on _lastBroadcastRecommendation, so StopAsync raises
            // CanExecuteChanged after storing a new recommendation.
            ApplyRecommendationCommand = new AsyncRelayCommand(ApplyLastRecommendationAsync, () => State == AppRunState.Idle && _lastBroadcastRecommendation is not null);
            // These refreshes read only _settings and stored history, so they can run before any
            // hardware sampling. RefreshBroadcastHistory also recomputes learning and start
            // advice; at this point those still use the Unknown environment and the empty
            // snapshot.
            RefreshUserProtectedPrograms();
            RefreshMyBroadcastPrograms();
            RefreshStartupPrograms();
            RefreshBroadcastProfiles();
            RefreshBroadcastHistory(_historyService.Load());
            // Seeds the step list so the panel has content before any job runs. PrepareAsync
            // rebuilds the same eleven titles through BeginOperation, and its StartStep indices 0
            // to 10 assume this order.
            foreach (var step in new[]
            {
                "PC 상태 확인",
                "방송 프로그램 확인",
                "게임·버츄얼·오디오 보호",
                "인터넷 상태 확인",
                "Windows 빠른 점검",
                "권장 최적화 결정",
                "안전 최적화 적용",
                "최적화 후 재검사",
                "방송 시작 전 전체 점검",
                "방송 측정 · OBS 설정 확인",
                "최종 방송 준비 판정"
            }) Steps.Add(new ProgressStep(step));
        }

        public string AppVersionText => AppVersionInfo.Display;
        public string AppVersion => AppVersionInfo.Version;

        public ICommand PrimaryCommand { get; }
        public ICommand CleanupCommand { get; }
        public ICommand RepairCommand { get; }
        public ICommand BroadcastMeasurementCommand { get; }
        public ICommand PcStatusCommand { get; }
        public ICommand OpenDriverUpdatePageCommand { get; }
        public ICommand AddProtectedProgramCommand { get; }
        public ICommand RemoveProtectedProgramCommand { get; }
        public ICommand AddMyBroadcastProgramCommand { get; }
        public ICommand RemoveMyBroadcastProgramCommand { get; }
        public ICommand RefreshStartupProgramsCommand { get; }
        public ICommand ToggleStartupProgramCommand { get; }
        public ICommand ToggleLiveDashboardCommand { get; }
        public ICommand ToggleExpertCommand { get; }
        public ICommand OpenLogsCommand { get; }
        public ICommand ApplyBroadcastProfileCommand { get; }
        public ICommand SaveBroadcastProfileCommand { get; }
        public ICommand DeleteBroadcastProfileCommand { get; }
        public ICommand ApplyRecommendationCommand { get; }

        public AppRunState State
        {
            get => _state;
            private set
            {
                // An unchanged value returns early, so the dependent notifications and command
                // refreshes fire only on real transitions.
                if (!SetProperty(ref _state, value))
                {
                    return;
                }
                // Leaving Active always turns the live dashboard off, since
                // IsLiveDashboardAvailable is true only in Active. The backing field is written
                // directly, so the notifications its own setter would raise are raised here by
                // hand.
                if (value != AppRunState.Active && _liveDashboardMode)
                {
                    _liveDashboardMode = false;
                    OnPropertyChanged(nameof(IsLiveDashboardMode));
                    OnPropertyChanged(nameof(LiveDashboardButtonText));
                }
                OnPropertyChanged(nameof(MainButtonText));
                OnPropertyChanged(nameof(IsDangerButton));
                OnPropertyChanged(nameof(IsProgressVisible));
                OnPropertyChanged(nameof(StateLabel));
                OnPropertyChanged(nameof(IsLiveDashboardAvailable));
                OnPropertyChanged(nameof(LiveDashboardButtonText));
                OnPropertyChanged(nameof(CanApplyRecommendation));
                // Every command predicate reads State, so availability is re-evaluated on each
                // transition.
                RaiseCommands();
            }
        }

        public string Headline { get => _headline; private set => SetProperty(ref _headline, value); }
        public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
        public string BottleneckTitle { get => _bottleneckTitle; private set => SetProperty(ref _bottleneckTitle, value); }
        public string BottleneckMessage { get => _bottleneckMessage; private set => SetProperty(ref _bottleneckMessage, value); }
        /// <summary>
        /// The value is clamped before it is stored: 120 becomes 100 and −5 becomes 0.
        /// </summary>
        public int ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, Math.Clamp(value, 0, 100)); }
        public string OperationTitle { get => _operationTitle; private set => SetProperty(ref _operationTitle, value); }
        public string OperationStage { get => _operationStage; private set => SetProperty(ref _operationStage, value); }
        public string OperationCountText { get => _operationCountText; private set => SetProperty(ref _operationCountText, value); }
        public bool ExpertVisible { get => _expert; private set => SetProperty(ref _expert, value); }
        public bool StartWithWindows
        {
            get => _startWithWindows;
            set
            {
                if (value == _startWithWindows)
                {
                    return;
                }
                // If Windows refuses, the field stays as it was and the property is raised again,
                // so a bound toggle snaps back to the unchanged value.
                if (!_windowsStartup.SetEnabled(value))
                {
                    StatusMessage = "Windows 시작 프로그램 설정을 변경하지 못했습니다. 실행 파일 위치와 권한을 확인하세요.";
                    OnPropertyChanged(nameof(StartWithWindows));
                    return;
                }
                // The field and saved setting change only after Windows accepted the change. The
                // startup list is then re-read so the StreamBoost entry shows its new state.
                _startWithWindows = value;
                _settings.StartWithWindows = value;
                _settingsService.Save(_settings);
                RefreshStartupPrograms();
                OnPropertyChanged(nameof(StartWithWindows));
                Add(value ? "Windows 로그인 시 StreamBoost 자동 실행을 켰습니다." : "Windows 로그인 시 StreamBoost 자동 실행을 껐습니다.");
            }
        }
        /// <summary>
        /// The panel shows in any state other than Idle and Active, or while a finished result is
        /// pinned.
        /// </summary>
        public bool IsProgressVisible => _keepProgressVisible || State is not AppRunState.Idle and not AppRunState.Active;
        public bool IsDangerButton => State != AppRunState.Idle;
        /// <summary>
        /// ToolsPanelVisible depends on both flags, so each setter raises it when its own value
        /// changes.
        /// </summary>
        public bool PcInfoVisible { get => _pcInfoVisible; private set { if (SetProperty(ref _pcInfoVisible, value)) OnPropertyChanged(nameof(ToolsPanelVisible)); } }
        public bool SpeedResultVisible { get => _speedResultVisible; private set { if (SetProperty(ref _speedResultVisible, value)) OnPropertyChanged(nameof(ToolsPanelVisible)); } }
        public bool PreflightVisible { get => _preflightVisible; private set => SetProperty(ref _preflightVisible, value); }
        public string PreflightTitle { get => _preflightTitle; private set => SetProperty(ref _preflightTitle, value); }
        public string PreflightSummary { get => _preflightSummary; private set => SetProperty(ref _preflightSummary, value); }
        public string PreflightStatusText { get => _preflightStatusText; private set => SetProperty(ref _preflightStatusText, value); }
        public string PreflightLevel { get => _preflightLevel; private set => SetProperty(ref _preflightLevel, value); }
        public bool ToolsPanelVisible => PcInfoVisible || SpeedResultVisible;

        public bool IsLiveDashboardMode
        {
            get => _liveDashboardMode;
            private set
            {
                if (!SetProperty(ref _liveDashboardMode, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(LiveDashboardButtonText));
            }
        }
        public bool IsLiveDashboardAvailable => State == AppRunState.Active;
        public string LiveDashboardButtonText => IsLiveDashboardMode ? "일반 화면" : "라이브 화면";
        /// <summary>
        /// Saved values pass through the same normalizers that UpdateLiveWidgetSettings uses, so a
        /// missing or hand-edited setting falls back to a default instead of reaching the view.
        /// </summary>
        public string LiveWidgetPosition => NormalizeLiveWidgetPosition(_settings.LiveWidgetPosition);
        public string LiveWidgetSize => NormalizeLiveWidgetSize(_settings.LiveWidgetSize);
        /// <summary>
        /// Layout flags follow the size. Small gives no broadcast metrics, a strip layout and 6
        /// columns. Medium gives metrics, a strip and 10 columns. Large gives metrics, a section
        /// layout and 10 columns.
        /// </summary>
        public bool LiveWidgetShowBroadcastMetrics => LiveWidgetSize != "Small";
        public bool LiveWidgetShowStripLayout => LiveWidgetSize != "Large";
        public bool LiveWidgetShowSectionLayout => LiveWidgetSize == "Large";
        public int LiveWidgetMetricColumns => LiveWidgetSize == "Small" ? 6 : 10;
        public string LiveWidgetHotkeyModifiers => NormalizeLiveWidgetModifiers(_settings.LiveWidgetHotkeyModifiers);
        public string LiveWidgetHotkeyKey => NormalizeLiveWidgetKey(_settings.LiveWidgetHotkeyKey);
        public int LiveWidgetSettingsRevision => _liveWidgetSettingsRevision;
        public event EventHandler<BroadcastAlertEventArgs>? BroadcastAlertRaised;
        public event EventHandler? BroadcastPreparationStarted;
        public event EventHandler<BroadcastPreparationFinishedEventArgs>? BroadcastPreparationFinished;
        public bool BroadcastAlertVisible { get => _broadcastAlertVisible; private set => SetProperty(ref _broadcastAlertVisible, value); }
        public string BroadcastAlertTitle { get => _broadcastAlertTitle; private set { if (SetProperty(ref _broadcastAlertTitle, value)) OnPropertyChanged(nameof(BroadcastAlertHudText)); } }
        public string BroadcastAlertMessage { get => _broadcastAlertMessage; private set => SetProperty(ref _broadcastAlertMessage, value); }
        public string BroadcastAlertLevel { get => _broadcastAlertLevel; private set => SetProperty(ref _broadcastAlertLevel, value); }
        /// <summary>
        /// The HUD text depends on both visibility and title, but only the title setter raises it.
        /// ClearBroadcastAlert therefore raises it explicitly after hiding the alert.
        /// </summary>
        public string BroadcastAlertHudText => BroadcastAlertVisible ? $"⚠ {BroadcastAlertTitle}" : "상태 안정";
        public string HealthText => _healthGrade switch
        {
            HealthGrade.Good => "좋음",
            HealthGrade.Fair => "보통",
            HealthGrade.Bad => "나쁨",
            _ => "보통"
        };
        public string HealthDetail => _healthGrade switch
        {
            HealthGrade.Good => "현재 자원 사용량과 방송 상태가 안정적입니다.",
            HealthGrade.Fair => "일부 자원이나 Windows 상태를 확인하는 것이 좋습니다.",
            HealthGrade.Bad => "방송에 영향을 줄 수 있는 높은 부하 또는 상태 문제가 감지되었습니다.",
            _ => "PC 상태를 확인하고 있습니다."
        };
        /// <summary>
        /// Each speed text shows a dash until a measurement succeeds. Ping and jitter also need a
        /// value, since a successful result may lack them.
        /// </summary>
        public string SpeedDownloadText => _speedResult.Success ? $"{_speedResult.DownloadMbps:F1} Mbps" : "-";
        public string SpeedUploadText => _speedResult.Success ? $"{_speedResult.UploadMbps:F1} Mbps" : "-";
        public string SpeedPingText => _speedResult.Success && _speedResult.PingMs is long ping ? $"{ping} ms" : "-";
        public string SpeedJitterText => _speedResult.Success && _speedResult.JitterMs is double jitter ? $"{jitter:F1} ms" : "-";
        public string SpeedServerText => _speedResult.ServerName;
        public string SpeedMethodText => _speedResult.MethodText;
        public string SpeedQualityText => _speedResult.QualityText;
        public string SpeedSampleText => _speedResult.SampleCount <= 0 ? "-" : $"{_speedResult.SampleCount}개 측정값";
        public string SpeedMeasuredAtText => _speedResult.Success ? $"{_speedResult.Timestamp.LocalDateTime:HH:mm:ss} 측정" : "아직 측정하지 않음";
        public string SpeedMessage => _speedResult.Message;
        public string ObsConfigurationProfileText => _obsConfiguration.ProfileName;
        public string ObsConfigurationModeText => _obsConfiguration.OutputMode;
        public string ObsConfigurationBitrateText => _obsConfiguration.Bitrate;
        public string ObsConfigurationResolutionText => _obsConfiguration.Resolution;
        public string ObsConfigurationEncoderText => _obsConfiguration.Encoder;
        public string ObsConfigurationPresetText => _obsConfiguration.Preset;
        public string ObsConfigurationMultipassText => _obsConfiguration.MultipassMode;
        public string ObsConfigurationProfileSettingText => _obsConfiguration.Profile;
        public string ObsConfigurationMessage => _obsConfiguration.Message;
        public string ObsRecommendationCurrentPcText => _obsRecommendation.CurrentPc;
        public string ObsRecommendationProgramsText => _obsRecommendation.BroadcastPrograms;
        public string ObsRecommendationSummary => _obsRecommendation.Summary;
        public string ObsRecommendationEncoderText => _obsRecommendation.Encoder;
        public string ObsRecommendationRateControlText => _obsRecommendation.RateControl;
        public string ObsRecommendationBitrateText => _obsRecommendation.Bitrate;
        public string ObsRecommendationResolutionText => _obsRecommendation.ResolutionAndFps;
        public string ObsRecommendationPresetText => _obsRecommendation.Preset;
        public string ObsRecommendationMultipassText => _obsRecommendation.MultipassMode;
        public string ObsRecommendationProfileText => _obsRecommendation.Profile;
        public string ObsRecommendationKeyframeText => _obsRecommendation.KeyframeInterval;
        public bool ObsSettingComparisonVisible { get => _obsSettingComparisonVisible; private set => SetProperty(ref _obsSettingComparisonVisible, value); }
        public string ObsSettingComparisonMessage { get => _obsSettingComparisonMessage; private set => SetProperty(ref _obsSettingComparisonMessage, value); }
        /// <summary>
        /// Each of these six properties calls GetBroadcastNetworkAdvice again and recomputes the
        /// whole advice from _speedResult. NotifySpeedResult raises all six after a measurement.
        /// </summary>
        public string NetworkBroadcastStatusText => GetBroadcastNetworkAdvice().Status;
        public string NetworkBroadcastLevel => GetBroadcastNetworkAdvice().Level;
        public string NetworkRecommendedProfileText => GetBroadcastNetworkAdvice().Profile;
        public string NetworkRecommendedBitrateText => GetBroadcastNetworkAdvice().Bitrate;
        public string NetworkBroadcastDetail => GetBroadcastNetworkAdvice().Detail;
        public string NetworkHeadroomText => GetBroadcastNetworkAdvice().NetworkHeadroom;
        public string PcCpuText => _pcInfo.Cpu;
        public string PcGpuText => _pcInfo.Gpu;
        public string PcRamText => _pcInfo.Memory;
        public string PcBoardText => _pcInfo.Motherboard;
        public string PcWindowsText => _pcInfo.Windows;
        public IReadOnlyList<PcDriveInfo> PcDrives => _pcInfo.Drives;
        public string PcNetworkAdapterText => _pcInfo.NetworkAdapter;
        public IReadOnlyList<DriverStatusInfo> DriverStatuses => _drivers;
        /// <summary>
        /// The counts are taken separately over the same list. For example, five drivers with one
        /// not working and two updates give 5 checked, 4 fine, 1 problem and 2 updates. An empty
        /// list, which is the state before ShowPcStatusAsync, gives the not-checked message.
        /// </summary>
        public string DriverStatusSummary
        {
            get
            {
                if (_drivers.Count == 0) return "드라이버 정보를 확인하지 못했습니다.";
                return $"{_drivers.Count}개 확인 · 정상 {_drivers.Count(x => x.IsWorking)}개 · 문제 {_drivers.Count(x => !x.IsWorking)}개 · 업데이트 {_drivers.Count(x => x.UpdateAvailable)}개";
            }
        }
        public string PcCpuUsageText => $"현재 CPU 사용률 {_snapshot.CpuPercent:F0}%";
        public string PcCpuTemperatureText => _snapshot.CpuTemperatureC is { } cpuTemp ? $"CPU 온도 {cpuTemp:F0}°C" : "CPU 온도 센서 미지원";
        public string PcGpuUsageText => _snapshot.GpuPercent is { } gpu ? $"현재 GPU 사용률 {gpu:F0}%" : "GPU 사용률 자동 감시";
        public string PcGpuTemperatureText => _snapshot.GpuTemperatureC is { } gpuTemp ? $"GPU 온도 {gpuTemp:F0}°C" : "GPU 온도 센서 미지원";
        public string PcRamUsageText => _snapshot.TotalMemoryGb <= 0 ? "RAM 사용량 확인 중" : $"현재 RAM {_snapshot.UsedMemoryGb:F1} / {_snapshot.TotalMemoryGb:F0}GB";
        public string PcVramUsageText => _snapshot.VramUsedGb is { } vramUsed && _snapshot.VramTotalGb is { } vramTotal ? $"VRAM {vramUsed:F1} / {vramTotal:F1}GB" : "VRAM 자동 감시";

        /// <summary>
        /// States not listed, such as Analyzing, Protecting, Optimizing, Verifying or ErrorSafe,
        /// show the stop-preparation text. This matches PrimaryActionAsync, which cancels
        /// _operationCts in those states.
        /// </summary>
        public string MainButtonText => State switch
        {
            AppRunState.Idle => "방송 준비하기",
            AppRunState.Active => "방송 최적화 중단",
            AppRunState.Stopping => "원래대로 돌리는 중...",
            AppRunState.Recovering => "안전하게 복구 중...",
            _ => "준비 중단"
        };
        public string StateLabel => State switch
        {
            AppRunState.Idle => "준비 전",
            AppRunState.Active => "방송 보호 중",
            AppRunState.Analyzing => "PC 확인 중",
            AppRunState.Protecting => "보호 설정 중",
            AppRunState.Optimizing => "안전 최적화 중",
            AppRunState.Verifying => "최종 확인 중",
            AppRunState.Stopping => "중단 중",
            AppRunState.Recovering => "복구 중",
            _ => "안전 모드"
        };
        public string CpuText => $"{_snapshot.CpuPercent:F0}%";
        /// <summary>
        /// Gauge values are clamped to 0–100 while the texts keep the raw reading, so a 105°C CPU
        /// shows 105°C next to a full gauge. A missing sensor gives a gauge value of 0.
        /// </summary>
        public double CpuPercentValue => Math.Clamp(_snapshot.CpuPercent, 0, 100);
        public string CpuTemperatureText => _snapshot.CpuTemperatureC is { } cpuTemp ? $"{cpuTemp:F0}°C" : "-";
        public double CpuTemperatureValue => _snapshot.CpuTemperatureC is { } cpuTemp ? Math.Clamp(cpuTemp, 0, 100) : 0;
        public string MemoryText => _snapshot.TotalMemoryGb <= 0 ? "확인 중" : $"{_snapshot.UsedMemoryGb:F1} / {_snapshot.TotalMemoryGb:F0}GB";
        public double MemoryPercentValue => Math.Clamp(_snapshot.MemoryPercent, 0, 100);
        public string GpuText => _snapshot.GpuPercent is { } gpu ? $"{gpu:F0}%" : "-";
        public double GpuPercentValue => _snapshot.GpuPercent is { } gpu ? Math.Clamp(gpu, 0, 100) : 0;
        public string GpuTemperatureText => _snapshot.GpuTemperatureC is { } gpuTemp ? $"{gpuTemp:F0}°C" : "-";
        public double GpuTemperatureValue => _snapshot.GpuTemperatureC is { } gpuTemp ? Math.Clamp(gpuTemp, 0, 100) : 0;
        public string VramText => _snapshot.VramUsedGb is { } used && _snapshot.VramTotalGb is { } total ? $"{used:F1} / {total:F1}GB" : "자동 감시";
        public string NetworkText => $"업로드 {_snapshot.UploadMbps:F1} / 다운로드 {_snapshot.DownloadMbps:F1} Mbps";
        public string PingText => _snapshot.PingMs is { } ping ? $"{ping} ms" : "확인 중";
        public string MemoryPercentText => _snapshot.TotalMemoryGb <= 0 ? "-" : $"{_snapshot.MemoryPercent:F0}%";
        /// <summary>
        /// The VRAM percentage is used / total × 100, so 6 of 8 GB gives 75%. Both values and a
        /// positive total are required; otherwise the text is a dash and the gauge value is 0.
        /// </summary>
        public string VramPercentText => _snapshot.VramUsedGb is { } used && _snapshot.VramTotalGb is { } total && total > 0 ? $"{Math.Clamp(used / total * 100, 0, 100):F0}%" : "-";
        public double VramPercentValue => _snapshot.VramUsedGb is { } used && _snapshot.VramTotalGb is { } total && total > 0 ? Math.Clamp(used / total * 100, 0, 100) : 0;
        public string DashboardUploadText => $"{_snapshot.UploadMbps:F1} Mbps";
        /// <summary>
        /// OBS streaming takes precedence over the app state, so a live stream shows LIVE even
        /// while the app is Idle.
        /// </summary>
        public string DashboardLiveText => _obsStatus.Streaming ? "● LIVE" : State == AppRunState.Active ? "● 보호 중" : "● 대기";
        public string DashboardObsRenderText => _obsStatus.Connected ? $"{_obsStatus.RenderingLagPercent:F1}%" : "-";
        public string DashboardObsEncodeText => _obsStatus.Connected ? $"{_obsStatus.EncodingLagPercent:F1}%" : "-";
        /// <summary>
        /// Uses the worse of rendering and encoding lag. With 1.5% render lag and 3% encode lag the
        /// maximum is 3, which is at least 2 but under 5, so the frame-check text is shown.
        /// </summary>
        public string DashboardObsStabilityText
        {
            get
            {
                if (!_obsStatus.Running) return "OBS 미실행";
                if (!_obsStatus.Connected) return "OBS 기본 보호 중";
                var highestLag = Math.Max(_obsStatus.RenderingLagPercent, _obsStatus.EncodingLagPercent);
                if (highestLag >= 5) return "OBS 프레임 지연 주의";
                if (highestLag >= 2) return "OBS 프레임 확인";
                return "OBS 안정";
            }
        }
        public string ObsText => _obsStatus.Running ? (_obsStatus.Streaming ? "LIVE" : _obsStatus.Recording ? "녹화 중" : "실행 중") : "OBS 미실행";
        public string ObsFpsText => _obsStatus.ActiveFps is { } fps ? $"{fps:F1} FPS" : "자동 감시";
        public string ObsBitrateText => _obsStatus.BitrateKbps is { } bitrate ? $"{bitrate:N0} Kbps" : "자동 감시";
        public string ObsDropText => _obsStatus.Connected ? $"{_obsStatus.StreamDropPercent:F2}%" : "-";
        public string ObsCongestionText => _obsStatus.Connected && _obsStatus.OutputCongestion is not null ? $"{_obsStatus.CongestionPercent:F0}%" : "-";
        public string ObsStreamTimeText => _obsStatus.StreamDurationText;
        public string ObsConnectionText => _obsStatus.Running ? (_obsStatus.Connected ? "WebSocket 연결" : "기본 보호") : "OBS 미실행";
        /// <summary>
        /// The checks run in order, so a reconnecting output is reported before streaming. While
        /// streaming, a drop rate of 2% or more replaces the elapsed time; for example, 2.5% shows
        /// as DROP 2.5%.
        /// </summary>
        public string ObsPrecisionStateText =>
            !_obsStatus.Running ? "미실행" :
            !_obsStatus.Connected ? "기본 보호" :
            _obsStatus.OutputReconnecting ? "재연결 중" :
            _obsStatus.Streaming ? (_obsStatus.StreamDropPercent >= 2 ? $"LIVE · DROP {_obsStatus.StreamDropPercent:F1}%" : "LIVE · " + _obsStatus.StreamDurationText) :
            _obsStatus.Recording ? "녹화 중" : "대기";
        public string ObsPrecisionSummary
        {
            get
            {
                // Without a WebSocket connection the summary keeps OBS's own status text and adds
                // a note that basic protection continues. With a connection it lists versions and
                // live statistics, using a dash for a missing FPS or bitrate.
                if (!_obsStatus.Running) return "OBS가 실행 중이 아닙니다.";
                if (!_obsStatus.Connected) return _obsStatus.StatusText + " WebSocket 연결 없이 프로세스 보호와 기본 감시는 계속됩니다.";
                var version = string.IsNullOrWhiteSpace(_obsStatus.ObsVersion) ? "OBS" : "OBS " + _obsStatus.ObsVersion;
                var websocket = string.IsNullOrWhiteSpace(_obsStatus.ObsWebSocketVersion) ? "WebSocket" : "WebSocket " + _obsStatus.ObsWebSocketVersion;
                return $"{version} · {websocket} · FPS {_obsStatus.ActiveFps?.ToString("F1") ?? "-"} · 비트레이트 {(_obsStatus.BitrateKbps is { } bitrate ? $"{bitrate:N0} Kbps" : "-")} · 송출 누락 {_obsStatus.StreamDropPercent:F2}% · 혼잡 {_obsStatus.CongestionPercent:F0}% · 경과 {_obsStatus.StreamDurationText}";
            }
        }
        public string ProtectedCountText => $"{ProtectedProcesses.Count}개 보호 중";
        public string UserProtectedCountText => $"직접 추가 {UserProtectedPrograms.Count}개";
        /// <summary>
        /// The device count is shown once audio discovery found at least one device; otherwise the
        /// summary text set in PrepareAsync is shown.
        /// </summary>
        public string AudioText => _audioDevices > 0 ? $"{_audioDevices}개 장치 확인" : _audioSummary;
        public string WindowsStatusText => _windowsIssues == 0 ? "정상" : $"확인 {_windowsIssues}건";
        public string CleanupEstimateText => _cleanupEstimate > 0 ? FormatBytes(_cleanupEstimate) + " 정리 가능" : "안전 정리 가능 용량을 자동 분석합니다.";
        public string ModeText => _settings.Mode switch { OptimizationMode.Auto => "자동 모드", OptimizationMode.Minimum => "최소 모드", OptimizationMode.Balanced => "중간 모드", OptimizationMode.Maximum => "최대 모드", _ => "자동 모드" };
        public string SelectedModeLabel
        {
            get => _settings.Mode switch { OptimizationMode.Minimum => "최소", OptimizationMode.Balanced => "중간", OptimizationMode.Maximum => "최대", _ => "자동" };
            set
            {
                // Unknown labels map to Auto. The setting is saved at once and both mode texts are
                // raised; no preparation is run again.
                var mode = value switch { "최소" => OptimizationMode.Minimum, "중간" => OptimizationMode.Balanced, "최대" => OptimizationMode.Maximum, _ => OptimizationMode.Auto };
                if (_settings.Mode == mode) return;
                _settings.Mode = mode;
                _settingsService.Save(_settings);
                OnPropertyChanged(nameof(SelectedModeLabel));
                OnPropertyChanged(nameof(ModeText));
            }
        }
        /// <summary>
        /// "자동" lets the palette follow the health grade; the others fix one of ThemeService's
        /// palettes. The choice is saved and applied at once.
        /// </summary>
        public IReadOnlyList<string> ThemeOptions { get; } = new[] { "자동", "파랑", "회색", "빨강" };
        public string SelectedTheme
        {
            // HealthGrade values double as palette ids: Good for blue, Fair for grey, Bad for red.
            // A null palette reads as automatic.
            get => _settings.ThemePalette switch { HealthGrade.Good => "파랑", HealthGrade.Fair => "회색", HealthGrade.Bad => "빨강", _ => "자동" };
            set
            {
                HealthGrade? palette = value switch { "파랑" => HealthGrade.Good, "회색" => HealthGrade.Fair, "빨강" => HealthGrade.Bad, _ => null };
                // The comparison is on the nullable value, so switching from blue to automatic
                // (Good to null) counts as a change.
                if (_settings.ThemePalette == palette) return;
                _settings.ThemePalette = palette;
                _settingsService.Save(_settings);
                // FixedPalette is set before Apply, so the current grade is re-applied under the
                // new choice at once.
                _theme.FixedPalette = palette;
                _theme.Apply(_healthGrade);
                OnPropertyChanged(nameof(SelectedTheme));
            }
        }
        public string PreparationOutcomeTitle => _preparationAssessment.Title;
        public string PreparationOutcomeSummary => _preparationAssessment.Summary;
        public string PreparationOutcomeLevel => _preparationAssessment.Level;
        public string PreparationEffectiveModeText => _preparationAssessment.EffectiveModeText;
        public string PreparationRecommendedProfile => _preparationAssessment.RecommendedProfile;

        /// <summary>
        /// Stores the assessment and raises the five texts read from it. PrepareAsync calls this
        /// twice: once for the first assessment and once for the final one.
        /// </summary>
        private void ApplyPreparationAssessment(BroadcastPreparationAssessment assessment)
        {
            _preparationAssessment = assessment;
            OnPropertyChanged(nameof(PreparationOutcomeTitle));
            OnPropertyChanged(nameof(PreparationOutcomeSummary));
            OnPropertyChanged(nameof(PreparationOutcomeLevel));
            OnPropertyChanged(nameof(PreparationEffectiveModeText));
            OnPropertyChanged(nameof(PreparationRecommendedProfile));
        }
        public BroadcastEnvironmentInsight BroadcastEnvironmentInsight => _broadcastEnvironmentInsight;
        public string BroadcastEnvironmentKind => _broadcastEnvironmentInsight.Kind;
        public string BroadcastEnvironmentTitle => _broadcastEnvironmentInsight.Title;
        public string BroadcastEnvironmentSummary => _broadcastEnvironmentInsight.Summary;
        public string BroadcastEnvironmentConfidenceText => _broadcastEnvironmentInsight.ConfidenceText;
        public string BroadcastEnvironmentShortText => _broadcastEnvironmentInsight.ShortText;
        /// <summary>
        /// Re-detects the broadcast environment and then refreshes learning for its group, so the
        /// learning insight matches the group just detected. InitializeAsync, PrepareAsync and
        /// every third monitor tick call it.
        /// </summary>
        private void RefreshBroadcastEnvironment()
        {
            _broadcastEnvironmentInsight = _environmentDetectionService.Analyze();
            OnPropertyChanged(nameof(BroadcastEnvironmentInsight));
            OnPropertyChanged(nameof(BroadcastEnvironmentKind));
            OnPropertyChanged(nameof(BroadcastEnvironmentTitle));
            OnPropertyChanged(nameof(BroadcastEnvironmentSummary));
            OnPropertyChanged(nameof(BroadcastEnvironmentConfidenceText));
            OnPropertyChanged(nameof(BroadcastEnvironmentShortText));
            RefreshBroadcastLearning(_broadcastEnvironmentInsight.LearningGroup);
        }
        public string BroadcastStartAdviceLevel => _broadcastStartAdvice.Level;
        public string BroadcastStartAdviceTitle => _broadcastStartAdvice.Title;
        public string BroadcastStartAdviceDetail => _broadcastStartAdvice.Detail;
        public string BroadcastStartAdviceRecommendation => _broadcastStartAdvice.RecommendationText;
        /// <summary>
        /// Combines the latest snapshot, the speed result and the newest history entry
        /// (BroadcastHistory is kept newest first), then lets the environment service adjust the
        /// advice. It runs after every Refresh as well as from NotifySpeedResult and
        /// RefreshBroadcastHistory.
        /// </summary>
        private void UpdateBroadcastStartAdvice()
        {
            var baseAdvice = _startAdvisor.Analyze(_snapshot, _speedResult, BroadcastHistory.FirstOrDefault());
            _broadcastStartAdvice = _environmentDetectionService.Apply(baseAdvice, _broadcastEnvironmentInsight);
            OnPropertyChanged(nameof(BroadcastStartAdviceLevel));
            OnPropertyChanged(nameof(BroadcastStartAdviceTitle));
            OnPropertyChanged(nameof(BroadcastStartAdviceDetail));
            OnPropertyChanged(nameof(BroadcastStartAdviceRecommendation));
        }
        public BroadcastProfileLearningInsight BroadcastLearningInsight => _broadcastLearningInsight;
        public string BroadcastLearningStatus => _broadcastLearningInsight.Status;
        public string BroadcastLearningTitle => _broadcastLearningInsight.Title;
        public string BroadcastLearningSummary => _broadcastLearningInsight.Summary;
        public string BroadcastLearningConfidenceText => _broadcastLearningInsight.ConfidenceText;
        public string BroadcastLearningScopeText => _broadcastLearningInsight.ScopeText;
        public string BroadcastLearningConfigurationText => _broadcastLearningInsight.IsReady ? _broadcastLearningInsight.LearnedProfileName + " · " + _broadcastLearningInsight.LearnedModeText : "표본을 수집하는 중";
        private void RefreshBroadcastLearning(string? environmentGroup = null)
        {
            // A blank argument falls back to the current environment's learning group.
            // RefreshBroadcastHistory relies on this when it calls the method without one.
            var effectiveGroup = string.IsNullOrWhiteSpace(environmentGroup)
                ? _broadcastEnvironmentInsight.LearningGroup
                : environmentGroup;
            _broadcastLearningInsight = _profileLearningService.Analyze(BroadcastHistory.ToArray(), effectiveGroup);
            OnPropertyChanged(nameof(BroadcastLearningInsight));
            OnPropertyChanged(nameof(BroadcastLearningStatus));
            OnPropertyChanged(nameof(BroadcastLearningTitle));
            OnPropertyChanged(nameof(BroadcastLearningSummary));
            OnPropertyChanged(nameof(BroadcastLearningConfidenceText));
            OnPropertyChanged(nameof(BroadcastLearningScopeText));
            OnPropertyChanged(nameof(BroadcastLearningConfigurationText));
        }
        public bool BroadcastHistoryAvailable => BroadcastHistory.Count > 0;
        public string BroadcastHistoryCountText => BroadcastHistory.Count == 0 ? "기록 없음" : $"최근 {BroadcastHistory.Count}회 저장";
        public BroadcastHistoryTrend BroadcastHistoryTrend => _broadcastHistoryTrend;
        public string BroadcastHistoryTrendTitle => _broadcastHistoryTrend.Title;
        public string BroadcastHistoryTrendDetail => _broadcastHistoryTrend.Detail;
        public string BroadcastHistoryScoreChangeText => _broadcastHistoryTrend.ScoreChangeText;
        private void RefreshBroadcastHistory(IReadOnlyList<BroadcastHistoryEntry> items)
        {
            BroadcastHistory.Clear();
            // Keeps the 30 most recent entries by EndedAt, newest first, so 45 stored entries give
            // 30 here. The collection must be filled before the trend, learning and start advice
            // below, because all three read it.
            foreach (var item in items.OrderByDescending(x => x.EndedAt).Take(30))
                BroadcastHistory.Add(item);
            _broadcastHistoryTrend = _historyService.Compare(BroadcastHistory.ToArray());
            OnPropertyChanged(nameof(BroadcastHistoryAvailable));
            OnPropertyChanged(nameof(BroadcastHistoryCountText));
            OnPropertyChanged(nameof(BroadcastHistoryTrend));
            OnPropertyChanged(nameof(BroadcastHistoryTrendTitle));
            OnPropertyChanged(nameof(BroadcastHistoryTrendDetail));
            OnPropertyChanged(nameof(BroadcastHistoryScoreChangeText));
            RefreshBroadcastLearning();
            UpdateBroadcastStartAdvice();
        }
        public BroadcastSessionReport? LastBroadcastReport => _lastBroadcastReport;
        public bool BroadcastReportAvailable => _lastBroadcastReport is not null;
        public string BroadcastReportSummary => _lastBroadcastReport?.Summary ?? "아직 완료된 방송 리포트가 없습니다.";
        public string BroadcastReportDurationText => _lastBroadcastReport?.DurationText ?? "-";
        public string BroadcastReportAlertCountText => _lastBroadcastReport?.AlertCountText ?? "-";

        public BroadcastProfileDefinition? SelectedBroadcastProfile
        {
            get => _selectedBroadcastProfile;
            set
            {
                // An unchanged selection returns early. Otherwise the summary is raised, and so is
                // the delete command's availability, which depends on IsBuiltIn.
                if (!SetProperty(ref _selectedBroadcastProfile, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(SelectedBroadcastProfileSummary));
                (DeleteBroadcastProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
        public string SelectedBroadcastProfileSummary => SelectedBroadcastProfile?.Summary ?? "프로필을 선택하세요.";
        public string NewBroadcastProfileName
        {
            get => _newBroadcastProfileName;
            set => SetProperty(ref _newBroadcastProfileName, value);
        }
        private void RefreshBroadcastProfiles()
        {
            // Guards against settings that lack the list, because later code adds to it and
            // queries it directly.
            _settings.BroadcastProfiles ??= new List<BroadcastProfileDefinition>();

            // The saved selection is matched by id; a blank id falls back to the built-in auto
            // profile.
            var desiredId = string.IsNullOrWhiteSpace(_settings.SelectedBroadcastProfileId)
                ? "builtin-auto"
                : _settings.SelectedBroadcastProfileId;
            // Built-ins come first, in the order the service returns them. User profiles follow,
            // sorted by name with a current-culture, case-insensitive comparison. Null entries,
            // entries with a blank id and entries flagged as built-in are skipped.
            BroadcastProfiles.Clear();
            foreach (var builtIn in BroadcastProfileService.BuiltIns()) BroadcastProfiles.Add(builtIn);
            foreach (var profile in _settings.BroadcastProfiles
                .Where(x => x is not null)
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .Where(x => !x.IsBuiltIn)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // A missing process list is replaced with an empty one, so callers can read Count
                // without a null check.
                profile.ProtectedProcesses ??= new List<string>();
                BroadcastProfiles.Add(profile);
            }

            // If the saved id no longer exists, the first profile is selected instead. Its id is
            // written back to _settings without saving.
            SelectedBroadcastProfile = BroadcastProfiles.FirstOrDefault(x => x.Id.Equals(desiredId, StringComparison.OrdinalIgnoreCase))
                ?? BroadcastProfiles.FirstOrDefault();
            if (SelectedBroadcastProfile is not null)
            {
                _settings.SelectedBroadcastProfileId = SelectedBroadcastProfile.Id;
            }
        }

        private async Task ApplySelectedBroadcastProfileAsync()
        {
            // The mode and selected id are saved before the process list is merged.
            // AddUserProtectedProgramsAsync only adds names, so programs the user already protects
            // stay protected even if the profile lacks them.
            if (State != AppRunState.Idle || SelectedBroadcastProfile is not { } profile) return;
            _settings.Mode = profile.Mode;
            _settings.SelectedBroadcastProfileId = profile.Id;
            _settingsService.Save(_settings);
            OnPropertyChanged(nameof(SelectedModeLabel));
            OnPropertyChanged(nameof(ModeText));
            OnPropertyChanged(nameof(SelectedBroadcastProfileSummary));
            if (profile.ProtectedProcesses.Count > 0)
            {
                await AddUserProtectedProgramsAsync(profile.ProtectedProcesses);
            }
            StatusMessage = profile.Name + " 프로필을 적용했습니다. 기존 방송 보호 목록은 삭제하지 않고 안전하게 유지합니다.";
            Add("방송 프로필 적용: " + profile.Name + " · " + profile.ModeText);
        }

        private void SaveCurrentBroadcastProfile()
        {
            if (State != AppRunState.Idle) return;
            // A blank name gets the first free numbered default name: if numbered profiles 1 and 2
            // exist, the loop stops at 3.
            var name = NewBroadcastProfileName.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                var next = 1;
                while (_settings.BroadcastProfiles.Any(x => x.Name.Equals($"내 프로필 {next}", StringComparison.CurrentCultureIgnoreCase)))
                {
                    next++;
                }
                name = $"내 프로필 {next}";
            }

            // Saving under the name of an existing user profile (compared case-insensitively)
            // overwrites that profile and keeps its id. A new profile gets an id built from a
            // fresh GUID in N format.
            var existing = _settings.BroadcastProfiles.FirstOrDefault(x => !x.IsBuiltIn && x.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            if (existing is null)
            {
                existing = new BroadcastProfileDefinition
                {
                    Id = "user-" + Guid.NewGuid().ToString("N"),
                    Name = name,
                    IsBuiltIn = false
                };
                _settings.BroadcastProfiles.Add(existing);
            }

            existing.Name = name;
            existing.Mode = _settings.Mode;
            // The profile stores a sorted, de-duplicated copy of the current user-protected names,
            // dropping entries that normalize to empty.
            existing.ProtectedProcesses = _settings.UserProtectedProcesses
                .Select(DetectionCatalog.Normalize)
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _settings.SelectedBroadcastProfileId = existing.Id;
            _settingsService.Save(_settings);
            NewBroadcastProfileName = "";
            // RefreshBroadcastProfiles rebuilds the collection, so the selection is looked up
            // again by id. If that lookup fails, the selection made by the refresh is kept.
            RefreshBroadcastProfiles();
            SelectedBroadcastProfile = BroadcastProfiles.FirstOrDefault(x => x.Id == existing.Id) ?? SelectedBroadcastProfile;
            StatusMessage = name + " 프로필을 저장했습니다. 현재 최적화 모드와 사용자 보호 프로그램 목록을 기억합니다.";
            Add("방송 프로필 저장: " + name);
        }

        private void DeleteSelectedBroadcastProfile()
        {
            if (State != AppRunState.Idle || SelectedBroadcastProfile is not { IsBuiltIn: false } profile) return;
            // Removes every user profile with that id (case-insensitive), resets the selection to
            // the built-in auto profile and rebuilds the list. User-protected programs are left
            // untouched.
            _settings.BroadcastProfiles.RemoveAll(x => x.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
            _settings.SelectedBroadcastProfileId = "builtin-auto";
            _settingsService.Save(_settings);
            RefreshBroadcastProfiles();
            StatusMessage = profile.Name + " 사용자 프로필을 삭제했습니다. 방송 보호 프로그램 자체는 삭제하지 않았습니다.";
            Add("방송 프로필 삭제: " + profile.Name);
        }

        public BroadcastRecommendation? LastBroadcastRecommendation => _lastBroadcastRecommendation;
        public bool BroadcastRecommendationAvailable => _lastBroadcastRecommendation is not null;
        public bool CanApplyRecommendation => State == AppRunState.Idle && _lastBroadcastRecommendation is not null;
        public string BroadcastRecommendationGrade => _lastBroadcastRecommendation?.Grade ?? "-";
        public string BroadcastRecommendationTitle => _lastBroadcastRecommendation?.Title ?? "방송 리포트가 생성되면 다음 방송 추천이 표시됩니다.";
        public string BroadcastRecommendationSummary => _lastBroadcastRecommendation?.Summary ?? "아직 분석할 방송 리포트가 없습니다.";
        public string BroadcastRecommendationObsAdvice => _lastBroadcastRecommendation?.ObsAdvice ?? "-";
        public string BroadcastRecommendationSystemAdvice => _lastBroadcastRecommendation?.SystemAdvice ?? "-";
        public string BroadcastRecommendationNetworkAdvice => _lastBroadcastRecommendation?.NetworkAdvice ?? "-";

        private async Task ApplyLastRecommendationAsync()
        {
            if (State != AppRunState.Idle || _lastBroadcastRecommendation is not { } recommendation) return;
            // The recommended mode is always applied. A profile is selected only when one has
            // exactly the recommended name (case-insensitive), and then its processes are merged
            // into the protected list.
            _settings.Mode = recommendation.RecommendedMode;
            var matchingProfile = BroadcastProfiles.FirstOrDefault(x => x.Name.Equals(recommendation.RecommendedProfileName, StringComparison.CurrentCultureIgnoreCase));
            if (matchingProfile is not null)
            {
                SelectedBroadcastProfile = matchingProfile;
                _settings.SelectedBroadcastProfileId = matchingProfile.Id;
                if (matchingProfile.ProtectedProcesses.Count > 0)
                {
                    await AddUserProtectedProgramsAsync(matchingProfile.ProtectedProcesses);
                }
            }
            _settingsService.Save(_settings);
            // Marks the next successful preparation as following a recommendation; PrepareAsync
            // passes this flag to the session tracker and then clears it.
            _recommendationAppliedForNextBroadcast = true;
            OnPropertyChanged(nameof(SelectedModeLabel));
            OnPropertyChanged(nameof(ModeText));
            OnPropertyChanged(nameof(SelectedBroadcastProfileSummary));
            StatusMessage = $"추천 설정을 적용했습니다. {recommendation.RecommendedProfileName} / {ModeText} 구성을 다음 방송에 사용할 수 있습니다.";
            Add("방송 리포트 추천 적용: " + recommendation.RecommendedProfileName + " · " + ModeText);
        }


        public async Task InitializeAsync()
        {
            // Both services' previous-session recovery runs first, before the first snapshot and
            // before the watcher can trigger a preparation.
            await _optimizer.RecoverPreviousSessionAsync();
            await _windowsTuning.RecoverPreviousSessionAsync();
            // The first snapshot skips the expensive sensors. The environment, the start advice
            // and an immediate health grade are computed from it.
            await Refresh(CancellationToken.None, includeExpensiveSensors: false);
            RefreshBroadcastEnvironment();
            UpdateBroadcastStartAdvice();
            UpdateHealthTheme(true);
            // Seeds the watcher's previous reading, so an OBS that is already running at launch
            // does not count as just started.
            _obsWasRunning = _protection.IsObsRunning();
            // WatchObs runs only when automatic start with OBS is enabled at this point.
            if (_settings.AutoStartWithObs)
            {
                _watcherCts = new CancellationTokenSource();
                _watcherTask = WatchObs(_watcherCts.Token);
            }
        }

        private async Task PrimaryActionAsync()
        {
            // Idle starts a preparation and Active stops it. In any working state the click only
            // requests cancellation, and the running job stops at its next token check.
            if (State == AppRunState.Idle) await PrepareAsync();
            else if (State == AppRunState.Active) await StopAsync();
            else
            {
                _operationCts?.Cancel();
                StatusMessage = "현재 단계가 안전하게 끝나는 즉시 준비 작업을 중단합니다.";
            }
        }

        private async Task PrepareAsync()
        {
            if (State != AppRunState.Idle) return;
            // The previous job's token source is disposed before a new one is created. The Idle
            // check above keeps a second preparation from starting over a running one.
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            var token = _operationCts.Token;
            BeginOperation("방송 준비 진행 상황", new[]
            {
                "PC 상태 확인",
                "방송 프로그램 확인",
                "게임·버츄얼·오디오 보호",
                "인터넷 상태 확인",
                "Windows 빠른 점검",
                "권장 최적화 결정",
                "안전 최적화 적용",
                "최적화 후 재검사",
                "방송 시작 전 전체 점검",
                "방송 측정 · OBS 설정 확인",
                "최종 방송 준비 판정"
            });
            PreflightVisible = false;
            PreflightChecks.Clear();
            RecentMessages.Clear();
            // Defaults for the preflight evaluation, replaced as the steps run.
            IReadOnlyList<AudioDeviceInfo> audio = Array.Empty<AudioDeviceInfo>();
            NetworkOptimizationResult network = new(false, false, "아직 확인하지 않았습니다.");
            QuickHealthResult health = new(Array.Empty<QuickHealthIssue>());
            var prepared = false;
            // Raised before the try block. The matching Finished event is raised in finally, with
            // prepared true only when every step reached the end.
            BroadcastPreparationStarted?.Invoke(this, EventArgs.Empty);
            try
            {
                // Registered programs are merged into _settings.UserProtectedProcesses before the
                // first step, so both assessments below see them.
                await EnsureMyBroadcastProgramsProtectedAsync();
                State = AppRunState.Analyzing;
                Headline = "방송에 필요한 항목을 자동으로 확인하고 있어요.";
                Add("방송 준비 시작");
                StartStep(0, "PC 상태를 확인하고 있어요.");
                // Each awaited service call receives the token, so a cancel from
                // PrimaryActionAsync surfaces as OperationCanceledException and goes to the cancel
                // path below.
                await Refresh(token);
                CompleteStep(0);
                ProgressPercent = 12;
                State = AppRunState.Protecting;
                StartStep(1, "OBS/XSplit 같은 방송 프로그램을 확인하고 있어요.");
                // The OBS status read here later decides whether network optimization, the health
                // scan and low-disk cleanup treat the session as live.
                _obsStatus = await _obs.GetStatusAsync(token);
                NotifyObs();
                CompleteStep(1);
                ProgressPercent = 25;
                StartStep(2, "게임·버츄얼·오디오 장비를 먼저 보호하고 있어요.");
                // Only the device count and the first device's name are kept for display; the full
                // list goes to the preflight evaluation.
                audio = await _audio.DiscoverAsync(token);
                _audioDevices = audio.Count;
                _audioSummary = audio.FirstOrDefault()?.Name ?? "오디오 장치 자동 보호";
                OnPropertyChanged(nameof(AudioText));
                // This protection snapshot is reused for both assessments, the optimizer and the
                // audio baseline, so they all see the same set of processes.
                var protectedSnapshot = _protection.Snapshot();
                ReplaceProtected(protectedSnapshot);
                RefreshBroadcastEnvironment();
                UpdateBroadcastStartAdvice();
                Add("방송 환경 자동 인식 · " + _broadcastEnvironmentInsight.Kind + " · " + _broadcastEnvironmentInsight.ConfidenceText);
                CompleteStep(2);
                ProgressPercent = 37;
                StartStep(3, "인터넷 상태를 확인하고 있어요.");
                // The network and memory steps report through Progress objects that write
                // StatusMessage. The network result is kept for the preflight, and its message is
                // logged only when the connection or DNS is not healthy.
                network = await _network.QuickOptimizeAsync(
                    live: _obsStatus.Streaming,
                    progress: new Progress<string>(x => StatusMessage = x),
                    token: token);
                // Memory optimization uses the snapshot taken in step 0.
                var memoryResult = await _memoryOptimization.OptimizeAsync(
                    _snapshot,
                    new Progress<string>(x => StatusMessage = x),
                    token);
                Add(memoryResult.Message);
                if (!network.Connected || !network.DnsHealthy)
                {
                    Add(network.Message);
                }
                CompleteStep(3);
                ProgressPercent = 50;
                StartStep(4, "Windows에 방송을 방해할 문제가 없는지 빠르게 확인하고 있어요.");
                health = await _health.QuickScanAsync(_obsStatus.Streaming, token);
                _windowsIssues = health.Issues.Count;
                OnPropertyChanged(nameof(WindowsStatusText));
                UpdateHealthTheme(true);
                // Only the first three issues are logged. A LOW_DISK issue triggers a cleanup only
                // when OBS is not streaming.
                foreach (var issue in health.Issues.Take(3))
                    Add($"{issue.Title}: {issue.Description}");
                if (health.Issues.Any(x => x.Code == "LOW_DISK") && !_obsStatus.Streaming)
                    await _cleanup.CleanupAsync(false, new Progress<OperationProgress>(p => StatusMessage = p.Detail), token);
                CompleteStep(4);
                ProgressPercent = 50;
                StartStep(5, "현재 상태와 최근 방송 기록을 바탕으로 안전한 최적화 강도를 결정하고 있어요.");
                // The first assessment, made without preflight results, sets the mode the
                // optimizer uses in step 6. In Auto mode the log shows the chosen mode and
                // profile; otherwise it reports that the user's choice is kept.
                var firstPreparationAssessment = _preparationService.Assess(
                    _snapshot,
                    _broadcastStartAdvice,
                    _settings.Mode,
                    SelectedBroadcastProfile?.Name ?? "자동 안정형",
                    protectedSnapshot,
                    _settings.UserProtectedProcesses,
                    BroadcastHistory.FirstOrDefault());
                _activeOptimizationMode = firstPreparationAssessment.EffectiveMode;
                ApplyPreparationAssessment(firstPreparationAssessment);
                if (_settings.Mode == OptimizationMode.Auto)
                {
                    Add($"자동 최적화 결정: {_activeOptimizationMode} · {firstPreparationAssessment.RecommendedProfile}");
                }
                else
                {
                    Add($"사용자 선택 최적화 유지: {_activeOptimizationMode}");
                }
                CompleteStep(5);
                ProgressPercent = 60;
                State = AppRunState.Optimizing;
                StartStep(6, "OBS·게임·버츄얼·오디오 프로그램을 종료하지 않고 안전 최적화를 적용하고 있어요.");
                // Game Bar is stopped, Windows tuning is applied and then the optimizer runs, each
                // result logged. The optimizer's progress goes to both the status line and the
                // log.
                var gameBarResult = await _gameBarOptimization.StopRunningGameBarAsync(token);
                Add(gameBarResult);
                Add("CPU·GPU·RAM 준비 정리: Game Bar를 종료하고, StreamBoost 메모리 정리와 방송·게임 우선순위 조절을 한 번 적용합니다.");
                var windowsTuningResult = await _windowsTuning.ApplyAsync(new Progress<string>(x => StatusMessage = x), token);
                Add(windowsTuningResult);
                await _optimizer.ApplyAsync(_activeOptimizationMode, _snapshot, protectedSnapshot, new Progress<string>(x => { StatusMessage = x; Add(x); }), token);
                CompleteStep(6);
                ProgressPercent = 72;
                State = AppRunState.Verifying;
                StartStep(7, "최적화 후 CPU·GPU·메모리·OBS 상태를 다시 확인하고 있어요.");
                // The state is measured again after the changes, so the preflight and the final
                // assessment judge the optimized state.
                await Refresh(token);
                _obsStatus = await _obs.GetStatusAsync(token);
                NotifyObs();
                CompleteStep(7);
                ProgressPercent = 82;
                StartStep(8, "방송 시작 직전 CPU·GPU·RAM·VRAM·인터넷·OBS·오디오·저장공간을 확인하고 있어요.");
                // The recording directory from OBS is part of the preflight, along with the audio,
                // network and health results collected above.
                var recordingDirectory = await _obs.GetRecordingDirectoryAsync(token);
                var preflight = _preflight.Evaluate(_snapshot, _obsStatus, audio, network, health, recordingDirectory);
                // The final assessment includes the preflight and overwrites
                // _activeOptimizationMode. That value, not the one from step 5, is what the
                // session tracker records and what ReapplyBroadcastPriority later uses.
                var finalAssessment = _preparationService.Assess(
                    _snapshot,
                    _broadcastStartAdvice,
                    _settings.Mode,
                    SelectedBroadcastProfile?.Name ?? "자동 안정형",
                    protectedSnapshot,
                    _settings.UserProtectedProcesses,
                    BroadcastHistory.FirstOrDefault(),
                    preflight);
                _activeOptimizationMode = finalAssessment.EffectiveMode;
                ApplyPreparationAssessment(finalAssessment);
                // The assessment's extra checks are appended to the preflight items before
                // ApplyPreflight, so the checklist and its counts include both.
                var combinedPreflight = new BroadcastPreflightResult(preflight.Items.Concat(finalAssessment.ExtraChecks).ToArray());
                ApplyPreflight(combinedPreflight);
                CompleteStep(8);
                ProgressPercent = 90;
                StartStep(9, "OBS 설정을 읽고 송출 여유를 측정하고 있어요.");
                // Exceptions other than cancellation are handled inside this call, so a failed
                // speed test does not abort the preparation.
                await RunPreparationMeasurementAsync(token);
                CompleteStep(9);
                ProgressPercent = 96;
                StartStep(10, "모든 점검 결과를 합쳐 최종 방송 준비 상태를 판정하고 있어요.");
                var bottleneck = _bottleneck.Analyze(_snapshot, _obsStatus);
                BottleneckTitle = bottleneck.Title;
                BottleneckMessage = bottleneck.Message;
                UpdateHealthTheme(true);
                var outcomeTitle = finalAssessment.Title;
                var outcomeSummary = finalAssessment.Summary;
                // Overrides the preflight title, status and level that ApplyPreflight set, using
                // the final verdict; the summary adds the recommended profile.
                if (finalAssessment.IsNotRecommended)
                {
                    PreflightTitle = "방송 시작 전 확인이 필요합니다";
                    PreflightStatusText = "방송 비추천";
                    PreflightLevel = "warning";
                }
                else if (finalAssessment.NeedsAttention)
                {
                    PreflightTitle = "방송 준비 완료 · 확인 필요";
                    PreflightStatusText = "확인 필요";
                    PreflightLevel = "check";
                }
                else
                {
                    PreflightTitle = "방송 준비 완료";
                    PreflightStatusText = "준비 완료";
                    PreflightLevel = "good";
                }
                PreflightSummary = outcomeSummary + " 권장 프로필: " + finalAssessment.RecommendedProfile + ".";
                CompleteStep(10);
                ProgressPercent = 100;
                PinCompletedProgress(outcomeTitle, "원클릭 방송 준비 완료", outcomeSummary);
                // State must become Active before StartMonitor, because MonitorLoop loops only
                // while Active.
                State = AppRunState.Active;
                // End-of-broadcast tracking starts from the current reading: OBS counts as seen if
                // its process runs now, and streaming counts as seen only if the WebSocket already
                // reports a stream.
                _obsSeenDuringActive = _protection.IsObsRunning();
                _obsStreamingSeenDuringActive = _obsStatus.Connected && _obsStatus.Streaming;
                _obsStreamingStopStreak = 0;
                // The session opens with the final mode, the recommendation flag and the
                // environment group. StopAsync later completes it into a report.
                _sessionTracker.Begin(
                    SelectedBroadcastProfile?.Name ?? "자동 안정형",
                    _activeOptimizationMode,
                    _recommendationAppliedForNextBroadcast,
                    _broadcastEnvironmentInsight.LearningGroup,
                    _broadcastEnvironmentInsight.LearningGroupLabel,
                    _snapshot,
                    _obsStatus);
                _recommendationAppliedForNextBroadcast = false;
                _anomalyMonitor.Reset();
                ClearBroadcastAlert();
                _activeAudioProcessBaseline.Clear();
                // Builds the baseline from protected processes whose reason contains the audio
                // word, skipping names that normalize to empty. An empty baseline disables the
                // audio-loss check in MonitorLoop.
                foreach (var item in protectedSnapshot.Where(x => x.Reason.Contains("오디오", StringComparison.OrdinalIgnoreCase)))
                {
                    var normalized = DetectionCatalog.Normalize(item.Name);
                    if (normalized.Length > 0) _activeAudioProcessBaseline.Add(normalized);
                }
                Headline = outcomeTitle;
                StatusMessage = outcomeSummary;
                Add($"방송 시작 전 전체 점검 완료 · 정상 {combinedPreflight.GoodCount} · 확인 {combinedPreflight.CheckCount} · 주의 {combinedPreflight.WarningCount}");
                Add($"최종 방송 준비 판정: {outcomeTitle} · 적용 모드 {_activeOptimizationMode}");
                Add("실시간 방송 보호 시작");
                StartMonitor();
                prepared = true;
            }
            catch (OperationCanceledException)
            {
                await ReturnIdle("방송 준비를 중단했습니다.");
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("방송 준비 오류", ex);
                State = AppRunState.ErrorSafe;
                Headline = "일부 기능을 확인하지 못했습니다.";
                StatusMessage = "방송 프로그램은 종료하지 않고 안전하게 원래 상태로 복구합니다.";
                await ReturnIdle("안전하게 복구했습니다.");
            }
            finally
            {
                BroadcastPreparationFinished?.Invoke(this, new BroadcastPreparationFinishedEventArgs(prepared));
            }
        }

        private async Task StopAsync()
        {
            // Runs the same way whether the user pressed stop or MonitorLoop detected the end of
            // the broadcast. The monitor and any job are cancelled before anything is restored.
            BeginOperation("최적화 중단 및 복원", new[] { "실시간 감시 중단", "임시 설정 복원", "현재 상태로 복귀" });
            State = AppRunState.Stopping;
            Headline = "StreamBoost 최적화만 중단하고 있어요.";
            StatusMessage = "OBS·게임·버츄얼·오디오 프로그램은 그대로 유지합니다.";
            ReportOperationProgress(new OperationProgress(20, "실시간 감시 중단", "실시간 상태 감시를 안전하게 중단하고 있어요."));
            _monitorCts?.Cancel();
            _operationCts?.Cancel();
            ReportOperationProgress(new OperationProgress(55, "임시 설정 복원", "StreamBoost가 임시로 변경한 설정만 원래대로 돌리고 있어요."));
            // The optimizer is restored before Windows tuning, the reverse of the order in which
            // PrepareAsync applied them.
            await _optimizer.RestoreAsync();
            await _windowsTuning.RestoreAsync();
            ReportOperationProgress(new OperationProgress(100, "현재 상태로 복귀", "최적화 중단과 임시 설정 복원이 완료되었습니다."));
            // A short pause keeps the 100% stage on screen before the state changes.
            await Task.Delay(350);
            var report = _sessionTracker.Complete();
            // A null report leaves the history and recommendation unchanged; only the per-session
            // cleanup after this block runs.
            if (report is not null)
            {
                _lastBroadcastReport = report;
                // The report is analysed, and the raw recommendation is stored in history together
                // with the report. History and learning are then refreshed for the report's
                // environment group, and only after that does learning adjust the recommendation
                // kept in memory.
                _lastBroadcastRecommendation = _recommendationService.Analyze(report);
                var historyItems = _historyService.Add(report, _lastBroadcastRecommendation);
                RefreshBroadcastHistory(historyItems);
                RefreshBroadcastLearning(report.BroadcastEnvironmentGroup);
                _lastBroadcastRecommendation = _profileLearningService.Apply(_lastBroadcastRecommendation, _broadcastLearningInsight);
                OnPropertyChanged(nameof(LastBroadcastReport));
                OnPropertyChanged(nameof(BroadcastReportAvailable));
                OnPropertyChanged(nameof(BroadcastReportSummary));
                OnPropertyChanged(nameof(BroadcastReportDurationText));
                OnPropertyChanged(nameof(BroadcastReportAlertCountText));
                OnPropertyChanged(nameof(LastBroadcastRecommendation));
                OnPropertyChanged(nameof(BroadcastRecommendationAvailable));
                OnPropertyChanged(nameof(BroadcastRecommendationGrade));
                OnPropertyChanged(nameof(BroadcastRecommendationTitle));
                OnPropertyChanged(nameof(BroadcastRecommendationSummary));
                OnPropertyChanged(nameof(BroadcastRecommendationObsAdvice));
                OnPropertyChanged(nameof(BroadcastRecommendationSystemAdvice));
                OnPropertyChanged(nameof(BroadcastRecommendationNetworkAdvice));
                OnPropertyChanged(nameof(CanApplyRecommendation));
                (ApplyRecommendationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                Add("방송 리포트 생성 · " + report.DurationText + " · " + report.AlertCountText);
                Add("다음 방송 추천 · " + _lastBroadcastRecommendation.RecommendedProfileName + " · " + _lastBroadcastRecommendation.Grade);
                Add(_broadcastLearningInsight.IsReady 
                    ? $"{_broadcastLearningInsight.EnvironmentLabel} 전용 학습 반영 · {_broadcastLearningInsight.LearnedProfileName} · {_broadcastLearningInsight.LearnedModeText} · {_broadcastLearningInsight.ConfidenceText}"
                    : _broadcastLearningInsight.EnvironmentLabel + " 전용 학습 진행 · " + _broadcastLearningInsight.ConfidenceText);
            }
            // Per-session monitoring state is cleared whether or not a report was produced.
            _anomalyMonitor.Reset();
            _activeAudioProcessBaseline.Clear();
            _obsStreamingSeenDuringActive = false;
            _obsStreamingStopStreak = 0;
            ClearBroadcastAlert();
            State = AppRunState.Idle;
            Headline = "현재 상태";
            StatusMessage = "StreamBoost 최적화를 중단했습니다. OBS·게임·버츄얼·오디오 프로그램은 그대로 유지됩니다.";
        }

        private async Task ReturnIdle(string title)
        {
            // Unpins any finished result, so the progress panel follows the state again.
            ClearPinnedProgress();
            State = AppRunState.Recovering;
            // Restore failures are swallowed so recovery reaches Idle. The session is cancelled,
            // not completed, so this path stores nothing in history.
            try { await _optimizer.RestoreAsync(); } catch { }
            try { await _windowsTuning.RestoreAsync(); } catch { }
            _sessionTracker.Cancel();
            _anomalyMonitor.Reset();
            _activeAudioProcessBaseline.Clear();
            _obsStreamingSeenDuringActive = false;
            _obsStreamingStopStreak = 0;
            ClearBroadcastAlert();
            State = AppRunState.Idle;
            Headline = title;
            StatusMessage = "방송 프로그램과 오디오 장비는 건드리지 않았습니다.";
            ProgressPercent = 0;
        }

        private void ApplyPreflight(BroadcastPreflightResult result)
        {
            // Fills the checklist and sets the panel texts from the counts. No attention items
            // gives the ready state, any warning gives the warning state, and checks alone give
            // the reference state. PrepareAsync overrides the title, status and level afterwards.
            PreflightChecks.Clear();
            foreach (var item in result.Items) PreflightChecks.Add(item);
            PreflightVisible = true;
            if (result.AttentionCount == 0)
            {
                PreflightTitle = "방송 시작 전 점검 완료";
                PreflightStatusText = "준비 완료";
                PreflightLevel = "good";
                PreflightSummary = $"{result.Items.Count}개 항목을 확인했습니다. 현재 방송 시작을 방해할 문제가 감지되지 않았습니다.";
                return;
            }
            PreflightTitle = result.WarningCount > 0 ? "방송 시작 전 확인이 필요합니다" : "방송 시작 전 참고 항목이 있습니다";
            PreflightStatusText = result.WarningCount > 0 ? $"주의 {result.WarningCount} · 확인 {result.CheckCount}" : $"확인 {result.CheckCount}";
            PreflightLevel = result.WarningCount > 0 ? "warning" : "check";
            PreflightSummary = $"정상 {result.GoodCount}개 · 확인 {result.CheckCount}개 · 주의 {result.WarningCount}개입니다. 아래 항목을 확인한 뒤 방송을 시작하세요.";
        }

        private void BeginOperation(string title, IEnumerable<string> stages)
        {
            // Clears any pinned result and the counters, then replaces the step list with this
            // job's stage titles.
            _keepProgressVisible = false;
            OnPropertyChanged(nameof(IsProgressVisible));
            OperationTitle = title;
            OperationStage = "시작 준비 중";
            OperationCountText = "";
            ProgressPercent = 0;
            Steps.Clear();
            foreach (var stage in stages) Steps.Add(new ProgressStep(stage));
        }

        private void PinCompletedProgress(string title, string stage, string detail)
        {
            // Marks every step complete and keeps the panel visible after the state returns to
            // Idle or Active, until the next BeginOperation or ClearPinnedProgress.
            OperationTitle = title;
            OperationStage = stage;
            StatusMessage = detail;
            ProgressPercent = 100;
            foreach (var step in Steps) step.Complete();
            OperationCountText = Steps.Count > 0 ? $"{Steps.Count} / {Steps.Count} 단계 완료" : "완료";
            _keepProgressVisible = true;
            OnPropertyChanged(nameof(IsProgressVisible));
        }

        private void ClearPinnedProgress()
        {
            if (!_keepProgressVisible) return;
            _keepProgressVisible = false;
            OnPropertyChanged(nameof(IsProgressVisible));
        }

        private void ReportOperationProgress(OperationProgress p)
        {
            ProgressPercent = p.SafePercent;
            OperationStage = p.Stage;
            StatusMessage = p.Detail;
            if (Steps.Count > 0)
            {
                // Finds the first step whose title contains the reported stage, or is contained in
                // it, compared case-insensitively. In the cleanup list, the final re-check stage
                // matches the sixth step.
                int matched = -1;
                for (int i = 0; i < Steps.Count; i++)
                {
                    var title = Steps[i].Title;
                    if (title.Contains(p.Stage, StringComparison.OrdinalIgnoreCase) ||
                        p.Stage.Contains(title, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = i;
                        break;
                    }
                }
                if (matched >= 0)
                {
                    // Steps before the match are completed, the match is started, and later steps
                    // are reset unless already complete. With six cleanup steps and a match at
                    // index 1, the count text reads 2 / 6.
                    for (int i = 0; i < Steps.Count; i++)
                    {
                        if (i < matched) Steps[i].Complete();
                        else if (i == matched) Steps[i].Start();
                        else if (Steps[i].Status != "완료") Steps[i].Reset();
                    }
                    OperationCountText = $"{Math.Min(matched + 1, Steps.Count)} / {Steps.Count} 단계";
                }
            }
            // At 100% every step is marked complete, including ones that were never matched.
            if (p.SafePercent >= 100)
            {
                foreach (var step in Steps) step.Complete();
                if (Steps.Count > 0)
                {
                    OperationCountText = $"{Steps.Count} / {Steps.Count} 단계 완료";
                }
            }
        }

        private void StartMonitor()
        {
            // The old source is cancelled now but disposed only after its loop ends or 3 seconds
            // pass, so the old loop is not handed a disposed source while it is still running.
            _monitorCts?.Cancel();
            var old = _monitorCts;
            var oldTask = _monitorTask;
            _monitorCts = new CancellationTokenSource();
            _monitorTask = MonitorLoop(_monitorCts.Token);
            if (old is not null) _ = DisposeCtsAfterTaskAsync(old, oldTask);
        }

        private async Task MonitorLoop(CancellationToken token)
        {
            // Each pass refreshes the snapshot and then waits 3 seconds. OBS status, protection
            // and environment are re-read only on every third tick, about every 9 seconds plus
            // work time. The loop ends on cancellation, on disposal, or when State leaves Active.
            int tick = 0;
            while (!token.IsCancellationRequested && !_disposing && State == AppRunState.Active)
            {
                try
                {
                    if (_disposing) break;
                    await Refresh(token);
                    if (_disposing) break;
                    tick++;
                    var obsFresh = false;
                    var protectedFresh = false;
                    var audioProcessLost = false;
                    if (tick % 3 == 0)
                    {
                        _obsStatus = await _obs.GetStatusAsync(token);
                        NotifyObs();
                        var nextProtected = _protection.Snapshot();
                        ReplaceProtected(nextProtected);
                        RefreshBroadcastEnvironment();
                        UpdateBroadcastStartAdvice();
                        if (_protection.IsObsRunning()) _obsSeenDuringActive = true;
                        // Stream tracking uses WebSocket data only. A stream seen once arms the
                        // end detector. Each later read that shows no stream and no reconnect adds
                        // one to the streak; a streaming read resets it, and so does a read before
                        // the detector is armed or during a reconnect.
                        if (_obsStatus.Connected)
                        {
                            if (_obsStatus.Streaming)
                            {
                                if (!_obsStreamingSeenDuringActive)
                                {
                                    _obsStreamingSeenDuringActive = true;
                                    Add("OBS WebSocket에서 실제 방송 시작을 감지했습니다.");
                                }
                                _obsStreamingStopStreak = 0;
                            }
                            else if (_obsStreamingSeenDuringActive && !_obsStatus.OutputReconnecting)
                            {
                                _obsStreamingStopStreak++;
                            }
                            else
                            {
                                _obsStreamingStopStreak = 0;
                            }
                        }
                        obsFresh = true;
                        protectedFresh = true;
                        if (_activeAudioProcessBaseline.Count > 0)
                        {
                            var activeAudioNames = nextProtected
                                .Where(x => x.Reason.Contains("오디오", StringComparison.OrdinalIgnoreCase))
                                .Select(x => DetectionCatalog.Normalize(x.Name))
                                .Where(x => x.Length > 0)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                            // Audio loss means none of the baseline names is among the current
                            // audio processes; one surviving name is enough to count as present.
                            audioProcessLost = !_activeAudioProcessBaseline.Overlaps(activeAudioNames);
                        }
                    }
                    // The session tracker samples on every tick. obsFresh and protectedFresh tell
                    // the anomaly monitor whether OBS and protection data were re-read on this
                    // tick.
                    _sessionTracker.Sample(_snapshot, _obsStatus);
                    var anomaly = _anomalyMonitor.Evaluate(_snapshot, _obsStatus, _obsSeenDuringActive, obsFresh, audioProcessLost, protectedFresh);
                    ApplyBroadcastAlert(anomaly);
                    var bottleneck = _bottleneck.Analyze(_snapshot, _obsStatus);
                    BottleneckTitle = bottleneck.Title;
                    BottleneckMessage = bottleneck.Message;
                    UpdateHealthTheme();
                    // End of broadcast requires the restore setting, a stream seen earlier, a
                    // connected read that is neither streaming nor reconnecting, and a streak of
                    // at least 2. Because the streak grows only on every third tick, two stopped
                    // reads about 9 seconds apart are needed.
                    if (_settings.RestoreAfterBroadcast && _obsStreamingSeenDuringActive && _obsStatus.Connected && !_obsStatus.Streaming && !_obsStatus.OutputReconnecting && _obsStreamingStopStreak >= 2)
                    {
                        Add("OBS WebSocket에서 방송 종료를 확인했습니다. StreamBoost 임시 최적화를 복원합니다.");
                        // StopAsync cancels this loop's own token source, and the break leaves the
                        // loop right after.
                        await StopAsync();
                        break;
                    }
                    // Fallback without WebSocket data: OBS was seen running during this session
                    // and its process is now gone. tick > 5 means at least six passes have run,
                    // roughly 18 seconds.
                    if (_settings.RestoreAfterBroadcast && _obsSeenDuringActive && !_protection.IsObsRunning() && tick > 5)
                    {
                        Add("OBS 종료를 감지했습니다. StreamBoost 임시 최적화를 복원합니다.");
                        await StopAsync();
                        break;
                    }
                    await Task.Delay(3000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.Warn("실시간 감시 일부 실패: " + ex.Message);
                    // If cancellation arrives during this delay, the exception leaves the loop and
                    // the task ends as cancelled, which WaitForBackgroundTasksAsync and
                    // DisposeCtsAfterTaskAsync both tolerate.
                    await Task.Delay(3000, token);
                }
            }
        }

        private void ApplyBroadcastAlert(BroadcastAnomalyEvaluation evaluation)
        {
            // No current anomaly hides the alert. A current anomaly is shown on every tick, but it
            // is logged, recorded and raised as an event only when ShouldNotify is true.
            if (evaluation.Current is null)
            {
                ClearBroadcastAlert();
                return;
            }

            BroadcastAlertVisible = true;
            BroadcastAlertTitle = evaluation.Current.Title;
            BroadcastAlertMessage = evaluation.Current.Detail;
            BroadcastAlertLevel = evaluation.Current.Level;
            if (!evaluation.ShouldNotify) return;
            _sessionTracker.RecordAlert(evaluation.Current);
            Add("방송 이상 감지 · " + evaluation.Current.Title + ": " + evaluation.Current.Detail);
            LoggingService.Instance.Warn($"방송 이상 감지 [{evaluation.Current.Code}] {evaluation.Current.Title} - {evaluation.Current.Detail}");
            BroadcastAlertRaised?.Invoke(this, new BroadcastAlertEventArgs(evaluation.Current));
        }

        private void ClearBroadcastAlert()
        {
            // Resets to the calm texts. The HUD text is raised explicitly because hiding the alert
            // alone does not notify it.
            BroadcastAlertVisible = false;
            BroadcastAlertTitle = "방송 상태 안정";
            BroadcastAlertMessage = "현재 지속되는 이상 징후가 없습니다.";
            BroadcastAlertLevel = "good";
            OnPropertyChanged(nameof(BroadcastAlertHudText));
        }

        private async Task WatchObs(CancellationToken token)
        {
            // Polls every 5 seconds. While Idle with the setting on, a preparation starts on
            // either edge: the OBS process appearing, or the WebSocket reporting a stream that the
            // previous poll did not report.
            while (!token.IsCancellationRequested && !_disposing)
            {
                try
                {
                    if (_disposing) break;
                    var running = _protection.IsObsRunning();
                    var processStarted = running && !_obsWasRunning;
                    var realStreamStarted = false;
                    if (_settings.AutoStartWithObs && running && State == AppRunState.Idle)
                    {
                        var status = await _obs.GetStatusAsync(token);
                        // The shared OBS status is replaced only when this read reports OBS
                        // running.
                        if (status.Running)
                        {
                            _obsStatus = status;
                            NotifyObs();
                        }
                        // For example, if the previous poll was not streaming and this poll is
                        // connected and streaming, the result is true. On the next poll, still
                        // streaming, it is false because _obsWasStreaming is now true.
                        realStreamStarted = status.Connected && status.Streaming && !_obsWasStreaming;
                        _obsWasStreaming = status.Connected && status.Streaming;
                        if (processStarted || realStreamStarted)
                        {
                            Add(realStreamStarted ? "OBS 실제 방송 시작을 감지해 자동 방송 준비를 시작합니다." : "OBS 실행을 감지해 자동 방송 준비를 시작합니다.");
                            // Awaited inside the loop, so the watcher pauses for the whole
                            // preparation. While a session runs State is not Idle, so polls skip
                            // the start branch until the session ends.
                            await PrepareAsync();
                        }
                    }
                    else if (!running)
                    {
                        // Clearing the streaming memory when OBS is gone lets the first stream
                        // after a restart count as a new edge.
                        _obsWasStreaming = false;
                    }
                    // Updated on every poll, including non-Idle ones, so an OBS started during an
                    // Active session does not trigger a preparation once the app returns to Idle.
                    _obsWasRunning = running;
                    await Task.Delay(5000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.Warn("OBS 자동 감시 일부 실패: " + ex.Message);
                    await Task.Delay(5000, token);
                }
            }
        }

        private async Task RunPreparationMeasurementAsync(CancellationToken token)
        {
            try
            {
                // The OBS configuration and hardware information are read first. While OBS is
                // streaming the speed test is skipped, and the recommendation then uses the
                // previous speed result.
                _obsConfiguration = await _obs.GetConfigurationAsync(token);
                NotifyObsConfiguration();
                _pcInfo = await _pcInfoService.GetAsync(_snapshot, token);
                NotifyPcInfo();
                if (_obsStatus.Connected && _obsStatus.Streaming)
                {
                    Add("방송 중이라 업로드 부하 측정은 건너뛰고 OBS 설정만 읽었습니다.");
                }
                else
                {
                    _speedResult = await _speedTest.MeasureAsync(new Progress<OperationProgress>(x => StatusMessage = x.Detail), token);
                    NotifySpeedResult();
                    SpeedResultVisible = true;
                    Add(_speedResult.Success
                        ? $"방송 측정 완료 · 업로드 {_speedResult.UploadMbps:F1} Mbps · 다운로드 {_speedResult.DownloadMbps:F1} Mbps"
                        : "방송 측정 일부 실패 · " + _speedResult.Message);
                }
                UpdateObsRecommendation();
                Add("OBS 권장 설정 계산 완료 · " + _obsRecommendation.Summary);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so PrepareAsync's cancel path runs. Any other failure
                // is logged, and the recommendation is still computed from what is known.
                throw;
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("방송 준비 중 방송 측정 일부 실패: " + ex.Message);
                UpdateObsRecommendation();
                Add("방송 측정을 완료하지 못해 현재 확인된 정보로 OBS 권장 설정을 계산했습니다.");
            }
        }

        private async Task RunBroadcastMeasurementAsync()
        {
            // The first phase uses CancellationToken.None, so it can't be cancelled from the UI,
            // and it runs before State changes. If OBS is streaming, the method ends after reading
            // settings and computing the recommendation, without a load test.
            if (State != AppRunState.Idle) return;
            try
            {
                _obsConfiguration = await _obs.GetConfigurationAsync(CancellationToken.None);
                SpeedResultVisible = true;
                NotifyObsConfiguration();
                _obsStatus = await _obs.GetStatusAsync(CancellationToken.None);
                NotifyObs();
                _snapshot = await _monitor.CaptureAsync(CancellationToken.None, includeExpensiveSensors: true);
                _pcInfo = await _pcInfoService.GetAsync(_snapshot, CancellationToken.None);
                NotifyPcInfo();
                UpdateObsRecommendation();
                if (_obsStatus.Streaming)
                {
                    Headline = "방송 설정 측정이 완료되었습니다.";
                    StatusMessage = "방송 중에는 OBS 설정만 읽고, 송출 대역폭을 보호하기 위해 다운로드·업로드 부하 테스트는 건너뜁니다.";
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure in the first phase is only logged; the speed test below still runs.
                LoggingService.Instance.Warn("속도 측정 전 방송 상태 확인 실패: " + ex.Message);
            }
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            var token = _operationCts.Token;
            BeginOperation("방송 측정", new[] { "OBS 설정 읽기", "네트워크 준비 측정", "업로드 여유 측정", "방송 결과 계산" });
            State = AppRunState.Analyzing;
            Headline = "방송 설정과 네트워크 여유를 측정하고 있어요.";
            StatusMessage = "OBS 설정을 읽고 송출 전 네트워크 여유를 확인합니다. 방송 중에는 부하 측정을 실행하지 않습니다.";
            try
            {
                // A Progress created here posts reports back to the synchronization context
                // current at creation, where ReportOperationProgress maps each stage onto the four
                // step titles.
                IProgress<OperationProgress> progress = new Progress<OperationProgress>(ReportOperationProgress);
                _speedResult = await _speedTest.MeasureAsync(progress, token);
                SpeedResultVisible = true;
                NotifySpeedResult();
                UpdateObsRecommendation();
                // Success pins the finished panel with download, upload, ping and jitter. Failure
                // unpins it and shows the service's message.
                if (_speedResult.Success)
                {
                    var completedTitle = "방송 측정 완료";
                    var completedStage = "방송 측정 완료";
                    var completedDetail = $"다운로드 {_speedResult.DownloadMbps:F1} Mbps · 업로드 {_speedResult.UploadMbps:F1} Mbps · 핑 {(_speedResult.PingMs is { } ping ? $"{ping} ms" : "확인 불가")} · 지터 {(_speedResult.JitterMs is { } jitter ? $"{jitter:F1} ms" : "확인 불가")}";
                    PinCompletedProgress(completedTitle, completedStage, completedDetail);
                    Headline = "방송 측정 완료";
                }
                else
                {
                    ClearPinnedProgress();
                    OperationStage = "측정 실패";
                    StatusMessage = _speedResult.Message;
                    Headline = "방송 측정을 완료하지 못했습니다.";
                }
                State = AppRunState.Idle;
            }
            catch (OperationCanceledException)
            {
                ClearPinnedProgress();
                State = AppRunState.Idle;
                Headline = "방송 측정을 중단했습니다.";
                StatusMessage = "측정 작업만 중단했으며 네트워크 설정은 변경하지 않았습니다.";
            }
            catch (Exception ex)
            {
                ClearPinnedProgress();
                LoggingService.Instance.Error("방송 측정 오류", ex);
                State = AppRunState.Idle;
                Headline = "방송 측정을 완료하지 못했습니다.";
                StatusMessage = "네트워크 설정은 변경하지 않았습니다. 잠시 뒤 다시 시도해주세요.";
            }
        }

        private async Task ShowPcStatusAsync()
        {
            if (State != AppRunState.Idle) return;
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            var token = _operationCts.Token;
            BeginOperation("내 PC 점검", new[] { "컴퓨터 사양 확인", "드라이버 점검", "현재 사용량 확인", "상태 판정" });
            State = AppRunState.Analyzing;
            Headline = "내 PC 사양과 현재 상태를 확인하고 있어요.";
            try
            {
                // The progress values here (12, 38, 55, 82) are fixed rather than reported by the
                // services; PinCompletedProgress takes the panel to 100.
                ReportOperationProgress(new OperationProgress(12, "컴퓨터 사양 확인", "CPU·GPU·메모리·메인보드·Windows 정보를 확인하고 있어요."));
                _pcInfo = await _pcInfoService.GetAsync(_snapshot, token);
                NotifyPcInfo();
                ReportOperationProgress(new OperationProgress(38, "드라이버 점검", "그래픽·오디오·네트워크·칩셋 드라이버의 인식 상태와 Windows Update 항목을 확인하고 있어요."));
                _drivers = await _driverInspection.GetAsync(token);
                NotifyPcInfo();
                ReportOperationProgress(new OperationProgress(55, "현재 사용량 확인", "CPU·RAM·GPU·VRAM·디스크·인터넷 상태를 다시 확인하고 있어요."));
                await Refresh(token);
                _obsStatus = await _obs.GetStatusAsync(token);
                NotifyObs();
                ReportOperationProgress(new OperationProgress(82, "상태 판정", "현재 PC 상태를 좋음·보통·나쁨으로 판정하고 있어요."));
                // The health grade is applied immediately, so the pinned title and the Headline
                // use the fresh HealthText.
                UpdateHealthTheme(true);
                PcInfoVisible = true;
                PinCompletedProgress("내 PC 점검 완료", "현재 상태 · " + HealthText, HealthDetail);
                State = AppRunState.Idle;
                Headline = "현재 PC 상태 · " + HealthText;
            }
            catch (OperationCanceledException)
            {
                ClearPinnedProgress();
                State = AppRunState.Idle;
                Headline = "PC 상태 확인을 중단했습니다.";
                StatusMessage = "컴퓨터 설정은 변경하지 않았습니다.";
            }
            catch (Exception ex)
            {
                ClearPinnedProgress();
                LoggingService.Instance.Error("PC 상태 확인 오류", ex);
                State = AppRunState.Idle;
                Headline = "PC 상태를 모두 확인하지 못했습니다.";
                StatusMessage = "확인 가능한 정보만 유지하며 시스템 설정은 변경하지 않았습니다.";
            }
        }

        private async Task CleanupAsync()
        {
            // Refuses during an Active session, or while the last known OBS status reports
            // streaming.
            if (State == AppRunState.Active || _obsStatus.Streaming)
            {
                Headline = "현재 상태";
                StatusMessage = "현재 방송을 보호하고 있어 방송 중에는 대용량 PC 정리를 실행하지 않습니다.";
                return;
            }
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            var token = _operationCts.Token;
            BeginOperation("PC 정리 진행 상황", new[] { "임시파일", "브라우저 캐시", "Windows 썸네일 캐시", "Windows 업데이트 정리", "인터넷/배달 최적화 캐시", "현재 상태 재확인" });
            State = AppRunState.Analyzing;
            Headline = "PC 정리 중";
            StatusMessage = "개인 파일은 건드리지 않고 안전한 임시파일만 정리하고 있어요.";
            try
            {
                IProgress<OperationProgress> progress = new Progress<OperationProgress>(p =>
                {
                    ReportOperationProgress(p);
                });
                var result = await _cleanup.CleanupAsync(false, progress, token, refreshEstimate: true);
                // The token is checked again in case the cleanup returned normally after
                // cancellation, so a cancelled run does not report success.
                token.ThrowIfCancellationRequested();
                ReportOperationProgress(new OperationProgress(92, "현재 상태 재확인", "정리 후 CPU·메모리·인터넷·OBS·Windows 상태를 다시 확인하고 있어요."));
                // The estimate is cleared after a successful cleanup.
                _cleanupEstimate = 0;
                OnPropertyChanged(nameof(CleanupEstimateText));
                await Refresh(token);
                _obsStatus = await _obs.GetStatusAsync(token);
                NotifyObs();
                ReplaceProtected(_protection.Snapshot());
                // The health scan here always passes live false, because this path
                // already returned early when streaming.
                var health = await _health.QuickScanAsync(false, token);
                _windowsIssues = health.Issues.Count;
                OnPropertyChanged(nameof(WindowsStatusText));
                UpdateHealthTheme(true);
                var cleanupCompletedMessage = $"PC 정리 완료: {FormatBytes(result.TotalBytesFreed)} 확보, 사용 중 파일 {result.SkippedFiles:N0}개 건너뜀";
                ReportOperationProgress(new OperationProgress(100, "PC 정리 완료", "PC 정리와 현재 상태 확인이 모두 완료되었습니다."));
                PinCompletedProgress("PC 정리 완료", "PC 정리 완료", cleanupCompletedMessage + ". 100% 완료 화면을 유지합니다.");
                Add(cleanupCompletedMessage);
                State = AppRunState.Idle;
                Headline = "PC 정리 완료";
            }
            catch (OperationCanceledException)
            {
                ClearPinnedProgress();
                State = AppRunState.Idle;
                Headline = "현재 상태";
                StatusMessage = "PC 정리를 안전하게 중단했습니다. 사용 중이던 파일과 개인 파일은 건드리지 않았습니다.";
                OperationStage = "중단됨";
            }
            catch (Exception ex)
            {
                ClearPinnedProgress();
                LoggingService.Instance.Error("PC 정리 오류", ex);
                State = AppRunState.Idle;
                Headline = "현재 상태";
                StatusMessage = "일부 파일은 정리하지 못했습니다. 사용 중인 파일과 개인 파일은 건드리지 않았습니다.";
                OperationStage = "일부 항목 확인 필요";
            }
        }

        /// <summary>
        /// Windows repair. Scan progress is mapped to 0–35%, and repair progress to 35–96% and
        /// capped at 96. The final re-scan reports 96% and then 100%. For example, a repair that is
        /// half done shows 35 + round(50 × 0.61) = 65%, as 30.5 rounds to the even 30.
        /// </summary>
        private async Task RepairAsync()
        {
            if (State != AppRunState.Idle) return;
            _operationCts?.Dispose();
            _operationCts = new CancellationTokenSource();
            var token = _operationCts.Token;
            BeginOperation("Windows 문제 해결 진행 상황", new[] { "저장 공간", "재부팅 상태", "인터넷", "오디오", "장치", "Windows 오류 기록", "Windows 이미지 상태", "Windows 이미지 복구", "Windows 시스템 파일", "최종 재검사" });
            State = AppRunState.Analyzing;
            Headline = "Windows 문제를 자동으로 확인하고 있어요.";
            try
            {
                // The OBS status is read first because both the scan and the repair receive
                // whether OBS is streaming.
                _obsStatus = await _obs.GetStatusAsync(token);
                NotifyObs();
                IProgress<OperationProgress> progress = new Progress<OperationProgress>(p =>
                {
                    // A scan at 50% maps to round(17.5), which rounds to the even 18; a scan at
                    // 100% maps to 35.
                    var mapped = (int)Math.Round(p.SafePercent * 0.35);
                    ReportOperationProgress(new OperationProgress(mapped, p.Stage, p.Detail));
                });
                var scan = await _health.QuickScanAsync(_obsStatus.Streaming, token, progress);
                _windowsIssues = scan.Issues.Count;
                OnPropertyChanged(nameof(WindowsStatusText));
                UpdateHealthTheme(true);
                // A healthy scan finishes here without any repair.
                if (scan.IsHealthy)
                {
                    ReportOperationProgress(new OperationProgress(100, "문제 해결 완료", "Windows 상태가 정상입니다. 따로 해결할 문제가 없습니다."));
                    PinCompletedProgress("Windows 문제 해결 완료", "문제 해결 완료", "진단이 100% 완료되었습니다. 현재 Windows 상태가 정상이며 따로 해결할 문제가 없습니다.");
                    Headline = "Windows 문제 해결 완료";
                    State = AppRunState.Idle;
                    return;
                }
                // Recovering shows the recovery button text, and a click in this state cancels
                // _operationCts through PrimaryActionAsync.
                State = AppRunState.Recovering;
                IProgress<OperationProgress> repairProgress = new Progress<OperationProgress>(p => { var mapped = 35 + (int)Math.Round(p.SafePercent * 0.61); ReportOperationProgress(new OperationProgress(Math.Min(96, mapped), p.Stage, p.Detail)); });
                var actions = await _health.RepairAsync(_obsStatus.Streaming, scan.Issues, repairProgress, token);
                foreach (var action in actions) Add(action);
                // Checked after the repair returns, so a cancellation during repair skips the
                // re-scan.
                token.ThrowIfCancellationRequested();
                ReportOperationProgress(new OperationProgress(96, "최종 재검사", "복구 후 Windows 상태를 다시 확인하고 있어요."));
                var after = await _health.QuickScanAsync(_obsStatus.Streaming, token);
                _windowsIssues = after.Issues.Count;
                OnPropertyChanged(nameof(WindowsStatusText));
                UpdateHealthTheme(true);
                var finalTitle = after.IsHealthy ? "문제 해결 완료" : "문제 해결 작업 완료";
                var finalDetail = after.IsHealthy ? "Windows 문제 해결과 재검사가 100% 완료되었습니다." : "자동 문제 해결 작업은 100% 완료되었습니다. 남은 문제는 위험한 변경 없이 그대로 두었습니다.";
                ReportOperationProgress(new OperationProgress(100, finalTitle, finalDetail));
                PinCompletedProgress("Windows 문제 해결 완료", finalTitle, finalDetail);
                Headline = after.IsHealthy ? "Windows 문제 해결 완료" : "문제 해결 작업 완료 · 추가 확인 필요";
                State = AppRunState.Idle;
            }
            catch (OperationCanceledException)
            {
                ClearPinnedProgress();
                Headline = "현재 상태";
                StatusMessage = "문제 해결을 안전하게 중단했습니다. 강제 중단이 위험한 Windows 작업은 정상 종료 후 멈춥니다.";
                OperationStage = "중단됨";
                State = AppRunState.Idle;
            }
            catch (Exception ex)
            {
                ClearPinnedProgress();
                LoggingService.Instance.Error("Windows 복구 오류", ex);
                Headline = "현재 상태";
                StatusMessage = "일부 Windows 문제를 해결하지 못했습니다. 위험한 변경 없이 안전하게 중단했습니다.";
                OperationStage = "일부 항목 확인 필요";
                State = AppRunState.Idle;
            }
        }

        private (string Status, string Level, string Profile, string Bitrate, string Detail, string NetworkHeadroom) GetBroadcastNetworkAdvice()
        {
            // Without a successful measurement, a fixed ask-to-measure advice is returned.
            if (!_speedResult.Success)
            {
                return ("측정 필요", "check", "인터넷 속도를 먼저 측정하세요", "-", "업로드 속도·핑·지터를 측정하면 방송 가능 상태와 권장 OBS 비트레이트를 계산합니다.", "플랫폼별 비트레이트 제한은 해당 서비스 설정을 우선합니다.");
            }
            var rawUpload = Math.Max(0, _speedResult.UploadMbps);
            // A missing ping or jitter counts as 0, which applies no penalty.
            var pingMs = _speedResult.PingMs ?? 0;
            var jitterMs = _speedResult.JitterMs ?? 0;

            // 측정이 불안정하거나 지연·지터가 클수록 보수적인 권장치로 낮춥니다.
            var effectiveUpload = rawUpload;
            // Penalties multiply. 20 Mbps with 90 ms ping and 20 ms jitter gives 20 × 0.88 × 0.88
            // ≈ 15.5; with 130 ms ping instead it gives 20 × 0.72 × 0.88 ≈ 12.7. Quality counts as
            // unstable only on an exact match with the high-variance text.
            var unstableQuality = _speedResult.QualityText.Equals("변동 큼", StringComparison.OrdinalIgnoreCase);
            if (unstableQuality) effectiveUpload *= 0.72;
            if (pingMs > 120) effectiveUpload *= 0.72;
            else if (pingMs > 80) effectiveUpload *= 0.88;
            if (jitterMs > 30) effectiveUpload *= 0.72;
            else if (jitterMs > 15) effectiveUpload *= 0.88;

            string status;
            string level;
            string profile;
            string bitrate;
            // The bands use the penalized upload, with lower bounds of 25, 12, 8, 5 and 3 Mbps and
            // a last band below 3. The 15.5 from the example above lands in the 12 band.
            if (effectiveUpload >= 25)
            {
                status = "매우 충분";
                level = "good";
                profile = "1080p 60fps / 1440p 30fps";
                bitrate = "8,000 ~ 12,000 Kbps";
            }
            else if (effectiveUpload >= 12)
            {
                status = "충분";
                level = "good";
                profile = "1080p 60fps";
                bitrate = "6,000 ~ 8,000 Kbps";
            }
            else if (effectiveUpload >= 8)
            {
                status = "방송 가능";
                level = "good";
                profile = "1080p 30fps / 720p 60fps";
                bitrate = "4,500 ~ 6,000 Kbps";
            }
            else if (effectiveUpload >= 5)
            {
                status = "방송 가능 · 여유 적음";
                level = "check";
                profile = "720p 60fps / 1080p 30fps";
                bitrate = "3,000 ~ 4,500 Kbps";
            }
            else if (effectiveUpload >= 3)
            {
                status = "주의";
                level = "check";
                profile = "720p 30fps";
                bitrate = "2,000 ~ 3,000 Kbps";
            }
            else
            {
                status = "방송 어려움";
                level = "warning";
                profile = "480p ~ 720p 30fps";
                bitrate = "1,200 ~ 1,800 Kbps 이하";
            }

            // Instability, ping over 120 ms or jitter over 30 ms downgrades a good level to check.
            // The 12.7 case above lands in the 12 band as good and becomes check here.
            if (unstableQuality || pingMs > 120 || jitterMs > 30)
            {
                if (level == "good")
                {
                    status = "가능 · 안정성 확인";
                    level = "check";
                }
            }

            // The detail lists the raw upload, not the penalized one, plus ping and jitter when
            // they were measured.
            var details = new List<string> { $"측정 업로드 {rawUpload:F1} Mbps" };
            if (_speedResult.PingMs is { } measuredPing) details.Add($"핑 {measuredPing} ms");
            if (_speedResult.JitterMs is { } measuredJitter) details.Add($"지터 {measuredJitter:F1} ms");
            details.Add("신뢰도 " + _speedResult.QualityText);
            var detail = string.Join(" · ", details) + " 기준으로 회선 여유를 보수적으로 반영했습니다.";

            // 총 업로드의 60%(최대 18 Mbps)만 방송 권장 상한으로 봅니다.
            var recommendedCeiling = Math.Min(18, Math.Max(0, rawUpload * 0.6));
            var caution = $"회선 여유를 위해 측정 업로드의 약 60% 이하를 방송용 상한으로 보고 있습니다. " +
                          $"현재 네트워크 기준 여유 상한은 약 {recommendedCeiling:F1} Mbps입니다. " +
                          "실제 OBS 값은 Twitch·YouTube·치지직 등 방송 플랫폼의 허용 비트레이트가 더 낮으면 그 제한을 우선하세요.";
            return (status, level, profile, bitrate, detail, caution);
        }

        private void ApplyCurrentStatusSummary()
        {
            var bottleneck = _bottleneck.Analyze(_snapshot, _obsStatus);
            BottleneckTitle = bottleneck.Title;
            BottleneckMessage = bottleneck.Message;
            UpdateHealthTheme(true);
            Headline = "현재 상태 · " + HealthText;
            StatusMessage = bottleneck.Level == "good"
                ? "PC 상태를 다시 확인했습니다. 현재 큰 문제는 감지되지 않았습니다."
                : "현재 PC 상태를 다시 확인했습니다. 아래 상태 안내를 확인해주세요.";
        }

        private async Task Refresh(CancellationToken token, bool includeExpensiveSensors = true)
        {
            // Captures a new snapshot and raises every property computed from it; OBS and speed
            // properties are not raised here.
            _snapshot = await _monitor.CaptureAsync(token, includeExpensiveSensors);
            OnPropertyChanged(nameof(CpuText));
            OnPropertyChanged(nameof(CpuPercentValue));
            OnPropertyChanged(nameof(CpuTemperatureText));
            OnPropertyChanged(nameof(CpuTemperatureValue));
            OnPropertyChanged(nameof(MemoryText));
            OnPropertyChanged(nameof(MemoryPercentValue));
            OnPropertyChanged(nameof(GpuText));
            OnPropertyChanged(nameof(GpuPercentValue));
            OnPropertyChanged(nameof(GpuTemperatureText));
            OnPropertyChanged(nameof(GpuTemperatureValue));
            OnPropertyChanged(nameof(VramText));
            OnPropertyChanged(nameof(VramPercentValue));
            OnPropertyChanged(nameof(NetworkText));
            OnPropertyChanged(nameof(PingText));
            OnPropertyChanged(nameof(MemoryPercentText));
            OnPropertyChanged(nameof(VramPercentText));
            OnPropertyChanged(nameof(DashboardUploadText));
            OnPropertyChanged(nameof(PcCpuUsageText)); OnPropertyChanged(nameof(PcCpuTemperatureText)); OnPropertyChanged(nameof(PcGpuUsageText)); OnPropertyChanged(nameof(PcGpuTemperatureText)); OnPropertyChanged(nameof(PcRamUsageText)); OnPropertyChanged(nameof(PcVramUsageText));
            // After the snapshot come the debounced health grade, the start advice and then the
            // heartbeat, which outside Idle also schedules the throttled background jobs.
            UpdateHealthTheme();
            UpdateBroadcastStartAdvice();
            RecordSessionHeartbeat();
        }

        private void RecordSessionHeartbeat()
        {
            // Any non-Idle state counts as active, including Analyzing during cleanup and the PC
            // check, so those jobs' refreshes also reach the checks below.
            var broadcastActive = State != AppRunState.Idle;
            try
            {
                // A heartbeat failure is only logged, so the caller continues.
                SessionSentinel.Instance.Heartbeat(
                    _snapshot,
                    ProtectedProcesses.Select(x => x.DisplayName),
                    broadcastActive);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("실행 기록 갱신 생략: " + ex.Message);
            }

            if (!broadcastActive)
            {
                return;
            }

            // Each of these returns at once unless its own interval has passed and no earlier run
            // is still going.
            InspectWatchedPrograms(broadcastActive);
            ReapplyBroadcastPriority(broadcastActive);
            ImportWindowsEventsIfDue();
        }

        private void ReapplyBroadcastPriority(bool broadcastActive)
        {
            // Runs at most once per 20 seconds and is skipped while a previous run is still in
            // progress.
            if (!broadcastActive || _priorityApplyRunning)
            {
                return;
            }
            if (DateTimeOffset.Now - _lastPriorityApply < PriorityReapplyInterval)
            {
                return;
            }

            // The timestamp is taken before the run starts, so even a slow or failing run is
            // followed by a full interval before the next.
            _lastPriorityApply = DateTimeOffset.Now;
            _priorityApplyRunning = true;
            // The list, snapshot and mode are copied on the calling thread, and the background
            // task works on these copies.
            var processes = ProtectedProcesses.ToList();
            var snapshot = _snapshot;
            var mode = _activeOptimizationMode;
            _ = Task.Run(async () =>
            {
                try
                {
                    await _optimizer.ApplyToRunningProgramsAsync(
                        mode,
                        snapshot,
                        processes,
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.Warn("우선순위 재적용 생략: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally, so one failure does not block later runs.
                    _priorityApplyRunning = false;
                }
            });
        }

        /// <summary>
        /// Written by thread-pool tasks and read on the calling thread; volatile makes the check
        /// read the latest value written by the background task.
        /// </summary>
        private volatile bool _watchdogRunning;
        private volatile bool _priorityApplyRunning;

        private void ImportWindowsEventsIfDue()
        {
            if (_eventImportRunning)
            {
                return;
            }
            if (DateTimeOffset.Now - _lastEventImport < EventImportInterval)
            {
                return;
            }

            // Runs the event-log import at most once per 5 minutes in non-Idle states; a positive
            // import count is logged.
            _lastEventImport = DateTimeOffset.Now;
            _eventImportRunning = true;
            _ = Task.Run(() =>
            {
                try
                {
                    var imported = WindowsEventLogReader.Instance.Import();
                    if (imported > 0)
                    {
                        LoggingService.Instance.Info($"Windows 이벤트에서 문제 기록 {imported}건을 가져왔습니다.");
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.Warn("Windows 이벤트 읽기 생략: " + ex.Message);
                }
                finally
                {
                    _eventImportRunning = false;
                }
            });
        }

        private void InspectWatchedPrograms(bool broadcastActive)
        {
            if (_watchdogRunning)
            {
                return;
            }
            if (DateTimeOffset.Now - _lastWatchdogScan < WatchdogInterval)
            {
                return;
            }

            // At most every 20 seconds, each incident the watchdog reports is appended to the
            // incident history, logged and raised as an alert.
            _lastWatchdogScan = DateTimeOffset.Now;
            _watchdogRunning = true;
            var processes = ProtectedProcesses.ToList();
            var snapshot = _snapshot;
            _ = Task.Run(() =>
            {
                try
                {
                    foreach (var incident in _programWatchdog.Inspect(processes, snapshot, broadcastActive))
                    {
                        IncidentHistoryService.Instance.Append(incident);
                        LoggingService.Instance.Warn($"프로그램 문제 감지: {incident.Subject} - {incident.Kind}");
                        // This call runs on the thread-pool thread, so in this path
                        // BroadcastAlertRaised handlers are invoked off the UI thread.
                        RaiseProgramAlert(incident);
                    }
                }
                catch (Exception ex)
                {
                    LoggingService.Instance.Warn("프로그램 감시 생략: " + ex.Message);
                }
                finally
                {
                    _watchdogRunning = false;
                }
            });
        }

        private void RaiseProgramAlert(StartupIncident incident)
        {
            try
            {
                // The signal code is PROGRAM_ followed by the incident kind.
                // ProgramClosedDuringBroadcast maps to warning and every other kind to critical.
                // Exceptions from handlers are logged instead of thrown.
                BroadcastAlertRaised?.Invoke(
                    this,
                    new BroadcastAlertEventArgs(new BroadcastAnomalySignal(
                        $"PROGRAM_{incident.Kind}",
                        incident.Headline,
                        incident.Summary,
                        incident.Kind == StartupIncidentKind.ProgramClosedDuringBroadcast
                            ? "warning"
                            : "critical",
                        90)));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("프로그램 알림 생략: " + ex.Message);
            }
        }

        private void UpdateHealthTheme(bool immediate = false)
        {
            // Bad and immediate grades apply at once; other changes need the same candidate on
            // three consecutive calls. From Good, three Fair samples in a row apply Fair, and a
            // Good sample in between restarts the count. In MonitorLoop each tick calls this twice
            // (inside Refresh and after the anomaly check), so three agreeing calls can come from
            // two ticks.
            var candidate = HealthEvaluator.Evaluate(_snapshot, _obsStatus, _windowsIssues);
            if (immediate || candidate == HealthGrade.Bad)
            {
                ApplyHealthGrade(candidate);
                _pendingHealthGrade = candidate;
                _pendingHealthSamples = 0;
                return;
            }
            if (candidate != _pendingHealthGrade)
            {
                _pendingHealthGrade = candidate;
                _pendingHealthSamples = 1;
                return;
            }
            _pendingHealthSamples++;
            if (_pendingHealthSamples >= 3)
            {
                ApplyHealthGrade(candidate);
                _pendingHealthSamples = 0;
            }
        }

        private void ApplyHealthGrade(HealthGrade grade)
        {
            // The theme is re-applied even when the grade is unchanged; the texts are raised only
            // on a real change.
            if (_healthGrade == grade) { _theme.Apply(grade); return; }
            _healthGrade = grade;
            _theme.Apply(grade);
            OnPropertyChanged(nameof(HealthText));
            OnPropertyChanged(nameof(HealthDetail));
        }

        private void NotifySpeedResult()
        {
            OnPropertyChanged(nameof(SpeedDownloadText));
            OnPropertyChanged(nameof(SpeedUploadText));
            OnPropertyChanged(nameof(SpeedPingText));
            OnPropertyChanged(nameof(SpeedJitterText));
            OnPropertyChanged(nameof(SpeedServerText));
            OnPropertyChanged(nameof(SpeedMethodText));
            OnPropertyChanged(nameof(SpeedQualityText));
            OnPropertyChanged(nameof(SpeedSampleText));
            OnPropertyChanged(nameof(SpeedMeasuredAtText));
            OnPropertyChanged(nameof(SpeedMessage));
            OnPropertyChanged(nameof(NetworkBroadcastStatusText));
            OnPropertyChanged(nameof(NetworkBroadcastLevel));
            OnPropertyChanged(nameof(NetworkRecommendedProfileText));
            OnPropertyChanged(nameof(NetworkRecommendedBitrateText));
            OnPropertyChanged(nameof(NetworkBroadcastDetail));
            OnPropertyChanged(nameof(NetworkHeadroomText));
            // Start advice reads _speedResult, so it is recomputed together with the speed texts.
            UpdateBroadcastStartAdvice();
        }

        private void NotifyObsConfiguration()
        {
            OnPropertyChanged(nameof(ObsConfigurationProfileText));
            OnPropertyChanged(nameof(ObsConfigurationModeText));
            OnPropertyChanged(nameof(ObsConfigurationBitrateText));
            OnPropertyChanged(nameof(ObsConfigurationResolutionText));
            OnPropertyChanged(nameof(ObsConfigurationEncoderText));
            OnPropertyChanged(nameof(ObsConfigurationPresetText));
            OnPropertyChanged(nameof(ObsConfigurationMultipassText));
            OnPropertyChanged(nameof(ObsConfigurationProfileSettingText));
            OnPropertyChanged(nameof(ObsConfigurationMessage));
        }

        private void UpdateObsRecommendation()
        {
            // Builds the recommendation from hardware info, the snapshot, the speed result, the
            // OBS status and the registered program names, then rebuilds the comparison table.
            _obsRecommendation = _obsRecommendationService.Create(
                _pcInfo,
                _snapshot,
                _speedResult,
                _obsStatus,
                MyBroadcastPrograms.Select(x => x.Name).ToArray());
            OnPropertyChanged(nameof(ObsRecommendationCurrentPcText));
            OnPropertyChanged(nameof(ObsRecommendationProgramsText));
            OnPropertyChanged(nameof(ObsRecommendationSummary));
            OnPropertyChanged(nameof(ObsRecommendationEncoderText));
            OnPropertyChanged(nameof(ObsRecommendationRateControlText));
            OnPropertyChanged(nameof(ObsRecommendationBitrateText));
            OnPropertyChanged(nameof(ObsRecommendationResolutionText));
            OnPropertyChanged(nameof(ObsRecommendationPresetText));
            OnPropertyChanged(nameof(ObsRecommendationMultipassText));
            OnPropertyChanged(nameof(ObsRecommendationProfileText));
            OnPropertyChanged(nameof(ObsRecommendationKeyframeText));
            UpdateObsSettingComparisons();
        }

        private void UpdateObsSettingComparisons()
        {
            // Pairs each current OBS value with the recommended one. The keyframe row has no
            // current value and shows a dash.
            var comparisons = new[]
            {
                new ObsSettingComparison("인코더", _obsConfiguration.Encoder, _obsRecommendation.Encoder),
                new ObsSettingComparison("비트레이트", _obsConfiguration.Bitrate, _obsRecommendation.Bitrate + " · " + _obsRecommendation.RateControl),
                new ObsSettingComparison("해상도 · FPS", _obsConfiguration.Resolution, _obsRecommendation.ResolutionAndFps),
                new ObsSettingComparison("프리셋", _obsConfiguration.Preset, _obsRecommendation.Preset),
                new ObsSettingComparison("멀티패스", _obsConfiguration.MultipassMode, _obsRecommendation.MultipassMode),
                new ObsSettingComparison("프로파일", _obsConfiguration.Profile, _obsRecommendation.Profile),
                new ObsSettingComparison("키프레임 간격", "-", _obsRecommendation.KeyframeInterval)
            };
            ObsSettingComparisons.Clear();
            foreach (var item in comparisons) ObsSettingComparisons.Add(item);
            // The table is shown once the OBS configuration was found or a speed test succeeded.
            ObsSettingComparisonVisible = _obsConfiguration.Found || _speedResult.Success;
            ObsSettingComparisonMessage = _obsConfiguration.Found
                ? $"OBS 프로필 {_obsConfiguration.ProfileName} · 출력 모드 {_obsConfiguration.OutputMode} · {_obsRecommendation.Summary}"
                : _obsConfiguration.Message + " 권장 값은 이 컴퓨터 기준으로 계산했습니다.";
        }

        private void NotifyPcInfo()
        {
            OnPropertyChanged(nameof(PcCpuText));
            OnPropertyChanged(nameof(PcGpuText));
            OnPropertyChanged(nameof(PcRamText));
            OnPropertyChanged(nameof(PcBoardText));
            OnPropertyChanged(nameof(PcWindowsText));
            OnPropertyChanged(nameof(PcDrives));
            OnPropertyChanged(nameof(PcNetworkAdapterText));
            OnPropertyChanged(nameof(DriverStatuses));
            OnPropertyChanged(nameof(DriverStatusSummary));
            OnPropertyChanged(nameof(PcCpuUsageText));
            OnPropertyChanged(nameof(PcCpuTemperatureText));
            OnPropertyChanged(nameof(PcGpuUsageText));
            OnPropertyChanged(nameof(PcGpuTemperatureText));
            OnPropertyChanged(nameof(PcRamUsageText));
            OnPropertyChanged(nameof(PcVramUsageText));
        }

        private void NotifyObs()
        {
            OnPropertyChanged(nameof(ObsText));
            OnPropertyChanged(nameof(ObsFpsText));
            OnPropertyChanged(nameof(ObsBitrateText));
            OnPropertyChanged(nameof(ObsDropText));
            OnPropertyChanged(nameof(ObsCongestionText));
            OnPropertyChanged(nameof(ObsStreamTimeText));
            OnPropertyChanged(nameof(ObsConnectionText));
            OnPropertyChanged(nameof(ObsPrecisionStateText));
            OnPropertyChanged(nameof(ObsPrecisionSummary));
            OnPropertyChanged(nameof(DashboardLiveText));
            OnPropertyChanged(nameof(DashboardObsRenderText));
            OnPropertyChanged(nameof(DashboardObsEncodeText));
            OnPropertyChanged(nameof(DashboardObsStabilityText));
        }

        /// <summary>
        /// Only the first 40 processes that are not in the Optimizable level are shown.
        /// </summary>
        private void ReplaceProtected(IReadOnlyList<ProtectedProcessInfo> items)
        {
            ProtectedProcesses.Clear();
            foreach (var item in items.Where(x => x.Level != ProtectionLevel.Optimizable).Take(40)) ProtectedProcesses.Add(item);
            OnPropertyChanged(nameof(ProtectedCountText));
            OnPropertyChanged(nameof(UserProtectedCountText));
        }

        private void StartStep(int i, string text)
        {
            // An out-of-range index skips only the step update; the status line and the log still
            // receive the text.
            if (i >= 0 && i < Steps.Count)
            {
                Steps[i].Start();
                OperationStage = Steps[i].Title;
                OperationCountText = $"{i + 1} / {Steps.Count} 단계";
            }
            StatusMessage = text; Add(text);
        }
        private void CompleteStep(int i) { if (i >= 0 && i < Steps.Count) Steps[i].Complete(); }
        private void ResetSteps() { foreach (var step in Steps) step.Reset(); }
        private void Add(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Inserts the newest message first, prefixed with the time of day, and trims the list
            // to 8 entries. Blank messages are ignored.
            RecentMessages.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
            while (RecentMessages.Count > 8) RecentMessages.RemoveAt(RecentMessages.Count - 1);
        }

        private async Task AddProtectedProgramAsync()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "방송 보호 프로그램 추가",
                    Filter = "Windows 프로그램 (*.exe)|*.exe",
                    CheckFileExists = true,
                    Multiselect = false
                };
                if (dialog.ShowDialog() != true) return;
                // The chosen path goes to AddUserProtectedProgramsAsync, which normalizes it with
                // DetectionCatalog.Normalize.
                await AddUserProtectedProgramsAsync(new[] { dialog.FileName });
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("방송 보호 프로그램 추가 오류", ex);
                StatusMessage = "보호 프로그램을 추가하지 못했습니다. 다른 실행 파일을 선택해 다시 시도해주세요.";
            }
        }

        private async Task AddMyBroadcastProgramAsync()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "내 방송 프로그램 추가",
                    Filter = "Windows 프로그램 (*.exe)|*.exe",
                    CheckFileExists = true,
                    Multiselect = false
                };
                if (dialog.ShowDialog() != true) return;
                // Full paths are stored, de-duplicated case-insensitively and sorted by file name.
                // A duplicate selection stops with a message, and nothing is saved.
                var executablePath = NormalizeExecutablePath(dialog.FileName);
                if (executablePath.Length == 0) return;
                var existing = new HashSet<string>(_settings.MyBroadcastPrograms.Select(NormalizeExecutablePath).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
                if (!existing.Add(executablePath))
                {
                    StatusMessage = "선택한 프로그램은 이미 내 방송 프로그램 목록에 있습니다.";
                    return;
                }
                _settings.MyBroadcastPrograms = existing.OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase).ToList();
                _settingsService.Save(_settings);
                RefreshMyBroadcastPrograms();
                // After saving, the same path is also added to the user-protected list, so
                // registering a program also protects it.
                await AddUserProtectedProgramsAsync(new[] { executablePath });
                var name = Path.GetFileNameWithoutExtension(executablePath);
                StatusMessage = name + "을(를) 내 방송 프로그램에 추가하고 방송 보호 목록에 적용했습니다.";
                Add("내 방송 프로그램 추가 및 자동 보호: " + Path.GetFileName(executablePath));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("내 방송 프로그램을 추가하지 못했습니다.", ex);
                StatusMessage = "내 방송 프로그램을 추가하지 못했습니다. EXE 파일을 다시 선택하세요.";
            }
        }

        private async Task EnsureMyBroadcastProgramsProtectedAsync()
        {
            // Re-applies every registered program to the user-protected list. Names already there
            // are not counted, so the log line appears only when something was added.
            var existing = _settings.MyBroadcastPrograms
                .Select(NormalizeExecutablePath)
                .Where(x => x.Length > 0)
                .ToArray();
            if (existing.Length == 0) return;
            var added = await AddUserProtectedProgramsAsync(existing);
            if (added > 0)
            {
                Add($"방송 준비 시 등록 프로그램 {added}개를 방송 보호 목록에 적용했습니다.");
            }
        }

        private void RemoveMyBroadcastProgram(object? parameter)
        {
            // Accepts either a registered program or a path string; anything else becomes empty
            // and is ignored.
            var executablePath = parameter switch
            {
                RegisteredBroadcastProgram program => program.ExecutablePath,
                string path => path,
                _ => ""
            };
            executablePath = NormalizeExecutablePath(executablePath);
            if (executablePath.Length == 0) return;
            var remaining = _settings.MyBroadcastPrograms
                .Select(NormalizeExecutablePath)
                .Where(x => x.Length > 0 && !x.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Equal counts mean nothing was filtered out, and the method returns without changes.
            // The comparison is against the raw list, so a list that shrinks only through
            // de-duplication also counts as changed.
            if (remaining.Count == _settings.MyBroadcastPrograms.Count) return;
            _settings.MyBroadcastPrograms = remaining;
            var removedName = DetectionCatalog.Normalize(executablePath);
            // The protection entry is removed only when no remaining path has the same process
            // name. With app.exe registered from two folders, removing one keeps app protected.
            if (!remaining.Any(x => DetectionCatalog.Normalize(x).Equals(removedName, StringComparison.OrdinalIgnoreCase)))
            {
                _settings.UserProtectedProcesses = _settings.UserProtectedProcesses
                    .Where(x => !DetectionCatalog.Normalize(x).Equals(removedName, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            _settingsService.Save(_settings);
            RefreshMyBroadcastPrograms();
            RefreshUserProtectedPrograms();
            ReplaceProtected(_protection.Snapshot());
            StatusMessage = Path.GetFileNameWithoutExtension(executablePath) + "을(를) 내 방송 프로그램과 방송 보호 목록에서 제거했습니다.";
            Add("내 방송 프로그램 제거: " + Path.GetFileName(executablePath));
        }

        public async Task<int> AddUserProtectedProgramsAsync(IEnumerable<string> values)
        {
            // Names are normalized; empty names and names matching the catalog's critical list are
            // dropped, and duplicates are removed. If nothing is left, the status explains why and
            // 0 is returned.
            var requested = values
                .Select(DetectionCatalog.Normalize)
                .Where(x => x.Length > 0)
                .Where(x => !DetectionCatalog.Matches(x, _catalog.Critical))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (requested.Length == 0)
            {
                StatusMessage = "추가할 수 있는 프로그램이 없습니다. Windows 핵심 프로세스는 직접 보호 목록에서 제외됩니다.";
                return 0;
            }

            var existing = new HashSet<string>(
                _settings.UserProtectedProcesses.Select(DetectionCatalog.Normalize).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            var added = new List<string>();
            foreach (var name in requested)
            {
                // HashSet.Add returns false for names that are already protected, so only new
                // names are collected and counted.
                if (existing.Add(name)) added.Add(name);
            }

            if (added.Count > 0)
            {
                _settings.UserProtectedProcesses = existing.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                _settingsService.Save(_settings);

                // Only newly added names are passed to the optimizer's
                // RestoreUserProtectedProcessAsync, one at a time.
                foreach (var processName in added)
                {
                    await _optimizer.RestoreUserProtectedProcessAsync(processName);
                }
            }

            // The list and the protection panel are refreshed even when nothing was added.
            RefreshUserProtectedPrograms();
            ReplaceProtected(_protection.Snapshot());
            StatusMessage = added.Count == 0
                ? "선택한 프로그램은 이미 방송 보호 목록에 있습니다."
                : $"{added.Count}개 프로그램을 방송 보호 목록에 추가했습니다. 현재 실행 중인 프로그램도 즉시 보호되며 재시작하지 않습니다.";
            if (added.Count > 0) Add("실행 중 프로그램 보호 추가: " + string.Join(", ", added.Select(x => x + ".exe")));
            return added.Count;
        }

        private void RemoveProtectedProgram(object? parameter)
        {
            if (parameter is not string value) return;
            var processName = DetectionCatalog.Normalize(value);
            if (string.IsNullOrWhiteSpace(processName)) return;

            // Removes the name from the user list and also every registered path whose process
            // name matches, so a registered program can't re-add it at the next preparation.
            _settings.UserProtectedProcesses = _settings.UserProtectedProcesses
                .Where(x => !DetectionCatalog.Normalize(x).Equals(processName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _settings.MyBroadcastPrograms = _settings.MyBroadcastPrograms
                .Where(x => !DetectionCatalog.Normalize(x).Equals(processName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _settingsService.Save(_settings);

            RefreshUserProtectedPrograms();
            RefreshMyBroadcastPrograms();
            ReplaceProtected(_protection.Snapshot());
            StatusMessage = processName + ".exe를 직접 보호 목록에서 제거했습니다. 현재 실행 중인 방송·게임·오디오 프로그램의 기본 자동 보호는 그대로 유지됩니다.";
            Add("사용자 보호 제거: " + processName + ".exe");
        }

        private void RefreshUserProtectedPrograms()
        {
            // A display-only copy: normalized, de-duplicated and sorted, without writing back to
            // the settings.
            var ordered = _settings.UserProtectedProcesses
                .Select(DetectionCatalog.Normalize)
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            UserProtectedPrograms.Clear();
            foreach (var program in ordered) UserProtectedPrograms.Add(program);
            OnPropertyChanged(nameof(UserProtectedCountText));
        }

        private void RefreshMyBroadcastPrograms()
        {
            var ordered = _settings.MyBroadcastPrograms
                .Select(NormalizeExecutablePath)
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Unlike the protected list, the normalized paths are written back into _settings, but
            // they are not saved here.
            _settings.MyBroadcastPrograms = ordered.ToList();
            MyBroadcastPrograms.Clear();
            foreach (var path in ordered) MyBroadcastPrograms.Add(new RegisteredBroadcastProgram(path));
        }

        public void RefreshStartupPrograms()
        {
            try
            {
                // On failure the previous list is kept and the error is only logged.
                var items = _windowsStartup.GetPrograms(_settings.DisabledStartupPrograms);
                StartupPrograms.Clear();
                foreach (var item in items) StartupPrograms.Add(item);
                OnPropertyChanged(nameof(StartupProgramCountText));
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("Windows 시작 프로그램 목록을 새로 고치지 못했습니다.", ex);
            }
        }
        public string StartupProgramCountText => $"{StartupPrograms.Count}개 항목";

        private void ToggleStartupProgram(object? parameter)
        {
            if (parameter is not StartupProgramInfo program || !program.CanToggle)
            {
                return;
            }
            // Turning a program off stores the returned restore entry, replacing any entry with
            // the same id. Turning it on needs that stored entry and removes it once Windows
            // accepted the change.
            if (program.IsEnabled)
            {
                if (!_windowsStartup.TryDisable(program, out var disabled, out var message))
                {
                    StatusMessage = program.Name + "을(를) 끄지 못했습니다. " + message;
                    return;
                }
                _settings.DisabledStartupPrograms = _settings.DisabledStartupPrograms
                    .Where(x => !x.Id.Equals(disabled!.Id, StringComparison.OrdinalIgnoreCase))
                    .Append(disabled!)
                    .ToList();
                // When the toggled entry is this app's own Run value, the StartWithWindows flag
                // follows it so the settings toggle stays in step.
                if (IsStreamBoostStartup(program))
                {
                    _startWithWindows = false;
                    _settings.StartWithWindows = false;
                    OnPropertyChanged(nameof(StartWithWindows));
                }
                _settingsService.Save(_settings);
                RefreshStartupPrograms();
                StatusMessage = program.Name + "의 Windows 시작을 껐습니다. 설정에서 다시 켤 수 있습니다.";
                Add("시작 프로그램 끄기: " + program.Name);
                return;
            }

            var entry = _settings.DisabledStartupPrograms.FirstOrDefault(x => x.Id.Equals(program.Id, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                StatusMessage = program.Name + "의 복원 정보를 찾지 못했습니다.";
                return;
            }
            if (!_windowsStartup.TryEnable(entry, out var enableMessage))
            {
                StatusMessage = program.Name + "을(를) 켜지 못했습니다. " + enableMessage;
                return;
            }
            _settings.DisabledStartupPrograms = _settings.DisabledStartupPrograms
                .Where(x => !x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (IsStreamBoostStartup(program))
            {
                _startWithWindows = true;
                _settings.StartWithWindows = true;
                OnPropertyChanged(nameof(StartWithWindows));
            }
            _settingsService.Save(_settings);
            RefreshStartupPrograms();
            StatusMessage = program.Name + "의 Windows 시작을 켰습니다.";
            Add("시작 프로그램 켜기: " + program.Name);
        }

        private static bool IsStreamBoostStartup(StartupProgramInfo program)
        {
            // Matches only the per-user Run key value named StreamBoost. All four fields must be
            // equal, and they are compared case-sensitively.
            return program.Registration.Kind == "Registry" &&
                   program.Registration.RegistryHive == "CurrentUser" &&
                   program.Registration.RegistryPath == @"Software\Microsoft\Windows\CurrentVersion\Run" &&
                   program.Registration.RegistryValueName == "StreamBoost";
        }

        private static string NormalizeExecutablePath(string value)
        {
            // Returns a full path only for .exe files. Blank input, other extensions and paths
            // that GetFullPath rejects give an empty string. A relative name such as app.exe
            // resolves against the current directory.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            try
            {
                var full = Path.GetFullPath(value.Trim());
                return Path.GetExtension(full).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                    ? full
                    : "";
            }
            catch
            {
                return "";
            }
        }

        public void UpdateLiveWidgetSettings(string position, string size, string modifiers, string key)
        {
            // Each value is normalized before saving, and the revision counter is incremented so
            // the view notices the save.
            _settings.LiveWidgetPosition = NormalizeLiveWidgetPosition(position);
            _settings.LiveWidgetSize = NormalizeLiveWidgetSize(size);
            _settings.LiveWidgetHotkeyModifiers = NormalizeLiveWidgetModifiers(modifiers);
            _settings.LiveWidgetHotkeyKey = NormalizeLiveWidgetKey(key);
            _settingsService.Save(_settings);
            _liveWidgetSettingsRevision++;
            OnPropertyChanged(nameof(LiveWidgetPosition));
            OnPropertyChanged(nameof(LiveWidgetSize));
            OnPropertyChanged(nameof(LiveWidgetShowBroadcastMetrics));
            OnPropertyChanged(nameof(LiveWidgetShowStripLayout));
            OnPropertyChanged(nameof(LiveWidgetShowSectionLayout));
            OnPropertyChanged(nameof(LiveWidgetMetricColumns));
            OnPropertyChanged(nameof(LiveWidgetHotkeyModifiers));
            OnPropertyChanged(nameof(LiveWidgetHotkeyKey));
            OnPropertyChanged(nameof(LiveWidgetSettingsRevision));
            Add($"라이브 위젯 설정 저장 · 위치 {LiveWidgetPosition} · 크기 {LiveWidgetSize} · 단축키 {LiveWidgetHotkeyModifiers}+{LiveWidgetHotkeyKey}");
        }

        /// <summary>
        /// Unknown or null inputs fall back to TopRight, Medium, Ctrl+Shift and L. Only the key is
        /// upper-cased first, so f9 becomes F9, while ctrl+alt does not match and becomes
        /// Ctrl+Shift.
        /// </summary>
        private static string NormalizeLiveWidgetPosition(string? value) => value switch { "TopLeft" => "TopLeft", "BottomLeft" => "BottomLeft", "BottomRight" => "BottomRight", _ => "TopRight" };
        private static string NormalizeLiveWidgetSize(string? value) => value switch { "Small" => "Small", "Large" => "Large", _ => "Medium" };
        private static string NormalizeLiveWidgetModifiers(string? value) => value switch { "Ctrl" => "Ctrl", "Ctrl+Alt" => "Ctrl+Alt", "Alt+Shift" => "Alt+Shift", _ => "Ctrl+Shift" };
        private static string NormalizeLiveWidgetKey(string? value) => (value ?? "").ToUpperInvariant() switch { "F8" => "F8", "F9" => "F9", "F10" => "F10", "F11" => "F11", "F12" => "F12", "W" => "W", _ => "L" };

        private void ToggleLiveDashboard()
        {
            // Only available while Active; the State setter turns the live dashboard off again on
            // leaving Active.
            if (State != AppRunState.Active)
            {
                return;
            }
            IsLiveDashboardMode = !IsLiveDashboardMode;
            Add(IsLiveDashboardMode ? "라이브 위젯 화면으로 전환" : "일반 화면으로 전환");
        }

        public void RecoverLiveWidgetFailure(string detail)
        {
            // Used when switching to the live widget failed: the view falls back to normal and the
            // detail is logged.
            if (IsLiveDashboardMode)
            {
                IsLiveDashboardMode = false;
            }
            StatusMessage = "라이브 위젯 전환을 완료하지 못해 일반 화면으로 안전하게 복구했습니다.";
            Add("라이브 위젯 안전 복구: " + detail);
        }

        /// <summary>
        /// Toggles the flag and saves it in one step.
        /// </summary>
        private void ToggleExpert() { ExpertVisible = !ExpertVisible; _settings.ExpertMode = ExpertVisible; _settingsService.Save(_settings); }
        /// <summary>
        /// Opens the log folder through the shell; any failure is ignored.
        /// </summary>
        private void OpenLogs() { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = LoggingService.Instance.LogDirectory, UseShellExecute = true }); } catch { } }

        private void OpenDriverUpdatePage(object? parameter)
        {
            // Only absolute https addresses are opened; anything else, including http, returns
            // without a message.
            if (parameter is not DriverStatusInfo driver || !Uri.TryCreate(driver.UpdateUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
                Add("드라이버 공식 페이지 열기: " + driver.Name + " · " + driver.UpdateSiteLabel);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error("드라이버 공식 페이지 열기 실패", ex);
                StatusMessage = "드라이버 공식 페이지를 열지 못했습니다. 인터넷 연결을 확인해주세요.";
            }
        }

        /// <summary>
        /// Commands without a can-execute predicate are not listed here.
        /// </summary>
        private void RaiseCommands()
        {
            (CleanupCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (RepairCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (BroadcastMeasurementCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (PcStatusCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (ToggleLiveDashboardCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ApplyBroadcastProfileCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (SaveBroadcastProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteBroadcastProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ApplyRecommendationCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        private volatile bool _eventImportRunning;

        public async ValueTask DisposeAsync()
        {
            // A repeated call during disposal waits for the loops instead of starting a second
            // cleanup.
            if (_disposed)
            {
                return;
            }
            if (_disposing)
            {
                await WaitForBackgroundTasksAsync();
                return;
            }

            _disposing = true;
            LoggingService.Instance.Info("ViewModel 종료 정리를 시작합니다.");
            try
            {
                // All three sources are cancelled first. Temporary changes are restored only when
                // the state is not Idle.
                _watcherCts?.Cancel();
                _monitorCts?.Cancel();
                _operationCts?.Cancel();
                if (State != AppRunState.Idle)
                {
                    try
                    {
                        await _optimizer.RestoreAsync();
                        await _windowsTuning.RestoreAsync();
                    }
                    catch (Exception ex)
                    {
                        LoggingService.Instance.Warn("종료 중 임시 최적화 복원 일부 실패: " + ex.Message);
                    }
                }
                await WaitForBackgroundTasksAsync();
            }
            finally
            {
                // Each disposal is guarded on its own, so one failure does not skip the rest. The
                // fields are then cleared and _disposed is set last.
                try { _watcherCts?.Dispose(); } catch { }
                try { _monitorCts?.Dispose(); } catch { }
                try { _operationCts?.Dispose(); } catch { }
                try { _speedTest.Dispose(); } catch { }
                try { _monitor.Dispose(); } catch { }
                try { _programWatchdog.Dispose(); } catch { }
                _watcherCts = null;
                _monitorCts = null;
                _operationCts = null;
                _watcherTask = null;
                _monitorTask = null;
                _disposed = true;
                LoggingService.Instance.Info("ViewModel 종료 정리를 완료했습니다.");
            }
        }

        private async Task WaitForBackgroundTasksAsync()
        {
            var tasks = new List<Task>();
            if (_watcherTask is not null) tasks.Add(_watcherTask);
            if (_monitorTask is not null) tasks.Add(_monitorTask);
            if (tasks.Count == 0) return;
            try
            {
                // Waits up to 4 seconds for the watcher and monitor loops; a timeout is logged and
                // shutdown continues.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(4));
            }
            catch (OperationCanceledException)
            {
                // 종료 중에는 이미 취소된 백그라운드 작업을 정상 종료로 처리합니다.
            }
            catch (TimeoutException)
            {
                LoggingService.Instance.Warn("백그라운드 감시 종료 대기 시간이 지나 창 종료를 계속합니다.");
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Warn("백그라운드 종료 정리 일부 실패: " + ex.Message);
            }
        }

        private static async Task DisposeCtsAfterTaskAsync(CancellationTokenSource cts, Task? task)
        {
            try
            {
                if (task is not null)
                {
                    // Waits at most 3 seconds for the old task, ignoring how it ended, then
                    // disposes the source.
                    await task.WaitAsync(TimeSpan.FromSeconds(3));
                }
            }
            catch
            {
            }
            finally
            {
                try { cts.Dispose(); } catch { }
            }
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0B";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double d = bytes;
            int u = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB: 1,572,864
            // bytes give 1.5MB, and zero or negative input gives 0B.
            while (d >= 1024 && u < units.Length - 1) { d /= 1024; u++; }
            return $"{d:F1}{units[u]}";
        }
    }
}
