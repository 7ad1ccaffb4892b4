using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValroVio.Protocol;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads and updates the shared _serviceUpdating flag, both update buttons and the tray
    /// service. The helper calls run through Task.Run, and each await resumes on the dispatcher
    /// thread, so the control updates after it run there. The outcome is judged twice: by the
    /// helper's result and by a fresh binary check. The finally block runs a third check so the
    /// buttons match the final state even if an exception escaped.
    /// </summary>
    private async Task UpdateServiceAsync()
    {
        // Re-entry guard. The flag is set before the first await, so a second click on either
        // button returns here instead of starting a parallel update.
        if (_serviceUpdating) return;
        _serviceUpdating = true;
        if (_homeUpdateServiceBtn is not null)
        {
            _homeUpdateServiceBtn.IsEnabled = false;
            _homeUpdateServiceBtn.Content = "正在更新服务…";
        }
        if (_settingsUpdateServiceBtn is not null)
        {
            _settingsUpdateServiceBtn.IsEnabled = false;
            _settingsUpdateServiceBtn.Content = "正在更新服务…";
        }

        try
        {
            // The install or update step runs on a pool thread so the window keeps responding
            // while it waits, for example on an elevation prompt.
            var opResult = await Task.Run(() => WindowsServiceHelper.TryUpdateInstalledService());
            // Re-reads the installed binary's state after the attempt, so success is decided by
            // what is actually on disk and not only by the helper's report.
            var status = await Task.Run(() => WindowsServiceHelper.CheckServiceBinarySync(null));
            // The guard is cleared before the UI refresh on both paths. The finally block clears
            // it again, so an exception from either Task.Run still releases it.
            _serviceUpdating = false;
            ApplyServiceSyncUiState(status);

            // Both conditions are required. A reported success whose binary still reads as
            // outdated takes the failure branch.
            if (opResult.Success && !status.IsOutdated)
            {
                _shownServiceOutdatedBalloon = false;
                // When the window has been hidden to the tray (see OnClosing), there is no visible
                // surface for a toast, so the tray balloon carries the message instead.
                if (IsVisible)
                {
                    ShowToast(opResult.Message);
                }
                else
                {
                    _trayService?.ShowBalloon("ValroVio 后台服务已更新", opResult.Message);
                }
            }
            else
            {
                // Cancelling the elevation prompt replaces the helper's message with a fixed hint
                // to retry later from the update button.
                var failDetail = opResult.CancelledByUser
                    ? "已取消管理员授权，后台服务仍为旧版本。请稍后点击「更新后台服务」重试。"
                    : opResult.Message;
                if (IsVisible)
                {
                    ShowToast(failDetail);
                    // A user cancel only produces a toast. Every other failure also shows a
                    // blocking warning box owned by this window.
                    if (!opResult.CancelledByUser)
                    {
                        System.Windows.MessageBox.Show(this, failDetail,
                            "ValroVio · 更新后台服务失败",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    _trayService?.ShowBalloon("ValroVio · 后台服务未更新", failDetail);
                }
            }
        }
        finally
        {
            _serviceUpdating = false;
            // This runs on success, on failure and after an exception. On the normal path it is
            // the second binary check after the update, so the last refresh wins.
            ApplyServiceSyncUiState(await Task.Run(() => WindowsServiceHelper.CheckServiceBinarySync(null)));
        }
    }
    /// <summary>
    /// Asks for a target file, then passes a header to the session's diagnostic log export. The
    /// header holds the app version, the OS summary, the log path, the remote platform, the last
    /// decoder result and the first-frame diagnosis. Cancelling the dialog writes nothing, and any
    /// exception, from the dialog, the header or the export, becomes a toast instead of
    /// propagating.
    /// </summary>
    private void ExportClientDiagnosticsLog()
    {
        try
        {
            var initialDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // GetFolderPath returns an empty string when the folder is unavailable. In that case,
            // or when the path does not exist, the dialog starts in Documents instead.
            if (string.IsNullOrWhiteSpace(initialDir) || !Directory.Exists(initialDir))
                initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The suggested name carries the local time to the second. Two exports in the same
            // second propose the same name, and OverwritePrompt then asks before replacing it.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出 ValroVio 客户端诊断日志",
                Filter = "日志文件 (*.log)|*.log|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                FileName = $"ValroVio-Client-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.log",
                InitialDirectory = initialDir,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool. Both false and null mean the user dismissed the
            // dialog.
            if (dlg.ShowDialog(this) != true) return;

            // The decoder result is null until one has been configured, which prints as "none".
            // The first-frame diagnosis is read directly, without a null check.
            var decoder = _session.LastDecoderConfigureResult;
            var diag = _session.CurrentFirstFrameDiagnosis;
            // Header lines are joined with a bare \n, not Environment.NewLine.
            var header =
                $"AppVersion: {WindowsAutoUpdater.ReadCurrentVersion()} (build {WindowsAutoUpdater.ReadCurrentBuild()})\n" +
                $"OS: {_session.WindowsEdition.SummaryLine}\n" +
                $"IsWindowsNOrKN: {_session.WindowsEdition.IsNOrKnEdition}\n" +
                $"LogPath: {ValroVioPaths.ClientLogPath}\n" +
                $"RemotePlatform: {_session.RemotePlatform}\n" +
                $"LastDecoder: {(decoder == null ? "none" : decoder.FormatLogSummary())}\n" +
                $"CurrentFirstFrameDiagnosis: {diag.Kind} ({diag.Title})";

            // Only the file name, not the full chosen path, appears in the confirmation toast.
            _session.DiagnosticLog.ExportTo(dlg.FileName, header);
            ShowToast("已导出诊断日志：" + System.IO.Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            ShowToast("导出诊断日志失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Unless an explicit exit was requested, closing is cancelled and the window is hidden from
    /// both screen and taskbar, leaving the process running in the tray. Only the explicit-exit
    /// path reaches base.OnClosing and lets OnClosed run.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_explicitExitRequested)
        {
            e.Cancel = true;
            if (_session.IsConnected)
            {
                // The disconnect is not awaited. The window hides at once while the session closes
                // in the background, and any exception from that task is not observed here.
                _ = _session.DisconnectGracefullyAsync();
            }
            Hide();
            ShowInTaskbar = false;

            // The balloon appears on the first hide only. This flag is set here and never cleared
            // in this code.
            if (!_shownHideToTrayBalloon)
            {
                _shownHideToTrayBalloon = true;
                _trayService?.ShowBalloon("ValroVio", "ValroVio 仍在后台运行");
            }

            _updater?.NotifyPossiblyIdle();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Runs only after a close that was not cancelled, which per OnClosing means the explicit-exit
    /// path. Shutdown happens before the base handler.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        ShutdownAllAndExit();
        base.OnClosed(e);
    }
    // 主要按键映射字典（WPF Key -> macOS 键码）
    // 仅映射常用键
    private static readonly Dictionary<Key, uint> WpfKeyToMacKeyCode = new()
    {
        // 字母键 (A-Z) - 基于ANSI键盘布局
        { Key.A, 0x00 },  { Key.S, 0x01 },  { Key.D, 0x02 },  { Key.F, 0x03 },
        { Key.H, 0x04 },  { Key.G, 0x05 },  { Key.Z, 0x06 },  { Key.X, 0x07 },
        { Key.C, 0x08 },  { Key.V, 0x09 },  { Key.B, 0x0B },  { Key.Q, 0x0C },
        { Key.W, 0x0D },  { Key.E, 0x0E },  { Key.R, 0x0F },  { Key.Y, 0x10 },
        { Key.T, 0x11 },  { Key.O, 0x1F },  { Key.U, 0x20 },  { Key.I, 0x22 },
        { Key.P, 0x23 },  { Key.L, 0x25 },  { Key.J, 0x26 },  { Key.K, 0x28 },
        { Key.N, 0x2D },  { Key.M, 0x2E },

        // 数字键 (0-9)
        { Key.D1, 0x12 }, { Key.D2, 0x13 }, { Key.D3, 0x14 }, { Key.D4, 0x15 },
        { Key.D5, 0x17 }, { Key.D6, 0x16 }, { Key.D7, 0x1A }, { Key.D8, 0x1C },
        { Key.D9, 0x19 }, { Key.D0, 0x1D },

        // 功能键 (F1-F12)
        { Key.F1, 0x7A },  { Key.F2, 0x78 },  { Key.F3, 0x63 },
        { Key.F4, 0x76 },  { Key.F5, 0x60 },  { Key.F6, 0x61 },
        { Key.F7, 0x62 },  { Key.F8, 0x64 },  { Key.F9, 0x65 },
        { Key.F10, 0x6D }, { Key.F11, 0x67 }, { Key.F12, 0x6F },

        // 符号键
        { Key.Oem1, 0x29 },   // ;:
        { Key.Oem2, 0x2C },   // ?/
        { Key.Oem3, 0x32 },   // `~
        { Key.Oem4, 0x21 },   // [{
        { Key.Oem5, 0x2A },   // \|
        { Key.Oem6, 0x1E },   // ]}
        { Key.Oem7, 0x27 },   // '"
        { Key.OemComma, 0x2B },       // ,<
        { Key.OemPeriod, 0x2F },      // .>
        { Key.OemMinus, 0x1B },       // -_
        { Key.OemPlus, 0x18 },        // =+

        // 编辑控制键
        { Key.Space, 0x31 },     // Space
        { Key.Back, 0x33 },      // Backspace
        { Key.Enter, 0x24 },     // Return

        // 应用程序键
        { Key.LWin, 0x37 },      // Command (Win)
        { Key.RWin, 0x36 },      // Right Command (Win)

        // 方向键
        { Key.Left, 0x7B },      // Arrow Left
        { Key.Up, 0x7E },        // Arrow Up
        { Key.Right, 0x7C },     // Arrow Right
        { Key.Down, 0x7D },      // Arrow Down

        // 导航键
        { Key.Home, 0x73 },      // Home
        { Key.End, 0x77 },       // End
        { Key.PageUp, 0x74 },    // Page Up
        { Key.PageDown, 0x79 },  // Page Down
        { Key.Delete, 0x75 },    // Forward Delete (Del)
        { Key.Escape, 0x35 },    // Escape
        { Key.Tab, 0x30 },       // Tab

        // 修饰键（使用macOS原生键码）
        { Key.LeftCtrl, 0x3B },  // Control
        { Key.RightCtrl, 0x3E }, // Right Control
        { Key.LeftShift, 0x38 }, // Shift
        { Key.RightShift, 0x3C }, // Right Shift
        { Key.LeftAlt, 0x3A },   // Option
        { Key.RightAlt, 0x3D },  // Right Option
        { Key.CapsLock, 0x39 },  // Caps Lock
    };

    // 修饰键列表
    private static readonly HashSet<Key> ModifierKeySet = new()
    {
        Key.LeftCtrl, Key.RightCtrl,
        Key.LeftShift, Key.RightShift,
        Key.LeftAlt, Key.RightAlt,
        Key.LWin, Key.RWin,
        Key.CapsLock
    };

    #region Modal popups

    /// <summary>
    /// 显示模态输入弹窗。sender 可传发起按钮，弹窗左端自动对齐该按钮。
    /// </summary>
    private void ShowModal(string title, string subtitle, string message,
                           string placeholder, Func<string> getText,
                           Action<string> onConfirm, string confirmText,
                           bool multiline = false, bool isAccessCode = false,
                           object? sender = null)
    {
        // 清理残留
        _modalOverlay.Children.Clear();

        // 主容器
        var modal = new Border
        {
            Background = UiBrush("#E7E4DC"),
            CornerRadius = new CornerRadius(14),
            Width = 420,
            Padding = new Thickness(24),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // 阴影
        modal.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 0,
            Color = Color.FromArgb(40, 0, 0, 0),
            Opacity = 0.5
        };

        // Content is stacked top to bottom: title, optional subtitle, message, input field, button
        // row.
        var stack = new StackPanel();

        // 标题
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = UiBrush("#2F332F"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        // 副标题
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            // A null, empty or whitespace subtitle is skipped entirely, so its 12-unit bottom gap
            // disappears with it.
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                Foreground = UiBrush("#6D746C"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        // 说明
        stack.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = UiBrush("#2F332F"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        // 输入框
        Control inputCtrl;
        // If both multiline and isAccessCode are true, multiline wins and no digit filter is
        // attached.
        if (multiline)
        {
            // AcceptsReturn lets Enter insert a line break. The same property makes
            // FieldTextBox_KeyboardNav leave Up/Down to the field for line movement.
            var tb = new TextBox
            {
                Text = "",
                Height = 72,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Style = (Style)FindResource("CompactFieldTextBoxStyle")
            };
            // Every variant gets the select-all-on-focus handler, so a field with text is replaced
            // by typing.
            tb.GotFocus += CompactFieldTextBox_GotFocus;
            inputCtrl = tb;
        }
        else if (isAccessCode)
        {
            // 中文备注：连接页「连接码」改为明文，与 6 位码格式一致（允许无码连接）
            var tb = new TextBox
            {
                Text = "",
                MaxLength = GuidedConnectPolicy.ConnectCodeLength + 1,
                Style = (Style)FindResource("CompactFieldTextBoxStyle")
            };
            // Typed text is filtered by ConnectCodeTextBox_PreviewTextInput, so only ASCII digits
            // get through. MaxLength allows one character more than
            // GuidedConnectPolicy.ConnectCodeLength.
            tb.PreviewTextInput += ConnectCodeTextBox_PreviewTextInput;
            tb.GotFocus += CompactFieldTextBox_GotFocus;
            inputCtrl = tb;
        }
        else
        {
            var tb = new TextBox
            {
                Text = "",
                Style = (Style)FindResource("CompactFieldTextBoxStyle")
            };
            tb.GotFocus += CompactFieldTextBox_GotFocus;
            inputCtrl = tb;
        }
        // WPF 方向键导航：键盘模式下输入框内用上/下键跳框。
        inputCtrl.PreviewKeyDown += FieldTextBox_KeyboardNav;
        // The navigation handler is attached to all three kinds, but it acts only on single-line
        // boxes.
        stack.Children.Add(inputCtrl);

        // 按钮行
        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };

        // IsCancel lets WPF click this button on Escape, in addition to the explicit Escape
        // handling on the input field below.
        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 80,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };
        // This style comes from the window's own Resources indexer, which yields null if the key
        // is absent there. The other dialogs use FindResource, which also searches application
        // resources and throws when nothing is found.
        var confirmBtnLocal = new Button
        {
            Content = confirmText,
            Width = 92,
            Height = 32,
            IsDefault = true,
            Style = (Style)Resources["OliveButtonStyle"]
        };

        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(confirmBtnLocal);
        stack.Children.Add(btnRow);

        modal.Child = stack;
        // Storing the input control as the modal's DataContext is how ModalInputBox finds the open
        // field later.
        modal.DataContext = inputCtrl;
        modal.IsHitTestVisible = true;
        _modalOverlay.Children.Add(modal);
        _modalOverlay.Visibility = Visibility.Visible;

        // 居中，整体稍上提
        _modalOverlay.VerticalAlignment = VerticalAlignment.Stretch;

        // 事件
        void CloseModal()
        {
            // Collapses the overlay and removes the modal. After this, ModalInputBox no longer
            // finds the field.
            _modalOverlay.Visibility = Visibility.Collapsed;
            _modalOverlay.Children.Clear();
        }

        // The value is read before closing because closing detaches the field. onConfirm runs last
        // so that if it opens another modal on this overlay, this close cannot collapse it.
        void ConfirmAndClose()
        {
            var value = getText();
            CloseModal();
            onConfirm(value);
        }

        cancelBtn.Click += (_, _) => CloseModal();
        confirmBtnLocal.Click += (_, _) => ConfirmAndClose();

        // 快捷键：Enter 确认，Escape 关闭
        inputCtrl.KeyDown += (_, e) =>
        {
            // Marking the key handled stops it from travelling further up the element tree after
            // confirm or close has run.
            if (e.Key == Key.Enter) { e.Handled = true; ConfirmAndClose(); }
            else if (e.Key == Key.Escape) { e.Handled = true; CloseModal(); }
        };

        // 定位：支持 sender 对齐，否则居中
        var anchor = sender as FrameworkElement;

        // 先完成布局定位，再 Focus 输入框
        _modalOverlay.UpdateLayout();
        // If the overlay has not been measured, for example while the window is hidden, placement
        // is skipped. The modal then keeps its initial left-aligned, vertically centered layout.
        if (_modalOverlay.ActualWidth > 0 && _modalOverlay.ActualHeight > 0)
        {
            const double screenMargin = 24;
            const double topGap = 14;

            var overlayActualWidth = _modalOverlay.ActualWidth;
            var overlayActualHeight = _modalOverlay.ActualHeight;
            // The modal is limited to the overlay minus a 24-unit margin on each side, with floors
            // of 220 high and 360 wide. Example: a 400-wide overlay gives max(360, 352) = 360, so
            // the width becomes min(420, 360) = 360.
            var maxAllowedHeight = Math.Max(220, overlayActualHeight - screenMargin * 2);
            var maxAllowedWidth = Math.Max(360, overlayActualWidth - screenMargin * 2);

            modal.MaxHeight = maxAllowedHeight;
            modal.Width = Math.Min(420, maxAllowedWidth);
            // Re-measures the modal so ActualWidth and ActualHeight reflect the new width and
            // height limit before they are used for placement.
            modal.UpdateLayout();

            double finalLeft;
            double finalTop;

            if (anchor is not null)
            {
                // The anchor's top-left corner converted to overlay coordinates. The modal's left
                // edge is aligned to it, and that edge is not clamped.
                var anchorTopLeft = anchor.TranslatePoint(new Point(0, 0), _modalOverlay);
                finalLeft = anchorTopLeft.X;

                // Preferred top is the overlay height times the policy ratio, clamped between the
                // top margin and the lowest top that still leaves a 24-unit bottom margin. When
                // the modal is taller than the room, the outer Max wins and the top sits at 24.
                var desiredTop = Math.Round(
                    _modalOverlay.ActualHeight * GuidedConnectPolicy.NewConnectModalTopRatio);
                finalTop = Math.Max(screenMargin, Math.Min(desiredTop, overlayActualHeight - modal.ActualHeight - screenMargin));

                // If the modal's top would sit less than 14 units above the anchor's top, it is
                // raised to exactly 14 above the anchor, then clamped again. Example: anchor at Y
                // 150 and top 200 give a gap of −50, so the top becomes 136.
                if (anchorTopLeft.Y - finalTop < topGap)
                {
                    var shiftedTop = anchorTopLeft.Y - topGap;
                    finalTop = Math.Max(screenMargin, Math.Min(shiftedTop, overlayActualHeight - modal.ActualHeight - screenMargin));
                }
            }
            else
            {
                // Without an anchor, the modal is centered and raised by 8% of the overlay height.
                // Example: an 800×600 overlay with a 420×300 modal gives left 190 and top
                // round(150 − 48) = 102, which is inside both clamps.
                finalLeft = Math.Round((overlayActualWidth - modal.ActualWidth) / 2);
                var centeredTop = Math.Round((overlayActualHeight - modal.ActualHeight) / 2
                    - overlayActualHeight * 0.08);
                finalTop = Math.Max(screenMargin, Math.Min(centeredTop, overlayActualHeight - modal.ActualHeight - screenMargin));
            }

            // The margin acts as an absolute offset. Switching to Top alignment makes the top
            // margin count from the overlay's top edge instead of from a centered position.
            modal.Margin = new Thickness(finalLeft, finalTop, 0, 0);
            modal.VerticalAlignment = VerticalAlignment.Top;
        }

        // Focus is queued on the dispatcher, so it runs after the current call returns and the new
        // elements are live in the tree.
        Dispatcher.InvokeAsync(() => inputCtrl.Focus());
    }

    /// <summary>
    /// 警告弹窗
    /// </summary>
    private void ShowConfirmDialog(string title, string message, string confirmText, Action onConfirm)
    {
        // Shares the overlay with the other modals, so opening this one discards any open modal.
        // It is placed only by centered alignment and has no custom key handlers; IsCancel and
        // IsDefault cover Escape and Enter.
        _modalOverlay.Children.Clear();

        var modal = new Border
        {
            Background = UiBrush("#E7E4DC"),
            CornerRadius = new CornerRadius(14),
            Width = 420,
            Padding = new Thickness(24),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        modal.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 0,
            Color = Color.FromArgb(40, 0, 0, 0),
            Opacity = 0.5
        };

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = UiBrush("#2F332F"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        stack.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = UiBrush("#2F332F"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var cancelBtn = new Button
        {
            Content = "取消",
            Width = 80,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };

        var confirmBtn = new Button
        {
            Content = confirmText,
            Width = 92,
            Height = 32,
            IsDefault = true,
            Style = (Style)FindResource("OliveButtonStyle")
        };

        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(confirmBtn);
        stack.Children.Add(btnRow);

        modal.Child = stack;
        _modalOverlay.Children.Add(modal);
        _modalOverlay.Visibility = Visibility.Visible;
        _modalOverlay.VerticalAlignment = VerticalAlignment.Stretch;

        void CloseModal()
        {
            _modalOverlay.Visibility = Visibility.Collapsed;
            _modalOverlay.Children.Clear();
        }

        cancelBtn.Click += (_, _) => CloseModal();
        confirmBtn.Click += (_, _) =>
        {
            // Closes before calling back, so a callback that opens another modal on the overlay is
            // not collapsed by this close.
            CloseModal();
            onConfirm();
        };
    }

    /// <summary>
    /// Host 身份校验警示弹窗：公钥 SHA256 指纹变化时强制阻断，仅允许重置信任后重连。
    /// 说明：指纹变化不等于主机一定被替换（可能是重装系统/重装 ScreenSignal Host/清空 trust.v3.json 等），
    /// 但必须视为潜在 MITM 风险，先把连接阻断在入口层，不能让用户"静默信任一次"。
    /// </summary>
    private void ShowHostIdentityMismatchModal(HostIdentityMismatchEvent ev)
    {
        // A blocking notice for a host whose presented fingerprint differs from the stored one.
        // The only way forward offered here is resetting trust for the event's pin key and
        // reconnecting the active entry.
        _modalOverlay.Children.Clear();

        var modal = new Border
        {
            Background = UiBrush("#F0DCD4"),
            CornerRadius = new CornerRadius(14),
            Width = 520,
            Padding = new Thickness(24),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        modal.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 0,
            Color = Color.FromArgb(40, 0, 0, 0),
            Opacity = 0.5
        };

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = "⚠ 警告：主机身份已变化，连接可能存在风险",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = UiBrush("#A64636"),
            Margin = new Thickness(0, 0, 0, 4)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "该主机的身份指纹与本机保存的信任指纹不一致，已阻断本次连接。",
            FontSize = 13,
            Foreground = UiBrush("#4B3329"),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // An empty or null stored fingerprint is shown as "(空)" rather than as a blank line.
        var detailText =
            "指纹改变可能由多种合法原因触发：\n" +
            "· 远端 Windows 或 macOS 系统被重装 / 重装 ScreenSignal Host 服务\n" +
            "· 远端清空或转移了 ScreenSignalData/trust.v3.json（问题会自动区分「服务已重装 /「目录被清空」）\n" +
            "· 备份了旧 trust.v3.json 后重启服务，导致格式不兼容\n\n" +
            "但更可能的原因是，您正在连接一台「由其他人完全接管或伪装的 Host」：攻击者无法伪造设备指纹，因此指纹异常应视为潜在中间人攻击风险。\n\n" +
            $"当前 Host 公钥 SHA256 指纹：\n{ev.PresentedFingerprint}\n\n" +
            $"本机保存的信任指纹：\n{(!string.IsNullOrEmpty(ev.PreviousFingerprint) ? ev.PreviousFingerprint : "(空)")}\n\n" +
            "推荐核查方式：\n" +
            "① 直接在远端重新核对系统面板属性里显示的「系统标识」，和这里的「当前 Host 指纹」做比对（同类设备两侧编号必须一致才可能是真机）；\n" +
            "② 远端重新打开 ValroVio 服务或重启电脑，让 ScreenSignal Host 重新生成 trust.v3.json（这次不要让 trust.v3.json 在本机前后连接之间被手动删除或移动，否则会被识别为「目录被清空」）；\n" +
            "如先前已暂停服务，需重新启动服务后才会显示此警告。\n" +
            "若确认是自己操作导致的，可点击下方「我已确认，重置信任后重连」清除本机信任记录后重连。";

        stack.Children.Add(new TextBlock
        {
            Text = detailText,
            FontSize = 12,
            Foreground = UiBrush("#7A564C"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var cancelBtn = new Button
        {
            Content = "取消连接",
            Width = 92,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };

        var confirmBtn = new Button
        {
            Content = "我已确认，重置信任后重连",
            Width = 180,
            Height = 32,
            IsDefault = true,
            Style = (Style)FindResource("OliveButtonStyle")
        };

        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(confirmBtn);
        stack.Children.Add(btnRow);

        modal.Child = stack;
        _modalOverlay.Children.Add(modal);
        _modalOverlay.Visibility = Visibility.Visible;
        _modalOverlay.VerticalAlignment = VerticalAlignment.Stretch;

        void CloseModal()
        {
            _modalOverlay.Visibility = Visibility.Collapsed;
            _modalOverlay.Children.Clear();
        }

        // Cancelling only closes the notice. Trust is left untouched and no reconnect is
        // attempted.
        cancelBtn.Click += (_, _) => CloseModal();
        confirmBtn.Click += (_, _) =>
        {
            CloseModal();
            try
            {
                // If resetting the stored trust throws, the failure is shown as a toast and the
                // handler returns before any reconnect.
                _session.TrustStore.ResetTrustForReTrust(ev.PinKey);
            }
            catch (Exception ex)
            {
                ShowToast("重置信任记录失败：" + ex.Message);
                return;
            }

            // A reconnect happens only when an entry is active. Its saved access code is cleared
            // and the settings are persisted before ConnectToEntry runs.
            if (_activeConnectEntry is not null)
            {
                _activeConnectEntry.SavedAccessCode = null;
                _settings.Save();
                ConnectToEntry(_activeConnectEntry, true, true);
            }
        };
    }

    /// <summary>Frozen brush from a #RRGGBB / #AARRGGBB string, for the modals' light palette.</summary>
    private static SolidColorBrush UiBrush(string hex)
    {
        // An unparsable string throws from ColorConverter. Freezing makes the brush immutable and
        // usable from any thread, and each call creates a new brush.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>The input field of the open ShowModal (kept as the modal's DataContext); null when none is open.</summary>
    private TextBox? ModalInputBox =>
        _modalOverlay.Children.OfType<FrameworkElement>().FirstOrDefault()?.DataContext as TextBox;

    private void CompactFieldTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Focusing a field selects its text, so typing replaces a prefilled value.
        if (sender is TextBox tb) tb.SelectAll();
    }

    /// <summary>
    /// An empty composition text makes All return true, so it is let through. Any text that
    /// contains a non-digit is rejected as a whole.
    /// </summary>
    private void ConnectCodeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Access codes are digits only (the host generates six), so any other typed character is dropped.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    private void FieldTextBox_KeyboardNav(object sender, KeyEventArgs e)
    {
        // Up/Down move to the previous/next control; a multi-line field keeps them for its own lines.
        if (sender is not TextBox { AcceptsReturn: false } tb || (e.Key != Key.Up && e.Key != Key.Down)) return;
        // Next and Previous follow the focus traversal order. Marking the key handled keeps the
        // TextBox from also acting on the arrow.
        tb.MoveFocus(new TraversalRequest(e.Key == Key.Down ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous));
        e.Handled = true;
    }

    #endregion
}

/// <summary>
/// Windows 系统版本探针：从注册表读取版本信息，首次读取后缓存。
/// </summary>
public static class WindowsSystemInfoProbe
{
    /// <summary>
    /// Filled on the first ReadCurrentEdition call and reused afterwards. Registry changes made
    /// later in the process are not seen.
    /// </summary>
    private static ValroVio.Protocol.WindowsEditionInfo? _cached;

    /// <summary>
    /// Returns the cached classification when present. Otherwise it reads the CurrentVersion
    /// registry values once and classifies them.
    /// </summary>
    public static ValroVio.Protocol.WindowsEditionInfo ReadCurrentEdition()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        try
        {
            // Opened read-only. If the key is missing, every value below is null through the
            // null-conditional reads, and classification still runs.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            var productName = key?.GetValue("ProductName") as string;
            var displayVersion = key?.GetValue("DisplayVersion") as string;
            var releaseId = key?.GetValue("ReleaseId") as string;
            var editionId = key?.GetValue("EditionID") as string;
            // CurrentBuildNumber is preferred, with CurrentBuild as the fallback.
            var buildText = key?.GetValue("CurrentBuildNumber") as string ?? key?.GetValue("CurrentBuild") as string;
            // A missing or non-numeric build string falls back to the runtime's reported OS build
            // number.
            var build = int.TryParse(buildText, out var parsedBuild)
                ? parsedBuild
                : Environment.OSVersion.Version.Build;
            // The raw registry values, any of which may be null, are passed to the shared
            // classifier unchanged.
            _cached = ValroVio.Protocol.WindowsEditionClassifier.Classify(
                productName,
                displayVersion,
                releaseId,
                editionId,
                build);
        }
        catch
        {
            // On any registry failure, classification still runs with the runtime version string
            // as product name and no edition id, which shows as "Unknown", so the method always
            // returns a non-null result.
            _cached = ValroVio.Protocol.WindowsEditionClassifier.Classify(
                Environment.OSVersion.VersionString,
                null,
                null,
                null,
                Environment.OSVersion.Version.Build);
        }

        // Both the registry path and the fallback path assign the cache before this line, so it
        // always returns the cached value.
        return _cached;
    }
}
