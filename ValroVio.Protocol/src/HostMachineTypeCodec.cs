/*
 * Maps HostMachineType to its wire string and back, and to a Chinese display label; unrecognized
 * input maps to Unknown and then to "unknown" or an empty label.
 */
namespace ValroVio.Protocol;

/// <summary>
/// 机型线格式与解码规则。
/// </summary>
public static class HostMachineTypeCodec
{
    /// <summary>
    /// Unknown and any value not listed here encode as "unknown".
    /// </summary>
    public static string ToWire(HostMachineType type)
    {
        return type switch
        {
            HostMachineType.Laptop => "laptop",
            HostMachineType.Desktop => "desktop",
            HostMachineType.Mini => "mini",
            HostMachineType.AllInOne => "allInOne",
            HostMachineType.Virtual => "virtual",
            _ => "unknown",
        };
    }

    public static HostMachineType FromWire(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return HostMachineType.Unknown;
        }

        // Matching is case-insensitive after lowering, so the camelCase "allInOne" written by
        // ToWire decodes through "allinone".
        return raw.Trim().ToLowerInvariant() switch
        {
            "laptop" => HostMachineType.Laptop,
            "desktop" => HostMachineType.Desktop,
            "mini" => HostMachineType.Mini,
            "allinone" => HostMachineType.AllInOne,
            "virtual" => HostMachineType.Virtual,
            _ => HostMachineType.Unknown,
        };
    }

    /// <summary>
    /// Unknown yields an empty string, which callers in HostPlatformResolver treat as having no
    /// label.
    /// </summary>
    public static string ToDisplayLabel(HostMachineType type)
    {
        return type switch
        {
            HostMachineType.Laptop => "笔记本",
            HostMachineType.Desktop => "台式机",
            HostMachineType.Mini => "迷你主机",
            HostMachineType.AllInOne => "一体机",
            HostMachineType.Virtual => "虚拟机",
            _ => string.Empty,
        };
    }
}
