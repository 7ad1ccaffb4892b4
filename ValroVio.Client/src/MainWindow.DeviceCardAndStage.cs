/*
 * Builds two parts of the main window: a card for each saved remote host, and the stage used
 * during a remote session. BuildDeviceCard shows a cached wallpaper thumbnail when one decodes,
 * and otherwise a centred mark. It adds mode and platform tags, name lines, rename and connect
 * buttons, and a context menu that edits or forgets the entry through _settings and then redraws
 * the device grid. BuildStageUI creates the video viewport, hint overlay, cursor layer, drop hint,
 * HUD, diagnostics panel, clipboard progress pill, status banner and file drawer, and assigns
 * shared fields that other methods of this class later show, hide and fill. The stage layers are
 * added to _stageRoot in back-to-front order, and _videoScaleTransform and
 * _videoTranslateTransform must already exist when it runs.
 */
using ValroVio.Protocol;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaImageBrush = System.Windows.Media.ImageBrush;
using MediaPanel = System.Windows.Controls.Panel;
using MediaStretch = System.Windows.Media.Stretch;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    // -------- 设备卡片（有缓存的远端主机画面作缩略背景）--------
    private UIElement BuildDeviceCard(SavedHostEntry entry)
    {
        // Fixed width plus right and bottom margins only, so neighbouring cards end up 14 units
        // apart without a doubled gap.
        Border card = BrandTheme.CreateCard(radius: 18, padding: new Thickness(12));
        card.Width = 248;
        card.Margin = new Thickness(0, 0, 14, 14);

        StackPanel stack = new();

        // 缩略区：优先显示缓存的远端画面，无缓存则回退到 S-Link 水印徽章
        Border thumb = new()
        {
            Height = 112,
            Background = BrandTheme.Raised,
            CornerRadius = new CornerRadius(11),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid thumbContent = new();
        bool hasThumb = false;
        // The cache is keyed by both device ID and host; a null result and an empty array both
        // fail the Length > 0 pattern and fall through to the mark branch.
        byte[]? wallpaperBytes = ClientWallpaperCache.Default.TryLoad(entry.DeviceID, entry.Host);
        if (wallpaperBytes is { Length: > 0 })
        {
            try
            {
                // BeginInit/EndInit wrap the property setup; OnLoad decodes the whole stream at
                // EndInit, so the image no longer needs the MemoryStream afterwards, and Freeze
                // makes it immutable so the brush can share it; a corrupt image throws inside
                // EndInit and lands in the catch.
                BitmapImage wallImage = new();
                wallImage.BeginInit();
                wallImage.StreamSource = new MemoryStream(wallpaperBytes);
                wallImage.CacheOption = BitmapCacheOption.OnLoad;
                wallImage.EndInit();
                wallImage.Freeze();
                // UniformToFill covers the whole 112-high area and crops the overflow, which the
                // thumb's ClipToBounds and rounded corners then cut off.
                thumb.Background = new MediaImageBrush(wallImage) { Stretch = MediaStretch.UniformToFill };
                // 叠一层暗色渐变，让白色徽章在亮色壁纸上依然清晰可辨
                thumbContent.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(11),
                    Background = new LinearGradientBrush(
                        MediaColor.FromArgb(120, 10, 12, 10), MediaColor.FromArgb(30, 10, 12, 10), 90)
                });
                // Set only after the brush and overlay are in place, so any exception above leaves
                // it false and the mark branch below still runs.
                hasThumb = true;
            }
            catch
            {
                // 缓存文件损坏/读取失败时静默降级，继续走水印分支。
            }
        }

        if (!hasThumb)
        {
            UIElement mark = BrandTheme.CreateSLinkMark(34, BrandTheme.Lime, BrandTheme.Soft);
            mark.Opacity = 0.85;
            // CreateSLinkMark returns a plain UIElement, and alignment exists only on
            // FrameworkElement; any other element type keeps its default alignment.
            if (mark is FrameworkElement markElement)
            {
                markElement.HorizontalAlignment = HorizontalAlignment.Center;
                markElement.VerticalAlignment = VerticalAlignment.Center;
            }

            thumbContent.Children.Add(mark);
        }

        Border kindTag = new()
        {
            Background = BrandTheme.InkTranslucent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8)
        };
        kindTag.Child = new TextBlock
        {
            Text = entry.Mode == "relay" ? "设备码" : "局域网",
            FontFamily = BrandTheme.MonoFont,
            FontSize = 10.5,
            Foreground = entry.Mode == "relay" ? BrandTheme.Amber : BrandTheme.Lime
        };
        thumbContent.Children.Add(kindTag);

        // 平台 / 机型缩略徽章（有内容时才显示）
        string? platformBadge = HostPlatformResolver.FormatPlatformAndTypeBadge(entry.Platform, entry.MachineType);
        // Drawn in the same grid cell as kindTag but aligned top-right, so the two tags sit in
        // opposite corners over the thumbnail.
        if (!string.IsNullOrEmpty(platformBadge))
        {
            Border typeTag = new()
            {
                Background = BrandTheme.InkTranslucent,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8)
            };
            typeTag.Child = new TextBlock
            {
                Text = platformBadge,
                FontSize = 10.5,
                Foreground = BrandTheme.Paper
            };
            thumbContent.Children.Add(typeTag);
        }

        thumb.Child = thumbContent;

        stack.Children.Add(thumb);

        Grid nameLine = new();
        // The star column takes whatever width the two Auto button columns leave, which is what
        // lets the name lines trim with an ellipsis instead of pushing the buttons off the
        // 248-wide card.
        nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nameLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel nameText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        nameText.Children.Add(new TextBlock
        {
            Text = entry.DisplayTitle,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandTheme.Paper,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        nameText.Children.Add(new TextBlock
        {
            Text = entry.DisplaySubtitle,
            FontFamily = BrandTheme.MonoFont,
            FontSize = 10.5,
            Foreground = BrandTheme.Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // 机型摘要：有内容时才显示
        string? hardwareSummary = HostPlatformResolver.FormatHardwareSummary(entry.Model, entry.OsVersion, entry.MachineType);
        // Added only when the resolver returns text; the tooltip carries the full summary because
        // the visible line may be trimmed.
        if (!string.IsNullOrEmpty(hardwareSummary))
        {
            nameText.Children.Add(new TextBlock
            {
                Text = hardwareSummary,
                FontSize = 10.5,
                Foreground = BrandTheme.Soft,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
                ToolTip = hardwareSummary
            });
        }

        Button renameButton = BrandTheme.CreateQuietButton("✎", 30, 12);
        renameButton.ToolTip = "重命名备注";
        renameButton.Padding = new Thickness(8, 0, 8, 0);
        renameButton.Margin = new Thickness(0, 0, 6, 0);
        // Each lambda captures this card's entry, so every card's buttons and menu act on their
        // own saved host.
        renameButton.Click += (_, _) => PromptRenameDevice(entry);

        Button connectButton = BrandTheme.CreateLimeButton("连接", 30, 12);
        connectButton.Padding = new Thickness(12, 0, 12, 0);
        // Same call as the "connect with a new access code" menu item except the first argument is
        // false here.
        connectButton.Click += (_, _) => ConnectToEntry(entry, false, false);

        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(renameButton, 1);
        Grid.SetColumn(connectButton, 2);
        nameLine.Children.Add(nameText);
        nameLine.Children.Add(renameButton);
        nameLine.Children.Add(connectButton);
        stack.Children.Add(nameLine);

        card.Child = stack;
        ContextMenu deviceMenu = BrandTheme.CreateDarkContextMenu();
        deviceMenu.Items.Add(BrandTheme.CreateMenuItem("重命名备注…", () => PromptRenameDevice(entry)));
        deviceMenu.Items.Add(BrandTheme.CreateMenuItem("用新的访问码连接", () =>
        {
            // The saved code is cleared and persisted before connecting, so the stored code cannot
            // be reused for this attempt or later ones.
            entry.SavedAccessCode = null;
            _settings.Save();
            ConnectToEntry(entry, true, false);
        }));
        deviceMenu.Items.Add(BrandTheme.CreateMenuSeparator());
        deviceMenu.Items.Add(BrandTheme.CreateMenuItem("忘记这台设备", () =>
        {
            // The cached wallpaper is dropped first, then the entry leaves RecentHosts; saving and
            // rebuilding the grid is what makes this card disappear.
            ClientWallpaperCache.Default.Remove(entry.DeviceID, entry.Host);
            _settings.RecentHosts.Remove(entry);
            _settings.Save();
            RefreshDevicesGrid();
            ShowToast("已移除设备记录");
        }, danger: true));
        card.ContextMenu = deviceMenu;
        return card;
    }

    /// <summary>修改设备备注（留空则恢复默认名称）。</summary>
    private void PromptRenameDevice(SavedHostEntry entry)
    {
        // getText reads ModalInputBox when the dialog confirms, and onConfirm stores null for
        // blank or whitespace-only input so the display falls back to the default name; otherwise
        // the trimmed text becomes the nickname.
        ShowModal(
            title: "设置设备备注",
            subtitle: $"为 {entry.DisplaySubtitle} 设置更容易辨认的名称（留空则恢复真实主机名）",
            message: "",
            placeholder: "",
            getText: () => ModalInputBox?.Text ?? "",
            confirmText: "保存",
            onConfirm: name =>
            {
                entry.CustomNickname = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                _settings.Save();
                RefreshDevicesGrid();
                ShowToast("已更新设备备注");
            });
        // Prefills the input with the nickname, then HostName, then empty; e.g. nickname null and
        // HostName "PC-01" shows "PC-01", and saving an emptied box sets the nickname back to
        // null.
        if (ModalInputBox is { } box) box.Text = entry.CustomNickname ?? entry.HostName ?? "";
    }

    // -------- 会话阶段：视频显示区与悬浮层 --------

    private void BuildStageUI()
    {
        _stageRoot.Background = BrandTheme.StageBg;

        // Focusable lets the viewport itself take keyboard focus.
        _videoViewport = new Border
        {
            Background = BrandTheme.StageBg,
            ClipToBounds = true,
            Focusable = true
        };

        // Children apply in order: scale first about the image centre, then translation in
        // unscaled screen units, so a scale of 2 followed by an X offset of 10 moves the image
        // exactly 10 units.
        TransformGroup transformGroup = new();
        transformGroup.Children.Add(_videoScaleTransform);
        transformGroup.Children.Add(_videoTranslateTransform);

        // Uniform keeps the remote aspect ratio, and the 0.5/0.5 origin makes zoom grow from the
        // image centre rather than its top-left corner.
        _remoteVideoImage = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = transformGroup
        };
        // Asks WPF for higher-quality resampling whenever the frame is drawn at a size other than
        // its own.
        RenderOptions.SetBitmapScalingMode(_remoteVideoImage, BitmapScalingMode.HighQuality);

        // One grid cell stacks the video, then the hint panel, then the cursor layer, so the
        // cursor draws above everything else in the viewport.
        Grid videoStageContent = new();
        videoStageContent.Children.Add(_remoteVideoImage);
        // Only the headline starts visible; detail, suggestions and the action row start
        // collapsed.
        _stageHintText = new TextBlock
        {
            Text = "正在等待远端首帧画面…",
            FontSize = 15,
            Foreground = BrandTheme.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _stageHintDetail = new TextBlock
        {
            FontSize = 13,
            Foreground = BrandTheme.Soft,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _stageHintSuggestions = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _stageBtnDisableHdr = BrandTheme.CreateLimeButton("关闭 HDR 并切回 H.264", 34, 12.5);
        _stageBtnDisableHdr.Margin = new Thickness(0, 0, 8, 6);
        _stageBtnDisableHdr.Visibility = Visibility.Collapsed;
        // The setting is saved first so it persists even if the session request fails; the task is
        // discarded, so the click does not wait for the renegotiation.
        _stageBtnDisableHdr.Click += (_, _) =>
        {
            // 显式用户动作：持久关闭 HDR，并让本次会话立即切回 H.264。
            _settings.EnableHdr10 = false;
            _settings.Save();
            _ = _session.DisableHdrAndFallbackToH264Async();
            ShowToast("已关闭 HDR，正在向远端重新请求 H.264 画面…");
        };
        _stageBtnKeyframe = BrandTheme.CreateQuietButton("重新请求关键帧", 34, 12.5);
        _stageBtnKeyframe.Margin = new Thickness(0, 0, 8, 6);
        _stageBtnKeyframe.Visibility = Visibility.Collapsed;
        _stageBtnKeyframe.Click += (_, _) =>
        {
            // The string is passed to the session as the reason for this keyframe request; the
            // click returns without waiting for the result.
            _ = _session.ForceKeyframeAsync("manualStageOverlay");
            ShowToast("已向远端请求刷新关键帧");
        };
        _stageBtnExportLog = BrandTheme.CreateQuietButton("导出诊断日志", 34, 12.5);
        _stageBtnExportLog.Margin = new Thickness(0, 0, 0, 6);
        _stageBtnExportLog.Visibility = Visibility.Collapsed;
        _stageBtnExportLog.Click += (_, _) => ExportClientDiagnosticsLog();
        // WrapPanel lets the three buttons flow onto more lines within the panel's 540 MaxWidth.
        _stageHintActionsRow = new WrapPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _stageHintActionsRow.Children.Add(_stageBtnDisableHdr);
        _stageHintActionsRow.Children.Add(_stageBtnKeyframe);
        _stageHintActionsRow.Children.Add(_stageBtnExportLog);

        StackPanel hintPanelStack = new();
        hintPanelStack.Children.Add(_stageHintText);
        hintPanelStack.Children.Add(_stageHintDetail);
        hintPanelStack.Children.Add(_stageHintSuggestions);
        hintPanelStack.Children.Add(_stageHintActionsRow);

        // 纯文字提示，不挡 HUD：背景与边框均透明
        _stageHintPanel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 540,
            Padding = new Thickness(20, 14, 20, 14),
            CornerRadius = new CornerRadius(18),
            Background = MediaBrushes.Transparent,
            BorderBrush = MediaBrushes.Transparent,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        // The panel starts with IsHitTestVisible false, so these handlers and the buttons inside
        // get mouse input only once that flag is turned on; then clicks are marked handled and do
        // not bubble up to the viewport's Stage_MouseDown/Stage_MouseUp.
        _stageHintPanel.Child = hintPanelStack;
        // 拦截点击/释放，不向视频区冒泡
        _stageHintPanel.MouseDown += (_, e) => { e.Handled = true; };
        _stageHintPanel.MouseUp += (_, e) => { e.Handled = true; };
        videoStageContent.Children.Add(_stageHintPanel);

        // The Canvas lets the overlay image be placed by coordinates, and with hit testing off on
        // both layer and image, the drawn cursor never intercepts the viewport's mouse input.
        Canvas cursorLayer = new() { IsHitTestVisible = false };
        _localCursorOverlay = new Image { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        cursorLayer.Children.Add(_localCursorOverlay);
        videoStageContent.Children.Add(cursorLayer);

        _videoViewport.Child = videoStageContent;
        // 鼠标 / 滚轮 / 手写笔输入
        _videoViewport.MouseMove += Stage_MouseMove;
        _videoViewport.MouseDown += Stage_MouseDown;
        _videoViewport.MouseUp += Stage_MouseUp;
        _videoViewport.MouseWheel += Stage_MouseWheel;
        _videoViewport.StylusDown += Stage_StylusDown;
        _videoViewport.StylusMove += Stage_StylusMove;
        _videoViewport.StylusUp += Stage_StylusUp;
        // With no ZIndex set, later children of _stageRoot draw on top: viewport, drop hint, HUD,
        // diagnostics, clipboard pill, status banner, then the file drawer topmost.
        _stageRoot.Children.Add(_videoViewport);

        // Alpha 180 of 255 dims the video while it stays visible; hit testing is off so the
        // overlay never takes mouse or drag input itself.
        _dropHintOverlay = new Border
        {
            Background = new SolidColorBrush(WpfColor.FromArgb(180, 13, 14, 11)),
            BorderBrush = BrandTheme.Lime,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(24),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        _dropHintOverlay.Child = new TextBlock
        {
            Text = "松开鼠标即可加密传输文件或文件夹到远端电脑",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = BrandTheme.Lime,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _stageRoot.Children.Add(_dropHintOverlay);

        // The two Build calls assign _hudPullTab and _hudPillBar, so they must run before those
        // fields are added to the layer.
        _hudLayer = new Canvas();
        BuildHudPullTab();
        BuildHudPillBar();
        _hudLayer.Children.Add(_hudPullTab);
        _hudLayer.Children.Add(_hudPillBar);
        _stageRoot.Children.Add(_hudLayer);

        // Same rule: BuildDiagnosticsPanel must assign _diagPanel before it is added.
        BuildDiagnosticsPanel();
        _stageRoot.Children.Add(_diagPanel);

        // -------- 剪贴板文件批次进度浮层（底部居中）--------
        _clipboardSyncLabel = new TextBlock
        {
            Text = "正在同步剪贴板文件…",
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            Foreground = BrandTheme.Paper,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The bar runs 0 to 100, so whoever updates it passes a percentage, e.g. 3 of 12 files as
        // 25.
        _clipboardSyncProgressBar = new ProgressBar
        {
            Width = 110,
            Height = 5,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = BrandTheme.Graphite,
            Foreground = BrandTheme.Lime,
            BorderThickness = new Thickness(0)
        };
        Button clipCancelButton = BrandTheme.CreateQuietButton("取消", 24, 11.5);
        clipCancelButton.Padding = new Thickness(10, 0, 10, 0);
        clipCancelButton.Click += (_, _) =>
        {
            // Fire-and-forget; the toast appears at once, whether or not the cancel request has
            // completed.
            _ = _session.CancelActiveClipboardBatchAsync();
            ShowToast("已取消剪贴板文件同步");
        };
        StackPanel clipboardSyncStack = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        clipboardSyncStack.Children.Add(_clipboardSyncLabel);
        clipboardSyncStack.Children.Add(_clipboardSyncProgressBar);
        clipboardSyncStack.Children.Add(clipCancelButton);
        _clipboardSyncPill = new Border
        {
            Background = BrandTheme.GraphiteTranslucent,
            BorderBrush = BrandTheme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14, 7, 10, 7),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 72),
            Visibility = Visibility.Collapsed,
            Child = clipboardSyncStack
        };
        // Marking the pill's clicks handled stops them bubbling further to _stageRoot and the
        // window.
        _clipboardSyncPill.MouseDown += (_, e) => { e.Handled = true; };
        _clipboardSyncPill.MouseUp += (_, e) => { e.Handled = true; };
        _stageRoot.Children.Add(_clipboardSyncPill);

        // -------- 会话状态 Banner（顶部居中）--------
        _hostStatusBanner = new Border
        {
            Background = BrandTheme.GraphiteTranslucent,
            BorderBrush = BrandTheme.Amber,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 56, 16, 0),
            Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = WpfColors.Black, BlurRadius = 16, ShadowDepth = 4, Opacity = 0.5
            }
        };
        StackPanel bannerInner = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // MaxWidth 680 makes long status text wrap instead of widening the banner past the window.
        _hostStatusBannerText = new TextBlock
        {
            Text = string.Empty,
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            Foreground = BrandTheme.Paper,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 680
        };
        // Starts collapsed; other code has to show it when the banner needs it.
        _hostStatusSasBtn = BrandTheme.CreateLimeButton("发送 Ctrl+Alt+Del", 26, 11.5);
        _hostStatusSasBtn.Margin = new Thickness(12, 0, 0, 0);
        _hostStatusSasBtn.Padding = new Thickness(10, 0, 10, 0);
        _hostStatusSasBtn.Visibility = Visibility.Collapsed;
        _hostStatusSasBtn.Click += (_, _) =>
        {
            // Checked at click time against the current session, so a visible button does nothing
            // when the remote does not report support.
            if (_session.RemoteSupportsSendSAS)
            {
                SendSystemCommand("sendSAS", "已发送 Ctrl+Alt+Del");
            }
        };
        bannerInner.Children.Add(_hostStatusBannerText);
        bannerInner.Children.Add(_hostStatusSasBtn);
        _hostStatusBanner.Child = bannerInner;
        _stageRoot.Children.Add(_hostStatusBanner);

        // BuildFileTransferDrawer assigns _fileDrawer, which is added last and therefore draws
        // above every other stage layer.
        BuildFileTransferDrawer();
        _stageRoot.Children.Add(_fileDrawer);
    }
}
