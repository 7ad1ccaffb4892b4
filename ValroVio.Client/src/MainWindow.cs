/*
 * Drives the launcher side of the main window. It turns the connect-bar text into either a relay
 * device code or a LAN address and builds a saved-host entry from it. It then decides whether a
 * saved credential, a saved access code or a prompt supplies the access code, and hands the
 * session a connect config. The config is built from the relay endpoint, the quality preset and
 * the user settings. Separately, it mirrors the local host service's snapshot into the tray, the
 * sidebar, the home page, the trusted-device list and the recent-device grid.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ValroVio.Protocol;

namespace ValroVio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds a muted caption and then the styled input to the parent, in that order. It returns the
    /// box so the caller can read its text later.
    /// </summary>
    private static TextBox CreateLabeledInput(StackPanel parent, string label, string initialValue, string tooltip)
    {
        parent.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = BrandTheme.Muted, Margin = new Thickness(0, 4, 0, 4) });
        TextBox tb = new TextBox { Text = initialValue, ToolTip = tooltip };
        tb.Background = BrandTheme.Raised;
        tb.Foreground = BrandTheme.Paper;
        tb.CaretBrush = BrandTheme.Lime;
        tb.BorderBrush = BrandTheme.Line;
        tb.BorderThickness = new Thickness(1);
        tb.FontFamily = BrandTheme.MonoFont;
        tb.FontSize = 13;
        tb.Padding = new Thickness(10, 7, 10, 7);
        tb.Margin = new Thickness(0, 0, 0, 8);
        parent.Children.Add(tb);
        return tb;
    }

    /// <summary>
    /// The window's own custom relay URL wins. The host settings' custom URL is read only when that
    /// is blank. If neither is set, both raw values stay null and the resolver chooses the
    /// endpoint, which may be the built-in relay. Returns null when the resolver gives nothing or a
    /// blank URL.
    /// </summary>
    private (string Url, string Secret, bool IsBuiltIn, IReadOnlyList<string> SpkiPins)? ResolveRelayEndpoint()
    {
        string? rawUrl = null;
        string? rawSecret = null;

        if (!string.IsNullOrWhiteSpace(_settings.CustomRelayUrl))
        {
            rawUrl = _settings.CustomRelayUrl.Trim();
            rawSecret = _settings.CustomRelaySecret.Trim();
        }
        else
        {
            HostSettings hostSettings = HostSettings.LoadOrCreate(_builtInRelay, _relayManifestClient);
            if (!string.IsNullOrWhiteSpace(hostSettings.CustomRelayUrl))
            {
                rawUrl = hostSettings.CustomRelayUrl.Trim();
                // The host-side secret may be null, so it becomes empty before trimming.
                rawSecret = (hostSettings.CustomRelaySecret ?? "").Trim();
            }
        }

        ResolvedRelayTarget target = BuiltInRelayEndpointResolver.Resolve(rawUrl, rawSecret, _builtInRelay, _relayManifestClient);
        if (target == null || string.IsNullOrWhiteSpace(target.EndpointUrl)) return null;
        return (target.EndpointUrl, target.Secret, target.IsBuiltIn, target.TlsOptions.SpkiPins);
    }

    private (bool IsRelay, string Target, int Port)? ParseConnectTarget()
    {
        string trimmed = (_connectInput?.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;

        // 1. 9位设备码（中继模式）
        string digitsOnly = new string(trimmed.Where(char.IsDigit).ToArray());
        // Both tests are needed. "12a3456789" holds exactly nine digits, but the letter fails the
        // separator check, so it falls through to address parsing.
        if (digitsOnly.Length == 9 && trimmed.All(c => char.IsDigit(c) || c == ' ' || c == '-' || c == '·'))
        {
            return (true, ValroVioConstants.NormalizeDeviceID(digitsOnly), ValroVioConstants.DefaultRelayPort);
        }

        // 2. IP 或 IP:端口 (局域网直连模式)
        string[] parts = trimmed.Split(':');
        if (parts.Length == 1)
        {
            // A bare host must be at least three characters and contain a dot.
            if (parts[0].Length >= 3 && parts[0].Contains('.'))
            {
                return (false, parts[0], ValroVioConstants.DefaultControlPort);
            }
        }
        else if (parts.Length == 2)
        {
            // Only ports 1 to 65535 are accepted, so "x.y:0" and "x.y:70000" give null.
            if (int.TryParse(parts[1], out int customPort) && customPort > 0 && customPort <= 65535)
            {
                return (false, parts[0], customPort);
            }
        }

        return null;
    }

    /// <summary>
    /// Relay targets require a resolvable relay endpoint. Without one, the settings tab opens with
    /// a toast and nothing connects.
    /// </summary>
    private void StartConnectFromBar()
    {
        (bool isRelay, string target, int port)? parsed = ParseConnectTarget();
        if (parsed == null) return;

        SavedHostEntry entry;
        if (parsed.Value.isRelay)
        {
            var relayInfo = ResolveRelayEndpoint();
            if (relayInfo == null)
            {
                SwitchLauncherTab("settings");
                ShowToast("请先在设置中配置中继服务器");
                return;
            }
            entry = new SavedHostEntry
            {
                Mode = "relay",
                DeviceID = parsed.Value.target,
                RelayUrl = relayInfo.Value.Url,
                RelaySecret = relayInfo.Value.Secret
            };
        }
        else
        {
            // The media port follows the control port. The default control port maps to the
            // default media port, and any other port p uses p + 1, so 9600 gives 9601.
            entry = new SavedHostEntry
            {
                Mode = "direct",
                Host = parsed.Value.target,
                ControlPort = parsed.Value.port,
                MediaPort = parsed.Value.port == ValroVioConstants.DefaultControlPort ? ValroVioConstants.DefaultMediaPort : parsed.Value.port + 1
            };
        }

        // Entries are matched by Id, ignoring case. A stored match replaces the fresh entry, so
        // its saved access code and relay fields carry into the connect.
        var existing = _settings.RecentHosts.FirstOrDefault(h => h.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            entry = existing;
        }

        ConnectToEntry(entry, forcePromptCode: false);
    }

    /// <summary>
    /// Tries three paths in order: a saved trusted credential for this target, then a saved access
    /// code, then a modal prompt. forcePromptCode skips both saved paths but is not passed on.
    /// forceAccessCodePairing also skips both, and is forwarded to the launch from the prompt.
    /// </summary>
    private void ConnectToEntry(SavedHostEntry entry, bool forcePromptCode, bool forceAccessCodePairing = false)
    {
        bool isRelay = entry.Mode == "relay";
        // Direct entries are keyed by normalised host and control port. Relay entries are looked
        // up by device ID instead.
        string? lanKey = isRelay
            ? null
            : ClientTrustStore.NormalizeLanAddressKey(entry.Host, entry.ControlPort);
        bool canUseSavedCredential = !forceAccessCodePairing && _session.TrustStore.HasSavedTrustedCredentialForTarget(isRelay, entry.DeviceID, lanKey);

        if (!forcePromptCode && canUseSavedCredential)
        {
            // Fire-and-forget; the saved code may be empty here because the trusted credential
            // carries the connection.
            _ = LaunchConnectionAsync(entry, accessCode: (entry.SavedAccessCode ?? string.Empty));
            return;
        }

        if (!forcePromptCode && !forceAccessCodePairing && !string.IsNullOrWhiteSpace(entry.SavedAccessCode))
        {
            _ = LaunchConnectionAsync(entry, entry.SavedAccessCode);
            return;
        }

        // 需要访问码 → 弹输入框
        ShowModal(
            title: "连接到 " + entry.DisplayTitle,
            subtitle: "",
            message: "请输入远端电脑显示的访问码（" + entry.DisplaySubtitle + "）",
            placeholder: "",
            getText: () => ModalInputBox?.Text ?? "",
            isAccessCode: true,
            confirmText: "连接",
            onConfirm: (string code) =>
            {
                // The typed code is trimmed before use, and it is then persisted on the entry by
                // LaunchConnectionAsync.
                _ = LaunchConnectionAsync(entry, code.Trim(),
                    forceAccessCodePairing: forceAccessCodePairing);
            });
    }

    /// <summary>
    /// For relay entries, the entry's own relay URL beats the global one. The resolved URL, secret
    /// and TLS options are written back onto the entry before it is recorded. If resolution fails,
    /// the entry keeps its fields and the self-hosted TLS options stay in place.
    /// </summary>
    private async Task LaunchConnectionAsync(
        SavedHostEntry entry,
        string? accessCode,
        bool forceAccessCodePairing = false)
    {
        var relayInfo = ResolveRelayEndpoint();
        bool isBuiltInRelay = false;
        RelayTlsOptions relayTlsOptions = RelayTlsOptions.SelfHosted;
        if (entry.Mode == "relay")
        {
            string? overrideUrl = !string.IsNullOrWhiteSpace(entry.RelayUrl)
                ? entry.RelayUrl
                : (relayInfo?.Url);
            // The secret is chosen by whether the entry has a URL, not whether it has a secret.
            // This keeps the URL and secret from the same source.
            string? overrideSecret = !string.IsNullOrWhiteSpace(entry.RelayUrl)
                ? entry.RelaySecret
                : (relayInfo != null ? relayInfo.Value.Secret : null);
            ResolvedRelayTarget? resolved = BuiltInRelayEndpointResolver.Resolve(
                overrideUrl, overrideSecret, _builtInRelay, _relayManifestClient);
            if (resolved != null)
            {
                entry.RelayUrl = resolved.EndpointUrl;
                entry.RelaySecret = resolved.Secret;
                isBuiltInRelay = resolved.IsBuiltIn;
                relayTlsOptions = resolved.TlsOptions;
            }
        }

        // 持久化访问码
        if (!string.IsNullOrWhiteSpace(accessCode))
        {
            // A blank code never overwrites a previously saved one.
            entry.SavedAccessCode = accessCode;
        }

        // 记录到最近连接
        _activeConnectEntry = entry;
        // The host is recorded before the grid rebuilds, so the new or updated card appears at
        // once.
        _settings.RecordHost(entry);
        RefreshDevicesGrid();

        // 质量预设映射
        var (maxWidth, maxHeight, bitrate, pixelFormat) = _settings.QualityPreset switch
        {
            "smooth" => (1920, 1200, 10_000_000, "yuv420"),
            "ultraText" => (5120, 3200, 35_000_000, "yuv444"),
            _ => (3840, 2400, 28_000_000, _settings.Color444 ? "yuv444" : "yuv420")
        };

        // A failure callback is supplied only for the built-in relay, and only when a manifest
        // client exists.
        Func<Task>? onRelayConnectFailure = isBuiltInRelay && _relayManifestClient != null
            ? () => _relayManifestClient.TryRefreshAfterConnectFailureAsync()
            : null;

        // Preset values: "smooth" is 1920x1200 at 10 Mbps yuv420. "ultraText" is 5120x3200 at 35
        // Mbps yuv444. Anything else is 3840x2400 at 28 Mbps, using yuv444 only with Color444.
        // HDR10 forces yuv420 but keeps the preset's size and bitrate, so ultraText with HDR10
        // sends 5120x3200, 35 Mbps, yuv420.
        var config = new ClientConnectConfig(
            UseRelay: entry.Mode == "relay",
            RelayUrl: entry.RelayUrl,
            DeviceID: entry.DeviceID,
            RelaySecret: entry.RelaySecret,
            DirectHost: entry.Host,
            DirectPort: entry.ControlPort,
            DirectMediaPort: entry.MediaPort,
            AccessCode: accessCode,
            QualityPreset: _settings.QualityPreset,
            TargetFps: _settings.TargetFps,
            MaxBitrate: bitrate,
            MaxWidth: maxWidth,
            MaxHeight: maxHeight,
            ColorMode: _settings.EnableHdr10 ? "yuv420" : pixelFormat,
            EnableHdr10: _settings.EnableHdr10,
            EnableAudio: _settings.EnableAudio,
            LocalCursor: _settings.LocalCursor,
            ViewOnly: _settings.ViewOnly,
            ForceAccessCodePairing: forceAccessCodePairing,
            RelayTls: relayTlsOptions,
            OnBuiltInRelayConnectFailed: onRelayConnectFailure);

        _launcherStatusText!.Foreground = BrandTheme.Lime;
        _launcherStatusText.Text = "正在连接 " + entry.DisplayTitle + "…";

        // The flag spans the await. The finally block clears it even if ConnectAsync throws, and
        // it signals a possibly idle state when no session ended up connected.
        _isConnectingSession = true;
        try
        {
            // These session options are set before ConnectAsync so the new connection picks them
            // up.
            _session.EnableClipboardFileSync = _settings.EnableClipboardFileSync;
            _session.CurrentPrivacyOnConnect = _settings.PrivacyOnConnect;
            _session.CurrentLockOnDisconnect = _settings.LockOnDisconnect;
            await _session.ConnectAsync(config);
        }
        finally
        {
            _isConnectingSession = false;
            if (!_session.IsConnected) _updater?.NotifyPossiblyIdle();
        }
    }

    /// <summary>
    /// Reads one snapshot and prefers live status over stored settings for the device ID and access
    /// code. It derives the tray state and tip, then updates the sidebar, the home texts, the host
    /// toggle and the fingerprint. Pairing sequence numbers are tracked so a balloon appears only
    /// for pairings newer than the last one seen.
    /// </summary>
    private void RefreshLocalHostPanel()
    {
        var (settings, status, isRunning) = _hostManager.GetSnapshot();

        string deviceId = status?.DeviceID ?? settings.DeviceID;
        string dottedDeviceCode = ValroVioPaths.FormatDottedDeviceID(deviceId);

        // Viewers count as zero while the host is not running, whatever the last status says.
        int viewers = isRunning ? (status?.ActiveViewers?.Count ?? 0) : 0;
        // 控制端观看结束（人数由 >0 降为 0）时通知更新器可能空闲
        if (_lastActiveHostViewers > 0 && viewers == 0) _updater?.NotifyPossiblyIdle();
        // Kept for the next refresh's transition check. A change from 2 to 0 signals once; 0 to 0
        // does not.
        _lastActiveHostViewers = viewers;

        TrayHostState trayState = ComputeTrayState(isRunning, status?.RelayConnected ?? false, viewers);

        // Idle shows the dotted code, or a generic text when no ID exists yet. Connected shows the
        // viewer count. Every other state reads as offline, split by whether the host process is
        // running.
        string tip = trayState == TrayHostState.Idle ? (string.IsNullOrWhiteSpace(deviceId) ? "ValroVio · 空闲待命" : "ValroVio · 空闲 (" + dottedDeviceCode + ")") :
                     (trayState == TrayHostState.Connected ? $"ValroVio · 正在被远程控制 ({viewers} 台)" :
                     (isRunning ? "ValroVio · 离线（正在重连中继）" : "ValroVio · 离线（被控服务已暂停）"));

        // 后台服务版本过旧时在托盘提示中标明
        if (_serviceOutdated) tip += " · 后台服务版本过旧";

        // 驱动系统托盘状态
        _trayService?.UpdateState(trayState, tip);

        // Update sidebar status pill
        _sidebarHostDot!.Fill = isRunning ? BrandTheme.Lime : BrandTheme.Dim;
        _localHostDot!.Fill = isRunning ? BrandTheme.Lime : BrandTheme.Dim;

        // Running with a relay connection is reachable, running without one is LAN-only, and not
        // running is closed.
        _sidebarHostLabel!.Text = isRunning ? (status?.RelayConnected == true ? "这台电脑可被连接" : "局域网待命中") : "这台电脑未开放";
        _sidebarHostLabel.Foreground = isRunning ? BrandTheme.Lime : BrandTheme.Muted;
        _sidebarHostCode!.Text = dottedDeviceCode;

        // Update Home page local host details
        _localCodeText!.Text = !string.IsNullOrWhiteSpace(deviceId) ? dottedDeviceCode : (isRunning ? "正在注册设备码…" : "服务未开启");

        // Prefers the live access code from status and falls back to the stored one when status
        // has none.
        string activeAccess = !string.IsNullOrWhiteSpace(status?.AccessCode) ? status!.AccessCode : settings.AccessCode;
        // Hidden codes show at least six bullets. A 4-character code shows 6 and an 8-character
        // code shows 8.
        _localAccessCodeText!.Text = _revealLocalCode ? activeAccess : new string('•', Math.Max(6, activeAccess.Length));
        _toggleCodeVisBtn!.Content = _revealLocalCode ? "隐藏" : "显示";

        if (isRunning)
        {
            // Lists the connected viewers joined with "、"; with none, the text depends on whether
            // the relay is connected.
            int activeCount = status?.ActiveViewers?.Count ?? 0;
            _localHostDescText!.Text = activeCount > 0
                ? $"当前有 {activeCount} 台设备正在连接：{string.Join("、", status!.ActiveViewers!)}"
                : (status?.RelayConnected == true
                    ? "本机被控服务已在后台就绪。在手机或另一台电脑上输入上面的设备码与访问码即可远程控制本机。"
                    : "本机被控服务正在连接中继服务器，局域网直连（9500 端口）已就绪。");
            _toggleHostBtn!.Content = "暂停被控服务";
        }
        else
        {
            // A missing host binary gets an install hint instead of the enable prompt.
            _localHostDescText!.Text = _hostManager.HostBinaryExists
                ? "这台电脑当前不接受外部连接。点击下方按钮开启后即可让手机或其他电脑连进来。"
                : "未找到 bin\\valrovio-win-host.exe，请重新安装或确认已完整解压压缩包。";
            _toggleHostBtn!.Content = "开启被控服务";
        }

        // Update Identity Fingerprint on Home page
        if (!string.IsNullOrWhiteSpace(status?.IdentityFingerprint))
        {
            if (_homeIdentityFpText != null)
                _homeIdentityFpText.Text = "指纹：" + status.IdentityFingerprint![..Math.Min(19, status.IdentityFingerprint!.Length)] + "…";
            if (_settingsIdentityFpText != null)
                _settingsIdentityFpText.Text = status.IdentityFingerprint;
        }

        if (status != null)
        {
            if (_chkTrustedDevicesOnly != null) _chkTrustedDevicesOnly.IsChecked = status.TrustedDevicesOnly;
            if (_chkRejectLegacyClients != null) _chkRejectLegacyClients.IsChecked = status.RejectLegacyClients;

            // A cursor below zero means no pairing list has been seen yet. The first non-empty
            // list only sets the cursor to its highest sequence, with no balloons. An empty first
            // list sets it to 0, so later pairings all count as new. With a cursor of 5 and
            // sequences 4, 6 and 7, balloons show for 6 then 7, leaving the cursor at 7.
            var pairings = status.RecentPairings;
            if (pairings != null && pairings.Count > 0)
            {
                // 初次观测到时把游标置为当前最高序号，避免把陈旧的配对事件当成"新"事件补发气泡
                if (_lastSeenPairingSeq < 0)
                {
                    _lastSeenPairingSeq = status.RecentPairings!.Max(p => p.Sequence);
                }
                else
                {
                    var newPairings = status.RecentPairings!
                        .Where(p => p.Sequence > _lastSeenPairingSeq)
                        .OrderBy(p => p.Sequence)
                        .ToList();
                    foreach (PairingNotificationEvent p in newPairings)
                    {
                        _lastSeenPairingSeq = Math.Max(_lastSeenPairingSeq, p.Sequence);
                        _trayService?.ShowBalloon("ValroVio", $"新设备已配对：{p.DeviceName}（{p.Platform}）");
                        // Set after showing, since every balloon shown clears it.
                        _lastBalloonWasPairing = true;
                    }
                    // The trusted list rebuilds only while the settings tab is active.
                    if (newPairings.Count > 0 && _activeNav == "settings")
                    {
                        RefreshTrustedDevicesUi();
                    }
                }
            }
            else
            {
                if (_lastSeenPairingSeq < 0) _lastSeenPairingSeq = 0;
            }
        }
    }

    /// <summary>
    /// Returns early until the settings panels exist, then rebuilds the whole list on each call.
    /// The header is the count against the store's maximum, with a placeholder line when empty.
    /// </summary>
    private void RefreshTrustedDevicesUi()
    {
        if (_trustedDevicesListPanel == null || _trustedDevicesCountText == null) return;

        // Also refreshes both fingerprint displays when the host reports a fingerprint.
        var (trusted, fingerprint, serviceIsStale) = _hostManager.ListTrustedDevices();

        // 有指纹时同步刷新设置页与首页的指纹显示
        if (!string.IsNullOrWhiteSpace(fingerprint))
        {
            if (_settingsIdentityFpText != null) _settingsIdentityFpText.Text = fingerprint;
            if (_homeIdentityFpText != null)
                _homeIdentityFpText.Text = "指纹：" + fingerprint[..Math.Min(19, fingerprint.Length)] + "…";
        }

        _trustedDevicesCountText.Text = $"已信任设备（{trusted.Count} / {HostTrustedDeviceStore.MaxTrustedDevices}）";
        _trustedDevicesListPanel.Children.Clear();

        if (trusted.Count == 0)
        {
            _trustedDevicesListPanel.Children.Add(new TextBlock
            {
                Text = "暂无已信任设备。通过访问码配对的新设备会自动出现在这里。",
                FontSize = 12,
                Foreground = BrandTheme.Muted,
                Margin = new Thickness(0, 4, 0, 2)
            });
            return;
        }

        foreach (TrustedDeviceInfo dev in trusted)
        {
            Border row = new Border
            {
                Background = BrandTheme.Raised,
                BorderBrush = BrandTheme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };

            DockPanel rowLayout = new DockPanel();

            Button revokeBtn = BrandTheme.CreateQuietButton("撤销", 28, 12, true);
            revokeBtn.VerticalAlignment = VerticalAlignment.Center;
            // Copied into locals so each row's click handler revokes its own device.
            string targetId = dev.TrustedDeviceID;
            string targetName = dev.DeviceName;
            // After a revoke attempt, the toast reports the result and the list rebuilds itself.
            revokeBtn.Click += (_, _) =>
            {
                bool ok = _hostManager.RevokeTrustedDevice(targetId);
                ShowToast(ok ? "已撤销「" + targetName + "」并断开其会话" : "撤销失败，请重试");
                RefreshTrustedDevicesUi();
            };
            // The button is docked right and added first, so the info panel added last fills the
            // remaining width.
            DockPanel.SetDock(revokeBtn, Dock.Right);
            rowLayout.Children.Add(revokeBtn);

            StackPanel info = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            info.Children.Add(new TextBlock
            {
                Text = dev.DeviceName + "（" + dev.Platform + "）",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrandTheme.Paper
            });
            // Stored UTC times are shown in local time.
            string pairedAt = dev.PairedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            string lastUsed = dev.LastUsedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            info.Children.Add(new TextBlock
            {
                Text = "配对：" + pairedAt + " · 最近使用：" + lastUsed,
                FontSize = 11.5,
                Foreground = BrandTheme.Muted,
                Margin = new Thickness(0, 2, 0, 0)
            });
            rowLayout.Children.Add(info);

            row.Child = rowLayout;
            _trustedDevicesListPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Clears and rebuilds one card per recent host, in list order. The grid and the empty-state
    /// card are toggled so exactly one is visible.
    /// </summary>
    private void RefreshDevicesGrid()
    {
        _devicesGrid!.Children.Clear();

        bool hasDevices = _settings.RecentHosts.Count > 0;
        _emptyDevicesCard!.Visibility = hasDevices ? Visibility.Collapsed : Visibility.Visible;
        _devicesGrid!.Visibility = hasDevices ? Visibility.Visible : Visibility.Collapsed;

        foreach (SavedHostEntry entry in _settings.RecentHosts)
        {
            _devicesGrid!.Children.Add(BuildDeviceCard(entry));
        }
    }
}
