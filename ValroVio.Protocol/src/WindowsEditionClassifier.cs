namespace ValroVio.Protocol;

/// <summary>Windows 主机 OS 展示信息（可单测，不依赖注册表实现放在服务端）。</summary>
public sealed record WindowsEditionInfo(
    string OsVersionDisplay,
    string ProductName,
    string DisplayVersion,
    string EditionId,
    int BuildNumber,
    bool IsNOrKnEdition)
{
    public string SummaryLine =>
        $"{OsVersionDisplay} (Build {BuildNumber}, Edition={EditionId}, Product=\"{ProductName}\", N/KN={IsNOrKnEdition})";
}

/// <summary>基于 EditionID / ProductName / DisplayVersion / ReleaseId 的分类（Win10/Win11 通用）。</summary>
public static class WindowsEditionClassifier
{
    public static bool IsNOrKnEdition(string? editionId, string? productName)
    {
        if (!string.IsNullOrWhiteSpace(editionId))
        {
            var e = editionId.Trim();
            if (e.EndsWith("KN", StringComparison.OrdinalIgnoreCase) ||
                e.EndsWith("N", StringComparison.OrdinalIgnoreCase))
            {
                // "Education", "Workstation" and "Evaluation" end in "n", so they would match the
                // N test above; excluding them stops ProEducation and similar from being flagged.
                if (!e.EndsWith("Education", StringComparison.OrdinalIgnoreCase) &&
                    !e.EndsWith("Workstation", StringComparison.OrdinalIgnoreCase) &&
                    !e.EndsWith("Evaluation", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        // The product name needs a standalone N or KN token followed by a space, the end, or "(",
        // as in "Windows 10 Pro N". Words that merely end in n do not match.
        if (!string.IsNullOrWhiteSpace(productName) &&
            System.Text.RegularExpressions.Regex.IsMatch(
                productName.Trim(),
                @"(^|\s)(KN|N)(\s|$|\()",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return true;

        return false;
    }

    public static WindowsEditionInfo Classify(
        string? productName,
        string? displayVersion,
        string? releaseId,
        string? editionId,
        int buildNumber)
    {
        var product = string.IsNullOrWhiteSpace(productName) ? "Windows" : productName.Trim();
        // DisplayVersion wins over ReleaseId. If both are blank the version is empty.
        var version =
            string.IsNullOrWhiteSpace(displayVersion)
                ? (string.IsNullOrWhiteSpace(releaseId) ? string.Empty : releaseId.Trim())
                : displayVersion.Trim();
        var edition = string.IsNullOrWhiteSpace(editionId) ? "Unknown" : editionId.Trim();
        // If FormatOsVersion returns null, the display falls back to the trimmed product name.
        var normalized = WindowsHostInfoParser.FormatOsVersion(product, version, releaseId, buildNumber)
            ?? product;
        // A missing EditionID is passed on as-is rather than as "Unknown", so it skips the suffix
        // test and the product name alone decides.
        var isNOrKn = IsNOrKnEdition(editionId, product);

        return new WindowsEditionInfo(normalized, product, version, edition, buildNumber, isNOrKn);
    }
}
