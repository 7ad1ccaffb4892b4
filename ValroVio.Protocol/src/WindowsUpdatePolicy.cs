namespace ValroVio.Protocol;

/// <summary>Update endpoints and decision helpers.</summary>
public static class WindowsUpdatePolicy
{
    /// <summary>Canonical release manifest URL.</summary>
    public const string DefaultManifestUrl = "https://download.desktop-vendor.example/latest-windows.json";

    /// <summary>Product website.</summary>
    public const string DefaultWebsiteUrl = "https://desktop-vendor.example";

    /// <summary>
    /// Digits only, so "+5", " 5" or "-1" are rejected even though ulong.TryParse would accept
    /// some; values beyond ulong range give null.
    /// </summary>
    public static ulong? BuildNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        foreach (var ch in value!)
        {
            if (ch < '0' || ch > '9') return null;
        }
        return ulong.TryParse(value, out var n) ? n : null;
    }

    /// <summary>
    /// Unparsable build on either side means "not newer", so a bad manifest never triggers an
    /// update.
    /// </summary>
    public static bool IsNewerBuild(string? candidate, string? current)
    {
        var candidateNumber = BuildNumber(candidate);
        var currentNumber = BuildNumber(current);
        if (candidateNumber is null || currentNumber is null) return false;
        return candidateNumber.Value > currentNumber.Value;
    }

    /// <summary>Parse Major[.Minor[.Build[.Revision]]] into four components, 0 for missing.</summary>
    public static int[]? ParseSystemVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value!.Split('.');
        // Split never returns zero parts, so in practice this limits to 1-4 components.
        if (parts.Length is < 1 or > 4) return null;
        var parsed = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // Empty parts such as in "10..1" or "10." are rejected.
            if (parts[i].Length == 0) return null;
            foreach (var ch in parts[i])
            {
                if (ch < '0' || ch > '9') return null;
            }
            if (!int.TryParse(parts[i], out var n)) return null;
            parsed[i] = n;
        }
        return parsed;
    }

    /// <summary>
    /// Strict semantic comparison: current must be >= the required Version.
    /// Fail-closed — unknown or malformed minimum => false.
    /// </summary>
    public static bool MeetsMinimumSystemVersion(string? minimum, Version current)
    {
        var parsed = ParseSystemVersion(minimum);
        if (parsed is null) return false;
        // Version uses -1 for unset Build/Revision; clamping to 0 makes 10.0 equal to 10.0.0.0.
        var currentParts = new[] { Math.Max(0, current.Major), Math.Max(0, current.Minor), Math.Max(0, current.Build), Math.Max(0, current.Revision) };
        for (var i = 0; i < 4; i++)
        {
            if (currentParts[i] > parsed[i]) return true;
            if (currentParts[i] < parsed[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Pure decision helper.
    /// </summary>
    public static WindowsUpdateDecision Decide(WindowsUpdateManifest manifest, string? currentBuild, Version currentOs)
    {
        // Build is checked first: an older or equal build reports UpToDate even on an unsupported
        // OS.
        if (!IsNewerBuild(manifest.Build, currentBuild))
            return WindowsUpdateDecision.UpToDate;
        if (!MeetsMinimumSystemVersion(manifest.MinimumSystemVersion, currentOs))
            return WindowsUpdateDecision.UnsupportedSystem;
        return WindowsUpdateDecision.Available;
    }

    /// <summary>
    /// True when the running executable lives directly in the install directory recorded in
    /// the uninstall registry key and the uninstaller still exists. Users who only unpack
    /// the portable build (no registry entry / no uninstaller) are excluded.
    /// </summary>
    public static bool IsInstalledEdition(string currentExePath, string? registryInstallLocation, bool uninstallExeExists)
    {
        if (string.IsNullOrWhiteSpace(currentExePath) || string.IsNullOrWhiteSpace(registryInstallLocation) || !uninstallExeExists)
            return false;
        try
        {
            var exeDir = Path.GetDirectoryName(Path.GetFullPath(currentExePath));
            if (string.IsNullOrWhiteSpace(exeDir)) return false;
            // Both sides are made absolute and stripped of trailing separators so "C:\App\" and
            // "C:\App" compare equal.
            var install = Path.GetFullPath(registryInstallLocation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var exeDirNorm = Path.GetFullPath(exeDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Case-insensitive match, as on Windows paths.
            return string.Equals(exeDirNorm, install, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Append a cache-busting query parameter while preserving an existing query string.
    /// CDN edge caches must not serve a stale manifest after a new release is published.
    /// </summary>
    public static string BuildManifestRequestUrl(string baseUrl, DateTimeOffset? now = null)
    {
        // Relative or file: URLs come back unchanged without a stamp.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.IsFile)
            return baseUrl;

        var stamp = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        var builder = new UriBuilder(uri);
        // Any existing t= parameter is removed first so repeated calls keep one stamp, e.g.
        // "a=1&t=5" becomes "a=1&t=1700000000".
        var existing = builder.Query.TrimStart('?');
        var parts = string.IsNullOrEmpty(existing)
            ? new List<string>()
            : existing.Split('&', StringSplitOptions.RemoveEmptyEntries).Where(p => !p.StartsWith("t=", StringComparison.OrdinalIgnoreCase)).ToList();
        parts.Add($"t={stamp}");
        builder.Query = string.Join("&", parts);
        return builder.Uri.ToString();
    }
}
