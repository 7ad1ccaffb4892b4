/*
 * Holds the result of configuring a decoder and a first-frame diagnosis for the UI. Codec names
 * are folded to one of three tokens: "hevc", "av1", or "h264" for anything else. ShouldForceFail
 * uses the same folding to match a force-fail setting against a codec.
 */
namespace ValroVio.Protocol;

/// <summary>
/// DXVA/MFT 解码器配置结果（供日志与单测；控制端判定是否自动回退 H.264）。
/// </summary>
public sealed record DecoderConfigureResult(
    bool Success,
    string Codec,
    Guid Clsid,
    string Step,
    int HResult,
    string? ErrorMessage = null,
    bool UsedDxgi = false,
    bool SimulatedFailure = false)
{
    public string NormalizedCodec => NormalizeCodecName(Codec);

    public string FormatLogSummary()
    {
        var err = string.IsNullOrWhiteSpace(ErrorMessage) ? string.Empty : $" err=\"{ErrorMessage}\"";
        // HResult is cast to uint so a negative HRESULT prints as eight unsigned hex digits
        // instead of a signed number; the doubled braces print literal braces around the Guid.
        return $"ok={Success} codec={NormalizedCodec} clsid={{{Clsid}}} step={Step} hr=0x{(uint)HResult:X8} dxgi={UsedDxgi} simFail={SimulatedFailure}{err}";
    }

    public static string NormalizeCodecName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "h264";
        // Any name not listed falls through to "h264", so "vp9" or a misspelling reads as H.264;
        // "h265" and "hevc" both become "hevc".
        return raw.Trim().ToLowerInvariant() switch
        {
            "h265" or "hevc" => "hevc",
            "av1" => "av1",
            _ => "h264",
        };
    }

    /// <summary>
    /// 解析 SS_FORCE_DECODER_FAIL：1/true 全失败；逗号分隔 codec。
    /// </summary>
    public static bool ShouldForceFail(string? forceMode, string codec)
    {
        if (string.IsNullOrWhiteSpace(forceMode))
            return false;
        var mode = forceMode.Trim().ToLowerInvariant();
        if (mode is "0" or "false" or "off" or "none")
            return false;
        if (mode is "1" or "true" or "all" or "any" or "*")
            return true;
        var want = NormalizeCodecName(codec);
        // Each token is folded with NormalizeCodecName too, so "h265" in the list matches the
        // codec "hevc", and any unknown token such as "vp9" folds to "h264" and matches H.264.
        foreach (var part in mode.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (NormalizeCodecName(part) == want)
                return true;
        }
        return false;
    }
}

/// <summary>
/// 首帧诊断（UI 侧消费）。
/// </summary>
public sealed record FirstFrameDiagnosis(
    FirstFrameDiagnosisKind Kind,
    string Title,
    string Detail,
    IReadOnlyList<string> Suggestions,
    bool CanDisableHdrAndRetry = false,
    bool CanRequestKeyframe = false,
    bool CanExportLog = false,
    string? FailedCodec = null);
