/*
 * Builds the floating controls of the remote-session window in code: a small pull tab, the
 * pill-shaped control bar, a diagnostics card, a file-transfer drawer, and the look of the toast
 * banner and modal backdrop. Each builder creates WPF elements, keeps them in MainWindow fields
 * and wires their events to other members of the class, chiefly the session object, the saved
 * settings and the HUD drag helpers. Dragging the pull tab or the grip always runs the same
 * three-step sequence: BeginHudDrag on press, ContinueHudDrag on move, EndHudDrag on release.
 * Pointer hover over the bar pauses the auto-hide timer, and leaving it restarts the timer. The
 * toast and modal elements already exist before BuildToastAndModalOverlays runs, which only styles
 * them, while ShowToast later shows text in that banner.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValroVio.Protocol;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    // ---------- Foldable half-screen control bar (Graphite 折叠半屏模型) ----------
    private void BuildHudPullTab()
    {
        // The tab starts collapsed, so it appears only after other code changes its Visibility;
        // the tooltip says a click expands the bar and a drag moves it sideways or snaps it to the
        // bottom.
        _hudPullTab = new Border
        {
            Background = BrandTheme.InkTranslucent,
            BorderBrush = BrandTheme.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(11, 3, 11, 3),
            Height = 22,
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed,
            ToolTip = "点击展开控制栏 · 拖动可左右移动或吸附到底部"
        };
        var tabStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        _pullTabDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = BrandTheme.Lime,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        tabStack.Children.Add(_pullTabDot);
        tabStack.Children.Add(BrandTheme.CreateSLinkMark(11));
        // The tag is left empty and collapsed here, so any text it shows must be set elsewhere.
        _pullTabTag = new TextBlock
        {
            Text = "",
            FontFamily = BrandTheme.MonoFont,
            FontSize = 9.5,
            Foreground = BrandTheme.Amber,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        tabStack.Children.Add(_pullTabTag);
        _pullTabChevron = new TextBlock
        {
            Text = "▾",
            FontSize = 10,
            Foreground = BrandTheme.Muted,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        tabStack.Children.Add(_pullTabChevron);
        _hudPullTab.Child = tabStack;
        // Hover feedback swaps only the border brush, Lime while the pointer is over the tab and
        // back to Line on leave.
        _hudPullTab.MouseEnter += (_, _) => _hudPullTab.BorderBrush = BrandTheme.Lime;
        _hudPullTab.MouseLeave += (_, _) => _hudPullTab.BorderBrush = BrandTheme.Line;
        _hudPullTab.MouseLeftButtonDown += (s, e) =>
        {
            // Only the first press of a click starts a drag; the second press of a double click is
            // ignored and left unhandled.
            if (e.ClickCount == 1)
            {
                BeginHudDrag(_hudPullTab, e);
                e.Handled = true;
            }
        };
        _hudPullTab.MouseMove += (s, e) => ContinueHudDrag(_hudPullTab, e);
        _hudPullTab.MouseLeftButtonUp += (s, e) =>
        {
            // The release is treated as a plain click, which expands the bar, only when EndHudDrag
            // returns false; a release that returns true does nothing more.
            if (!EndHudDrag(_hudPullTab, e))
            {
                SetHudExpanded(true);
            }
            // Marking the release handled in both branches keeps handlers further up the route
            // from seeing it.
            e.Handled = true;
        };
    }

    private void BuildHudPillBar()
    {
        _hudPillBar = new Border
        {
            Background = BrandTheme.GraphiteTranslucent,
            BorderBrush = BrandTheme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Height = 38,
            Padding = new Thickness(6, 0, 6, 0),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 4, Opacity = 0.55 }
        };
        var barStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var grip = new TextBlock
        {
            Text = "⋮⋮",
            FontSize = 12,
            Foreground = BrandTheme.Dim,
            Padding = new Thickness(6, 4, 6, 4),
            Cursor = Cursors.SizeAll,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "拖动可左右移动或吸附到底部 · 双击居中"
        };
        grip.MouseEnter += (_, _) => grip.Foreground = BrandTheme.Soft;
        grip.MouseLeave += (_, _) => grip.Foreground = BrandTheme.Dim;
        // A double click on the grip recentres the bar and does not start a drag. The press that
        // opened that double click already began and ended a drag through the single-click path.
        grip.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                // HudFractionX 0.5 is the value written by the double click; it is saved at once,
                // then PositionHudElements lays the bar out again from it.
                _settings.HudFractionX = 0.5;
                _settings.Save();
                PositionHudElements();
                e.Handled = true;
                return;
            }
            BeginHudDrag(grip, e);
            e.Handled = true;
        };
        grip.MouseMove += (_, e) => ContinueHudDrag(grip, e);
        // The grip has no click action of its own, so EndHudDrag's result is ignored here, unlike
        // on the pull tab.
        grip.MouseLeftButtonUp += (_, e) =>
        {
            EndHudDrag(grip, e);
            e.Handled = true;
        };
        barStack.Children.Add(grip);

        // The transparent metrics pill acts as the button that shows or hides the diagnostics
        // card.
        var metricsPill = new Button
        {
            Height = 28,
            Padding = new Thickness(8, 0, 9, 0),
            Background = BrandTheme.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = "点击展开/关闭全链路诊断面板",
            Template = BrandTheme.BuildRoundedButtonTemplate(11, BrandTheme.Transparent, BrandTheme.Raised, BrandTheme.HoverRaised, 0.5)
        };
        var metricsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _hudStatusDot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = BrandTheme.Lime,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The status text starts fixed here; nothing in these builders updates it.
        _hudMetricsText = new TextBlock
        {
            Text = "已连接",
            FontFamily = BrandTheme.MonoFont,
            FontSize = 11.5,
            Foreground = BrandTheme.Paper,
            VerticalAlignment = VerticalAlignment.Center
        };
        metricsStack.Children.Add(_hudStatusDot);
        metricsStack.Children.Add(_hudMetricsText);
        metricsPill.Content = metricsStack;
        metricsPill.Click += (_, _) => ToggleDiagnosticsPanel();
        barStack.Children.Add(metricsPill);

        // The zoom badge starts collapsed, and clicking it calls ResetZoom; the tooltip says Ctrl
        // plus the mouse wheel zooms the picture.
        _hudZoomBadge = new Button
        {
            Content = "1.0×",
            Height = 22,
            Padding = new Thickness(7, 0, 7, 0),
            Margin = new Thickness(4, 0, 2, 0),
            FontFamily = BrandTheme.MonoFont,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandTheme.Ink,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed,
            ToolTip = "点击还原 1.0× 缩放（Ctrl+滚轮缩放画面）",
            Template = BrandTheme.BuildRoundedButtonTemplate(11, BrandTheme.Lime, BrandTheme.LimeHover, BrandTheme.Lime, 0.5)
        };
        _hudZoomBadge.Click += (_, _) => ResetZoom();
        barStack.Children.Add(_hudZoomBadge);

        barStack.Children.Add(CreatePillDivider());

        _hudDisplayBtn = BrandTheme.CreatePillButton("显示 ▾", "显示与画质（预设 / 切屏 / 适配分辨率 / 单窗口 / 120Hz / HDR）");
        _hudDisplayBtn.Click += (_, _) => OpenDisplayMenu();
        barStack.Children.Add(_hudDisplayBtn);

        _hudPrivacyBtn = BrandTheme.CreatePillButton("防窥", "开启/关闭远端防窥黑屏");
        // The next value comes from the session's current flag and is sent to the remote side as a
        // privacyScreen control message with an enabled field. The toast reports the requested
        // value once the send has been awaited.
        _hudPrivacyBtn.Click += async (_, _) =>
        {
            var next = !_session.PrivacyScreenEnabled;
            await _session.SendControlAsync("privacyScreen", new JsonObject { ["enabled"] = next });
            ShowToast(next ? "已开启远端防窥黑屏" : "已关闭远端防窥黑屏");
        };
        barStack.Children.Add(_hudPrivacyBtn);

        _hudMuteBtn = BrandTheme.CreatePillButton("声音", "静音/取消静音远端声音");
        // Muting is handled locally through SetAudioMuted. The button states are refreshed
        // straight after, so the bar reflects the new flag before the toast appears.
        _hudMuteBtn.Click += (_, _) =>
        {
            var next = !_session.IsAudioMuted;
            _session.SetAudioMuted(next);
            UpdateHudButtonStates();
            ShowToast(next ? "已静音远端声音" : "已开启远端声音");
        };
        barStack.Children.Add(_hudMuteBtn);

        _hudMicBtn = BrandTheme.CreatePillButton("语音", "开启/关闭麦克风双向语音");
        // The microphone toggle awaits the session call before refreshing button states and
        // showing the toast, so both follow the completed change.
        _hudMicBtn.Click += async (_, _) =>
        {
            var next = !_session.IsMicEnabled;
            await _session.SetMicrophoneEnabledAsync(next);
            UpdateHudButtonStates();
            ShowToast(next ? "已开启麦克风双向语音" : "已关闭麦克风");
        };
        barStack.Children.Add(_hudMicBtn);

        _hudInputBtn = BrandTheme.CreatePillButton("键鼠 ▾", "键鼠映射与剪贴板同步");
        _hudInputBtn.Click += (_, _) => OpenInputMenu();
        barStack.Children.Add(_hudInputBtn);

        _hudFileBtn = BrandTheme.CreatePillButton("文件", "加密文件传输（支持拖放与路径查看）");
        _hudFileBtn.Click += (_, _) => ToggleFileDrawer();
        barStack.Children.Add(_hudFileBtn);

        _hudActionsBtn = BrandTheme.CreatePillButton("操作 ▾", "截图、快捷指令、远程打印与电源控制");
        _hudActionsBtn.Click += (_, _) => OpenActionsMenu();
        barStack.Children.Add(_hudActionsBtn);

        barStack.Children.Add(CreatePillDivider());

        _hudPinBtn = BrandTheme.CreatePillButton("固定", "固定操作栏（不再自动隐藏）");
        // Pinning flips and saves the setting at once. Only the unpin path restarts the auto-hide
        // countdown, so an unpinned bar begins hiding again without first needing a hover and
        // leave.
        _hudPinBtn.Click += (_, _) =>
        {
            _settings.HudPinned = !_settings.HudPinned;
            _settings.Save();
            UpdateHudButtonStates();
            if (!_settings.HudPinned)
            {
                RestartHudAutoHideTimer();
            }
            ShowToast(_settings.HudPinned ? "已固定控制栏" : "已恢复自动隐藏控制栏");
        };
        barStack.Children.Add(_hudPinBtn);

        _hudFullscreenBtn = BrandTheme.CreatePillButton("全屏", "切换全屏 (F11)");
        _hudFullscreenBtn.Click += (_, _) => ToggleFullscreen();
        barStack.Children.Add(_hudFullscreenBtn);

        // The disconnect button is built with an extra true argument to CreatePillButton, and its
        // bold weight is set afterwards.
        var btnDisconnect = BrandTheme.CreatePillButton("✕", "断开会话", true);
        btnDisconnect.FontWeight = FontWeights.Bold;
        // The click awaits the session's graceful disconnect; nothing else runs after it.
        btnDisconnect.Click += async (_, _) => await _session.DisconnectGracefullyAsync();
        barStack.Children.Add(btnDisconnect);

        _hudPillBar.Child = barStack;

        // While the pointer is over the bar the hover flag is set and the auto-hide timer is
        // stopped, so the bar cannot hide under the cursor.
        _hudPillBar.MouseEnter += (_, _) =>
        {
            _hudHovering = true;
            _hudAutoHideTimer.Stop();
        };
        _hudPillBar.MouseLeave += (_, _) =>
        {
            _hudHovering = false;
            RestartHudAutoHideTimer();
        };
        // The bar's width follows its contents, and the zoom badge, for one, can collapse.
        // Repositioning on every size change keeps the placement computed from the current width.
        _hudPillBar.SizeChanged += (_, _) => PositionHudElements();
    }

    /// <summary>
    /// The divider is a 1-pixel-wide, 16-pixel-tall Line-coloured bar with 4 pixels of space on
    /// each side, used to group the pill buttons.
    /// </summary>
    private static Border CreatePillDivider() =>
        new()
        {
            Width = 1,
            Height = 16,
            Background = BrandTheme.Line,
            Margin = new Thickness(4, 0, 4, 0)
        };

    // ---------- Diagnostics panel (Graphite) ----------
    private void BuildDiagnosticsPanel()
    {
        // The diagnostics card is pinned top-left, 62 pixels down, and starts collapsed. The file
        // drawer mirrors it on the right.
        _diagPanel = BrandTheme.CreateCard(16, new Thickness(16), BrandTheme.GraphiteTranslucent);
        _diagPanel.Width = 300;
        _diagPanel.HorizontalAlignment = HorizontalAlignment.Left;
        _diagPanel.VerticalAlignment = VerticalAlignment.Top;
        _diagPanel.Margin = new Thickness(18, 62, 0, 0);
        _diagPanel.Visibility = Visibility.Collapsed;

        var stack = new StackPanel();
        var diagHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var diagClose = BrandTheme.CreateQuietButton("✕", 24, 11);
        diagClose.Padding = new Thickness(7, 0, 7, 0);
        // Closing only collapses the card; the buttons and _diagBodyText are kept for the next
        // time it is shown.
        diagClose.Click += (_, _) => _diagPanel.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(diagClose, Dock.Right);
        diagHeader.Children.Add(diagClose);
        diagHeader.Children.Add(new TextBlock
        {
            Text = "全链路实时诊断",
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandTheme.Paper,
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(diagHeader);

        // The body text wraps with a fixed 20-pixel line height and is left empty here, so its
        // content comes from other code.
        _diagBodyText = new TextBlock
        {
            FontFamily = BrandTheme.MonoFont,
            FontSize = 12,
            Foreground = BrandTheme.Soft,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap
        };
        stack.Children.Add(_diagBodyText);

        var btnKeyframe = BrandTheme.CreateQuietButton("强制刷新关键帧 (IDR)", 30, 12);
        btnKeyframe.Margin = new Thickness(0, 12, 0, 0);
        // The keyframe request passes the reason string manualRefresh, and the toast shows only
        // after the request has been awaited.
        btnKeyframe.Click += async (_, _) =>
        {
            await _session.ForceKeyframeAsync("manualRefresh");
            ShowToast("已请求刷新关键帧");
        };
        stack.Children.Add(btnKeyframe);

        _diagPanel.Child = stack;
    }

    // ---------- File transfer drawer (Graphite) ----------
    private void BuildFileTransferDrawer()
    {
        // The drawer is capped at 460 pixels high, so a long transfer list scrolls inside it
        // instead of growing the card.
        _fileDrawer = BrandTheme.CreateCard(16, new Thickness(16), BrandTheme.GraphiteTranslucent);
        _fileDrawer.Width = 340;
        _fileDrawer.MaxHeight = 460;
        _fileDrawer.HorizontalAlignment = HorizontalAlignment.Right;
        _fileDrawer.VerticalAlignment = VerticalAlignment.Top;
        _fileDrawer.Margin = new Thickness(0, 62, 18, 0);
        _fileDrawer.Visibility = Visibility.Collapsed;

        // A DockPanel holds the header and action row docked to the top. The scroller is added
        // last without a dock, so it fills the space that remains inside MaxHeight.
        var drawerStack = new DockPanel();
        var drawerHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var drawerClose = BrandTheme.CreateQuietButton("✕", 24, 11);
        drawerClose.Padding = new Thickness(7, 0, 7, 0);
        // Unlike the diagnostics close button, closing the drawer also refreshes the HUD button
        // states.
        drawerClose.Click += (_, _) =>
        {
            _fileDrawer.Visibility = Visibility.Collapsed;
            UpdateHudButtonStates();
        };
        DockPanel.SetDock(drawerClose, Dock.Right);
        drawerHeader.Children.Add(drawerClose);
        drawerHeader.Children.Add(new TextBlock
        {
            Text = "加密文件传输",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandTheme.Paper,
            VerticalAlignment = VerticalAlignment.Center
        });
        DockPanel.SetDock(drawerHeader, Dock.Top);
        drawerStack.Children.Add(drawerHeader);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12)
        };
        var btnPick = BrandTheme.CreateLimeButton("发送文件…", 32, 12);
        btnPick.Margin = new Thickness(0, 0, 8, 0);
        // The pick button awaits PickAndUploadFilesAsync, which handles choosing and sending the
        // files.
        btnPick.Click += async (_, _) => await PickAndUploadFilesAsync();
        var btnOpenFolder = BrandTheme.CreateQuietButton("打开下载目录", 32, 12);
        // The folder opened is whatever the session reports as DownloadsFolder when the button is
        // clicked.
        btnOpenFolder.Click += (_, _) => OpenLocalFolder(_session.DownloadsFolder);
        actions.Children.Add(btnPick);
        actions.Children.Add(btnOpenFolder);
        DockPanel.SetDock(actions, Dock.Top);
        drawerStack.Children.Add(actions);

        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var listStack = new StackPanel();
        // The empty-state text sits above _fileListPanel in the same stack, and nothing here hides
        // it once entries are added.
        _fileEmptyText = new TextBlock
        {
            Text = "暂无传输记录。\n点击「发送文件」或直接把本地文件/文件夹拖到远程画面上即可传输。",
            FontSize = 12,
            Foreground = BrandTheme.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        };
        _fileListPanel = new StackPanel();
        listStack.Children.Add(_fileEmptyText);
        listStack.Children.Add(_fileListPanel);
        scroller.Content = listStack;
        drawerStack.Children.Add(scroller);

        _fileDrawer.Child = drawerStack;
    }

    private void BuildToastAndModalOverlays()
    {
        // The banner is centred 32 pixels above the bottom, and it is not hit-testable, so clicks
        // pass through it to the view underneath.
        _toastBanner.Background = BrandTheme.GraphiteTranslucent;
        _toastBanner.BorderBrush = BrandTheme.Lime;
        _toastBanner.BorderThickness = new Thickness(1);
        _toastBanner.CornerRadius = new CornerRadius(14);
        _toastBanner.Padding = new Thickness(16, 8, 16, 8);
        _toastBanner.HorizontalAlignment = HorizontalAlignment.Center;
        _toastBanner.VerticalAlignment = VerticalAlignment.Bottom;
        _toastBanner.Margin = new Thickness(0, 0, 0, 32);
        _toastBanner.Visibility = Visibility.Collapsed;
        _toastBanner.IsHitTestVisible = false;
        _toastText.FontSize = 12.5;
        _toastText.Foreground = BrandTheme.Paper;
        _toastBanner.Child = _toastText;
        // The modal backdrop is black at alpha 180 out of 255, about 71 percent opaque, and starts
        // collapsed.
        _modalOverlay.Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0));
        _modalOverlay.Visibility = Visibility.Collapsed;

        // The modals (ShowModal and the two dialogs) look these styles up by key on their light card.
        var fieldStyle = new Style(typeof(TextBox));
        fieldStyle.Setters.Add(new Setter(TextBox.BackgroundProperty, UiBrush("#FAF9F5")));
        fieldStyle.Setters.Add(new Setter(TextBox.ForegroundProperty, UiBrush("#2F332F")));
        fieldStyle.Setters.Add(new Setter(TextBox.BorderBrushProperty, UiBrush("#C9C5B9")));
        fieldStyle.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
        fieldStyle.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(8, 6, 8, 6)));
        fieldStyle.Setters.Add(new Setter(TextBox.FontSizeProperty, 14.0));
        fieldStyle.Setters.Add(new Setter(TextBox.CaretBrushProperty, UiBrush("#5C6B2E")));
        // The style is stored in the window's own Resources under this exact key, so renaming the
        // key breaks every lookup that uses it.
        Resources["CompactFieldTextBoxStyle"] = fieldStyle;

        var oliveStyle = new Style(typeof(Button));
        oliveStyle.Setters.Add(new Setter(Button.ForegroundProperty, UiBrush("#F5F6F2")));
        oliveStyle.Setters.Add(new Setter(Button.FontWeightProperty, FontWeights.SemiBold));
        oliveStyle.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
        oliveStyle.Setters.Add(new Setter(Button.PaddingProperty, new Thickness(12, 0, 12, 0)));
        oliveStyle.Setters.Add(new Setter(Button.CursorProperty, Cursors.Hand));
        oliveStyle.Setters.Add(new Setter(Button.TemplateProperty,
            BrandTheme.BuildRoundedButtonTemplate(8, UiBrush("#5C6B2E"), UiBrush("#6E7F39"), UiBrush("#4C5926"), 0.45)));
        // Like the text-box style, this button style is reached only by its key, OliveButtonStyle.
        Resources["OliveButtonStyle"] = oliveStyle;
    }

    /// <summary>Shows a message in the bottom toast; each call restarts the 2.6 s hide timer.</summary>
    private void ShowToast(string message)
    {
        // Each new message replaces the current text rather than queueing behind it.
        _toastText.Text = message;
        _toastBanner.Visibility = Visibility.Visible;
        // Calling Stop before Start makes the countdown begin from this call, so a toast shown
        // shortly after another still gets its full display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }
}
