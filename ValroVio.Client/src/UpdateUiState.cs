namespace ValroVio.Client;

/// <summary>
/// Describes the currently known local version state of the application.
/// </summary>
/// <param name="CurrentVersion">The current semantic version.</param>
/// <param name="CurrentBuild">The short build identifier.</param>
/// <param name="IsInstalledEdition">Whether the app is running from an installation.</param>
/// <param name="AutoUpdateEnabled">Whether background updates are enabled.</param>
/// <param name="IsBusy">Whether an update check or download is running.</param>
/// <param name="UpdateAvailable">Whether an update is ready to install.</param>
/// <param name="RequiresManualDownload">Whether the update must be downloaded manually.</param>
/// <param name="StatusText">The human-readable status line.</param>
/// <param name="AvailableVersion">The available semantic version if known.</param>
/// <param name="AvailableBuild">The short build identifier for the available build.</param>
/// <param name="DownloadUrl">The URL used for manual downloads.</param>
internal sealed record UpdateUiState(
    string CurrentVersion,
    string CurrentBuild,
    bool IsInstalledEdition,
    bool AutoUpdateEnabled,
    bool IsBusy,
    bool UpdateAvailable,
    bool RequiresManualDownload,
    string StatusText,
    string AvailableVersion,
    string AvailableBuild,
    string DownloadUrl);
