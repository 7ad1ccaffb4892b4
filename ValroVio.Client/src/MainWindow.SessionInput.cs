/*
 * Connects the remote session to the window: it subscribes UI handlers to the session's events and
 * turns local mouse, wheel, pen, keyboard, drag-drop and clipboard activity into "input" control
 * messages or uploads sent through the same session. ConnectionStateChanged switches between the
 * launcher view and the stage view, and on disconnect it clears the per-connection state. Nearly
 * every input path returns early unless the session reports IsConnected. The zoom and pan fields
 * are shared by the wheel, mouse and reset code, and the video bitmap is reused across frames.
 * Both the remote-clipboard writes and the local poll update _lastLocalClipSeq, so content just
 * written from the remote is not sent back to it.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ValroVio.Protocol;
using Clipboard = System.Windows.Clipboard;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the drawer from the session's current transfer list instead of patching rows, so it
    /// can run on every TransferUpdated event. Each transfer becomes a card with a direction arrow,
    /// a coloured status, a progress bar while it runs, and any buttons that apply to it.
    /// </summary>
    private void RefreshFileTransferList()
    {
        var list = _session.GetTransfers();
        // The panel is cleared in every case, so with an empty list the old rows disappear and
        // only the empty-state text remains.
        _fileEmptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _fileListPanel.Children.Clear();
        foreach (var item in list)
        {
            var row = BrandTheme.CreateCard(radius: 12,
                padding: new Thickness(12), bg: BrandTheme.Raised);
            row.Margin = new Thickness(0, 0, 0, 8);

            var stack = new StackPanel();
            var topLine = new DockPanel();
            var statusText = new TextBlock
            {
                Text = item.Status,
                FontSize = 11,
                Foreground = item.IsFailed ? BrandTheme.Coral : (item.IsCompleted ? BrandTheme.Lime : BrandTheme.Amber),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The status is docked right and added before the file name. The name, as the last
            // child, then fills the remaining width (DockPanel's LastChildFill defaults to true),
            // which lets its ellipsis trimming apply.
            DockPanel.SetDock(statusText, Dock.Right);
            topLine.Children.Add(statusText);
            topLine.Children.Add(new TextBlock
            {
                Text = (item.IsUpload ? "↑ " : "↓ ") + item.FileName,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrandTheme.Paper,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            stack.Children.Add(topLine);

            // The bar appears only while the transfer is neither completed nor failed. Progress is
            // a 0–1 fraction, so 0.35 draws a bar 35% full.
            if (!item.IsCompleted && !item.IsFailed)
            {
                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 1,
                    Value = item.Progress,
                    Height = 4,
                    Margin = new Thickness(0, 6, 0, 2),
                    Foreground = BrandTheme.Lime,
                    Background = BrandTheme.Line,
                    BorderThickness = new Thickness(0),
                };
                stack.Children.Add(bar);
            }

            // Resume is offered only for uploads that failed and that the session marks as
            // resumable. Failed downloads get no button.
            if (item.IsUpload && item.CanResume && item.IsFailed)
            {
                var resumeId = item.TransferID;
                var btnResume = BrandTheme.CreateQuietButton("继续传输");
                btnResume.HorizontalAlignment = HorizontalAlignment.Left;
                btnResume.Margin = new Thickness(0, 6, 0, 2);
                // The toast appears only after ResumeUploadAsync returns. The list itself
                // refreshes through the TransferUpdated events that the resumed upload raises.
                btnResume.Click += async (_, _) =>
                {
                    await _session.ResumeUploadAsync(resumeId);
                    ShowToast("正在从断点继续发送：" + item.FileName);
                };
                stack.Children.Add(btnResume);
            }

            if (!string.IsNullOrWhiteSpace(item.SavedPath))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = item.SavedPath,
                    FontFamily = BrandTheme.MonoFont,
                    FontSize = 10.5,
                    Foreground = BrandTheme.Muted,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 4, 0, 4),
                    ToolTip = item.SavedPath,
                });

                var pathCopy = item.SavedPath;
                // For a download, SavedPath is a local file, so it is revealed in the local file
                // manager. For an upload, the path belongs to the remote, and the button is added
                // only when the remote reports that it supports revealing files.
                if (!item.IsUpload)
                {
                    var btnReveal = BrandTheme.CreateQuietButton("在资源管理器中显示");
                    btnReveal.HorizontalAlignment = HorizontalAlignment.Left;
                    btnReveal.Click += (_, _) => RevealLocalFile(pathCopy);
                    stack.Children.Add(btnReveal);
                }
                else if (_session.RemoteSupportsRevealFile)
                {
                    var btnRemote = BrandTheme.CreateQuietButton("在远端显示文件");
                    btnRemote.HorizontalAlignment = HorizontalAlignment.Left;
                    btnRemote.Click += async (_, _) =>
                    {
                        await _session.RevealRemoteFileAsync(pathCopy);
                        ShowToast("已请求在远端显示文件");
                    };
                    stack.Children.Add(btnRemote);
                }
            }

            row.Child = stack;
            _fileListPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Every handler hops onto the dispatcher, so it can touch WPF elements whatever thread raises
    /// the event. Invoke blocks the raising thread until the UI work finishes; only VideoFrameReady
    /// uses BeginInvoke. Each call adds another full set of handlers.
    /// </summary>
    private void WireSessionEvents()
    {
        _session.StatusChanged += msg =>
            Dispatcher.Invoke(() =>
            {
                _launcherStatusText.Foreground = BrandTheme.Lime;
                _launcherStatusText.Text = msg;
            });

        _session.HostMetadataReceived += meta => Dispatcher.Invoke(() =>
        {
            // Metadata is stored only against the saved entry being connected. It then recomputes
            // the Ctrl↔Cmd mapping, because the remote platform is known at this point.
            if (_activeConnectEntry != null)
            {
                _settings.UpdateHostMetadata(_activeConnectEntry.Id, meta.HostName, meta.MacAddress,
                    meta.Platform, meta.Model, meta.MachineTypeWire, meta.OsVersion);
                RefreshDevicesGrid();
            }
            // The mapping is on only if the setting is enabled and the remote platform equals
            // "macOS" ignoring case. With a Windows remote it stays off whatever the setting says.
            _mapCtrlToCmd = _settings.MapCtrlToCmdOnMac &&
                _session.RemotePlatform.Equals("macOS", StringComparison.OrdinalIgnoreCase);
            Title = "ValroVio — " + meta.HostName;
        });

        _session.HostWallpaperReceived += wp => Dispatcher.Invoke(() =>
        {
            if (_activeConnectEntry != null)
            {
                // The JPEG bytes go to the wallpaper cache keyed by device ID and host. Settings
                // keep only the SHA-256, and the devices grid is redrawn so the tile can show the
                // new image.
                ClientWallpaperCache.Default.Save(wp.JpegData, wp.Sha256,
                    _activeConnectEntry.DeviceID, _activeConnectEntry.Host);
                _settings.UpdateHostMetadata(_activeConnectEntry.Id,
                    wallpaperSha256: wp.Sha256);
                RefreshDevicesGrid();
            }
        });

        _session.MetricsUpdated += txt => Dispatcher.Invoke(() =>
        {
            _hudMetricsText.Text = txt;
            RefreshDiagnosticsText();
        });

        _session.TransportPathChanged += _ => Dispatcher.Invoke(RefreshDiagnosticsText);

        _session.PrintJobStatus += msg => Dispatcher.Invoke(() => ShowToast(msg));

        _session.ResolutionStatusUpdated += msg =>
            Dispatcher.Invoke(() => ShowToast(msg));

        _session.HostBannerUpdated += (msg, showSas) => Dispatcher.Invoke(() =>
        {
            // An empty or whitespace message hides the banner and the SAS button and clears the
            // old text.
            if (string.IsNullOrWhiteSpace(msg))
            {
                _hostStatusBanner.Visibility = Visibility.Collapsed;
                _hostStatusBannerText.Text = string.Empty;
                _hostStatusSasBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                _hostStatusBannerText.Text = msg;
                // The SAS button needs two things: the host asks for it in this banner, and the
                // remote advertises SAS support.
                _hostStatusSasBtn.Visibility = showSas && _session.RemoteSupportsSendSAS
                    ? Visibility.Visible : Visibility.Collapsed;
                _hostStatusBanner.Visibility = Visibility.Visible;
            }
        });

        _session.HostErrorReceived += msg => Dispatcher.Invoke(() => ShowToast(msg));

        _session.PrivacyScreenChanged += _ => Dispatcher.Invoke(UpdateHudButtonStates);

        _session.RemoteClipboardReceived += clip => Dispatcher.Invoke(() =>
        {
            // A remote clipboard is applied only when auto sync is on, this window is active and
            // the stage is showing. Otherwise it is dropped, not queued.
            if (!_settings.ClipboardAutoSync || !IsActive)
                return;
            if (_stageRoot.Visibility != Visibility.Visible)
                return;
            try
            {
                if (WpfClipboardHelper.WritePayload(this, clip))
                {
                    // The sequence number is read right after the write. The next
                    // PollLocalClipboardAsync then sees an unchanged clipboard and does not push
                    // the same content back to the remote.
                    _lastLocalClipSeq = WpfClipboardHelper.GetSequenceNumber();
                }
            }
            catch { }
        });

        _session.RemoteClipboardFilesReady += (topLevelPaths, _) => Dispatcher.Invoke(() =>
        {
            // Unlike the other clipboard payloads, incoming file lists are placed on the clipboard
            // even when the window is inactive or the stage is hidden; only auto sync is checked.
            if (!_settings.ClipboardAutoSync)
                return;
            try
            {
                if (WpfClipboardHelper.WriteFiles(this, topLevelPaths))
                {
                    _lastLocalClipSeq = WpfClipboardHelper.GetSequenceNumber();
                    ShowToast($"剪贴板文件已就绪（{topLevelPaths.Count} 项），可直接 Ctrl+V 粘贴");
                }
            }
            catch { }
        });

        _session.ClipboardBatchStatusChanged += status => Dispatcher.Invoke(() =>
        {
            if (status.IsActive)
            {
                // Progress is a 0–1 fraction turned into a whole percent. For example, 0.426 × 100
                // = 42.6, which rounds to 43 for both the label and the bar value.
                int percent = (int)Math.Round(status.Progress * 100);
                string phase = status.IsUpload
                    ? "正在同步剪贴板文件到远端"
                    : "正在接收远端剪贴板文件";
                _clipboardSyncLabel.Text = $"{phase} ({status.FileCount} 个) · {percent}%";
                _clipboardSyncProgressBar.Value = percent;
                _clipboardSyncPill.Visibility = Visibility.Visible;
            }
            else
            {
                _clipboardSyncPill.Visibility = Visibility.Collapsed;
            }
        });

        _session.DisplaysUpdated += (displays, active) => Dispatcher.Invoke(() =>
        {
            _displays = displays;
            // An active ID of 0 falls back to the first display's ID. If the list is empty,
            // FirstOrDefault yields a default tuple, and the ID becomes that tuple's default first
            // element.
            _activeDisplayId = active != 0 ? active : displays.FirstOrDefault().Item1;
        });

        _session.WindowListUpdated += (windows, activeWin) => Dispatcher.Invoke(() =>
        {
            _shareableWindows = windows;
            _activeSharedWindowId = activeWin;
        });

        _session.TransferUpdated += rec => Dispatcher.Invoke(() =>
        {
            // The list is redrawn for every update, including progress ticks. Toasts appear only
            // on completion or failure.
            RefreshFileTransferList();
            if (rec.IsCompleted)
                ShowToast(rec.IsUpload ? "已发送文件：" + rec.FileName : "已接收文件：" + rec.FileName);
            else if (rec.IsFailed)
                ShowToast("文件传输失败：" + rec.FileName);
        });

        // BeginInvoke queues the frame without waiting, so the raising thread is not held up by
        // rendering. Frames that are still queued when the session disconnects are discarded by
        // the IsConnected check.
        _session.VideoFrameReady += (bgra, width, height) =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_session.IsConnected)
                    return;
                // A new bitmap is allocated only when the frame size changes. For example, a host
                // switching from 1920×1080 to 2560×1440 gets a fresh bitmap, which is rebound to
                // the image; same-sized frames reuse the existing one.
                if (_videoBitmap == null ||
                    _videoBitmap.PixelWidth != width ||
                    _videoBitmap.PixelHeight != height)
                {
                    _videoBitmap = new WriteableBitmap(width, height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null);
                    _remoteVideoImage.Source = _videoBitmap;
                }
                if (_stageHintPanel.Visibility != Visibility.Collapsed)
                    _stageHintPanel.Visibility = Visibility.Collapsed;
                // The stride is width × 4 because Bgra32 uses four bytes per pixel, so a 1920-wide
                // frame has 7680-byte rows. The bgra buffer must hold at least stride × height
                // bytes.
                _videoBitmap.WritePixels(new Int32Rect(0, 0, width, height),
                    bgra, width * 4, 0);
            }));

        _session.FirstFrameDiagnosisUpdated += diag => Dispatcher.Invoke(() =>
        {
            if (!_session.IsConnected)
                return;
            ApplyFirstFrameDiagnosis(diag);
        });

        _session.CursorShapeUpdated += cur => Dispatcher.Invoke(() =>
        {
            // The hotspot is kept so Stage_MouseMove can offset the overlay and place the image's
            // hotspot under the pointer.
            _cursorHotX = cur.HotSpotX;
            _cursorHotY = cur.HotSpotY;
            // There are three cases. A hidden remote cursor hides both the overlay and the local
            // pointer. A PNG shape replaces the local pointer with the overlay image. Anything
            // else shows the ordinary arrow without an overlay.
            if (cur.IsHidden)
            {
                _localCursorOverlay.Visibility = Visibility.Collapsed;
                _videoViewport.Cursor = Cursors.None;
            }
            else if (cur.PngBytes is { Length: > 0 })
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new System.IO.MemoryStream(cur.PngBytes);
                // OnLoad decodes the whole stream during EndInit, so the image no longer depends
                // on the MemoryStream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                _localCursorOverlay.Source = bmp;
                _localCursorOverlay.Width = cur.Width;
                _localCursorOverlay.Height = cur.Height;
                _localCursorOverlay.Visibility = Visibility.Visible;
                _videoViewport.Cursor = Cursors.None;
            }
            else
            {
                _localCursorOverlay.Visibility = Visibility.Collapsed;
                _videoViewport.Cursor = Cursors.Arrow;
            }
        });

        _session.ConnectionStateChanged += (connected, message) => Dispatcher.Invoke(() =>
        {
            _launcherRoot.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            _stageRoot.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            // On connect, the stage starts from a clean state. The hint shows the waiting
            // diagnosis, side panels close, zoom resets and the HUD opens. The viewport takes
            // focus so key events reach the stage, and the window list is requested without being
            // awaited.
            if (connected)
            {
                ApplyFirstFrameDiagnosis(new FirstFrameDiagnosis(
                    FirstFrameDiagnosisKind.Waiting,
                    "正在等待远端首帧画面…",
                    string.Empty,
                    Array.Empty<string>(),
                    false,
                    false,
                    false,
                    null));
                _diagPanel.Visibility = Visibility.Collapsed;
                _hostStatusBanner.Visibility = Visibility.Collapsed;
                _fileDrawer.Visibility = Visibility.Collapsed;
                ResetZoom();
                SetHudExpanded(true);
                UpdateHudButtonStates();
                _videoViewport.Focus();
                _ = _session.RequestWindowListAsync();
                PositionHudElements();
                ShowToast(message);
            }
            else
            {
                // Fullscreen is left before the launcher returns, so the launcher is not shown in
                // the fullscreen layout.
                if (_isFullscreen)
                    ToggleFullscreen();
                _hudAutoHideTimer.Stop();
                _hostStatusBanner.Visibility = Visibility.Collapsed;
                // Dropping the bitmap makes the first frame of the next session allocate a new
                // one, even if it matches the old size.
                _videoBitmap = null;
                _remoteVideoImage.Source = null;
                _localCursorOverlay.Visibility = Visibility.Collapsed;
                _videoViewport.Cursor = Cursors.Arrow;
                _displays.Clear();
                _shareableWindows.Clear();
                _activeSharedWindowId = null;
                _autoResMatched = false;
                Title = "ValroVio";
                // The status turns coral when the message contains any of the four listed words;
                // every other disconnect message is shown in the muted colour.
                _launcherStatusText.Foreground = message.Contains("失败") || message.Contains("错误") ||
                    message.Contains("拒绝") || message.Contains("冒充")
                    ? BrandTheme.Coral
                    : BrandTheme.Muted;
                _launcherStatusText.Text = message;
                _updater?.NotifyPossiblyIdle();
            }
        });

        _session.HostIdentityChanged += ev => Dispatcher.Invoke(() =>
            ShowHostIdentityMismatchModal(ev));

        _session.AuthRejected += (errorCode, reason) => Dispatcher.Invoke(() =>
        {
            // Only the trustedDeviceRevoked code is handled here, and only while a saved entry is
            // active. It reconnects to the same entry; other rejection codes do nothing in this
            // handler.
            if (string.Equals(errorCode, "trustedDeviceRevoked", StringComparison.Ordinal) &&
                _activeConnectEntry != null)
            {
                ShowToast("主机已撤销本设备的信任，请重新输入访问码");
                ConnectToEntry(_activeConnectEntry, true, true);
            }
        });
    }

    /// <summary>
    /// The zoom and pan fields and the transforms are reset together. Stage_MouseMove adds pan
    /// deltas to _panX and _panY, so leftover values would make the picture jump on the next pan.
    /// </summary>
    private void ResetZoom()
    {
        _zoomScale = 1.0;
        _panX = _panY = 0;
        _videoScaleTransform.ScaleX = 1.0;
        _videoScaleTransform.ScaleY = 1.0;
        _videoTranslateTransform.X = 0;
        _videoTranslateTransform.Y = 0;
        _hudZoomBadge.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The position is taken relative to the video image once it has a real width, and relative to
    /// the viewport before any frame has laid it out. It is divided by the element's size and
    /// clamped to 0–1. For example, the point (480, 270) on a 960×540 image gives (0.5, 0.5); a
    /// point past the right edge gives x = 1.
    /// </summary>
    private (double X, double Y) NormalizedPos(MouseEventArgs e)
    {
        var el = _remoteVideoImage.ActualWidth > 1 ? (FrameworkElement)_remoteVideoImage : _videoViewport;
        var p = e.GetPosition(el);
        // Math.Max(1, …) keeps the division defined while the element still has zero size.
        double w = Math.Max(1, el.ActualWidth);
        double h = Math.Max(1, el.ActualHeight);
        return (Math.Clamp(p.X / w, 0, 1), Math.Clamp(p.Y / h, 0, 1));
    }

    private async void Stage_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_session.IsConnected) return;

        // While panning a zoomed view, the drag only moves the picture by the pointer delta since
        // the last event; no mouse move is sent to the remote. Zoom values at or below 1.02 count
        // as unzoomed, the same threshold the wheel handler uses.
        if (_isPanning && _zoomScale > 1.02)
        {
            var pt = e.GetPosition(_videoViewport);
            _panX += pt.X - _panLastPt.X;
            _panY += pt.Y - _panLastPt.Y;
            _panLastPt = pt;
            _videoTranslateTransform.X = _panX;
            _videoTranslateTransform.Y = _panY;
            return;
        }

        // Move local cursor overlay.
        if (_localCursorOverlay.Visibility == Visibility.Visible)
        {
            var pt = e.GetPosition(_videoViewport);
            Canvas.SetLeft(_localCursorOverlay, pt.X - _cursorHotX);
            Canvas.SetTop(_localCursorOverlay, pt.Y - _cursorHotY);
        }

        // Every move that is not a pan sends one mouseMove with normalized coordinates.
        var (x, y) = NormalizedPos(e);
        await _session.SendControlAsync("input", new JsonObject
        {
            ["kind"] = "mouseMove",
            ["x"] = x, ["y"] = y,
        });
    }

    private async void Stage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_session.IsConnected) return;
        // Focus goes to the viewport on any click, so key events keep reaching the stage.
        _videoViewport.Focus();
        // A middle-button press starts a local pan only when zoomed. The mouse is captured so the
        // drag keeps tracking outside the viewport. When not zoomed, the middle button is
        // forwarded like any other button.
        if (_zoomScale > 1.02 && e.ChangedButton == MouseButton.Middle)
        {
            _isPanning = true;
            _panLastPt = e.GetPosition(_videoViewport);
            _videoViewport.CaptureMouse();
            return;
        }
        var (x, y) = NormalizedPos(e);
        // The wire codes are right = 1, middle = 2 and 0 for everything else. Any button other
        // than right or middle, including the X buttons, is sent as 0.
        int btn = e.ChangedButton == MouseButton.Right ? 1 :
                  (e.ChangedButton == MouseButton.Middle ? 2 : 0);
        await _session.SendControlAsync("input", new JsonObject
        {
            ["kind"] = "mouseDown", ["x"] = x, ["y"] = y, ["button"] = btn,
        });
    }

    private async void Stage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_session.IsConnected) return;
        // Releasing any button while panning ends the pan and releases the capture. That release
        // is not forwarded.
        if (_isPanning) { _isPanning = false; _videoViewport.ReleaseMouseCapture(); return; }
        var (x, y) = NormalizedPos(e);
        int btn = e.ChangedButton == MouseButton.Right ? 1 :
                  (e.ChangedButton == MouseButton.Middle ? 2 : 0);
        await _session.SendControlAsync("input", new JsonObject
        {
            ["kind"] = "mouseUp", ["x"] = x, ["y"] = y, ["button"] = btn,
        });
    }

    private async void Stage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_session.IsConnected) return;

        // Ctrl+Alt+wheel zooms locally in steps of 0.2, clamped to 1–4. For example, one notch up
        // from 1.0 gives 1.2 and the badge reads "1.2×". One notch down from 1.2 returns to 1.0,
        // which resets zoom and pan.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            double step = e.Delta > 0 ? 0.2 : -0.2;
            _zoomScale = Math.Clamp(_zoomScale + step, 1.0, 4.0);
            if (_zoomScale <= 1.02) ResetZoom();
            else
            {
                _videoScaleTransform.ScaleX = _zoomScale;
                _videoScaleTransform.ScaleY = _zoomScale;
                _hudZoomBadge.Content = $"{_zoomScale:F1}×";
                _hudZoomBadge.Visibility = Visibility.Visible;
            }
            e.Handled = true;
            return;
        }

        // A standard wheel notch has a Delta of 120, so it is sent as scrollY = 3.0. Downward
        // notches give negative values.
        await _session.SendControlAsync("input", new JsonObject
        {
            ["kind"] = "scroll", ["scrollX"] = 0, ["scrollY"] = e.Delta / 40.0,
        });
    }

    /// <summary>
    /// This uses the same normalization as NormalizedPos, written inline because it takes
    /// StylusEventArgs. It also reads pressure and tilt from the last stylus point of the event.
    /// </summary>
    private async Task SendStylusAsync(string kind, System.Windows.Input.StylusEventArgs e)
    {
        if (!_session.IsConnected) return;
        var el = _remoteVideoImage.ActualWidth > 1 ? (FrameworkElement)_remoteVideoImage : _videoViewport;
        var p = e.GetPosition(el);
        double x = Math.Clamp(p.X / Math.Max(1, el.ActualWidth), 0, 1);
        double y = Math.Clamp(p.Y / Math.Max(1, el.ActualHeight), 0, 1);

        var pts = e.GetStylusPoints(el);
        // Without stylus points, pressure falls back to 0 for a pen lift and 0.5 for a press or
        // move.
        double pressure = pts.Count > 0 ? pts[^1].PressureFactor : (kind == "penUp" ? 0 : 0.5);
        double tiltX = 0, tiltY = 0;
        if (pts.Count > 0)
        {
            // Tilt is read only when the device reports the property. The raw integer is divided
            // by 100 and then clamped to ±90; a device without tilt sends 0.
            if (pts[^1].HasProperty(System.Windows.Input.StylusPointProperties.XTiltOrientation))
                tiltX = pts[^1].GetPropertyValue(System.Windows.Input.StylusPointProperties.XTiltOrientation) / 100.0;
            if (pts[^1].HasProperty(System.Windows.Input.StylusPointProperties.YTiltOrientation))
                tiltY = pts[^1].GetPropertyValue(System.Windows.Input.StylusPointProperties.YTiltOrientation) / 100.0;
        }

        // Handled is set before the await, while the event is still routing, so WPF promotes no
        // mouse events from this pen or touch input.
        e.Handled = true;
        await _session.SendControlAsync("input", new JsonObject
        {
            ["kind"] = kind,
            ["x"] = x,
            ["y"] = y,
            ["pressure"] = Math.Clamp(pressure, 0, 1),
            ["tiltX"] = Math.Clamp(tiltX, -90, 90),
            ["tiltY"] = Math.Clamp(tiltY, -90, 90),
            ["isEraser"] = e.Inverted,
        });
    }

    /// <summary>
    /// Press, move and lift all share SendStylusAsync and differ only in the kind string.
    /// </summary>
    private async void Stage_StylusDown(object sender, StylusDownEventArgs e)
        => await SendStylusAsync("penDown", e);

    private async void Stage_StylusMove(object sender, System.Windows.Input.StylusEventArgs e)
        => await SendStylusAsync("penMove", e);

    private async void Stage_StylusUp(object sender, System.Windows.Input.StylusEventArgs e)
        => await SendStylusAsync("penUp", e);

    /// <summary>
    /// Fills the stage hint from the first-frame tracker: title, detail, suggestions and the
    /// buttons the diagnosis allows. A rendered first frame hides the hint.
    /// </summary>
    private void ApplyFirstFrameDiagnosis(FirstFrameDiagnosis diag)
    {
        if (diag.Kind == FirstFrameDiagnosisKind.FirstFrameRendered)
        {
            _stageHintPanel.Visibility = Visibility.Collapsed;
            return;
        }

        _stageHintText.Text = diag.Title;
        // The waiting state uses the muted colour; any other diagnosis is shown in amber as a
        // warning.
        _stageHintText.Foreground = diag.Kind == FirstFrameDiagnosisKind.Waiting ? BrandTheme.Muted : BrandTheme.Amber;
        _stageHintDetail.Text = diag.Detail;
        _stageHintDetail.Visibility = string.IsNullOrWhiteSpace(diag.Detail) ? Visibility.Collapsed : Visibility.Visible;

        // Suggestions are rebuilt from scratch each time, so one diagnosis never keeps lines from
        // an earlier one.
        _stageHintSuggestions.Children.Clear();
        foreach (string suggestion in diag.Suggestions)
        {
            _stageHintSuggestions.Children.Add(new TextBlock
            {
                Text = "· " + suggestion,
                FontSize = 12.5,
                Foreground = BrandTheme.Soft,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            });
        }
        _stageHintSuggestions.Visibility = diag.Suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _stageBtnDisableHdr.Visibility = diag.CanDisableHdrAndRetry ? Visibility.Visible : Visibility.Collapsed;
        _stageBtnKeyframe.Visibility = diag.CanRequestKeyframe ? Visibility.Visible : Visibility.Collapsed;
        _stageBtnExportLog.Visibility = diag.CanExportLog ? Visibility.Visible : Visibility.Collapsed;
        bool hasActions = diag.CanDisableHdrAndRetry || diag.CanRequestKeyframe || diag.CanExportLog;
        _stageHintActionsRow.Visibility = hasActions ? Visibility.Visible : Visibility.Collapsed;
        // As plain text the hint lets input through to the video; with buttons it must take clicks.
        _stageHintPanel.IsHitTestVisible = hasActions;
        _stageHintPanel.Visibility = Visibility.Visible;
    }

    // ---------- 键盘：F11 本地全屏，其余按键转发到远端 ----------

    /// <summary>macOS caps-lock flag, beside KeyboardInputDispatcher's modifier flags (same layout).</summary>
    private const ulong CapsLockFlag = 0x0001_0000;

    /// <summary>Keys go to the remote only on the stage of a live session with no modal open.</summary>
    private bool IsRemoteKeyboardActive =>
        _session.IsConnected && _stageRoot.Visibility == Visibility.Visible &&
        _modalOverlay.Visibility != Visibility.Visible;

    private async void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsRemoteKeyboardActive) return;
        // Alt combinations and F10 arrive as Key.System with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Handled, so Tab, Alt and the arrows act on the remote instead of moving local focus.
        e.Handled = true;
        if (key == Key.F11)
        {
            // F11 toggles local fullscreen and is never forwarded. Auto-repeat is ignored so
            // holding the key does not flip fullscreen back and forth; other keys' repeats are
            // forwarded as further keyDowns.
            if (!e.IsRepeat) ToggleFullscreen();
            return;
        }
        await SendKeyInputAsync(key, isDown: true);
    }

    private async void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!IsRemoteKeyboardActive) return;
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        e.Handled = true;
        // The F11 release is swallowed to match its press, so the remote sees neither half.
        if (key == Key.F11) return;
        await SendKeyInputAsync(key, isDown: false);
    }

    /// <summary>
    /// Mapped keys go as keyDown/keyUp with macOS key codes and the current modifier flags;
    /// modifiers go as flagsChanged (Caps Lock only on its press, as it toggles); number-pad
    /// characters, which have no mapping, go as text.
    /// </summary>
    private async Task SendKeyInputAsync(Key key, bool isDown)
    {
        // Modifier flags are read from the keyboard state at send time. For example, holding Shift
        // while pressing A sends keyDown for A with the Shift flag set.
        ulong flags = CurrentModifierFlags();
        if (WpfKeyToMacKeyCode.TryGetValue(key, out uint keyCode))
        {
            // Caps Lock is sent only when pressed, because each press toggles it and its flag
            // comes from the toggle state.
            if (key == Key.CapsLock && !isDown) return;
            // The swap happens before the kind is chosen. ModifierKeySet is checked against the
            // WPF key, so a swapped Ctrl or Win key is still sent as flagsChanged.
            if (_mapCtrlToCmd) (keyCode, flags) = SwapCtrlAndCmd(keyCode, flags);
            string kind = ModifierKeySet.Contains(key) ? "flagsChanged" : (isDown ? "keyDown" : "keyUp");
            await _session.SendControlAsync("input", new JsonObject
            {
                ["kind"] = kind, ["keyCode"] = keyCode, ["flags"] = flags,
            });
        }
        else if (isDown && NumPadText(key) is { } text)
        {
            await _session.SendControlAsync("input", new JsonObject
            {
                ["kind"] = "text", ["text"] = text, ["flags"] = flags,
            });
        }
    }

    private static ulong CurrentModifierFlags()
    {
        ulong flags = 0;
        // The left and right variants share one flag, so the remote cannot tell which side is
        // held.
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) flags |= KeyboardInputDispatcher.FlagShift;
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) flags |= KeyboardInputDispatcher.FlagControl;
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) flags |= KeyboardInputDispatcher.FlagAlt;
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) flags |= KeyboardInputDispatcher.FlagCommandWin;
        // Caps Lock uses the toggle state, not whether the key is currently held down.
        if (Keyboard.IsKeyToggled(Key.CapsLock)) flags |= CapsLockFlag;
        return flags;
    }

    /// <summary>Ctrl ↔ Cmd for a Mac remote: Ctrl keys become Command and Win keys Control, the flags likewise.</summary>
    private static (uint KeyCode, ulong Flags) SwapCtrlAndCmd(uint keyCode, ulong flags)
    {
        keyCode = keyCode switch
        {
            KeyboardInputDispatcher.KeyCodeLeftCtrl => KeyboardInputDispatcher.KeyCodeLeftWin,
            KeyboardInputDispatcher.KeyCodeRightCtrl => KeyboardInputDispatcher.KeyCodeRightWin,
            KeyboardInputDispatcher.KeyCodeLeftWin => KeyboardInputDispatcher.KeyCodeLeftCtrl,
            KeyboardInputDispatcher.KeyCodeRightWin => KeyboardInputDispatcher.KeyCodeRightCtrl,
            _ => keyCode,
        };
        // Both bits are read before either is cleared, so a chord holding Ctrl and Win keeps both
        // flags. Ctrl alone becomes Command alone, and Win alone becomes Control alone.
        bool ctrl = (flags & KeyboardInputDispatcher.FlagControl) != 0;
        bool cmd = (flags & KeyboardInputDispatcher.FlagCommandWin) != 0;
        flags &= ~(KeyboardInputDispatcher.FlagControl | KeyboardInputDispatcher.FlagCommandWin);
        if (ctrl) flags |= KeyboardInputDispatcher.FlagCommandWin;
        if (cmd) flags |= KeyboardInputDispatcher.FlagControl;
        return (keyCode, flags);
    }

    /// <summary>
    /// NumPad0–NumPad9 are consecutive in the Key enum, so the offset gives the digit; for example,
    /// NumPad7 gives '0' + 7, which is "7".
    /// </summary>
    private static string? NumPadText(Key key) => key switch
    {
        >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
        Key.Multiply => "*",
        Key.Add => "+",
        Key.Subtract => "-",
        Key.Divide => "/",
        Key.Decimal => ".",
        _ => null,
    };

    // ---------- 拖放上传文件 / 文件夹 ----------

    private void MainWindow_DragOver(object sender, DragEventArgs e)
    {
        // A drop is accepted only for file lists on the stage of a live session. Any other data
        // shows the "no drop" effect and hides the overlay.
        bool canDrop = _session.IsConnected && _stageRoot.Visibility == Visibility.Visible &&
            e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        _dropHintOverlay.Visibility = canDrop ? Visibility.Visible : Visibility.Hidden;
        // Marking the event handled keeps the chosen effect from being overwritten by other
        // handlers on the route.
        e.Handled = true;
    }

    /// <summary>
    /// Uploads dropped files one by one; a dropped folder is sent file by file with its folder
    /// name and sub-folders as the relative path, so the remote rebuilds the tree.
    /// </summary>
    private async void MainWindow_Drop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before any early return, so it never stays on screen after a
        // rejected drop.
        _dropHintOverlay.Visibility = Visibility.Hidden;
        if (!_session.IsConnected || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths)
            return;
        e.Handled = true;

        // The drawer opens before the folder walk, so the user sees the transfer list while files
        // are gathered.
        _fileDrawer.Visibility = Visibility.Visible;
        UpdateHudButtonStates();
        RefreshFileTransferList();
        try
        {
            // The folder walk runs off the UI thread; links are skipped so nothing outside the
            // dropped folder is pulled in.
            var uploads = await Task.Run(() =>
            {
                var list = new List<(string Path, string? RelativePath)>();
                var walk = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
                foreach (string path in paths)
                {
                    if (File.Exists(path))
                    {
                        // A plain file goes with no relative path and lands directly in the
                        // remote's receive location.
                        list.Add((path, null));
                    }
                    else if (Directory.Exists(path))
                    {
                        // Trailing separators are trimmed so GetFileName returns the folder name.
                        // For example, "D:\Photos\" becomes "D:\Photos", whose name is "Photos".
                        string root = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                        string folderName = System.IO.Path.GetFileName(root);
                        foreach (string file in Directory.EnumerateFiles(root, "*", walk))
                        {
                            // A file directly under the root gets "." and therefore just the
                            // folder name. "D:\Photos\Trip\a.jpg" gives "Trip", which is combined
                            // into "Photos\Trip".
                            string sub = System.IO.Path.GetRelativePath(root, System.IO.Path.GetDirectoryName(file)!);
                            list.Add((file, sub == "." ? folderName : System.IO.Path.Combine(folderName, sub)));
                        }
                    }
                }
                return list;
            });
            // Dropped files are always added, so the list is empty only when every dropped item
            // was a folder with no enumerable files (or a path that no longer exists).
            if (uploads.Count == 0)
            {
                ShowToast("拖入的文件夹中没有可发送的文件");
                return;
            }
            ShowToast($"正在加密发送 {uploads.Count} 个文件…");
            // Uploads run one after another, and the loop stops at the first file after a
            // disconnect. Any exception from the walk or from an upload ends the batch with a
            // toast.
            foreach (var (path, relativePath) in uploads)
            {
                if (!_session.IsConnected) break;
                await _session.UploadFileAsync(path, relativePath);
            }
        }
        catch (Exception ex)
        {
            ShowToast("发送拖入的文件失败：" + ex.Message);
        }
    }

    // ---------- 主控端剪贴板 → 远端 ----------

    private void ClipboardTimer_Tick(object? sender, EventArgs e)
    {
        // Same conditions as applying the remote clipboard: auto sync on, this window active and
        // the stage shown; Activated polls once when the window comes back to the front.
        if (_session.IsConnected && _settings.ClipboardAutoSync && IsActive &&
            _stageRoot.Visibility == Visibility.Visible)
            _ = PollLocalClipboardAsync(false);
    }

    /// <summary>
    /// Pushes the local clipboard to the host when its sequence number moved since the last read
    /// (or always when <paramref name="force"/>, the menu's "send now"); text, RTF, PNG and files
    /// each go through their own push.
    /// </summary>
    private async Task PollLocalClipboardAsync(bool force)
    {
        // The busy flag stops a timer tick from starting a second read and push while an earlier
        // one is still awaiting.
        if (!_session.IsConnected || _clipboardPollBusy) return;
        uint seq = WpfClipboardHelper.GetSequenceNumber();
        // An unchanged sequence number means nothing new has been copied locally, so no clipboard
        // read happens. A forced send skips this check.
        if (!force && seq == _lastLocalClipSeq) return;

        _clipboardPollBusy = true;
        try
        {
            ClientClipboardSnapshot? snapshot = WpfClipboardHelper.ReadClipboard();
            // The snapshot's own sequence number is preferred, since the clipboard can change
            // between the two reads. When the read fails, the earlier number is still recorded, so
            // the same unreadable content is not retried on every tick.
            _lastLocalClipSeq = snapshot?.SequenceNumber ?? seq;
            if (snapshot is null)
            {
                if (force) ShowToast("本机剪贴板为空或暂时无法读取");
                return;
            }

            // A confirmation toast is prepared only for a forced send; automatic syncs are silent
            // unless something below sets a note.
            string? note = force ? "已发送本机剪贴板" : null;
            switch (snapshot.Kind)
            {
                case ClipboardPayloadKind.Text:
                    await _session.PushClipboardTextAsync(snapshot.Text);
                    break;
                case ClipboardPayloadKind.Rtf:
                    await _session.PushClipboardRtfAsync(snapshot.BinaryData, snapshot.Text);
                    break;
                case ClipboardPayloadKind.PngImage:
                    await _session.PushClipboardPngAsync(snapshot.BinaryData);
                    break;
                case ClipboardPayloadKind.Files:
                    var (status, totalBytes) = await _session.PushClipboardFilesAsync(snapshot.FilePaths ?? Array.Empty<string>());
                    // The size-limit note is shown even on automatic syncs, with megabytes from
                    // integer division: 157,286,400 bytes shows as 150 MB. Unsupported and
                    // disabled notes appear only when forced. A started push shows nothing, even
                    // when forced.
                    note = status switch
                    {
                        ClipboardFilesPushStatus.Started => null,
                        ClipboardFilesPushStatus.ExceedsSizeLimit =>
                            $"剪贴板文件共 {totalBytes / (1024 * 1024)} MB，超过 100 MB 上限，未同步",
                        ClipboardFilesPushStatus.PeerUnsupported => force ? "远端版本不支持剪贴板文件同步" : null,
                        ClipboardFilesPushStatus.Disabled => force ? "剪贴板文件同步未开启" : null,
                        _ => note,
                    };
                    break;
            }
            if (note != null) ShowToast(note);
        }
        catch
        {
            // 剪贴板被其他程序占用或会话刚断开时本轮跳过，下一次轮询重试
        }
        finally
        {
            // Because this is in finally, the flag is cleared after early returns and swallowed
            // exceptions too, so later ticks can poll again.
            _clipboardPollBusy = false;
        }
    }
}
