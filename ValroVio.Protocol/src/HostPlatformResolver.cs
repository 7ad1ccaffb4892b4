/*
 * Chooses a host platform string from several sources and turns platform, model, machine type and
 * OS version into short display strings. Blank values and "unknown" count as absent, and
 * machine-type labels come from HostMachineTypeCodec.
 */
namespace ValroVio.Protocol;

/// <summary>
/// 主机 platform 解析与展示；不含 WPF 依赖。
/// </summary>
public static class HostPlatformResolver
{
    public static string? NormalizePlatform(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var value = raw.Trim();
        if (value.Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Earlier sources win: the first argument that survives NormalizePlatform is returned, e.g.
    /// (null, "unknown", "linux") gives "linux".
    /// </summary>
    public static string? ResolvePlatform(string? hostInfoPlatform, string? helloPlatform, string? challengeHostPlatform)
    {
        return NormalizePlatform(hostInfoPlatform)
               ?? NormalizePlatform(helloPlatform)
               ?? NormalizePlatform(challengeHostPlatform);
    }

    public static string FormatPlatformLabel(string? raw)
    {
        var normalized = NormalizePlatform(raw)?.ToLowerInvariant();
        if (normalized == null)
        {
            return string.Empty;
        }

        // "darwin" contains "win", so it is excluded here; "darwin" then reaches the macOS branch,
        // while "Windows 11" lowers to "windows 11" and yields "Windows". Checks run in order and
        // the first match wins.
        if (normalized.Contains("win") && !normalized.Contains("darwin"))
        {
            return "Windows";
        }

        if (normalized.Contains("mac") || normalized.Contains("darwin") || normalized.Contains("osx"))
        {
            return "macOS";
        }

        if (normalized.Contains("linux") || normalized.Contains("ubuntu") || normalized.Contains("debian") ||
            normalized.Contains("fedora") || normalized.Contains("arch"))
        {
            return "Linux";
        }

        // An unrecognized platform is returned trimmed with its original casing; raw cannot be
        // null here because normalized was non-null.
        return raw!.Trim();
    }

    /// <summary>
    /// 设备行小徽章：平台 + 机型（简短工具气质文案）。
    /// </summary>
    public static string? FormatPlatformAndTypeBadge(string? platform, string? machineTypeWire)
    {
        // For example ("win", "laptop") gives "Windows · 笔记本", ("win", "unknown") gives "Windows",
        // and two absent inputs give null.
        var platformLabel = FormatPlatformLabel(platform);
        var typeLabel = HostMachineTypeCodec.ToDisplayLabel(
            HostMachineTypeCodec.FromWire(machineTypeWire));
        if (!string.IsNullOrEmpty(platformLabel) && !string.IsNullOrEmpty(typeLabel))
        {
            return $"{platformLabel} · {typeLabel}";
        }

        if (!string.IsNullOrEmpty(platformLabel))
        {
            return platformLabel;
        }

        if (!string.IsNullOrEmpty(typeLabel))
        {
            return typeLabel;
        }

        return null;
    }

    /// <summary>
    /// 详情区硬件摘要：型号 · 系统版本（或机型 · 系统版本）。
    /// </summary>
    public static string? FormatHardwareSummary(string? model, string? osVersion, string? machineTypeWire)
    {
        var parts = new List<string>(2);
        var trimmedModel = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        var trimmedOs = string.IsNullOrWhiteSpace(osVersion) ? null : osVersion.Trim();

        // A model takes precedence over the machine-type label: ("X1", "Windows 11", "laptop")
        // gives "X1 · Windows 11", and (null, "Windows 11", "laptop") gives "笔记本 · Windows 11".
        if (trimmedModel != null)
        {
            parts.Add(trimmedModel);
        }
        else
        {
            var typeLabel = HostMachineTypeCodec.ToDisplayLabel(
                HostMachineTypeCodec.FromWire(machineTypeWire));
            if (!string.IsNullOrEmpty(typeLabel))
            {
                parts.Add(typeLabel);
            }
        }

        if (trimmedOs != null)
        {
            parts.Add(trimmedOs);
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }
}
