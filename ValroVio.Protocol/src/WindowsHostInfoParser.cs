/*
 * Pure helpers that turn raw Windows host readings into display values. IsPlaceholder rejects junk
 * firmware strings, and NormalizeManufacturer and CleanHardwareModel build a brand-plus-model
 * label without repeating the brand. ClassifyMachineType picks a category from VM keywords first,
 * then SMBIOS chassis codes, then model names, and FormatOsVersion builds an OS label.
 * ParseRawSmbiosTable walks an RSMB buffer structure by structure, using ReadSmbiosStrings to
 * consume each string table and GetSmbiosString to resolve string indices. Its fields line up with
 * the parameters of ClassifyMachineType and CleanHardwareModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValroVio.Protocol;

/// <summary>
/// Windows 主机信息清洗 + 解析 helper：占位值过滤、品牌归一化、机型判定、系统版本格式化
/// 以及 SMBIOS 原始表解析，均为不依赖平台 API 的纯函数，方便无特权单测。
/// </summary>
public static class WindowsHostInfoParser
{
    /// <summary>DMI / Win32 在坏环境下常见的无效占位值黑名单。</summary>
    private static readonly HashSet<string> InvalidPlaceholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "to be filled by o.e.m.",
        "to be filled by o.e.m",
        "to be filled by oem",
        "default string",
        "system manufacturer",
        "system product name",
        "base board product name",
        "chassis manufacturer",
        "not applicable",
        "not specified",
        "not available",
        "none",
        "n/a",
        "unknown",
        "oem",
        "invalid",
        "sku",
        "all series",
        "0",
        "x.x",
    };

    /// <summary>常见品牌的各种写法统一到一个简短的展示名称，让展示更一致。</summary>
    private static readonly (string Fragment, string Normalized)[] BrandNormalizations =
    {
        ("asustek computer", "ASUS"),
        ("asus", "ASUS"),
        ("micro-star international", "MSI"),
        ("gigabyte technology", "Gigabyte"),
        ("hewlett-packard", "HP"),
        ("hp inc", "HP"),
        ("dell inc", "Dell"),
        ("lenovo", "Lenovo"),
        ("acer incorporated", "Acer"),
        ("microsoft corporation", "Microsoft"),
        ("apple inc", "Apple"),
        ("intel(r) client systems", "Intel"),
        ("intel corporation", "Intel"),
        ("razer", "Razer"),
        ("huawei", "HUAWEI"),
        ("xiaomi", "Xiaomi"),
        ("honor", "HONOR"),
        ("samsung electronics", "Samsung"),
        ("lg electronics", "LG"),
        ("sony corporation", "Sony"),
        ("framework", "Framework"),
        ("alienware", "Alienware"),
    };

    /// <summary>
    /// 品牌、型号或 BIOS 厂商里出现的虚拟机关键字：命中即判断为虚拟机。
    /// 不区分大小写。
    /// </summary>
    private static readonly string[] VirtualMachineKeywords =
    {
        "vmware",
        "virtualbox",
        "innotek",
        "qemu",
        "kvm",
        "bochs",
        "xen",
        "parallels",
        "virtual machine",
        "hyper-v",
        "amazon ec2",
        "google compute engine",
        "bhyve",
        "openstack",
        "ovirt",
        "nutanix",
        "vbox",
    };

    /// <summary>
    /// SMBIOS / Win32 任意字段是否为无效占位值，需要让探测流程优雅降级。
    /// </summary>
    public static bool IsPlaceholder(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return true;
        var trimmed = raw.Trim();
        // The set compares with OrdinalIgnoreCase and the value is trimmed first, so " N/A " and
        // "NONE" are both rejected.
        if (InvalidPlaceholders.Contains(trimmed)) return true;
        if (trimmed.Contains("to be filled by", StringComparison.OrdinalIgnoreCase)) return true;
        // 只由填充字符组成的字符串，例如 "...." 或 "----"。
        if (trimmed.All(c => c == '.' || c == '-' || c == '_' || c == '0' || c == ' '))
            return true;
        return false;
    }

    /// <summary>
    /// 组装 Manufacturer+Model 字符串时的清洗逻辑：
    /// 1) 任意一侧是占位值就跳过；
    /// 2) Manufacturer 用品牌表归一化；
    /// 3) 如果 Model 已经以 Manufacturer 开头就不重复拼接。
    /// </summary>
    public static string? CleanHardwareModel(string? manufacturer, string? model)
    {
        var normalizedManufacturer = NormalizeManufacturer(manufacturer);
        // IsPlaceholder returns true for null, so the null-forgiving dereference only runs on a
        // non-null model.
        var normalizedModel = IsPlaceholder(model) ? null : model!.Trim();

        if (normalizedManufacturer is null && normalizedModel is null) return null;
        if (normalizedManufacturer is null) return normalizedModel;
        if (normalizedModel is null) return normalizedManufacturer;

        // 先用归一化后的品牌作为开头判据，例如 "Lenovo" 对 "Lenovo ThinkPad X1"，
        // 避免出现 "LENOVO Lenovo ThinkPad X1" 这样重复的品牌前缀。
        if (normalizedModel.StartsWith(normalizedManufacturer, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedModel;
        }

        // 再用原始品牌字符串匹配型号开头。
        if (manufacturer is not null && !IsPlaceholder(manufacturer)
            && normalizedModel.StartsWith(manufacturer.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Example: "Hewlett-Packard" normalizes to "HP", but the model "Hewlett-Packard
            // EliteBook" starts with the raw name, so it is returned as is rather than as "HP
            // Hewlett-Packard EliteBook".
            return normalizedModel;
        }

        // Example: manufacturer "ASUSTeK COMPUTER INC." and model "ROG Strix" give "ASUS ROG
        // Strix".
        return $"{normalizedManufacturer} {normalizedModel}";
    }

    /// <summary>
    /// 归一化品牌字符串：命中品牌表时返回统一名称，否则返回去空白后的原值。
    /// </summary>
    private static string? NormalizeManufacturer(string? raw)
    {
        if (IsPlaceholder(raw)) return null;
        var trimmed = raw!.Trim();
        // Fragments match anywhere in the string and the first table entry that matches wins, so
        // entry order decides between overlapping fragments.
        foreach (var (fragment, normalized) in BrandNormalizations)
        {
            if (trimmed.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }
        }
        // An unmatched brand keeps its original casing and only loses surrounding whitespace.
        return trimmed;
    }

    /// <summary>
    /// 基于 SMBIOS chassis type、系统型号、品牌关键字的机型判定，返回 <see cref="HostMachineType"/>。
    /// 已知虚拟机关键字命中后直接返回虚拟机类型；chassis type 优先于型号关键字，型号检测兜底。
    /// </summary>
    public static HostMachineType ClassifyMachineType(IReadOnlyList<int>? chassisTypes, string? manufacturer, string? model, string? biosVendor = null)
    {
        // Null fields become empty strings. Because the keyword check runs before the chassis
        // check, a VM that reports a desktop chassis is still classified as Virtual.
        var haystack = $"{manufacturer ?? string.Empty} {model ?? string.Empty} {biosVendor ?? string.Empty}";
        foreach (var keyword in VirtualMachineKeywords)
        {
            if (haystack.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return HostMachineType.Virtual;
            }
        }

        if (chassisTypes is not null)
        {
            // Chassis codes are checked in list order and the first recognized code decides;
            // unrecognized codes such as 1 or 2 are skipped, so [2, 9] yields Laptop.
            foreach (var chassis in chassisTypes)
            {
                switch (chassis)
                {
                    case 8:  // Portable
                    case 9:  // Laptop
                    case 10: // Notebook
                    case 11: // Hand Held
                    case 14: // Sub Notebook
                    case 30: // Tablet
                    case 31: // Convertible
                    case 32: // Detachable
                        return HostMachineType.Laptop;
                    case 13: // All in One
                        return HostMachineType.AllInOne;
                    case 35: // Mini PC
                    case 36: // Stick PC
                        return HostMachineType.Mini;
                    case 3:  // Desktop
                    case 4:  // Low Profile Desktop
                    case 5:  // Pizza Box
                    case 6:  // Mini Tower
                    case 7:  // Tower
                    case 15: // Space-saving
                    case 16: // Lunch Box
                    case 17: // Main Server Chassis
                    case 23: // Rack Mount Chassis
                    case 24: // Sealed-case PC
                        // A desktop-class chassis is still reported as Mini when the model name is
                        // a known mini PC, such as one containing "NUC".
                        if (IsKnownMiniPcModel(model))
                        {
                            return HostMachineType.Mini;
                        }
                        return HostMachineType.Desktop;
                }
            }
        }

        // Reached when the chassis list is null, empty, or holds only unrecognized codes.
        if (IsKnownMiniPcModel(model))
        {
            return HostMachineType.Mini;
        }

        return HostMachineType.Unknown;
    }

    private static bool IsKnownMiniPcModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return false;
        return model.Contains("NUC", StringComparison.OrdinalIgnoreCase)
            || model.Contains("Mini PC", StringComparison.OrdinalIgnoreCase)
            || model.Contains("MiniPC", StringComparison.OrdinalIgnoreCase)
            || model.Contains("Mac mini", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 将 ProductName / DisplayVersion / ReleaseId / Build 号混合成 UI 展示的
    /// 版本字符串，Build ≥ 22000 时一律识别为 Windows 11。
    /// </summary>
    public static string? FormatOsVersion(string? productName, string? displayVersion, string? releaseId = null, int buildNumber = 0)
    {
        var rawProduct = (productName ?? string.Empty).Trim();
        // DisplayVersion takes precedence over ReleaseId; if both are blank the version is empty.
        var version = !string.IsNullOrWhiteSpace(displayVersion)
            ? displayVersion.Trim()
            : (!string.IsNullOrWhiteSpace(releaseId) ? releaseId.Trim() : string.Empty);

        string family;
        if (rawProduct.Contains("Windows Server", StringComparison.OrdinalIgnoreCase))
        {
            var tokens = rawProduct.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Example: "Windows Server 2022 Datacenter" splits so that tokens[2] is "2022", which
            // parses, giving "Windows Server 2022"; "Windows Server Datacenter" gives plain
            // "Windows Server". This branch runs first, so a server with build 22000 or higher is
            // not reported as Windows 11.
            family = tokens.Length >= 3 && int.TryParse(tokens[2], out _) ? "Windows Server " + tokens[2] : "Windows Server";
        }
        else if (buildNumber >= 22000 || rawProduct.Contains("Windows 11", StringComparison.OrdinalIgnoreCase))
        {
            // The Windows 11 test comes before the Windows 10 test, so build 22621 with product
            // name "Windows 10 Pro" is reported as Windows 11.
            family = "Windows 11";
        }
        else if (rawProduct.Contains("Windows 10", StringComparison.OrdinalIgnoreCase) || buildNumber >= 10240)
        {
            // A build of 10240 or higher with no family text in the product name still yields
            // Windows 10.
            family = "Windows 10";
        }
        else if (!string.IsNullOrEmpty(rawProduct))
        {
            family = rawProduct;
        }
        else
        {
            // Null results only when the product name is empty and the build is below 10240.
            return null;
        }

        var baseOs = family;
        if (!string.IsNullOrEmpty(version))
        {
            // Example: "Windows 11" plus "23H2" gives "Windows 11 23H2"; the build number is shown
            // only when no version string exists.
            return baseOs + " " + version;
        }
        if (buildNumber > 0)
        {
            return $"{baseOs} (Build {buildNumber})";
        }
        return baseOs;
    }

    /// <summary>
    /// SMBIOS 原始表的解析结果：Type 0 BIOS Vendor、Type 1 System Manufacturer /
    /// Product Name 及 Type 3 Chassis Type 列表。
    /// </summary>
    public readonly record struct SmbiosParsedInfo(
        string? BiosVendor,
        string? SystemManufacturer,
        string? SystemProductName,
        IReadOnlyList<int>? ChassisTypes);

    /// <summary>
    /// 解析从 GetSystemFirmwareTable('RSMB', 0, ...) 拉到的 SMBIOS 原始缓冲区。
    /// 缓冲区过短或结构损坏时停止扫描并返回已解析出的部分。
    /// 顺序遍历结构头（type / length）及其后以双 0 结尾的字符串表，不依赖额外的 SMBIOS 解析库。
    /// </summary>
    public static SmbiosParsedInfo ParseRawSmbiosTable(ReadOnlySpan<byte> rawRsmb)
    {
        string? biosVendor = null;
        string? systemManufacturer = null;
        string? systemProductName = null;
        var chassisTypes = new List<int>();

        // Needs the 8-byte RSMB header plus at least one 4-byte structure header.
        if (rawRsmb.Length < 12)
        {
            return new SmbiosParsedInfo(null, null, null, chassisTypes);
        }

        // RSMB header (8 byte)：偏移 4 处为表数据长度，用来限定扫描范围。
        int declaredSize = BitConverter.ToInt32(rawRsmb.Slice(4, 4));
        int cursor = 8; // header 之后开始顺序扫描
        // The declared size is clamped to the real buffer, and a negative size counts as zero.
        // Example: a 100-byte buffer declaring 200 gives scanEnd 100.
        int scanEnd = Math.Min(rawRsmb.Length, cursor + Math.Max(0, declaredSize));
        bool endOfTable = false;

        while (cursor + 4 <= scanEnd)
        {
            byte type = rawRsmb[cursor];
            byte len = rawRsmb[cursor + 1];
            // SMBIOS 规范：表头长度必须 ≥ 4。
            if (len < 4 || cursor + len > scanEnd)
            {
                // A bad length stops the scan but keeps every field already found.
                break;
            }

            int strStart = cursor + len;
            // The string table starts right after the formatted area; strConsumed is used below to
            // move the cursor to the next structure.
            var strs = ReadSmbiosStrings(rawRsmb.Slice(strStart, scanEnd - strStart), out var strConsumed);

            switch (type)
            {
                case 0: // BIOS Information
                    // Only the first structure of each type supplies a value; later duplicates are
                    // ignored.
                    if (biosVendor is null)
                    {
                        // In type 0, offset 4 is the vendor's string index; in type 1, offsets 4
                        // and 5 are the manufacturer and product name indices.
                        biosVendor = GetSmbiosString(rawRsmb, cursor, len, strs, 4);
                    }
                    break;
                case 1: // System Information
                    if (systemManufacturer is null)
                    {
                        systemManufacturer = GetSmbiosString(rawRsmb, cursor, len, strs, 4);
                    }
                    if (systemProductName is null)
                    {
                        systemProductName = GetSmbiosString(rawRsmb, cursor, len, strs, 5);
                    }
                    break;
                case 3: // Chassis Information
                    if (len > 5)
                    {
                        // 字段 5 是 chassis type，规范含 bit 7 = lock 位，需要 &0x7F。
                        int chassis = rawRsmb[cursor + 5] & 0x7F;
                        // Chassis value 0 after masking carries no type and is dropped.
                        if (chassis > 0)
                        {
                            chassisTypes.Add(chassis);
                        }
                    }
                    break;
                case 127: // End of Table
                    endOfTable = true;
                    break;
            }

            if (endOfTable)
            {
                break;
            }

            // If the string table had no terminator, strConsumed reaches scanEnd and the loop
            // ends.
            cursor = strStart + strConsumed;
        }

        return new SmbiosParsedInfo(biosVendor, systemManufacturer, systemProductName, chassisTypes);
    }

    /// <summary>
    /// 读取以双 0 结尾的 UTF-8 字符串表；返回字符串与字符串表
    /// 总消费字节数（含终结 0）。
    /// </summary>
    private static List<string> ReadSmbiosStrings(ReadOnlySpan<byte> span, out int consumed)
    {
        var strs = new List<string>();
        int offset = 0;
        // A structure with no strings still ends in two zero bytes, and both are consumed.
        if (span.Length >= 2 && span[0] == 0 && span[1] == 0)
        {
            consumed = 2;
            return strs;
        }

        while (offset < span.Length)
        {
            // SMBIOS 规范：字符串表必须以两个 0 字节的空串结束；若首字节直接为 0 也视为结束。
            if (span[offset] == 0)
            {
                // A zero byte where a string should start is the table's second terminator.
                // Example: bytes "A\0B\0\0" read "A" and "B", then stop at offset 4, giving
                // consumed = 5.
                consumed = offset + 1;
                return strs;
            }

            int stringStart = offset;
            while (offset < span.Length && span[offset] != 0)
            {
                offset++;
            }
            strs.Add(Encoding.UTF8.GetString(span.Slice(stringStart, offset - stringStart)).Trim());

            // 每个字符串以 0 字节终结；记得跳过它
            if (offset < span.Length && span[offset] == 0)
            {
                offset++;
            }
        }

        // Running off the span without a terminator consumes the whole span.
        consumed = offset;
        return strs;
    }

    /// <summary>
    /// 计算壁纸缩略图尺寸：
    /// 1) 原始尺寸 ≤ maxPixelSize 时保持原始尺寸；
    /// 2) 否则按长边 → maxPixelSize 等比例缩放；
    /// 3) 结果向下取偶数，最小尺寸 clamp 到 2。
    /// </summary>
    public static System.ValueTuple<int, int> ScaledEvenWallpaperSize(int width, int height, int maxPixelSize = 520)
    {
        if (width <= 0 || height <= 0)
        {
            // 尺寸未知时返回 maxPixelSize 的正方形
            return (maxPixelSize, maxPixelSize);
        }

        // The scale is capped at 1, so images are never enlarged.
        double scale = Math.Min(1.0, (double)maxPixelSize / Math.Max(width, height));
        // Rounds, clears the low bit, and floors at 2. Example: 1920x1080 at 520 gives scale
        // ≈0.2708, so width 520 and height 292.5, which rounds to 292, giving (520, 292); a 3x1
        // image gives (2, 2).
        int even(double v) => Math.Max(2, ((int)Math.Round(v)) & ~1);
        int w = even(width * scale);
        int h = even(height * scale);
        return (w, h);
    }

    /// <summary>
    /// 解析 Windows per-user 桌面色 <c>HKCU\Control Panel\Colors\Background</c> 字符串
    /// （形如 <c>"30 30 30"</c> 或 <c>"30,30,30"</c>）。任意 parse 失败一律返回 false，
    /// 分量超出 0..255 时截断到该范围。
    /// </summary>
    public static bool TryParseWindowsColorString(string? raw, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var tokens = raw.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Only the first three tokens are used; any extras are ignored.
        if (tokens.Length < 3) return false;

        if (!int.TryParse(tokens[0], out var rr) || !int.TryParse(tokens[1], out var gg) || !int.TryParse(tokens[2], out var bb))
            return false;

        // Example: "300 -5 10" clamps to (255, 0, 10).
        r = (byte)Math.Clamp(rr, 0, 255);
        g = (byte)Math.Clamp(gg, 0, 255);
        b = (byte)Math.Clamp(bb, 0, 255);
        return true;
    }

    /// <summary>
    /// 给定 SMBIOS 结构起始位置和字段偏移（相对结构起始），取出该字段引用的
    /// 字符串表条目（1-based 索引）。字段偏移越界或索引无效时返回 null。
    /// </summary>
    internal static string? GetSmbiosString(ReadOnlySpan<byte> buf, int offset, byte len, List<string> strs, int fieldOffset)
    {
        // A field offset at or beyond the structure's formatted length is treated as absent.
        if (fieldOffset >= len)
        {
            return null;
        }

        // SMBIOS 规范：字段值是字符串表中 1-based 索引，0 表示字符串未提供。
        byte idx = buf[offset + fieldOffset];
        // Index 0 means no string was provided; an index beyond the strings read is also rejected.
        if (idx == 0 || idx > strs.Count)
        {
            return null;
        }

        // Converts the 1-based SMBIOS index to a 0-based list index.
        return strs[idx - 1];
    }
}
