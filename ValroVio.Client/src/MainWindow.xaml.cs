/*
 * Builds the client's main window in code as two top-level views shown one at a time: a launcher
 * for local host info and devices, and a stage for the remote desktop, with a toast banner and
 * modal overlay above them. It combines a remote session client, a local host process manager, a
 * system tray service and an auto-updater, and passes them callbacks that read from and refresh
 * this window. Dispatcher timers drive periodic work: host status every 2 s, a service binary sync
 * check about every 30 s, clipboard polling, HUD auto-collapse and toast dismissal. Relay config
 * must load before settings, because ClientSettings.Load takes both relay objects.
 * ShutdownAllAndExit is the single guarded teardown path.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValroVio.Protocol;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    private readonly RemoteSessionClient _session = new();
    private readonly HostProcessManager _hostManager = new();
    private readonly ClientSettings _settings;
    /// <summary>
    /// Null when BuiltInRelayConfig.Load returns nothing; _relayManifestClient is only created when
    /// this is non-null, so both are null together in that case.
    /// </summary>
    private readonly BuiltInRelayConfig? _builtInRelay;
    private readonly RelayManifestClient? _relayManifestClient;
    /// <summary>当前会话绑定的目标；未连接时为 null。</summary>
    private SavedHostEntry? _activeConnectEntry;
    private List<(uint Id, string Label, int Width, int Height)> _displays = new();
    /// <summary>主机枚举到的可共享窗口列表。</summary>
    private List<ShareableWindowItem> _shareableWindows = new();

    // 渲染
    private WriteableBitmap? _videoBitmap;
    private bool _isFullscreen;
    private WindowStyle _savedWindowStyle;
    private WindowState _savedWindowState;
    private ResizeMode _savedResizeMode;
    private uint _activeDisplayId;
    /// <summary>非空时按该窗口做窗口级共享，否则走显示器共享。</summary>
    private ulong? _activeSharedWindowId;
    private bool _autoResMatched;
    private bool _mapCtrlToCmd;
    private readonly ScaleTransform _videoScaleTransform = new(1, 1);
    private readonly TranslateTransform _videoTranslateTransform = new(0, 0);
    private double _panX;
    private double _panY;
    private bool _isPanning;
    private WpfPoint _panLastPt;
    private double _cursorHotX;
    private double _cursorHotY;

    // HUD
    private readonly DispatcherTimer _hudAutoHideTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private bool _hudExpanded = true;
    private bool _hudHovering;
    /// <summary>
    /// One-shot in practice: its Tick handler stops the timer before hiding the banner, so each
    /// start gives one 2.6 s display.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromMilliseconds(2600) };
    /// <summary>
    /// Each tick refreshes the host panel; _hostPollCounter turns every 15th tick into a service
    /// binary sync check.
    /// </summary>
    private readonly DispatcherTimer _hostPollTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    /// <summary>
    /// Counts host poll ticks and is reset to 0 when it reaches 15, so 15 × 2 s means one service
    /// check about every 30 s.
    /// </summary>
    private int _hostPollCounter;
    private double _zoomScale = 1.0;
    private bool _draggingHud;
    private WpfPoint _hudDragStartWin;
    private double _hudDragStartFraction;

    // 侧栏 + 设备网格（首页）的控件句柄
    private Button _navDevicesBtn = null!, _navSettingsBtn = null!;
    private Ellipse _sidebarHostDot = null!;
    private TextBlock _sidebarHostLabel = null!, _sidebarHostCode = null!;
    private FrameworkElement _devicesPage = null!, _settingsPage = null!;
    private TextBox _connectInput = null!;
    private Button _connectBtn = null!;
    private TextBlock _launcherStatusText = null!;
    private WrapPanel _devicesGrid = null!;
    private Border _emptyDevicesCard = null!;
    private string _activeNav = "devices";
    /// <summary>最后看到的配对申请序号。</summary>
    private long _lastSeenPairingSeq = -1;

    // 视图根布局：_rootGrid 包裹控制台（launcher）与远程桌面（stage）两个一级视图
    private readonly Grid _rootGrid = new();
    private readonly Grid _launcherRoot = new();
    private readonly Grid _stageRoot = new();
    private readonly Grid _modalOverlay = new();
    private readonly Border _toastBanner = new();
    private readonly TextBlock _toastText = new();

    // 本机访问码区（控制台顶部）
    private TextBlock _localCodeText = null!;
    private TextBlock _localAccessCodeText = null!;
    private Button _toggleCodeVisBtn = null!;
    private TextBlock _localHostDescText = null!;
    private Button _toggleHostBtn = null!;
    private Ellipse _localHostDot = null!;
    /// <summary>
    /// Flipped by the tray reveal toggle and forced to true after the access code is regenerated;
    /// also copied into each tray snapshot.
    /// </summary>
    private bool _revealLocalCode;

    // 视口与画面
    private Border _videoViewport = null!;
    private Image _remoteVideoImage = null!;
    private Border _stageHintPanel = null!;
    private TextBlock _stageHintText = null!;
    private TextBlock _stageHintDetail = null!;
    private StackPanel _stageHintSuggestions = null!;
    private WrapPanel _stageHintActionsRow = null!;
    private Button _stageBtnDisableHdr = null!;
    private Button _stageBtnKeyframe = null!;
    private Button _stageBtnExportLog = null!;
    private Image _localCursorOverlay = null!;
    private Border _dropHintOverlay = null!;

    // 浮动 HUD 层
    private Canvas _hudLayer = null!;
    private Border _hudPillBar = null!;
    private Border _hudPullTab = null!;
    private Ellipse _pullTabDot = null!;
    private TextBlock _pullTabTag = null!, _pullTabChevron = null!;
    private Ellipse _hudStatusDot = null!;
    private TextBlock _hudMetricsText = null!;
    private Button _hudZoomBadge = null!;
    private Button _hudDisplayBtn = null!, _hudPrivacyBtn = null!, _hudMuteBtn = null!, _hudMicBtn = null!;
    private Button _hudInputBtn = null!, _hudFileBtn = null!, _hudActionsBtn = null!, _hudPinBtn = null!, _hudFullscreenBtn = null!;
    private Border _diagPanel = null!;
    private TextBlock _diagBodyText = null!;
    private Border _hostStatusBanner = null!;
    private TextBlock _hostStatusBannerText = null!;
    private Button _hostStatusSasBtn = null!;
    private Border _fileDrawer = null!;
    private StackPanel _fileListPanel = null!;
    private TextBlock _fileEmptyText = null!;

    // 剪贴板 / 文件同步进度（主控端：右下药丸 + HUD 文件抽屉）
    private Border _clipboardSyncPill = null!;
    private TextBlock _clipboardSyncLabel = null!;
    private ProgressBar _clipboardSyncProgressBar = null!;
    private uint _lastLocalClipSeq;
    private bool _clipboardPollBusy;

    // 系统托盘 / 后台保活 / 更新
    private SystemTrayService? _trayService;
    private WindowsAutoUpdater? _updater;
    /// <summary>
    /// Counted as an active session by HasActiveRemoteSession, so the updater also backs off while
    /// a connection is still being set up.
    /// </summary>
    private bool _isConnectingSession;

    private int _lastActiveHostViewers;
    /// <summary>用户显式选择「退出程序」（托盘菜单）时置位。</summary>
    private bool _explicitExitRequested;
    /// <summary>
    /// Makes ShutdownAllAndExit run only once, even if both the tray exit path and a close path
    /// reach it.
    /// </summary>
    private bool _shutdownCompleted;
    private bool _shownHideToTrayBalloon;

    // ─── 启动 / 设置页控件句柄 ───
    private CheckBox _autoStartCheckBox = null!;
    private CheckBox _windowsServiceCheckBox = null!;
    private CheckBox _autoUpdateCheckBox = null!;
    private TextBlock _updateVersionText = null!;
    private TextBlock _updateStatusText = null!;
    private Button _checkUpdateBtn = null!;
    private Button _installUpdateBtn = null!;

    // ─── 服务二进制自检（主窗口横幅 + 设置卡）───
    private Border _homeServiceOutdatedBanner = null!;
    private TextBlock _homeServiceOutdatedText = null!;
    private Button _homeUpdateServiceBtn = null!;
    private StackPanel _settingsServiceSyncRow = null!;
    private TextBlock _settingsServiceSyncText = null!;
    private Button _settingsUpdateServiceBtn = null!;
    /// <summary>
    /// Set from each sync status and copied into every tray snapshot, so tray state follows the
    /// latest check.
    /// </summary>
    private bool _serviceOutdated;
    /// <summary>
    /// While true, both update-service buttons are disabled and show the in-progress label.
    /// </summary>
    private bool _serviceUpdating;
    /// <summary>
    /// Ensures the outdated-service balloon is shown only once; cleared again only after a check
    /// finds the service in sync.
    /// </summary>
    private bool _shownServiceOutdatedBalloon;

    // ─── 设备身份 / 受信任设备 ───
    private TextBlock _settingsIdentityFpText = null!;
    private CheckBox _chkTrustedDevicesOnly = null!;
    private CheckBox _chkRejectLegacyClients = null!;
    private TextBlock _trustedDevicesCountText = null!;
    private StackPanel _trustedDevicesListPanel = null!;
    private TextBlock _homeIdentityFpText = null!;

    public MainWindow(bool startMinimized = false)
    {
        _builtInRelay = BuiltInRelayConfig.Load();
        if (_builtInRelay != null)
        {
            // The manifest client starts refreshing in the background right away, before settings
            // are loaded from it.
            _relayManifestClient = RelayManifestClient.CreateDefault(_builtInRelay, useServiceStorage: false);
            _relayManifestClient.StartBackgroundRefresh();
        }

        // Settings are loaded after the relay objects because both are passed in; the session
        // flags below are copied from them once.
        _settings = ClientSettings.Load(_builtInRelay, _relayManifestClient);
        _session.EnableClipboardFileSync = _settings.EnableClipboardFileSync;
        _session.CurrentPrivacyOnConnect = _settings.PrivacyOnConnect;
        _session.CurrentLockOnDisconnect = _settings.LockOnDisconnect;
        Title = "ValroVio";
        Width = 1160;
        Height = 740;
        MinWidth = 960;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Background = BrandTheme.Ink;
        Foreground = BrandTheme.Paper;
        FontFamily = BrandTheme.UiFont;
        AllowDrop = true;

        // 两个一级视图：控制台 / 远程桌面，互斥显示
        BuildLauncherUI();
        BuildStageUI();
        BuildToastAndModalOverlays();
        // The stage starts hidden, so the launcher is the first visible view.
        _stageRoot.Visibility = Visibility.Hidden;

        // Grid children added later draw on top, so the modal overlay covers the toast, and the
        // toast covers both views.
        _rootGrid.Children.Add(_launcherRoot);
        _rootGrid.Children.Add(_stageRoot);
        _rootGrid.Children.Add(_toastBanner);
        _rootGrid.Children.Add(_modalOverlay);
        Content = _rootGrid;

        WireSessionEvents();
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        PreviewKeyUp += MainWindow_PreviewKeyUp;
        DragOver += MainWindow_DragOver;
        DragLeave += (_, _) => _dropHintOverlay.Visibility = Visibility.Hidden;
        Drop += MainWindow_Drop;
        SizeChanged += (_, _) => PositionHudElements();
        Activated += (_, _) =>
        {
            // Window activation triggers an immediate clipboard poll only during a visible,
            // connected session with auto-sync on, without waiting for the 700 ms timer.
            if (_session.IsConnected && _settings.ClipboardAutoSync && _stageRoot.Visibility == Visibility.Visible)
                _ = PollLocalClipboardAsync(false);
        };

        // 主机状态按 2s 轮询
        _hostPollTimer.Tick += (_, _) =>
        {
            RefreshLocalHostPanel();
            // Pre-increment: the check fires on the 15th tick, not the 16th.
            if (++_hostPollCounter >= 15) // ~30s
            {
                _hostPollCounter = 0;
                _ = CheckServiceBinarySyncAsync(notifyTrayIfOutdated: false);
            }
        };
        _hostPollTimer.Start();

        // 主控端定时轮询本地剪贴板
        _clipboardTimer.Tick += ClipboardTimer_Tick;
        _clipboardTimer.Start();

        // HUD 鼠标移出后 4s 自动收起（钉住时不收起；诊断面板或文件抽屉打开时保持展开）
        _hudAutoHideTimer.Tick += (_, _) =>
        {
            // The timer is stopped first so it acts as a single 4 s delay; collapsing happens only
            // if no condition below asks to keep the HUD open.
            _hudAutoHideTimer.Stop();
            if (_session.IsConnected && !_settings.HudPinned && !_hudHovering &&
                _diagPanel.Visibility != Visibility.Visible && _fileDrawer.Visibility != Visibility.Visible)
                SetHudExpanded(false);
        };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            _toastBanner.Visibility = Visibility.Hidden;
        };

        // 启动后按设置拉起本机被控端，并建立托盘与自动更新
        _hostManager.EnsureStartedIfEnabled();
        // The tray service is created before the updater, because the updater's balloon callback
        // goes through _trayService.
        InitializeSystemTray();
        InitializeAutoUpdater();
        RefreshLocalHostPanel();
        RefreshDevicesGrid();
        // Only this startup check and the updater's post-update check pass true; the periodic and
        // tray-restore checks never raise a balloon.
        _ = CheckServiceBinarySyncAsync(notifyTrayIfOutdated: true);

        // 开机自启（--minimized）：最小化且不显示在任务栏
        if (startMinimized)
        {
            // Both settings are undone by ShowAndActivateFromTray, which restores ShowInTaskbar
            // and the normal window state.
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }
    }

    // ═══════════════════════ 系统托盘 / 服务保活 / OTA 更新 ═══════════════════════

    private void InitializeSystemTray()
    {
        // Positional callbacks: snapshot builder, show window, copy device ID, copy access code,
        // reveal toggle, regenerate code, auto-start toggle, update action, update service, exit,
        // balloon click.
        _trayService = new SystemTrayService(
            BuildTraySnapshot,
            ShowAndActivateFromTray,
            CopyLocalDeviceIdFromTray,
            CopyLocalAccessCodeFromTray,
            ToggleRevealAccessCodeFromTray,
            RefreshAccessCodeFromTray,
            enabled => ToggleAutoStartFromTray(enabled),
            () => TriggerUpdateActionFromTray(),
            () => _ = UpdateServiceAsync(),
            () => RequestExplicitExit(),
            () => OnTrayBalloonClicked());
        // Every balloon shown clears the pairing flag, so a click opens the settings tab only when
        // the flag was set after the latest balloon appeared.
        _trayService.BalloonShown += () => _lastBalloonWasPairing = false;
    }

    private bool _lastBalloonWasPairing;

    /// <summary>
    /// Always restores the window; a pending pairing flag is consumed once to switch to the
    /// settings tab and reload the trusted device list.
    /// </summary>
    private void OnTrayBalloonClicked()
    {
        ShowAndActivateFromTray();
        if (_lastBalloonWasPairing)
        {
            _lastBalloonWasPairing = false;
            SwitchLauncherTab("settings");
            RefreshTrustedDevicesUi();
        }
    }

    private void InitializeAutoUpdater()
    {
        _updater = new WindowsAutoUpdater(
            Dispatcher,
            _settings.AutoUpdate,
            hasActiveRemoteSession: HasActiveRemoteSession,
            isMainWindowBusy: IsMainWindowUserOperating,
            showTrayBalloon: (title, msg) => _trayService?.ShowBalloon(title, msg),
            onStateChanged: ApplyUpdateUiState,
            onPostUpdateSyncCheck: () => _ = CheckServiceBinarySyncAsync(notifyTrayIfOutdated: true));
        // The current state is applied before Start so the settings controls show version and
        // edition before any state change arrives.
        ApplyUpdateUiState(_updater.State);
        _updater.Start();
    }

    /// <summary>是否有正在进行或活跃的远程会话（被控端有 viewer 在看）→ 静默更新需回避。</summary>
    private bool HasActiveRemoteSession()
    {
        // Connected or connecting counts at once; otherwise the host runtime must be running with
        // at least one viewer, e.g. running with 2 viewers returns true.
        if (_session.IsConnected || _isConnectingSession) return true;
        var (_, status, isRunning) = _hostManager.GetSnapshot();
        return isRunning && (status?.ActiveViewers?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Visible and not minimized counts as the user working in the window, which the updater
    /// receives as its busy check.
    /// </summary>
    private bool IsMainWindowUserOperating() =>
        IsVisible && WindowState != WindowState.Minimized;

    private void TriggerUpdateActionFromTray()
    {
        if (_updater is null) return;
        // With an update available the tray action installs or downloads it; otherwise it starts a
        // new check.
        if (_updater.State.UpdateAvailable)
        {
            _updater.InstallOrDownloadNow();
        }
        else
        {
            _updater.CheckNow();
        }
    }

    private void ApplyUpdateUiState(UpdateUiState state)
    {
        // Each control is null-checked so the method works whether or not that control has been
        // created yet.
        if (_updateVersionText is not null)
        {
            var edition = state.IsInstalledEdition ? "安装版" : "绿色版";
            _updateVersionText.Text = $"当前版本：v{state.CurrentVersion}（build {state.CurrentBuild} · {edition}）";
        }
        if (_updateStatusText is not null)
        {
            _updateStatusText.Text = state.StatusText;
            // Lime marks an available update; otherwise the status text is muted.
            _updateStatusText.Foreground = state.UpdateAvailable ? BrandTheme.Lime : BrandTheme.Muted;
        }
        if (_autoUpdateCheckBox is not null)
            _autoUpdateCheckBox.Content = state.IsInstalledEdition
                ? "自动检查并更新（无远程会话且空闲时自动静默安装）"
                : "自动检查新版本（绿色版仅提示并提供下载，不自动替换文件）";
        if (_checkUpdateBtn is not null)
        {
            _checkUpdateBtn.IsEnabled = !state.IsBusy;
            _checkUpdateBtn.Content = state.IsBusy ? "处理中…" : "检查更新";
        }
        if (_installUpdateBtn is not null)
        {
            _installUpdateBtn.Visibility = state.UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
            _installUpdateBtn.IsEnabled = !state.IsBusy;
            // Manual-download builds get a download label instead of the version-specific install
            // label.
            _installUpdateBtn.Content = state.RequiresManualDownload
                ? "前往下载"
                : $"立即更新 (v{state.AvailableVersion})";
        }
    }

    private TraySnapshot BuildTraySnapshot()
    {
        var (settings, status, isRunning) = _hostManager.GetSnapshot();
        // Viewers count as 0 when the runtime is not running, even if a stale status still lists
        // viewers.
        var activeViewers = isRunning ? status?.ActiveViewers?.Count ?? 0 : 0;
        var state = ComputeTrayState(isRunning, status?.RelayConnected ?? false, activeViewers);
        var updateState = _updater?.State;
        // Property patterns are checked in order: busy wins over update available, so a busy
        // updater never shows the install label.
        var updateLabel = updateState switch
        {
            null => "检查更新",
            { IsBusy: true } => "正在检查/准备更新…",
            { UpdateAvailable: true } => updateState.RequiresManualDownload
                ? $"下载新版本 (v{updateState.AvailableVersion})"
                : $"立即更新 (v{updateState.AvailableVersion})",
            _ => "检查更新",
        };
        var updateEnabled = updateState is null or { IsBusy: false };
        return new TraySnapshot(
            state,
            DeviceID: status?.DeviceID ?? settings.DeviceID,
            AccessCode: (!string.IsNullOrWhiteSpace(status?.AccessCode) ? status!.AccessCode! : settings.AccessCode),
            RevealAccessCode: _revealLocalCode,
            ActiveViewerCount: activeViewers,
            IsHostRuntimeRunning: isRunning,
            UpdateActionLabel: updateLabel,
            UpdateActionEnabled: updateEnabled,
            ServiceOutdated: _serviceOutdated,
            ServiceUpdating: _serviceUpdating);
    }

    /// <summary>
    /// Order matters: viewers beat relay state, e.g. running, relay down, 1 viewer gives Connected;
    /// running, relay down, 0 viewers gives Offline; running, relay up, 0 viewers gives Idle.
    /// </summary>
    private static TrayHostState ComputeTrayState(bool isRunning, bool relayConnected, int activeViewerCount)
    {
        if (!isRunning) return TrayHostState.Offline;
        if (activeViewerCount > 0) return TrayHostState.Connected;
        if (!relayConnected) return TrayHostState.Offline;
        return TrayHostState.Idle;
    }

    /// <summary>托盘气泡/菜单触发显示主窗口：从隐藏窗口或最小化状态恢复前台。</summary>
    public void ShowAndActivateFromTray()
    {
        // Undoes the startMinimized taskbar hiding before the window is shown again.
        ShowInTaskbar = true;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off brings the window to the front without leaving it always
        // on top.
        Topmost = true;
        Topmost = false;
        Focus();
        RefreshLocalHostPanel();
        _ = CheckServiceBinarySyncAsync(notifyTrayIfOutdated: false);
    }

    private async Task CheckServiceBinarySyncAsync(bool notifyTrayIfOutdated)
    {
        // The sync check runs on the thread pool; the await resumes on the UI thread, so the UI
        // updates after it touch controls safely.
        var status = await Task.Run(() => WindowsServiceHelper.CheckServiceBinarySync());
        ApplyServiceSyncUiState(status);
        // The balloon appears only when asked for and not already shown; an in-sync result re-arms
        // it for a later outdated state.
        if (status.IsOutdated && notifyTrayIfOutdated && !_shownServiceOutdatedBalloon)
        {
            _shownServiceOutdatedBalloon = true;
            _trayService?.ShowBalloon(
                "ValroVio · 后台服务版本过旧",
                "后台服务程序与当前主程序版本不一致，锁屏远程等功能可能异常。请打开主界面或托盘菜单点击「更新后台服务」。");
        }
        else if (!status.IsOutdated)
        {
            _shownServiceOutdatedBalloon = false;
        }
    }

    private void ApplyServiceSyncUiState(ServiceBinarySyncStatus status)
    {
        _serviceOutdated = status.IsOutdated;
        if (_homeServiceOutdatedBanner != null)
            _homeServiceOutdatedBanner.Visibility = status.IsOutdated ? Visibility.Visible : Visibility.Collapsed;
        // The banner text is only written when outdated; otherwise the banner is collapsed and
        // keeps its old text.
        if (_homeServiceOutdatedText != null && status.IsOutdated)
            _homeServiceOutdatedText.Text =
                "后台服务版本过旧 — 系统服务与当前主程序版本不一致，锁屏/UAC 远程等功能可能异常。";
        if (_homeUpdateServiceBtn != null)
        {
            _homeUpdateServiceBtn.IsEnabled = !_serviceUpdating;
            _homeUpdateServiceBtn.Content = _serviceUpdating ? "正在更新服务…" : "更新后台服务";
        }
        // The settings sync row is shown only when the service is installed, whatever the outdated
        // flag says.
        if (_settingsServiceSyncRow != null)
            _settingsServiceSyncRow.Visibility = status.ServiceInstalled ? Visibility.Visible : Visibility.Collapsed;
        if (_settingsServiceSyncText != null)
        {
            _settingsServiceSyncText.Text = status.IsOutdated
                ? "后台服务版本过旧（与主程序哈希不一致）"
                : "后台服务已与当前主程序同步";
            _settingsServiceSyncText.Foreground = status.IsOutdated ? BrandTheme.Amber : BrandTheme.Muted;
        }
        if (_settingsUpdateServiceBtn != null)
        {
            _settingsUpdateServiceBtn.IsEnabled = !_serviceUpdating;
            _settingsUpdateServiceBtn.Content = _serviceUpdating ? "正在更新服务…" : "更新后台服务";
        }
        // Refreshes the host panel so it reflects the new _serviceOutdated value.
        RefreshLocalHostPanel();
    }

    /// <summary>托盘菜单「复制本机设备码」：无主窗口时直接写剪贴板 + 气泡确认。</summary>
    private void CopyLocalDeviceIdFromTray()
    {
        var (settings, status, _) = _hostManager.GetSnapshot();
        // Prefers the live runtime status and falls back to stored settings; a blank ID does
        // nothing.
        var deviceId = status?.DeviceID ?? settings.DeviceID;
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        try
        {
            // Clipboard exceptions are swallowed, so a failed copy shows neither toast nor
            // balloon.
            System.Windows.Clipboard.SetText(deviceId);
            if (IsVisible)
                ShowToast("已复制本机设备码");
            else
                _trayService?.ShowBalloon("ValroVio", "已复制本机设备码：" + ValroVioPaths.FormatDottedDeviceID(deviceId));
        }
        catch { }
    }

    private void CopyLocalAccessCodeFromTray()
    {
        var (settings, status, _) = _hostManager.GetSnapshot();
        var code = !string.IsNullOrWhiteSpace(status?.AccessCode) ? status!.AccessCode! : settings.AccessCode;
        if (string.IsNullOrWhiteSpace(code)) return;
        try
        {
            System.Windows.Clipboard.SetText(code);
            if (IsVisible)
                ShowToast("已复制访问码");
            else
                _trayService?.ShowBalloon("ValroVio", "已复制本机访问码");
        }
        catch { }
    }

    private void ToggleRevealAccessCodeFromTray()
    {
        _revealLocalCode = !_revealLocalCode;
        RefreshLocalHostPanel();
        // The code is shown in a balloon only when revealing and the window is hidden; hiding it
        // again shows nothing.
        if (_revealLocalCode)
        {
            var (settings, status, _) = _hostManager.GetSnapshot();
            var accessCode = !string.IsNullOrWhiteSpace(status?.AccessCode) ? status!.AccessCode! : settings.AccessCode;
            if (!IsVisible)
                _trayService?.ShowBalloon("ValroVio 访问码", "当前访问码：" + accessCode);
        }
    }

    private void RefreshAccessCodeFromTray()
    {
        // The new code is revealed at once so the refreshed panel and the balloon show the same
        // value.
        var newCode = _hostManager.RegenerateAccessCode();
        _revealLocalCode = true;
        RefreshLocalHostPanel();
        if (IsVisible)
            ShowToast("已生成新的 6 位访问码");
        else
            _trayService?.ShowBalloon("ValroVio 访问码已刷新", "新访问码：" + newCode);
    }

    private void ToggleAutoStartFromTray(bool enabled)
    {
        var ok = WindowsAutoStartHelper.SetEnabled(enabled);
        // The checkbox reads back the actual auto-start state rather than the requested value, so
        // a failed change stays visible.
        if (_autoStartCheckBox is not null)
            _autoStartCheckBox.IsChecked = WindowsAutoStartHelper.IsEnabled();
        // A message appears only when SetEnabled reports success.
        if (ok)
        {
            var msg = enabled ? "已开启开机自启" : "已关闭开机自启";
            if (IsVisible) ShowToast(msg);
            else _trayService?.ShowBalloon("ValroVio", msg);
        }
    }

    /// <summary>用户点击托盘菜单「退出 ValroVio」时调用：真正关闭窗口与被控服务。</summary>
    public void RequestExplicitExit()
    {
        // Repeat calls return at once; a hidden window skips Close and goes straight to the full
        // shutdown.
        if (_explicitExitRequested) return;
        _explicitExitRequested = true;
        if (IsVisible)
            Close();
        else
            ShutdownAllAndExit();
    }

    private void ShutdownAllAndExit()
    {
        // Timers stop first so no tick runs against the updater, tray, session or host after they
        // are disposed.
        if (_shutdownCompleted) return;
        _shutdownCompleted = true;
        _hostPollTimer.Stop();
        _clipboardTimer.Stop();
        _hudAutoHideTimer.Stop();
        _toastTimer.Stop();
        _updater?.Dispose();
        _updater = null;
        _relayManifestClient?.Dispose();
        _trayService?.Dispose();
        _trayService = null;
        // Session and host teardown are each wrapped so a failure in one still lets the rest run
        // and the application shut down.
        try { _session.Dispose(); } catch { }
        try { _hostManager.StopHost(); } catch { }
        try { _hostManager.Dispose(); } catch { }
        System.Windows.Application.Current?.Shutdown();
    }
}
