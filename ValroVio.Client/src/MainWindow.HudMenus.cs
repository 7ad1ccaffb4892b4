/*
 * Builds the three HUD pop-up menus for the remote-desktop window and connects each item to a
 * session call, a settings change or a local action, usually followed by a toast. Each menu is
 * rebuilt every time it opens, so its check marks show the session and settings state at that
 * moment. ShowPopupMenu anchors each menu above or below its HUD button, depending on
 * HudDockBottom. HudDockBottom and HudFractionX also drive PositionHudElements; the drag handlers
 * change those settings live in the order begin, continue, end, and persist them only when the
 * pointer really moved. The remaining helpers handle fullscreen, the diagnostics strip, the file
 * drawer, screenshots and Explorer launches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ValroVio.Protocol;

namespace ValroVio.Client
{
    /// <summary>
    /// 远程桌面主窗口。
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>打开显示器与画质分辨率菜单</summary>
        private void OpenDisplayMenu()
        {
            // A new menu object is built on each call, so selection marks are read from _session
            // and the window fields at open time and do not update while the menu is open.
            var menu = BrandTheme.CreateDarkContextMenu();
            
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("画质预设"));
            // The third argument marks the item as checked. Only the preset whose key equals
            // CurrentQualityPreset appears selected, so a preset key outside these three leaves
            // none of them checked.
            menu.Items.Add(BrandTheme.CreateMenuItem("流畅优先（跨网弱网推荐 · 1080p · 10 Mbps）", () => SwitchPresetAsync("smooth"), _session.CurrentQualityPreset == "smooth"));
            menu.Items.Add(BrandTheme.CreateMenuItem("高清平衡（默认 · 原生高分 · 28 Mbps）", () => SwitchPresetAsync("balancedHD"), _session.CurrentQualityPreset == "balancedHD"));
            menu.Items.Add(BrandTheme.CreateMenuItem("极清文字 4:4:4（高速网络 · 35 Mbps）", () => SwitchPresetAsync("ultraText"), _session.CurrentQualityPreset == "ultraText"));

            // The remote display section appears only after the host has reported at least one
            // display.
            if (_displays.Count > 0)
            {
                menu.Items.Add(BrandTheme.CreateMenuSeparator());
                menu.Items.Add(BrandTheme.CreateMenuSectionHeader("远端显示器"));
                foreach (var disp in _displays)
                {
                    menu.Items.Add(BrandTheme.CreateMenuItem($"{disp.Label} ({disp.Width}×{disp.Height})", async () =>
                    {
                        // _activeDisplayId is updated before the control message is awaited, so
                        // the next time the menu opens it marks the requested display whether or
                        // not the host has switched.
                        _activeDisplayId = disp.Id;
                        await _session.SendControlAsync("switchDisplay", new JsonObject { ["displayID"] = disp.Id });
                        ShowToast("已切换到显示器 " + disp.Label);
                    }, disp.Id == _activeDisplayId));
                }
            }

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("自适应分辨率"));
            menu.Items.Add(BrandTheme.CreateMenuItem("一键适配本机屏幕比例（断开自动还原）", async () =>
            {
                // The DPI scale turns WPF device-independent units into physical pixels. For
                // example, a primary screen of 1920×1080 DIPs at a 1.5 scale is requested as
                // 2880×1620.
                var dpi = VisualTreeHelper.GetDpi(this);
                int clientW = (int)Math.Round(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX);
                int clientH = (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY);
                await _session.MatchClientResolutionAsync(clientW, clientH, dpi.DpiScaleX);
                // The flag is set only after the request has been awaited. It checks this item,
                // and the restore item below clears it.
                _autoResMatched = true;
                ShowToast($"正在请求适配分辨率 {clientW}×{clientH}");
            }, _autoResMatched));
            menu.Items.Add(BrandTheme.CreateMenuItem("恢复远端原始分辨率", async () =>
            {
                await _session.RestoreHostResolutionAsync();
                _autoResMatched = false;
                ShowToast("已请求还原远端原始分辨率");
            }));

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("单窗口隐私共享"));
            menu.Items.Add(BrandTheme.CreateMenuItem("刷新远端窗口列表", async () =>
            {
                await _session.RequestWindowListAsync();
                ShowToast("已刷新远端窗口列表");
            }));
            // The item that returns to full-desktop sharing is offered only while a single window
            // is being shared.
            if (_activeSharedWindowId != null)
            {
                menu.Items.Add(BrandTheme.CreateMenuItem("切回完整桌面共享", async () =>
                {
                    await _session.SelectShareWindowAsync(null);
                    ShowToast("已切回完整桌面");
                }));
            }
            // At most the first ten shareable windows are listed. A title longer than 24
            // characters is cut to its first 24 characters plus "…"; for example, a 40-character
            // title shows 24 characters and the ellipsis.
            foreach (var win in _shareableWindows.Take(10))
            {
                string title = win.AppName + " — " + (win.Title.Length > 24 ? win.Title.Substring(0, 24) + "…" : win.Title);
                menu.Items.Add(BrandTheme.CreateMenuItem(title, async () =>
                {
                    await _session.SelectShareWindowAsync(win.WindowID);
                    ShowToast("仅共享窗口：" + win.AppName);
                }, _activeSharedWindowId == win.WindowID));
            }

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("画质与刷新率"));
            menu.Items.Add(BrandTheme.CreateMenuItem("120Hz 高刷新率", async () =>
            {
                // This toggles between 60 and 120. Any current target above 60 drops to 60, and
                // anything else, including 30, goes to 120. The item shows as checked whenever the
                // target is above 60.
                var nextFps = _session.CurrentTargetFps > 60 ? 60 : 120;
                await _session.ReconfigureStreamAsync(fps: nextFps);
                ShowToast($"已切换到 {nextFps} FPS");
            }, _session.CurrentTargetFps > 60));
            menu.Items.Add(BrandTheme.CreateMenuItem("10-bit HDR10", async () =>
            {
                // The HDR10 and local-cursor items flip the current session value and pass only
                // that one named parameter to ReconfigureStreamAsync, leaving the other stream
                // settings to the session.
                var next = !_session.CurrentHdr10;
                await _session.ReconfigureStreamAsync(hdr10: next);
                ShowToast(next ? "已开启 HDR10" : "已切回 SDR");
            }, _session.CurrentHdr10));
            menu.Items.Add(BrandTheme.CreateMenuItem("本地 0ms 硬件光标", async () =>
            {
                var next = !_session.CurrentLocalCursor;
                await _session.ReconfigureStreamAsync(localCursor: next);
                ShowToast(next ? "已开启本地硬件光标" : "已关闭本地硬件光标");
            }, _session.CurrentLocalCursor));

            // The null-forgiving operator relies on the HUD display button already existing when
            // the menu is opened.
            ShowPopupMenu(_hudDisplayBtn!, menu);
        }

        /// <summary>打开输入与剪贴板菜单</summary>
        private void OpenInputMenu()
        {
            var menu = BrandTheme.CreateDarkContextMenu();
            
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("键鼠控制"));
            menu.Items.Add(BrandTheme.CreateMenuItem($"Ctrl ↔ Cmd 映射（远端：{_session.RemotePlatform}）", () =>
            {
                // The Ctrl↔Cmd mapping lives only in a window field and is not written to
                // settings. The clipboard sync option below, by contrast, is saved at once.
                _mapCtrlToCmd = !_mapCtrlToCmd;
                ShowToast(_mapCtrlToCmd ? "已开启 Ctrl ↔ Cmd 映射（Ctrl+C/V 对应 ⌘C/V）" : "已关闭 Ctrl ↔ Cmd 映射");
            }, _mapCtrlToCmd));

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("剪贴板同步"));
            menu.Items.Add(BrandTheme.CreateMenuItem("自动双向同步（文本 / 图片 / 富文本）", () =>
            {
                _settings.ClipboardAutoSync = !_settings.ClipboardAutoSync;
                _settings.Save();
                ShowToast(_settings.ClipboardAutoSync ? "已开启剪贴板自动同步" : "已暂停剪贴板自动同步");
            }, _settings.ClipboardAutoSync));
            menu.Items.Add(BrandTheme.CreateMenuItem("立即发送本机剪贴板", async () =>
            {
                // The manual send reuses the local clipboard polling routine with its flag set to
                // true.
                await PollLocalClipboardAsync(true);
            }));

            ShowPopupMenu(_hudInputBtn!, menu);
        }

        /// <summary>打开远端快捷操作菜单</summary>
        private void OpenActionsMenu()
        {
            var menu = BrandTheme.CreateDarkContextMenu();
            
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("远端快捷操作"));
            // The Ctrl+Alt+Del item is offered only when the host reports support;
            // SendSystemCommand checks this again.
            if (_session.RemoteSupportsSendSAS)
            {
                menu.Items.Add(BrandTheme.CreateMenuItem("发送 Ctrl+Alt+Del", () =>
                {
                    SendSystemCommand("sendSAS", "已发送 Ctrl+Alt+Del");
                }));
            }
            menu.Items.Add(BrandTheme.CreateMenuItem("锁定远端电脑", () =>
            {
                SendSystemCommand("lockScreen", "已发送锁屏指令");
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("切换 CapsLock", () =>
            {
                SendSystemCommand("toggleCapsLock", "已切换远端 CapsLock");
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("调度中心 / 任务视图", () =>
            {
                // An empty toast string tells SendSystemCommand to send the command without
                // showing a confirmation toast.
                SendSystemCommand("missionControl", "");
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("聚焦搜索 (Spotlight / Win+S)", () =>
            {
                SendSystemCommand("spotlight", "");
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("切换应用", () =>
            {
                SendSystemCommand("appSwitcher", "");
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("显示桌面", () =>
            {
                SendSystemCommand("showDesktop", "");
            }));
            
            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("截图与文档"));
            menu.Items.Add(BrandTheme.CreateMenuItem("截取远端画面到剪贴板", () =>
            {
                CaptureRemoteScreenshot(false);
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("保存远端截图到桌面", () =>
            {
                CaptureRemoteScreenshot(true);
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("远程打印 PDF / 文档…", async () =>
            {
                // The file dialog is modal. Cancelling it returns false or null, so no print job
                // is sent and no toast appears.
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "选择要发送到远端主机的打印文档";
                dlg.Filter = "PDF / 文本文件|*.pdf;*.txt|所有文件|*.*";
                if (dlg.ShowDialog() == true)
                {
                    await _session.SendPrintJobAsync(dlg.FileName);
                    ShowToast("已提交远程打印任务");
                }
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("强制刷新关键帧 (IDR)", async () =>
            {
                await _session.ForceKeyframeAsync("manualRefresh");
                ShowToast("已刷新画面关键帧");
            }));

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            menu.Items.Add(BrandTheme.CreateMenuSectionHeader("悬浮胶囊位置"));
            // The label names the opposite edge of the current dock: while docked at the bottom it
            // offers the top, and the reverse.
            menu.Items.Add(BrandTheme.CreateMenuItem(_settings.HudDockBottom ? "吸附到顶部边缘" : "吸附到底部边缘（避免遮挡菜单栏）", () =>
            {
                _settings.HudDockBottom = !_settings.HudDockBottom;
                _settings.Save();
                // The setting is saved and the HUD repositioned at once. Menus opened afterwards
                // also pick up the new placement in ShowPopupMenu.
                PositionHudElements();
            }));
            menu.Items.Add(BrandTheme.CreateMenuItem("水平居中", () =>
            {
                // 0.5 puts the HUD centre at the middle of the stage. PositionHudElements clamps
                // any fraction into 0.08–0.92 anyway.
                _settings.HudFractionX = 0.5;
                _settings.Save();
                PositionHudElements();
            }));

            menu.Items.Add(BrandTheme.CreateMenuSeparator());
            // Sleep, reboot and shutdown go through ConfirmPowerAction before anything is sent,
            // while waking the display is sent directly.
            var powerMenu = BrandTheme.CreateSubMenu("远端电源控制（谨慎操作）", danger: true);
            powerMenu.Items.Add(BrandTheme.CreateMenuItem("唤醒远端屏幕", () => SendSystemCommand("wakeDisplay", "已发送唤醒屏幕指令")));
            powerMenu.Items.Add(BrandTheme.CreateMenuSeparator());
            powerMenu.Items.Add(BrandTheme.CreateMenuItem("令远端进入睡眠…", () => ConfirmPowerAction("令远端进入睡眠", "确定要让「" + _session.HostName + "」进入睡眠吗？当前远程连接将会中断。", "sleep"), danger: true));
            powerMenu.Items.Add(BrandTheme.CreateMenuItem("重启远端电脑…", () => ConfirmPowerAction("重启远端电脑", "确定要重启「" + _session.HostName + "」吗？未保存的工作可能会丢失。", "reboot"), danger: true));
            powerMenu.Items.Add(BrandTheme.CreateMenuItem("关闭远端电脑…", () => ConfirmPowerAction("关闭远端电脑", "确定要关闭「" + _session.HostName + "」吗？关机后需要手动开机或 Wake-on-LAN 才能再次连接。", "shutdown"), danger: true));
            menu.Items.Add(powerMenu);

            ShowPopupMenu(_hudActionsBtn!, menu);
        }

        /// <summary>显示弹出菜单，自动定位于胶囊方向</summary>
        private void ShowPopupMenu(UIElement target, ContextMenu menu)
        {
            menu.PlacementTarget = target;
            // When docked at the bottom, the menu opens above its button (PlacementMode.Top) so it
            // stays inside the window; when docked at the top, it opens below.
            menu.Placement = _settings.HudDockBottom ? System.Windows.Controls.Primitives.PlacementMode.Top : System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>切换画质预设原子行为</summary>
        private async Task SwitchPresetAsync(string preset)
        {
            // The preset is saved before it is applied, so the stored choice stays changed even if
            // ApplyQualityPresetAsync fails afterwards.
            _settings.QualityPreset = preset;
            _settings.Save();
            await _session.ApplyQualityPresetAsync(preset);
            // Any key other than smooth or ultraText gets the balanced label, so balancedHD and
            // any unknown key show the same text.
            string label = preset == "smooth" ? "流畅优先 (10 Mbps)" : preset == "ultraText" ? "极清文字 4:4:4 (35 Mbps)" : "高清平衡 (28 Mbps)";
            ShowToast("已切换画质预设：" + label);
        }

        /// <summary>向被控端发送系统指令</summary>
        private async void SendSystemCommand(string action, string toast)
        {
            // The comparison ignores case, so a differently cased "SendSAS" is also held back when
            // the host lacks support.
            if (action.Equals("sendSAS", StringComparison.OrdinalIgnoreCase) && !_session.RemoteSupportsSendSAS)
            {
                // 理论不可达（菜单已按 RemoteSupportsSendSAS 过滤），仅作防御。
                return;
            }
            // Every system command goes out as the same "systemCommand" control message, with the
            // specific command carried in the action field.
            await _session.SendControlAsync("systemCommand", new JsonObject { ["action"] = action });
            if (!string.IsNullOrEmpty(toast)) ShowToast(toast);
        }

        /// <summary>请求二次确认后发送危险电源操作（sleep / reboot / shutdown）</summary>
        private void ConfirmPowerAction(string title, string message, string action)
        {
            // The power command is sent only from the confirm callback, and the toast text is
            // built from the dialog title.
            ShowConfirmDialog(title, message, "确认执行", () =>
            {
                SendSystemCommand(action, "已发送「" + title + "」指令");
            });
        }

        /// <summary>截取当前远端画面</summary>
        private void CaptureRemoteScreenshot(bool saveToDisk)
        {
            // If no video bitmap exists yet, the user gets a toast and neither the clipboard nor
            // the disk is touched.
            if (_videoBitmap == null)
            {
                ShowToast("暂无可截取的远端画面");
                return;
            }
            try
            {
                // Clone and Freeze give an independent, immutable copy, so frames written into
                // _videoBitmap later do not change the capture. A frozen bitmap can also be handed
                // to the clipboard and the encoder.
                var snapshot = _videoBitmap.Clone();
                snapshot.Freeze();
                if (!saveToDisk)
                {
                    Clipboard.SetImage(snapshot);
                    ShowToast($"已截取远端画面 ({snapshot.PixelWidth}×{snapshot.PixelHeight}) 到剪贴板");
                    return;
                }
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The file name carries a local timestamp to the second, using a
                // year-month-day-hour-minute-second pattern.
                string name = $"ValroVio-{DateTime.Now:yyyyMMdd-HHmmss}.png";
                string path = System.IO.Path.Combine(dir, name);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(snapshot));
                // The using block disposes the stream, so the PNG is flushed and the file handle
                // is released before the toast appears.
                using (var fs = System.IO.File.Create(path))
                {
                    encoder.Save(fs);
                }
                ShowToast("远端截图已保存到桌面：" + name);
            }
            catch (Exception ex)
            {
                // Any failure in the copy, the clipboard, path building or PNG encoding is
                // reported in a toast with the exception message and is not passed on to the
                // caller.
                ShowToast("截图失败：" + ex.Message);
            }
        }

        /// <summary>选择文件并加密发送到远端桌面</summary>
        private async Task PickAndUploadFilesAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "选择要加密发送到远端电脑的文件";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                // The drawer is shown and the HUD button tones are refreshed before uploads start,
                // so the file button looks active during the transfers.
                _fileDrawer!.Visibility = System.Windows.Visibility.Visible;
                UpdateHudButtonStates();
                // Selected files are uploaded one after another; each upload is awaited before the
                // next one begins.
                foreach (string filePath in dlg.FileNames)
                {
                    await _session.UploadFileAsync(filePath, null);
                }
            }
        }

        /// <summary>创建并打开本地文件夹</summary>
        private static void OpenLocalFolder(string path)
        {
            try
            {
                // CreateDirectory makes the folder if it is missing and does nothing if it exists,
                // so Explorer receives a real path. Any exception from either call is ignored.
                Directory.CreateDirectory(path);
                // The path is wrapped in quotes so that spaces in it reach Explorer as a single
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>在资源管理器定位本地文件</summary>
        private static void RevealLocalFile(string path)
        {
            try
            {
                // A file is revealed with /select, which opens its parent folder with the file
                // highlighted. A directory is opened directly, and a path that is neither does
                // nothing.
                if (File.Exists(path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                }
                else if (Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>切换 HUD 抽屉展开/拉线</summary>
        private void SetHudExpanded(bool expanded)
        {
            // The pill bar and the pull tab are never visible at the same time; whichever is shown
            // is positioned by PositionHudElements.
            _hudExpanded = expanded;
            _hudPillBar!.Visibility = expanded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _hudPullTab!.Visibility = expanded ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            PositionHudElements();
            // The auto-hide countdown restarts only when expanding. Collapsing leaves the timer as
            // it was.
            if (expanded) RestartHudAutoHideTimer();
        }

        private void RestartHudAutoHideTimer()
        {
            // Stopping first resets the countdown. The timer starts again only while connected and
            // unpinned, so a pinned HUD or a disconnected session leaves it stopped.
            _hudAutoHideTimer.Stop();
            if (_session.IsConnected && !_settings.HudPinned)
            {
                _hudAutoHideTimer.Start();
            }
        }

        /// <summary>按吸附位置 + 水平比例定位 HUD 胶囊</summary>
        private void PositionHudElements()
        {
            double hostW = _stageRoot.ActualWidth, hostH = _stageRoot.ActualHeight;
            // Layout is skipped while the stage is under 100 units on either axis, for example
            // while ActualWidth is still 0 before the first layout pass.
            if (hostW < 100 || hostH < 100) return;

            bool bottom = _settings.HudDockBottom;
            // The clamp keeps the HUD centre between 8% and 92% of the stage width, whatever the
            // saved fraction is.
            double frac = Math.Clamp(_settings.HudFractionX, 0.08, 0.92);

            // Measuring with infinite space gives the bar's natural width. A width of 10 or less,
            // as before the bar is measured, falls back to 520.
            _hudPillBar!.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double pillW = _hudPillBar.DesiredSize.Width > 10 ? _hudPillBar.DesiredSize.Width : 520;
            // Example: hostW 1600, frac 0.5 and pillW 520 give 800 − 260 = 540, which lies inside
            // [12, 1068]. The Math.Max keeps the upper bound at least 12 when the bar is wider
            // than the stage, because Math.Clamp throws if min exceeds max.
            double pillX = Math.Clamp(hostW * frac - pillW / 2, 12, Math.Max(12, hostW - pillW - 12));
            // At the bottom dock the bar sits 14 units above the stage edge but never closer than
            // 12 to the top. This uses the bar's set Height, not its measured size.
            double pillY = bottom ? Math.Max(12, hostH - _hudPillBar.Height - 14) : 12;
            Canvas.SetLeft(_hudPillBar, pillX);
            Canvas.SetTop(_hudPillBar, pillY);

            _hudPullTab!.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tabW = _hudPullTab.DesiredSize.Width > 10 ? _hudPullTab.DesiredSize.Width : 74;
            double tabX = Math.Clamp(hostW * frac - tabW / 2, 16, Math.Max(16, hostW - tabW - 16));
            // The pull tab sits flush against the dock edge. Its rounded corners face into the
            // stage, and the chevron points away from that edge.
            double tabY = bottom ? Math.Max(0, hostH - _hudPullTab.Height) : 0;
            _hudPullTab.CornerRadius = bottom ? new CornerRadius(8, 8, 0, 0) : new CornerRadius(0, 0, 8, 8);
            _pullTabChevron!.Text = bottom ? "▴" : "▾";
            Canvas.SetLeft(_hudPullTab, tabX);
            Canvas.SetTop(_hudPullTab, tabY);
        }

        private void BeginHudDrag(UIElement captureTarget, MouseButtonEventArgs e)
        {
            _draggingHud = true;
            // The start point and start fraction are recorded so every move computes its offset
            // from the drag origin instead of adding up small deltas.
            _hudDragStartWin = e.GetPosition(_stageRoot);
            _hudDragStartFraction = _settings.HudFractionX;
            captureTarget.CaptureMouse();
        }

        private void ContinueHudDrag(UIElement captureTarget, MouseEventArgs e)
        {
            if (!_draggingHud || !captureTarget.IsMouseCaptured) return;
            var pos = e.GetPosition(_stageRoot);
            // The stage size is floored at 200, so a tiny or zero-sized stage cannot turn a small
            // pointer move into a huge jump in the fraction.
            double hostW = Math.Max(200, _stageRoot.ActualWidth);
            double hostH = Math.Max(200, _stageRoot.ActualHeight);
            double deltaX = pos.X - _hudDragStartWin.X;
            // Example: starting at 0.5 and dragging 160 units right on a 1600-wide stage gives
            // 0.6.
            _settings.HudFractionX = Math.Clamp(_hudDragStartFraction + deltaX / hostW, 0.08, 0.92);
            // The dock edge changes only after more than 60 units of vertical movement, and then
            // follows whichever half of the stage holds the pointer. Nothing is saved until
            // EndHudDrag.
            if (Math.Abs(pos.Y - _hudDragStartWin.Y) > 60) _settings.HudDockBottom = pos.Y > hostH * 0.5;
            PositionHudElements();
        }

        /// <summary>结束拖动；返回 true 表示这是一次拖动而不是单击</summary>
        private bool EndHudDrag(UIElement captureTarget, MouseButtonEventArgs e)
        {
            if (!_draggingHud) return false;
            _draggingHud = false;
            captureTarget.ReleaseMouseCapture();
            var pos = e.GetPosition(_stageRoot);
            // Moving more than 4 units on either axis counts as a drag, which is saved and
            // reported as true. Smaller moves return false so the caller can treat them as a
            // click.
            bool moved = Math.Abs(pos.X - _hudDragStartWin.X) > 4 || Math.Abs(pos.Y - _hudDragStartWin.Y) > 4;
            if (moved) _settings.Save();
            return moved;
        }

        private void UpdateHudButtonStates()
        {
            // Each pill button's tone and label mirror the session or settings state they toggle.
            BrandTheme.SetPillButtonTone(_hudPrivacyBtn!, _session.PrivacyScreenEnabled ? "lime" : "neutral");
            _hudPrivacyBtn!.Content = _session.PrivacyScreenEnabled ? "防窥开" : "防窥";

            BrandTheme.SetPillButtonTone(_hudMuteBtn!, _session.IsAudioMuted ? "amber" : "neutral");
            _hudMuteBtn!.Content = _session.IsAudioMuted ? "已静音" : "声音";

            BrandTheme.SetPillButtonTone(_hudMicBtn!, _session.IsMicEnabled ? "lime" : "neutral");
            _hudMicBtn!.Content = _session.IsMicEnabled ? "语音开" : "语音";

            BrandTheme.SetPillButtonTone(_hudFileBtn!, _fileDrawer!.Visibility == System.Windows.Visibility.Visible ? "lime" : "neutral");
            BrandTheme.SetPillButtonTone(_hudPinBtn!, _settings.HudPinned ? "lime" : "neutral");
            _hudFullscreenBtn!.Content = _isFullscreen ? "退出全屏" : "全屏";

            // 拉线状态标签
            if (_session.PrivacyScreenEnabled)
            {
                // The privacy tag takes priority over the view-only tag, so the tab shows at most
                // one label.
                _pullTabTag!.Text = "防窥";
                _pullTabTag.Foreground = BrandTheme.Soft;
                _pullTabTag.Visibility = System.Windows.Visibility.Visible;
            }
            else if (_session.AccessMode == "viewOnly")
            {
                _pullTabTag!.Text = "只读";
                _pullTabTag.Foreground = BrandTheme.Amber;
                _pullTabTag.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                _pullTabTag!.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>切换全屏（F11 / HUD「全屏」）：无边框最大化，退出时还原之前的窗口样式与状态</summary>
        private void ToggleFullscreen()
        {
            if (!_isFullscreen)
            {
                // Style, state and resize mode are saved so that leaving fullscreen returns the
                // window to exactly its earlier form, whether that was maximized or normal.
                _savedWindowStyle = WindowStyle;
                _savedWindowState = WindowState;
                _savedResizeMode = ResizeMode;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // A window that is already maximized keeps the taskbar uncovered after losing its
                // border, so it passes through Normal to be maximized again without it.
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
                _isFullscreen = true;
            }
            else
            {
                // The border and resize mode are restored before the state, so a window that was
                // maximized comes back maximized with its border.
                WindowStyle = _savedWindowStyle;
                ResizeMode = _savedResizeMode;
                WindowState = _savedWindowState;
                _isFullscreen = false;
            }
            // Fullscreen changes the stage size and the button label, so the HUD text and
            // positions are refreshed after either direction.
            UpdateHudButtonStates();
            PositionHudElements();
        }

        /// <summary>切换 HUD 实时诊断条</summary>
        private void ToggleDiagnosticsPanel()
        {
            // Visibility is toggled from its current value, and the text is filled right away when
            // the panel is shown.
            bool show = _diagPanel!.Visibility != System.Windows.Visibility.Visible;
            _diagPanel.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (show) RefreshDiagnosticsText();
        }

        /// <summary>刷新实时诊断内容</summary>
        private void RefreshDiagnosticsText()
        {
            // The method returns at once while the panel is hidden, so callers can invoke it
            // without checking visibility themselves.
            if (_diagPanel!.Visibility != System.Windows.Visibility.Visible) return;
            // Codec and colour mode are upper-cased with invariant culture, RTT is shown to one
            // decimal place, and the last line reports the window's Ctrl↔Cmd mapping flag.
            _diagBodyText!.Text =
                $"远端主机 : {_session.HostName} ({_session.RemotePlatform})\n" +
                $"画面尺寸 : {_session.VideoWidth} × {_session.VideoHeight}\n" +
                $"编码格式 : {_session.ActiveCodec.ToUpperInvariant()} · {_session.CurrentColorMode.ToUpperInvariant()}\n" +
                $"实时帧率 : {_session.LastFps} FPS（目标 {_session.CurrentTargetFps}）\n" +
                $"端到端RTT: {_session.LastRttMs:F1} ms\n" +
                $"RS-FEC恢复: {_session.FecRecoveredFrames} 帧\n" +
                $"丢帧计数 : {_session.DroppedFrames} 帧\n" +
                $"传输通道 : {_session.LastNatType}\n" +
                $"控 Mac 映射: {(_mapCtrlToCmd ? "开启 (Ctrl↔Cmd)" : "关闭")}";
        }

        /// <summary>切换文件抽屉展开/收起</summary>
        private void ToggleFileDrawer()
        {
            // After the toggle, the HUD file button tone is updated, and the transfer list is
            // rebuilt only when the drawer opens.
            bool becomeVisible = _fileDrawer!.Visibility != System.Windows.Visibility.Visible;
            _fileDrawer.Visibility = becomeVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            UpdateHudButtonStates();
            if (becomeVisible) RefreshFileTransferList();
        }
    }
}
