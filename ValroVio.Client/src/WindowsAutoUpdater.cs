/*
 * Checks a signed update manifest on timers or on demand, asks WindowsUpdatePolicy whether a newer
 * build applies, and for the installed edition downloads the installer into the updates directory,
 * checks its SHA-256 against the verified manifest and runs it silently; portable builds only get
 * a download page. Control runs CheckForUpdatesAsync, then PrepareOrInstallAsync, then
 * DownloadAndVerifyInstallerAsync, then AttemptInstallAsync, and the idle timer and
 * NotifyPossiblyIdle retry the last step. The _busy flag keeps these steps from overlapping, and
 * _manifest, _stagedInstallerPath and _stagedBuild carry the chosen release from one step to the
 * next. Every UI change goes through PublishState, which stores the record and raises the callback
 * on the dispatcher thread. Timers run only after Start, and Dispose stops them and releases the
 * held installer handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Signed release updates: the manifest must verify against the embedded update public key, and the installer
/// SHA-256 in that manifest then gates execution. Manifests are fetched over HTTPS only (or read from a local
/// file). This class only touches files inside the updates directory.
/// </summary>
internal sealed class WindowsAutoUpdater : IDisposable
{
    /// <summary>
    /// The first check fires 60 seconds after Start, and only then does the 6-hour periodic timer
    /// start, so checks come at about 1 min, 6 h 1 min, 12 h 1 min and so on.
    /// </summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PeriodicCheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Pause between install retries while a staged installer waits for the remote session or the
    /// main window to go idle.
    /// </summary>
    private static readonly TimeSpan IdleRetryInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Per-user uninstall key; its InstallLocation value is one of the inputs to edition detection.
    /// </summary>
    private const string UninstallRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValroVio";
    /// <summary>
    /// Fallback download page, used when the manifest has no usable portable URL or the system is
    /// too old.
    /// </summary>
    private const string DownloadWebsiteUrl = "https://site.example";

    /// <summary>
    /// One client shared by every instance and by the CLI check; its own timeout is infinite, so
    /// each request's CancellationTokenSource sets the limit.
    /// </summary>
    private static readonly HttpClient SharedHttp = CreateHttpClient();

    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// An active remote session defers every install; a busy main window defers only automatic
    /// ones.
    /// </summary>
    private readonly Func<bool> _hasActiveRemoteSession;
    private readonly Func<bool> _isMainWindowBusy;
    private readonly Action<string, string> _showTrayBalloon;
    private readonly Action<UpdateUiState> _onStateChanged;
    /// <summary>
    /// Optional; queued after startup cleanup deleted something and after every installer exit.
    /// </summary>
    private readonly Action? _onPostUpdateSyncCheck;
    private readonly DispatcherTimer _firstCheckTimer;
    private readonly DispatcherTimer _periodicTimer;
    private readonly DispatcherTimer _idleTimer;

    private bool _autoUpdateEnabled;
    /// <summary>
    /// Check, download and install each return early while this is set, so every path must clear it
    /// before it publishes a final state or chains into the next step.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by an explicit install request; it lets a staged installer run with auto-update off, and
    /// it is cleared when an install finishes, fails or is aborted.
    /// </summary>
    private bool _manualInstallRequested;
    private bool _disposed;
    /// <summary>
    /// Only assigned from a manifest that passed signature verification and was not up to date;
    /// null means nothing is pending.
    /// </summary>
    private WindowsUpdateManifest? _manifest;
    private string? _stagedInstallerPath;
    /// <summary>
    /// Build of the file at _stagedInstallerPath, compared with _manifest.Build to decide whether a
    /// new download is needed.
    /// </summary>
    private string? _stagedBuild;
    /// <summary>
    /// Remember which build already raised each kind of balloon, so each build notifies at most
    /// once per kind for this instance.
    /// </summary>
    private string? _lastDeferredBalloonBuild;
    private string? _lastPortableBalloonBuild;

    /// <summary>
    /// Handle returned by the pre-execution hash check on the staged installer; held until the installer exits.
    /// </summary>
    private FileStream? _activeInstallLock;

    public WindowsAutoUpdater(
        Dispatcher dispatcher,
        bool autoUpdateEnabled,
        Func<bool> hasActiveRemoteSession,
        Func<bool> isMainWindowBusy,
        Action<string, string> showTrayBalloon,
        Action<UpdateUiState> onStateChanged,
        Action? onPostUpdateSyncCheck = null)
    {
        _dispatcher = dispatcher;
        _autoUpdateEnabled = autoUpdateEnabled;
        _hasActiveRemoteSession = hasActiveRemoteSession;
        _isMainWindowBusy = isMainWindowBusy;
        _showTrayBalloon = showTrayBalloon;
        _onStateChanged = onStateChanged;
        _onPostUpdateSyncCheck = onPostUpdateSyncCheck;

        // Read once; CurrentBuild is the value WindowsUpdatePolicy compares with the manifest
        // build.
        CurrentVersion = ReadCurrentVersion();
        CurrentBuild = ReadCurrentBuild();
        IsInstalledEdition = DetectInstalledEdition();
        // Portable editions start with RequiresManualDownload true, because this updater never
        // installs them.
        State = new UpdateUiState(
            CurrentVersion,
            CurrentBuild,
            IsInstalledEdition,
            _autoUpdateEnabled,
            IsBusy: false,
            UpdateAvailable: false,
            RequiresManualDownload: !IsInstalledEdition,
            StatusText: "尚未检查更新",
            AvailableVersion: null,
            AvailableBuild: null,
            DownloadUrl: null);

        _periodicTimer = new DispatcherTimer { Interval = PeriodicCheckInterval };
        // The flag is read on each tick, so SetAutoUpdateEnabled takes effect without restarting
        // timers.
        _periodicTimer.Tick += (_, _) =>
        {
            if (_autoUpdateEnabled)
            {
                _ = CheckForUpdatesAsync(false);
            }
        };

        _firstCheckTimer = new DispatcherTimer { Interval = FirstCheckDelay };
        _firstCheckTimer.Tick += (_, _) =>
        {
            // Stopping here makes this a one-shot timer, so the 60-second delay applies only to
            // the first check.
            _firstCheckTimer.Stop();
            _periodicTimer.Start();
            if (_autoUpdateEnabled)
            {
                _ = CheckForUpdatesAsync(false);
            }
        };

        _idleTimer = new DispatcherTimer { Interval = IdleRetryInterval };
        // A pending manual request is passed as userInitiated, which lets it skip the service and
        // busy-window checks but not the remote-session check.
        _idleTimer.Tick += (_, _) => _ = AttemptInstallAsync(_manualInstallRequested);
    }

    public string CurrentVersion { get; }
    public string CurrentBuild { get; }
    public bool IsInstalledEdition { get; }
    public UpdateUiState State { get; private set; }

    public void Start()
    {
        if (_disposed)
        {
            return;
        }

        // Cleanup runs without being awaited, alongside the first-check delay; at most ten passes
        // with 1.2-second pauses.
        _ = RunStartupPostUpdateCleanupAsync();
        _firstCheckTimer.Start();
    }

    private async Task RunStartupPostUpdateCleanupAsync()
    {
        // Any deleted .exe or .part file is taken as leftover from an earlier update, and the
        // host's sync callback is queued on the dispatcher, skipped if the updater was disposed
        // meanwhile.
        bool deletedAny = await CleanupUpdatesDirectoryWithRetryAsync();
        if (deletedAny && !_disposed && _onPostUpdateSyncCheck != null)
        {
            Log("Post-update artifacts cleaned on startup; triggering Windows Service binary sync verification");
            _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) _onPostUpdateSyncCheck(); }));
        }
    }

    /// <summary>
    /// Turning this on with a pending manifest resumes download or install at once on the installed
    /// edition. Turning it off stops idle retries but keeps the staged file, so a later manual
    /// install can reuse it.
    /// </summary>
    public void SetAutoUpdateEnabled(bool enabled)
    {
        _autoUpdateEnabled = enabled;
        PublishState(State with { AutoUpdateEnabled = enabled });

        if (enabled && _manifest != null && IsInstalledEdition)
        {
            _ = PrepareOrInstallAsync(userInitiated: false);
        }
        else if (!enabled && _stagedInstallerPath != null)
        {
            _idleTimer.Stop();
            PublishState(State with { StatusText = "有新版本 v" + _manifest?.Version });
        }
    }

    public void CheckNow()
    {
        _ = CheckForUpdatesAsync(userInitiated: true);
    }

    /// <summary>
    /// With no manifest yet, a click becomes a user check. Portable builds, or a state needing
    /// manual download, open the browser page. Otherwise the manual flag lets the installer run
    /// even with auto-update off.
    /// </summary>
    public void InstallOrDownloadNow()
    {
        if (_manifest == null)
        {
            _ = CheckForUpdatesAsync(userInitiated: true);
            return;
        }

        if (State.RequiresManualDownload || !IsInstalledEdition)
        {
            OpenVerifiedDownloadPage(_manifest);
            return;
        }

        _manualInstallRequested = true;
        _ = PrepareOrInstallAsync(userInitiated: true);
    }

    /// <summary>
    /// Host hook for moments of possible inactivity; it tries the install only when a staged file
    /// and manifest exist and auto-update or a manual request allows it.
    /// </summary>
    public void NotifyPossiblyIdle()
    {
        if (_disposed || _busy || _stagedInstallerPath == null || _manifest == null)
        {
            return;
        }
        if (!_autoUpdateEnabled && !_manualInstallRequested)
        {
            return;
        }

        _ = AttemptInstallAsync(_manualInstallRequested);
    }

    /// <summary>
    /// Fetches and verifies the manifest, then takes one branch on the policy decision: keep the
    /// staged build, mark up to date, report an unsupported system, report a portable update, or
    /// publish the update and go on into PrepareOrInstallAsync. userInitiated only changes how
    /// failures are worded.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        if (_disposed || _busy)
        {
            return;
        }

        _busy = true;
        PublishState(State with { IsBusy = true, StatusText = "正在检查更新…" });

        try
        {
            byte[] manifestBytes = await FetchManifestBytesAsync();
            // A manifest that fails verification with the embedded public key is never stored;
            // only its message is logged and shown.
            bool verified = WindowsUpdateManifest.TryParseAndVerify(
                manifestBytes,
                WindowsUpdatePublicKey.Bytes,
                out WindowsUpdateManifest? manifest,
                out string verifyMessage);

            // A user-initiated check shows the verifier's message, while a background check shows
            // only a generic line.
            if (!verified || manifest == null)
            {
                Log("Manifest verification rejected: " + verifyMessage);
                _busy = false;
                PublishState(State with
                {
                    IsBusy = false,
                    StatusText = userInitiated ? "检查更新失败：" + verifyMessage : "上次更新检查未通过校验"
                });
                return;
            }

            Version windowsVersion = Environment.OSVersion.Version;
            WindowsUpdateDecision decision = WindowsUpdatePolicy.Decide(manifest, CurrentBuild, windowsVersion);

            // Keep a previously staged installer unless the newest manifest carries a newer build.
            if (_manifest != null && _stagedInstallerPath != null && File.Exists(_stagedInstallerPath))
            {
                // A staged file is kept when the decision is not Available or IsNewerBuild does
                // not report the new build as newer than the staged one. The older _manifest
                // stays, so its Sha256 still matches the staged file. _busy is cleared first
                // because PrepareOrInstallAsync returns at once while it is set.
                if (decision != WindowsUpdateDecision.Available
                    || !WindowsUpdatePolicy.IsNewerBuild(manifest.Build, _manifest.Build))
                {
                    _busy = false;
                    PublishState(State with { IsBusy = false });
                    ShowStagedReadyStatus();
                    await PrepareOrInstallAsync(_manualInstallRequested);
                    return;
                }
            }

            // Past this point any staged file no longer matches what will be offered, so it is
            // deleted and the idle timer stopped.
            DiscardStagedInstaller();

            // Clearing _manifest makes InstallOrDownloadNow start a fresh check rather than act on
            // a release that is not newer.
            if (decision == WindowsUpdateDecision.UpToDate)
            {
                _manifest = null;
                _busy = false;
                PublishState(State with
                {
                    IsBusy = false,
                    UpdateAvailable = false,
                    RequiresManualDownload = !IsInstalledEdition,
                    AvailableVersion = null,
                    AvailableBuild = null,
                    DownloadUrl = null,
                    StatusText = $"已是最新（v{CurrentVersion} · build {CurrentBuild}）"
                });
                Log($"Up to date (current build={CurrentBuild}, remote build={manifest.Build})");
                return;
            }

            _manifest = manifest;
            // Only the portable branch below uses this value: the manifest's portable URL when
            // present, otherwise the website.
            string downloadUrl = !IsInstalledEdition && !string.IsNullOrWhiteSpace(manifest.PortableUrl)
                ? manifest.PortableUrl
                : DownloadWebsiteUrl;

            // The OS is too old for this build: every edition gets a manual-download state
            // pointing at the website, and nothing is downloaded.
            if (decision == WindowsUpdateDecision.UnsupportedSystem)
            {
                _busy = false;
                PublishState(State with
                {
                    IsBusy = false,
                    UpdateAvailable = true,
                    RequiresManualDownload = true,
                    AvailableVersion = manifest.Version,
                    AvailableBuild = manifest.Build,
                    DownloadUrl = DownloadWebsiteUrl,
                    StatusText = $"有新版本 v{manifest.Version}（需 Windows {manifest.MinimumSystemVersion} 及以上）"
                });
                return;
            }

            if (!IsInstalledEdition)
            {
                _busy = false;
                PublishState(State with
                {
                    IsBusy = false,
                    UpdateAvailable = true,
                    RequiresManualDownload = true,
                    AvailableVersion = manifest.Version,
                    AvailableBuild = manifest.Build,
                    DownloadUrl = downloadUrl,
                    StatusText = "发现新版本 v" + manifest.Version + "（绿色版请手动下载更新）"
                });
                Log($"Portable edition update available: v{manifest.Version} (build {manifest.Build})");
                // The balloon fires once per build, so repeated 6-hour checks of the same release
                // stay quiet.
                if (_lastPortableBalloonBuild != manifest.Build)
                {
                    _lastPortableBalloonBuild = manifest.Build;
                    _showTrayBalloon("ValroVio 有新版本", "发现新版本 v" + manifest.Version + "（绿色版请打开主界面或托盘菜单前往下载）");
                }
                return;
            }

            // Installed edition with an applicable update: the manifest URL is published as the
            // download source and _busy is cleared so the chained call can proceed.
            _busy = false;
            PublishState(State with
            {
                IsBusy = false,
                UpdateAvailable = true,
                RequiresManualDownload = false,
                AvailableVersion = manifest.Version,
                AvailableBuild = manifest.Build,
                DownloadUrl = manifest.Url,
                StatusText = $"发现新版本 v{manifest.Version} (build {manifest.Build})"
            });

            // Background checks with auto-update off stop here and only show the update; a pending
            // manual request carries on as user-initiated.
            if (_autoUpdateEnabled || _manualInstallRequested)
            {
                await PrepareOrInstallAsync(userInitiated: _manualInstallRequested);
            }
        }
        catch (Exception ex)
        {
            // Never show raw exception text (may embed filesystem paths or URL structure) to the user.
            Log("Update check error: " + ex.GetType().Name + ": " + ex.Message);
            _busy = false;
            // A failed background check leaves the previous status text in place.
            PublishState(State with
            {
                IsBusy = false,
                StatusText = userInitiated ? "检查更新失败：网络连接异常" : State.StatusText
            });
        }
    }

    /// <summary>
    /// Makes sure a verified installer for _manifest is on disk, then hands off to
    /// AttemptInstallAsync. A staged file for the same build is reused; otherwise it downloads,
    /// starts the idle timer and tries one install at once.
    /// </summary>
    private async Task PrepareOrInstallAsync(bool userInitiated)
    {
        if (_disposed || _busy || _manifest == null)
        {
            return;
        }

        if (!IsInstalledEdition)
        {
            if (userInitiated)
            {
                OpenVerifiedDownloadPage(_manifest);
            }
            return;
        }

        // Only a background call with auto-update off and no manual request stops here.
        if (!_autoUpdateEnabled && !userInitiated && !_manualInstallRequested)
        {
            return;
        }

        if (_stagedInstallerPath != null && File.Exists(_stagedInstallerPath) && _stagedBuild == _manifest.Build)
        {
            await AttemptInstallAsync(userInitiated || _manualInstallRequested);
            return;
        }

        // Captured before the await; the staged path and build are recorded from this copy.
        WindowsUpdateManifest targetManifest = _manifest;
        _busy = true;
        PublishState(State with { IsBusy = true, StatusText = "正在下载新版本 v" + targetManifest.Version + "…" });

        try
        {
            _stagedInstallerPath = await DownloadAndVerifyInstallerAsync(targetManifest);
            _stagedBuild = targetManifest.Build;
            _busy = false;
            PublishState(State with { IsBusy = false });
            ShowStagedReadyStatus();
            // From now on the staged file is retried every minute until it installs or is
            // discarded.
            if (!_idleTimer.IsEnabled)
            {
                _idleTimer.Start();
            }

            await AttemptInstallAsync(userInitiated || _manualInstallRequested);
        }
        catch (Exception ex)
        {
            Log("Download/verify failed for build " + targetManifest.Build + ": " + ex.Message);
            // The manual flag is dropped so a failed download does not keep forcing later
            // attempts.
            _busy = false;
            _manualInstallRequested = false;
            PublishState(State with
            {
                IsBusy = false,
                StatusText = "更新校验或下载失败：" + ex.Message
            });
        }
    }

    /// <summary>
    /// Runs the staged installer when allowed. An active remote session always defers; after that,
    /// only automatic attempts are deferred by an installed Windows service or a busy main window.
    /// Deferred calls leave _busy untouched and are retried by the idle timer or
    /// NotifyPossiblyIdle.
    /// </summary>
    private async Task AttemptInstallAsync(bool userInitiated)
    {
        if (_disposed || _busy || _manifest == null || string.IsNullOrWhiteSpace(_stagedInstallerPath))
        {
            return;
        }

        if (!_autoUpdateEnabled && !userInitiated && !_manualInstallRequested)
        {
            return;
        }

        if (_hasActiveRemoteSession())
        {
            ShowDeferredReadyNotice(showBalloon: true, statusText: "新版本已就绪，空闲时自动安装");
            return;
        }

        // With the service installed, only a user-initiated attempt goes ahead; the status asks
        // the user to start the update and authorize it.
        if (!userInitiated && WindowsServiceHelper.IsServiceInstalled())
        {
            ShowDeferredReadyNotice(showBalloon: true, statusText: "新版本 v" + _manifest!.Version + " 已就绪（服务模式请手动点击立即更新并授权）");
            return;
        }

        if (!userInitiated && _isMainWindowBusy())
        {
            ShowDeferredReadyNotice(showBalloon: true, statusText: "新版本已就绪，空闲时自动安装");
            return;
        }

        string installerPath = _stagedInstallerPath!;
        WindowsUpdateManifest targetManifest = _manifest!;
        _busy = true;
        PublishState(State with { IsBusy = true, StatusText = "正在验证并安装 v" + targetManifest.Version + "…" });

        // Re-hash the file that will actually execute and keep the returned handle until the installer exits.
        (bool locked, FileStream? lockHandle, string hashMessage) = await Task.Run(() =>
            (UpdateFileVerifier.TryLockAndVerifySha256(installerPath, targetManifest.Sha256, out FileStream? h, out string m), h, m));

        // A mismatch or failed lock deletes the file and clears all staged state, so the next
        // check downloads from scratch.
        if (!locked || lockHandle == null)
        {
            Log("ABORT install: pre-execution SHA-256/lock check failed (" + hashMessage + "); deleting " + installerPath);
            TryDeleteFile(installerPath);
            _stagedInstallerPath = null;
            _stagedBuild = null;
            _idleTimer.Stop();
            _busy = false;
            _manualInstallRequested = false;
            PublishState(State with { IsBusy = false, StatusText = "更新校验失败，已取消安装" });
            return;
        }

        // Any handle from an earlier launch is released before the new one is stored; the field
        // keeps this one open until the installer exits or Dispose runs.
        _activeInstallLock?.Dispose();
        _activeInstallLock = lockHandle;

        try
        {
            // Automatic installs add /MINIMIZED to the silent update switches; user-started ones
            // omit it.
            string args = userInitiated
                ? "/S /UPDATE"
                : "/S /UPDATE /MINIMIZED";

            // UseShellExecute false starts the file directly; the working directory falls back to
            // the updates directory if the path has none.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? ValroVioPaths.UpdatesDir
            };

            Process? proc = Process.Start(psi);
            if (proc == null)
            {
                throw new InvalidOperationException("无法启动安装程序");
            }

            Log($"Launched verified silent installer build={targetManifest.Build} pid={proc.Id} args=\"{args}\" (exclusive write/delete lock held)");
            // _busy stays true after launch, so no check, download or retry overlaps the running
            // installer.
            _idleTimer.Stop();
            // The wait happens on a pool thread and the result is marshalled back to the
            // dispatcher. Exit code 0 deletes the staged file and clears the manifest; a non-zero
            // code keeps both so a later idle notice or check can try again. The sync callback
            // runs in both cases.
            _ = Task.Run(() =>
            {
                try
                {
                    proc.WaitForExit();
                    int code = proc.ExitCode;
                    if (!_disposed)
                    {
                        _dispatcher.BeginInvoke(new Action(() =>
                        {
                            _activeInstallLock?.Dispose();
                            _activeInstallLock = null;
                            _busy = false;
                            _manualInstallRequested = false;
                            if (code != 0)
                            {
                                Log($"Silent installer exited with non-zero code {code}");
                                PublishState(State with { IsBusy = false, StatusText = $"自动安装未能完成（退出码 {code}）" });
                            }
                            else
                            {
                                DiscardStagedInstaller();
                                _manifest = null;
                                PublishState(State with { IsBusy = false, StatusText = "新版本安装完成，重启后生效" });
                            }
                            _onPostUpdateSyncCheck?.Invoke();
                        }));
                    }
                }
                catch
                {
                    // ignore
                }
                finally
                {
                    // The Process object is released however the wait ends, including when the
                    // updater was disposed and nothing was marshalled.
                    proc.Dispose();
                }
            });
        }
        catch (Exception ex)
        {
            // Start failures release the lock and clear the busy and manual flags but keep the
            // staged file for a later retry.
            Log("Failed to launch verified installer: " + ex.Message);
            _activeInstallLock?.Dispose();
            _activeInstallLock = null;
            _busy = false;
            _manualInstallRequested = false;
            PublishState(State with { IsBusy = false, StatusText = "无法启动更新程序，请稍后重试" });
        }
    }

    /// <summary>
    /// Wording depends on whether an install will follow on its own (auto-update or a manual
    /// request) or only a new version is announced.
    /// </summary>
    private void ShowStagedReadyStatus()
    {
        if (_manifest == null)
        {
            return;
        }

        string statusText = _autoUpdateEnabled || _manualInstallRequested
            ? "新版本已就绪，空闲时自动安装"
            : "有新版本 v" + _manifest.Version;

        PublishState(State with { StatusText = statusText });
    }

    /// <summary>
    /// Status always updates; the balloon is limited to one per manifest build.
    /// </summary>
    private void ShowDeferredReadyNotice(bool showBalloon, string statusText)
    {
        PublishState(State with { StatusText = statusText });
        if (showBalloon && _manifest != null && _lastDeferredBalloonBuild != _manifest.Build)
        {
            _lastDeferredBalloonBuild = _manifest.Build;
            _showTrayBalloon("ValroVio 更新", "新版本已就绪，空闲时自动安装");
        }
    }

    /// <summary>
    /// An existing local path is read as the manifest with only the size limit; anything else must
    /// be an HTTPS URL, fetched with no-cache and a 30-second limit covering both headers and body.
    /// </summary>
    private static async Task<byte[]> FetchManifestBytesAsync()
    {
        string manifestUrl = ResolveManifestUrl();

        if (File.Exists(manifestUrl))
        {
            byte[] local = await File.ReadAllBytesAsync(manifestUrl);
            if (local.Length > WindowsUpdateManifest.MaxManifestBytes)
            {
                throw new InvalidOperationException("更新清单过大");
            }
            return local;
        }

        if (!WindowsUpdateManifest.IsValidHttpsUrl(manifestUrl))
        {
            throw new InvalidOperationException("更新清单地址必须使用 HTTPS");
        }

        string requestUrl = WindowsUpdatePolicy.BuildManifestRequestUrl(manifestUrl);
        using var manifestRequest = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        manifestRequest.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using HttpResponseMessage response = await SharedHttp.SendAsync(
            manifestRequest, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();

        // Redirects must stay on HTTPS.
        if (response.RequestMessage?.RequestUri?.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) != true)
        {
            throw new InvalidOperationException("更新清单跳转后不是 HTTPS");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var ms = new MemoryStream();
        byte[] buffer = new byte[16 * 1024];
        int read;
        int total = 0;
        // The running total is checked before each write, so an oversized body throws within one
        // 16 KiB buffer of the limit and the excess is never kept.
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            total += read;
            if (total > WindowsUpdateManifest.MaxManifestBytes)
            {
                throw new InvalidOperationException("更新清单超过大小限制");
            }
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Streams the installer into a .part file, renames it to the build-named setup file only after
    /// the full copy, checks its SHA-256, and then deletes other setup files. Returns the final
    /// path; any failure throws to PrepareOrInstallAsync.
    /// </summary>
    private static async Task<string> DownloadAndVerifyInstallerAsync(WindowsUpdateManifest manifest)
    {
        string updatesDir = ValroVioPaths.UpdatesDir;
        string finalPath = Path.Combine(updatesDir, $"ValroVio-Setup-x64-{manifest.Build}.exe");
        string partialPath = finalPath + ".part";

        // Leftovers from an earlier attempt at the same build are removed so the download always
        // starts from an empty file.
        TryDeleteFile(partialPath);
        TryDeleteFile(finalPath);

        // Ten minutes covers the whole transfer, headers and body alike.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await SharedHttp.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();

        if (response.RequestMessage?.RequestUri?.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) != true)
        {
            throw new InvalidOperationException("安装包下载链接跳转后不是 HTTPS");
        }

        // FileShare.None keeps other handles off the partial file while it is written.
        await using (Stream source = await response.Content.ReadAsStreamAsync(timeout.Token))
        await using (var destination = new FileStream(
            partialPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            useAsync: true))
        {
            await source.CopyToAsync(destination, 65536, timeout.Token);
            await destination.FlushAsync(timeout.Token);
        }

        // A file under the final name therefore only appears after the copy and flush completed; a
        // cut-off download leaves only the .part, which startup cleanup removes.
        File.Move(partialPath, finalPath, overwrite: true);

        if (!UpdateFileVerifier.TryLockAndVerifySha256(finalPath, manifest.Sha256, out FileStream? lockedHandle, out string verifyMessage))
        {
            TryDeleteFile(finalPath);
            Log($"Downloaded installer SHA-256 check failed for build {manifest.Build}: {verifyMessage}");
            throw new InvalidOperationException("下载校验失败");
        }
        // This handle is released at once; AttemptInstallAsync hashes the file again and takes its
        // own handle right before running it.
        lockedHandle?.Dispose();

        // Older setup files are deleted only after the new one passed verification.
        foreach (string oldFile in Directory.EnumerateFiles(updatesDir, "ValroVio-Setup-x64-*.exe"))
        {
            if (!string.Equals(oldFile, finalPath, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(oldFile);
            }
        }

        Log($"Downloaded and verified installer build={manifest.Build} sha256={manifest.Sha256[..12]}...");
        return finalPath;
    }

    /// <summary>
    /// Stops idle retries before deleting, so no tick can try to run a file that is being removed.
    /// </summary>
    private void DiscardStagedInstaller()
    {
        _idleTimer.Stop();
        if (!string.IsNullOrWhiteSpace(_stagedInstallerPath))
        {
            TryDeleteFile(_stagedInstallerPath);
        }
        _stagedInstallerPath = null;
        _stagedBuild = null;
    }

    /// <summary>
    /// The portable URL is used only when it passes the HTTPS check; otherwise the website opens.
    /// Shell execute hands the URL to the default browser, and failures are only logged.
    /// </summary>
    private static void OpenVerifiedDownloadPage(WindowsUpdateManifest manifest)
    {
        string url = !string.IsNullOrWhiteSpace(manifest.PortableUrl)
            && WindowsUpdateManifest.IsValidHttpsUrl(manifest.PortableUrl!)
            ? manifest.PortableUrl!
            : DownloadWebsiteUrl;

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log("Failed to open download URL: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes every .exe and .part in the updates directory. If any delete fails, for example
    /// because a file is still in use, it waits 1.2 s and tries again, up to ten passes; an error
    /// while listing the directory ends it at once. Returns whether anything was deleted across all
    /// passes.
    /// </summary>
    private static async Task<bool> CleanupUpdatesDirectoryWithRetryAsync()
    {
        string updatesDir = ValroVioPaths.UpdatesDir;
        bool deletedAny = false;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            bool anyDeleteFailed = false;
            try
            {
                foreach (string file in Directory.EnumerateFiles(updatesDir))
                {
                    string name = Path.GetFileName(file);
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                        name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            File.Delete(file);
                            deletedAny = true;
                            Log("Cleaned up previous update artifact: " + name);
                        }
                        catch
                        {
                            anyDeleteFailed = true;
                        }
                    }
                }
            }
            catch
            {
                return deletedAny;
            }

            if (!anyDeleteFailed)
            {
                return deletedAny;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(1200));
        }
        return deletedAny;
    }

    /// <summary>--check-update: fetch and verify the manifest only, never download or install.</summary>
    public static int RunCheckOnlyCli()
    {
        try
        {
            byte[] manifestBytes = FetchManifestBytesAsync().GetAwaiter().GetResult();
            bool verified = WindowsUpdateManifest.TryParseAndVerify(
                manifestBytes,
                WindowsUpdatePublicKey.Bytes,
                out WindowsUpdateManifest? manifest,
                out string verifyMessage);

            if (!verified || manifest == null)
            {
                Log("CLI --check-update verification failed: " + verifyMessage);
                Console.Error.WriteLine("检查更新失败：" + verifyMessage);
                return 1;
            }

            string currentBuild = ReadCurrentBuild();
            WindowsUpdateDecision decision = WindowsUpdatePolicy.Decide(
                manifest,
                currentBuild,
                Environment.OSVersion.Version);

            switch (decision)
            {
                case WindowsUpdateDecision.UpToDate:
                    Console.WriteLine("已是最新（当前构建 " + currentBuild + "）");
                    break;
                case WindowsUpdateDecision.UnsupportedSystem:
                    Console.WriteLine($"有新版本 v{manifest.Version} ({manifest.Build})，需要 Windows {manifest.MinimumSystemVersion}");
                    break;
                case WindowsUpdateDecision.Available:
                    Console.WriteLine($"有新版本 v{manifest.Version} ({manifest.Build}，当前构建 {currentBuild}，仅检查，不安装)");
                    break;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Log("CLI --check-update failed: " + ex.Message);
            Console.Error.WriteLine("检查更新失败");
            return 1;
        }
    }

    /// <summary>
    /// State is stored even after Dispose so readers see the latest value. The callback runs inline
    /// on the dispatcher thread, otherwise it is queued and skipped if disposal happens first.
    /// </summary>
    private void PublishState(UpdateUiState next)
    {
        State = next;
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            _onStateChanged(next);
        }
        else
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_disposed)
                {
                    _onStateChanged(next);
                }
            }));
        }
    }

    /// <summary>
    /// The environment variable may name a local file or an HTTPS URL; it is trimmed and replaces
    /// the default only when it has text.
    /// </summary>
    private static string ResolveManifestUrl()
    {
        string? url = Environment.GetEnvironmentVariable("VALROVIO_UPDATE_MANIFEST");
        return string.IsNullOrWhiteSpace(url) ? "https://download.site.example/latest-windows.json" : url.Trim();
    }

    /// <summary>
    /// Build metadata after '+' is dropped, e.g. "2.3.1+abc123" becomes "2.3.1". Without that
    /// attribute the assembly version is used; an undefined Build part (-1) is clamped to 0, so 2.3
    /// becomes "2.3.0".
    /// </summary>
    public static string ReadCurrentVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            int plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info;
        }
        Version? fileVersion = assembly.GetName().Version;
        return fileVersion != null ? $"{fileVersion.Major}.{fileVersion.Minor}.{Math.Max(0, fileVersion.Build)}" : "1.0.1";
    }

    /// <summary>
    /// The build comes from the assembly metadata entry named ValroVioBuild, trimmed; "0" when it
    /// is absent or blank.
    /// </summary>
    public static string ReadCurrentBuild()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        foreach (AssemblyMetadataAttribute attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attribute.Key == "ValroVioBuild" && !string.IsNullOrWhiteSpace(attribute.Value))
            {
                return attribute.Value!.Trim();
            }
        }
        return "0";
    }

    /// <summary>
    /// Gathers the process directory, whether an uninstaller sits next to the executable, and the
    /// registry InstallLocation, and lets WindowsUpdatePolicy decide. A non-Windows OS, a missing
    /// process path or any exception counts as portable.
    /// </summary>
    private static bool DetectInstalledEdition()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            string? processPath = Environment.ProcessPath;
            string? appDir = null;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                appDir = Path.GetDirectoryName(Path.GetFullPath(processPath));
            }
            if (string.IsNullOrWhiteSpace(appDir))
            {
                return false;
            }

            bool hasUninstaller = File.Exists(Path.Combine(appDir, "Uninstall.exe"));
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallRegSubKey, writable: false);
            string? installLocation = key?.GetValue("InstallLocation") as string;
            return WindowsUpdatePolicy.IsInstalledEdition(processPath, installLocation, hasUninstaller);
        }
        catch
        {
            return false;
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are followed up to five times; the callers then check that the final URI is
        // still HTTPS.
        var handler = new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 };
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValroVio-Windows/" + ReadCurrentVersion());
        return client;
    }

    /// <summary>
    /// Failures are swallowed; callers that depend on a file being gone run their own check
    /// afterward, as the hash verification does.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Appends one timestamped line per call; any I/O error is swallowed so logging can never break
    /// an update step.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}] [Updater] {message}{Environment.NewLine}";
            File.AppendAllText(ValroVioPaths.UpdaterLogPath, line);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Safe to call twice. Setting _disposed first makes pending callbacks and the installer
    /// watcher skip their UI work, and the held installer handle is released here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _firstCheckTimer.Stop();
        _periodicTimer.Stop();
        _idleTimer.Stop();
        _activeInstallLock?.Dispose();
        _activeInstallLock = null;
    }
}
