namespace ValroVio.Client;

/// <summary>What the tray menu shows, taken from the main window each time the menu opens.</summary>
internal sealed record TraySnapshot(
    TrayHostState State,
    string DeviceID,
    string AccessCode,
    bool RevealAccessCode,
    int ActiveViewerCount,
    bool IsHostRuntimeRunning,
    string UpdateActionLabel,
    bool UpdateActionEnabled,
    bool ServiceOutdated,
    bool ServiceUpdating);
