/*
 * Builds the launcher window content in code: a fixed-width sidebar with the brand row, two
 * navigation buttons and a host-status box, and a content area where the devices page and the
 * settings page overlap in one grid cell. SwitchLauncherTab flips which page is visible and
 * restyles the two nav buttons to match. The devices page wires the connect bar, the host card
 * buttons and the outdated-service banner to their handlers. The settings page wires checkboxes
 * and the relay form to the saved settings, the updater, the host manager and the Windows service
 * helper. BuildLauncherUI must run before SwitchLauncherTab, because the tab switch dereferences
 * the pages and buttons it assigns. Controls kept in fields are the ones whose text, state or
 * visibility changes later, and most handlers end by calling a refresh method such as
 * RefreshLocalHostPanel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValroVio.Protocol;

namespace ValroVio.Client;

public sealed partial class MainWindow
{
    // ==================== 侧边栏布局初始化 ====================
    /// <summary>
    /// 左侧是沉稳的导航栏(ValroVio 品牌 + 我的设备/设置 + 本机状态),右侧切换页面内容。
    /// </summary>
    private void BuildLauncherUI()
    {
        _launcherRoot.Background = BrandTheme.Ink;

        // 双列布局基础结构
        _launcherRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        // Column 0 is a fixed 236 units and column 1 takes all remaining width, so resizing the
        // window only changes the content area.
        _launcherRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 侧边栏容器
        var sidebar = new Border { Background = BrandTheme.Panel, BorderBrush = BrandTheme.Raised, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(16) };
        // The sidebar's 1-unit right border, set just above, draws the divider against the content
        // column.
        var sideDock = new DockPanel();

        // 品牌标识栏
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 14, 0, 24) };
        brandRow.Children.Add(BrandTheme.CreateSLinkMark(28)); // 自定义 S LINK 图标
        brandRow.Children.Add(new TextBlock { Text = "ValroVio", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = BrandTheme.Paper, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // Top-docked children stack in the order they are added, so the brand row stays above the
        // navigation buttons.
        DockPanel.SetDock(brandRow, Dock.Top);
        sideDock.Children.Add(brandRow);

        // 导航按钮容器(我的设备 / 设置)
        var navHost = new StackPanel();
        // The selected flag here must agree with the page left visible at the end of this method:
        // devices stays visible and settings is collapsed, so devices starts selected.
        _navDevicesBtn = CreateSidebarNavButton("我的设备", true, () => SwitchLauncherTab("devices"));
        // Both buttons pass the same string keys that SwitchLauncherTab compares against; any
        // other spelling would select neither page.
        _navSettingsBtn = CreateSidebarNavButton("设置", false, () => SwitchLauncherTab("settings"));
        navHost.Children.Add(_navDevicesBtn);
        navHost.Children.Add(_navSettingsBtn);
        DockPanel.SetDock(navHost, Dock.Top);
        sideDock.Children.Add(navHost);

        // 本机状态底栏
        var statusBox = new Border { Background = BrandTheme.Ink, BorderBrush = BrandTheme.Raised, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), VerticalAlignment = VerticalAlignment.Bottom };
        var statusStack = new StackPanel();
        var hostRow = new StackPanel { Orientation = Orientation.Horizontal };
        _sidebarHostDot = new Ellipse { Width = 7, Height = 7, Fill = BrandTheme.Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) };
        _sidebarHostLabel = new TextBlock { Text = "本机状态检查中", FontSize = 12, Foreground = BrandTheme.Muted };
        hostRow.Children.Add(_sidebarHostDot);
        hostRow.Children.Add(_sidebarHostLabel);
        _sidebarHostCode = new TextBlock { Text = "— · — · —", FontFamily = BrandTheme.MonoFont, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper, Margin = new Thickness(0, 6, 0, 0) };
        statusStack.Children.Add(hostRow);
        statusStack.Children.Add(_sidebarHostCode);
        statusBox.Child = statusStack;
        DockPanel.SetDock(statusBox, Dock.Bottom);
        sideDock.Children.Add(statusBox);

        // A DockPanel's last child fills the leftover space and ignores its dock setting; this
        // empty Border takes that role, so the status box keeps its bottom dock instead of
        // stretching over the middle.
        sideDock.Children.Add(new Border());
        sidebar.Child = sideDock;
        Grid.SetColumn(sidebar, 0);
        _launcherRoot.Children.Add(sidebar);

        // 主内容容器
        var contentHost = new Grid();
        // Both pages go into the same single-cell Grid and overlap, so only Visibility decides
        // which one is seen.
        _devicesPage = BuildDevicesPage();
        _settingsPage = BuildSettingsPage();
        _settingsPage.Visibility = Visibility.Collapsed;
        contentHost.Children.Add(_devicesPage);
        contentHost.Children.Add(_settingsPage);
        Grid.SetColumn(contentHost, 1);
        _launcherRoot.Children.Add(contentHost);
    }

    // ==================== 侧边栏按钮组件 ====================
    private Button CreateSidebarNavButton(string label, bool selected, Action onClick)
    {
        var btn = new Button
        {
            Content = label,
            Height = 38,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(14, 0, 14, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            FontSize = 13.5,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(0)
        };
        ApplyNavButtonStyle(btn, selected);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// The whole template is rebuilt on every call. Only the resting background (Raised when
    /// selected, Transparent otherwise), the text brush and the weight depend on the state; the
    /// remaining template arguments are the same for both.
    /// </summary>
    private static void ApplyNavButtonStyle(Button btn, bool selected)
    {
        btn.Foreground = selected ? BrandTheme.Paper : BrandTheme.Soft;
        btn.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        btn.Template = BrandTheme.BuildRoundedButtonTemplate(10,
            selected ? BrandTheme.Raised : BrandTheme.Transparent,
            BrandTheme.HoverRaised, BrandTheme.Raised, 0.5);
    }

    /// <summary>
    /// Each page and each button is set from its own comparison, so a tab value other than
    /// "devices" or "settings" collapses both pages and styles both buttons as unselected. The
    /// null-forgiving operators hold only after BuildLauncherUI has assigned these fields.
    /// </summary>
    private void SwitchLauncherTab(string tab)
    {
        _activeNav = tab;
        _devicesPage!.Visibility = tab == "devices" ? Visibility.Visible : Visibility.Collapsed;
        _settingsPage!.Visibility = tab == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ApplyNavButtonStyle(_navDevicesBtn!, tab == "devices");
        ApplyNavButtonStyle(_navSettingsBtn!, tab == "settings");
        // The trusted-device list is rebuilt on every switch to settings, so it shows the state at
        // the moment the tab opens rather than at build time.
        if (tab == "settings") RefreshTrustedDevicesUi();
    }

    // ==================== 我的设备页 ====================
    /// <summary>
    /// Connect bar and status line, this computer's host card (codes, start/pause, fingerprint,
    /// outdated-service banner), then the saved devices grid or its empty card.
    /// </summary>
    private FrameworkElement BuildDevicesPage()
    {
        var page = new StackPanel { Margin = new Thickness(36, 30, 36, 36) };
        page.Children.Add(new TextBlock { Text = "连接远程设备", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = BrandTheme.Paper });

        // 连接栏：设备码或局域网地址
        var connectRow = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        // The star column gives the input all the width the auto-sized button leaves over.
        connectRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        connectRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _connectInput = new TextBox
        {
            Height = 44,
            FontFamily = BrandTheme.MonoFont,
            FontSize = 16,
            Padding = new Thickness(14, 0, 14, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = BrandTheme.Raised,
            Foreground = BrandTheme.Paper,
            CaretBrush = BrandTheme.Lime,
            BorderBrush = BrandTheme.Line,
            BorderThickness = new Thickness(1),
            ToolTip = "9 位设备码（如 123-456-789），或局域网 IP 地址（可带 :端口，默认 9500）"
        };
        _connectBtn = BrandTheme.CreateLimeButton("连接", 44, 14);
        _connectBtn.Margin = new Thickness(10, 0, 0, 0);
        // StartConnectFromBar ignores input it cannot parse, so the button is only enabled for
        // input that parses.
        _connectBtn.IsEnabled = false;
        // Re-parses on every keystroke; whenever ParseConnectTarget returns null, the button stays
        // disabled.
        _connectInput.TextChanged += (_, _) => _connectBtn.IsEnabled = ParseConnectTarget() != null;
        _connectInput.KeyDown += (_, e) =>
        {
            // Only Enter starts a connection; other keys reach the TextBox unchanged. Enter still
            // calls StartConnectFromBar while the button is disabled, so that method's own parse
            // check is what stops bad input here.
            if (e.Key != Key.Enter) return;
            // Marking the key handled stops the Enter press from routing further once it has been
            // acted on.
            e.Handled = true;
            StartConnectFromBar();
        };
        _connectBtn.Click += (_, _) => StartConnectFromBar();
        Grid.SetColumn(_connectBtn, 1);
        connectRow.Children.Add(_connectInput);
        connectRow.Children.Add(_connectBtn);
        page.Children.Add(connectRow);

        _launcherStatusText = new TextBlock
        {
            Text = "输入对方电脑显示的 9 位设备码，或局域网 IP 地址，按回车连接。",
            FontSize = 12.5,
            Foreground = BrandTheme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 10, 0, 0)
        };
        page.Children.Add(_launcherStatusText);

        // 后台服务版本过旧横幅（由 ApplyServiceSyncUiState 显示/隐藏）
        _homeServiceOutdatedBanner = new Border
        {
            Background = BrandTheme.AmberDim,
            BorderBrush = BrandTheme.Amber,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 12, 10),
            Margin = new Thickness(0, 20, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // The button is docked right before the text is added, which makes the text the last
        // child, so it fills the width left of the button and wraps there.
        var bannerDock = new DockPanel();
        _homeUpdateServiceBtn = BrandTheme.CreateQuietButton("更新后台服务", 30, 12);
        _homeUpdateServiceBtn.Margin = new Thickness(12, 0, 0, 0);
        // The returned task is discarded so the click returns at once and the update runs on
        // without blocking the UI; the settings page wires its own update button the same way.
        _homeUpdateServiceBtn.Click += (_, _) => _ = UpdateServiceAsync();
        DockPanel.SetDock(_homeUpdateServiceBtn, Dock.Right);
        bannerDock.Children.Add(_homeUpdateServiceBtn);
        _homeServiceOutdatedText = new TextBlock { FontSize = 12.5, Foreground = BrandTheme.Amber, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        bannerDock.Children.Add(_homeServiceOutdatedText);
        _homeServiceOutdatedBanner.Child = bannerDock;
        page.Children.Add(_homeServiceOutdatedBanner);

        // 本机被控卡片
        Border hostCard = BrandTheme.CreateCard();
        hostCard.Margin = new Thickness(0, 20, 0, 0);
        var hostStack = new StackPanel();
        var hostHeader = new DockPanel();
        _homeIdentityFpText = new TextBlock
        {
            Text = "指纹：—",
            FontFamily = BrandTheme.MonoFont,
            FontSize = 11,
            Foreground = BrandTheme.Dim,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "本机身份指纹（完整指纹见「设置」）"
        };
        // As in the banner, the right-docked fingerprint is added first so the title row fills the
        // remaining width.
        DockPanel.SetDock(_homeIdentityFpText, Dock.Right);
        hostHeader.Children.Add(_homeIdentityFpText);
        var hostTitle = new StackPanel { Orientation = Orientation.Horizontal };
        _localHostDot = new Ellipse { Width = 8, Height = 8, Fill = BrandTheme.Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        hostTitle.Children.Add(_localHostDot);
        hostTitle.Children.Add(new TextBlock { Text = "允许远程控制这台电脑", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper });
        hostHeader.Children.Add(hostTitle);
        hostStack.Children.Add(hostHeader);

        var codesGrid = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        codesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Two equal star columns split the card width evenly between the device code and the
        // access code.
        codesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var deviceCodeStack = new StackPanel();
        deviceCodeStack.Children.Add(new TextBlock { Text = "本机设备码", FontSize = 12, Foreground = BrandTheme.Muted });
        var deviceCodeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        _localCodeText = new TextBlock { Text = "— · — · —", FontFamily = BrandTheme.MonoFont, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper, VerticalAlignment = VerticalAlignment.Center };
        Button copyDeviceBtn = BrandTheme.CreateQuietButton("复制", 28, 12);
        copyDeviceBtn.Margin = new Thickness(12, 0, 0, 0);
        // The card's copy, reveal and renew buttons call the same handlers named …FromTray, so
        // each of these actions has a single code path.
        copyDeviceBtn.Click += (_, _) => CopyLocalDeviceIdFromTray();
        deviceCodeRow.Children.Add(_localCodeText);
        deviceCodeRow.Children.Add(copyDeviceBtn);
        deviceCodeStack.Children.Add(deviceCodeRow);
        codesGrid.Children.Add(deviceCodeStack);

        var accessStack = new StackPanel();
        accessStack.Children.Add(new TextBlock { Text = "访问码", FontSize = 12, Foreground = BrandTheme.Muted });
        var accessRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        _localAccessCodeText = new TextBlock { Text = "••••••", FontFamily = BrandTheme.MonoFont, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Lime, VerticalAlignment = VerticalAlignment.Center };
        _toggleCodeVisBtn = BrandTheme.CreateQuietButton("显示", 28, 12);
        _toggleCodeVisBtn.Margin = new Thickness(12, 0, 0, 0);
        _toggleCodeVisBtn.Click += (_, _) => ToggleRevealAccessCodeFromTray();
        Button copyAccessBtn = BrandTheme.CreateQuietButton("复制", 28, 12);
        copyAccessBtn.Margin = new Thickness(6, 0, 0, 0);
        copyAccessBtn.Click += (_, _) => CopyLocalAccessCodeFromTray();
        Button refreshCodeBtn = BrandTheme.CreateQuietButton("换一个", 28, 12);
        refreshCodeBtn.Margin = new Thickness(6, 0, 0, 0);
        refreshCodeBtn.ToolTip = "生成新的 6 位访问码，旧访问码立即失效";
        refreshCodeBtn.Click += (_, _) => RefreshAccessCodeFromTray();
        accessRow.Children.Add(_localAccessCodeText);
        accessRow.Children.Add(_toggleCodeVisBtn);
        accessRow.Children.Add(copyAccessBtn);
        accessRow.Children.Add(refreshCodeBtn);
        accessStack.Children.Add(accessRow);
        // The device-code stack keeps the default column 0; only the access-code stack needs an
        // explicit column.
        Grid.SetColumn(accessStack, 1);
        codesGrid.Children.Add(accessStack);
        hostStack.Children.Add(codesGrid);

        _localHostDescText = new TextBlock { FontSize = 12.5, Foreground = BrandTheme.Soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 12) };
        hostStack.Children.Add(_localHostDescText);
        _toggleHostBtn = BrandTheme.CreateQuietButton("开启被控服务", 34, 12.5);
        _toggleHostBtn.HorizontalAlignment = HorizontalAlignment.Left;
        // ToggleLocalHost decides start or pause from the host's current state rather than from
        // the button label.
        _toggleHostBtn.Click += (_, _) => ToggleLocalHost();
        hostStack.Children.Add(_toggleHostBtn);
        hostCard.Child = hostStack;
        page.Children.Add(hostCard);

        // 已保存的设备
        page.Children.Add(new TextBlock { Text = "我的设备", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper, Margin = new Thickness(0, 28, 0, 12) });
        // A WrapPanel flows saved-device tiles into as many rows as the width requires. The grid
        // and the empty card are both added to the page; this method does not decide which of them
        // is visible.
        _devicesGrid = new WrapPanel();
        page.Children.Add(_devicesGrid);
        _emptyDevicesCard = BrandTheme.CreateCard(padding: new Thickness(24));
        // A DockPanel rather than a horizontal StackPanel, so the text gets a width to wrap in.
        var emptyStack = new DockPanel();
        UIElement emptyMark = BrandTheme.CreateSLinkMark(34, BrandTheme.Lime, BrandTheme.Soft);
        emptyMark.Opacity = 0.85;
        // The mark is docked left so the text stack becomes the last child and receives the
        // remaining width, which is what lets its long line wrap.
        DockPanel.SetDock(emptyMark, Dock.Left);
        emptyStack.Children.Add(emptyMark);
        var emptyText = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        emptyText.Children.Add(new TextBlock { Text = "还没有连接过的设备", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper });
        emptyText.Children.Add(new TextBlock { Text = "在上方输入设备码或 IP 地址发起连接，连接过的设备会保存在这里，下次一键连接。", FontSize = 12.5, Foreground = BrandTheme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        emptyStack.Children.Add(emptyText);
        _emptyDevicesCard.Child = emptyStack;
        page.Children.Add(_emptyDevicesCard);

        // The tall stack sits inside a ScrollViewer; with Auto the scrollbar appears only when the
        // content is taller than the window.
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>「开启/暂停被控服务」：按当前运行状态启动或暂停本机被控端。</summary>
    private void ToggleLocalHost()
    {
        // Only the third element of the snapshot is needed to choose between pausing and starting.
        var (_, _, isRunning) = _hostManager.GetSnapshot();
        if (isRunning)
        {
            _hostManager.PauseHost();
            // PauseHost leaves an installed Windows service running; that one is switched off in
            // the settings page.
            ShowToast(_hostManager.GetSnapshot().IsRunning && WindowsServiceHelper.IsServiceInstalled()
                ? "被控端正以 Windows 服务运行，请在「设置」中关闭 Windows 服务"
                : "已暂停被控服务，这台电脑暂不接受远程连接");
        }
        else if (_hostManager.StartHost())
        {
            ShowToast("已开启被控服务");
        }
        else
        {
            // StartHost returned false; HostBinaryExists separates a missing executable from a
            // start that failed for another reason, and each gets its own message.
            ShowToast(_hostManager.HostBinaryExists ? "被控服务启动失败，请稍后重试" : "未找到 bin\\valrovio-win-host.exe，无法开启被控服务");
        }
        // The panel is refreshed after every branch, success or failure, so its dot, texts and
        // button follow the host's actual state.
        RefreshLocalHostPanel();
    }

    // ==================== 设置页 ====================
    /// <summary>
    /// Start-up and service, updates, identity and security, trusted devices and the custom relay,
    /// each in its own card. Checkboxes act on Click, so the periodic refreshes that set IsChecked
    /// never trigger them.
    /// </summary>
    private FrameworkElement BuildSettingsPage()
    {
        // MaxWidth with left alignment keeps the setting rows from stretching across wide windows.
        var page = new StackPanel { Margin = new Thickness(36, 30, 36, 36), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(new TextBlock { Text = "设置", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = BrandTheme.Paper, Margin = new Thickness(0, 0, 0, 4) });

        // 启动与后台运行
        StackPanel startup = AddSettingsCard(page, "启动与后台运行");
        // The initial tick comes from WindowsAutoStartHelper.IsEnabled at build time, not from the
        // saved settings.
        _autoStartCheckBox = BrandTheme.CreateDarkCheckBox("开机时自动启动（启动后最小化到托盘）", WindowsAutoStartHelper.IsEnabled());
        // WPF toggles IsChecked before raising Click, so the handler reads the new value; == true
        // turns a null state into false.
        _autoStartCheckBox.Click += (_, _) => ToggleAutoStartFromTray(_autoStartCheckBox.IsChecked == true);
        startup.Children.Add(_autoStartCheckBox);
        _windowsServiceCheckBox = BrandTheme.CreateDarkCheckBox("以 Windows 服务运行被控端（锁屏、UAC 与未登录时也可远程）", WindowsServiceHelper.IsServiceInstalled());
        _windowsServiceCheckBox.ToolTip = "安装或卸载 Windows 服务需要管理员授权（UAC）";
        // The task is discarded; SetWindowsServiceInstalledAsync disables this box itself until it
        // finishes.
        _windowsServiceCheckBox.Click += (_, _) => _ = SetWindowsServiceInstalledAsync(_windowsServiceCheckBox.IsChecked == true);
        startup.Children.Add(_windowsServiceCheckBox);
        // The sync row starts collapsed and is indented 22 units under the service checkbox.
        _settingsServiceSyncRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 2, 0, 4), Visibility = Visibility.Collapsed };
        _settingsServiceSyncText = new TextBlock { FontSize = 12, Foreground = BrandTheme.Muted, VerticalAlignment = VerticalAlignment.Center };
        _settingsUpdateServiceBtn = BrandTheme.CreateQuietButton("更新后台服务", 28, 12);
        _settingsUpdateServiceBtn.Margin = new Thickness(12, 0, 0, 0);
        _settingsUpdateServiceBtn.Click += (_, _) => _ = UpdateServiceAsync();
        _settingsServiceSyncRow.Children.Add(_settingsServiceSyncText);
        _settingsServiceSyncRow.Children.Add(_settingsUpdateServiceBtn);
        startup.Children.Add(_settingsServiceSyncRow);

        // 自动更新（文字与按钮状态由 ApplyUpdateUiState 填写）
        StackPanel update = AddSettingsCard(page, "版本与更新");
        _autoUpdateCheckBox = BrandTheme.CreateDarkCheckBox("自动检查新版本", _settings.AutoUpdate);
        _autoUpdateCheckBox.Click += (_, _) =>
        {
            bool enabled = _autoUpdateCheckBox.IsChecked == true;
            // The choice is saved before the updater is told, and the null-conditional call skips
            // the updater when there is none, so the setting still persists either way.
            _settings.AutoUpdate = enabled;
            _settings.Save();
            _updater?.SetAutoUpdateEnabled(enabled);
        };
        update.Children.Add(_autoUpdateCheckBox);
        _updateVersionText = new TextBlock { FontSize = 12.5, Foreground = BrandTheme.Soft, Margin = new Thickness(0, 6, 0, 2) };
        _updateStatusText = new TextBlock { FontSize = 12.5, Foreground = BrandTheme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        update.Children.Add(_updateVersionText);
        update.Children.Add(_updateStatusText);
        var updateButtons = new StackPanel { Orientation = Orientation.Horizontal };
        _checkUpdateBtn = BrandTheme.CreateQuietButton("检查更新", 32, 12.5);
        // Both update buttons use null-conditional calls, so while no updater exists, a click does
        // nothing.
        _checkUpdateBtn.Click += (_, _) => _updater?.CheckNow();
        _installUpdateBtn = BrandTheme.CreateLimeButton("立即更新", 32, 12.5);
        _installUpdateBtn.Margin = new Thickness(8, 0, 0, 0);
        // The install button starts collapsed; the check button is always present.
        _installUpdateBtn.Visibility = Visibility.Collapsed;
        _installUpdateBtn.Click += (_, _) => _updater?.InstallOrDownloadNow();
        updateButtons.Children.Add(_checkUpdateBtn);
        updateButtons.Children.Add(_installUpdateBtn);
        update.Children.Add(updateButtons);

        // 设备身份与安全
        StackPanel security = AddSettingsCard(page, "设备身份与安全");
        security.Children.Add(new TextBlock { Text = "本机身份指纹（对方首次连接时可据此核对这台电脑）", FontSize = 12, Foreground = BrandTheme.Muted });
        _settingsIdentityFpText = new TextBlock
        {
            Text = "被控服务运行后显示",
            FontFamily = BrandTheme.MonoFont,
            FontSize = 12.5,
            Foreground = BrandTheme.Paper,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        };
        security.Children.Add(_settingsIdentityFpText);
        // Both security boxes start unchecked at build time.
        _chkTrustedDevicesOnly = BrandTheme.CreateDarkCheckBox("只允许已信任设备连接（新设备无法再用访问码配对）", false);
        _chkTrustedDevicesOnly.Click += (_, _) =>
            ApplyHostSecuritySetting(_chkTrustedDevicesOnly, rejectLegacyClients: null, trustedDevicesOnly: _chkTrustedDevicesOnly.IsChecked == true);
        security.Children.Add(_chkTrustedDevicesOnly);
        _chkRejectLegacyClients = BrandTheme.CreateDarkCheckBox("拒绝旧版客户端（只接受带身份校验的新版握手）", false);
        _chkRejectLegacyClients.Click += (_, _) =>
            ApplyHostSecuritySetting(_chkRejectLegacyClients, rejectLegacyClients: _chkRejectLegacyClients.IsChecked == true, trustedDevicesOnly: null);
        security.Children.Add(_chkRejectLegacyClients);

        // 已信任设备（列表由 RefreshTrustedDevicesUi 填写）
        StackPanel trusted = AddSettingsCard(page, "已信任设备");
        var trustedHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        Button refreshTrustedBtn = BrandTheme.CreateQuietButton("刷新", 28, 12);
        refreshTrustedBtn.Click += (_, _) => RefreshTrustedDevicesUi();
        DockPanel.SetDock(refreshTrustedBtn, Dock.Right);
        trustedHeader.Children.Add(refreshTrustedBtn);
        _trustedDevicesCountText = new TextBlock { Text = "已信任设备", FontSize = 13, Foreground = BrandTheme.Soft, VerticalAlignment = VerticalAlignment.Center };
        trustedHeader.Children.Add(_trustedDevicesCountText);
        trusted.Children.Add(trustedHeader);
        // The list panel starts empty; rows are added when RefreshTrustedDevicesUi runs, including
        // on each switch to this tab.
        _trustedDevicesListPanel = new StackPanel();
        trusted.Children.Add(_trustedDevicesListPanel);

        // 自定义中继服务器
        StackPanel relay = AddSettingsCard(page, "自定义中继服务器");
        relay.Children.Add(new TextBlock { Text = "留空则使用内置中继。保存后对之后发起的连接与本机被控端生效。", FontSize = 12, Foreground = BrandTheme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        TextBox relayUrlInput = CreateLabeledInput(relay, "中继服务器地址", _settings.CustomRelayUrl, "自建中继服务器的地址（wss://…），留空使用内置中继");
        TextBox relaySecretInput = CreateLabeledInput(relay, "中继密钥（可选）", _settings.CustomRelaySecret, "自建中继服务器配置的连接密钥");
        Button saveRelayBtn = BrandTheme.CreateLimeButton("保存中继设置", 34, 12.5);
        saveRelayBtn.HorizontalAlignment = HorizontalAlignment.Left;
        saveRelayBtn.Click += (_, _) =>
        {
            // Trimming turns a whitespace-only entry into an empty string, e.g. "   " becomes "",
            // which the toast below reports as a return to the built-in relay.
            _settings.CustomRelayUrl = relayUrlInput.Text.Trim();
            _settings.CustomRelaySecret = relaySecretInput.Text.Trim();
            _settings.Save();
            // The host's own settings carry the relay too, so every way the host runs takes it.
            HostSettings hostSettings = HostSettings.LoadOrCreate(_builtInRelay, _relayManifestClient);
            hostSettings.CustomRelayUrl = _settings.CustomRelayUrl;
            hostSettings.CustomRelaySecret = _settings.CustomRelaySecret;
            hostSettings.Save();
            // The bundled host takes its relay at start (HostProcessManager), so a running one restarts on it.
            if (_hostManager.GetSnapshot().IsRunning) { _hostManager.StopHost(); _hostManager.StartHost(); }
            // An installed service reads its own copy, which the elevated update refreshes before it restarts the service.
            if (WindowsServiceHelper.IsServiceInstalled()) _ = UpdateServiceAsync();
            // The message depends only on the URL length, so an empty URL with a non-empty secret
            // still reports the built-in relay.
            ShowToast(_settings.CustomRelayUrl.Length == 0 ? "已恢复使用内置中继" : "已保存自定义中继服务器");
        };
        relay.Children.Add(saveRelayBtn);

        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Adds a titled settings card to the page and returns the stack its rows go in.</summary>
    private static StackPanel AddSettingsCard(StackPanel page, string title)
    {
        // Each card is appended to the end of the page, so sections appear in the order
        // BuildSettingsPage creates them, and the title is always the first child of the returned
        // stack.
        Border card = BrandTheme.CreateCard();
        card.Margin = new Thickness(0, 16, 0, 0);
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = BrandTheme.Paper, Margin = new Thickness(0, 0, 0, 8) });
        card.Child = stack;
        page.Children.Add(card);
        return stack;
    }

    /// <summary>
    /// Sends one of the two security switches to the running host; when the host does not take
    /// it, the box flips back so it shows what is in force.
    /// </summary>
    private void ApplyHostSecuritySetting(CheckBox box, bool? rejectLegacyClients, bool? trustedDevicesOnly)
    {
        // On success the box keeps the state the click gave it.
        if (_hostManager.UpdateSecuritySettings(rejectLegacyClients, trustedDevicesOnly))
        {
            ShowToast("已更新安全设置");
        }
        else
        {
            // Inverts the box: checked after the click becomes unchecked and the reverse, e.g. a
            // tick the host rejects turns back to false; a null state becomes checked.
            box.IsChecked = box.IsChecked != true;
            ShowToast("安全设置未生效：被控服务未运行或未响应");
        }
        // Refreshed whether or not the host took the setting, so the host panel reflects the
        // result.
        RefreshLocalHostPanel();
    }

    /// <summary>
    /// 「以 Windows 服务运行」：经 UAC 授权安装或卸载被控服务，完成后按实际安装状态刷新勾选、
    /// 服务同步行与本机被控端。
    /// </summary>
    private async Task SetWindowsServiceInstalledAsync(bool install)
    {
        // Disabled for the whole operation so a second click cannot start an overlapping install
        // or uninstall; the finally block re-enables it even if a step throws.
        _windowsServiceCheckBox.IsEnabled = false;
        try
        {
            // The bundled host gives up the ports before the service starts on them; if the
            // install fails, EnsureStartedIfEnabled below brings it back.
            if (install) await Task.Run(() => _hostManager.StopHost());
            // Each blocking call runs through Task.Run to keep the UI thread free; the awaits
            // resume on the UI thread, so controls are set directly afterwards.
            ServiceOperationResult result = await Task.Run(() => install
                ? WindowsServiceHelper.TryInstallService()
                : WindowsServiceHelper.TryUninstallService());
            // The box is set from the installed state read afterwards, not from the requested one,
            // so a declined UAC prompt or a failed install leaves the tick matching what is really
            // installed.
            _windowsServiceCheckBox.IsChecked = await Task.Run(() => WindowsServiceHelper.IsServiceInstalled());
            ShowToast(result.Message);
            // This runs after both install and uninstall, so the bundled host gets its chance to
            // start again whichever way the operation went.
            await Task.Run(() => _hostManager.EnsureStartedIfEnabled());
            RefreshLocalHostPanel();
            // The sync check runs last, after the service state has settled, with tray
            // notification turned off.
            await CheckServiceBinarySyncAsync(notifyTrayIfOutdated: false);
        }
        finally
        {
            _windowsServiceCheckBox.IsEnabled = true;
        }
    }
}
