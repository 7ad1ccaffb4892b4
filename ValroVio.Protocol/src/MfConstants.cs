namespace ValroVio.Protocol;

/// <summary>
/// Win32 HRESULT and flag constants used by the Media Foundation transform
/// hosting layer, kept in one place so the codes are not duplicated.
///
/// * <c>IMFTransform.GetInputStreamInfo</c> / <c>GetOutputStreamInfo</c> /
///   <c>ProcessInput</c> / <c>ProcessOutput</c>:
///   https://learn.microsoft.com/en-us/windows/win32/api/mftransform/nf-mftransform-imftransform-getinputstreaminfo
/// </summary>
public static class MfConstants
{
    /// <summary>S_OK — operation succeeded with no warnings.</summary>
    public const int S_OK = 0;

    /// <summary>E_INVALIDARG — invalid argument passed to an MF API.</summary>
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    /// <summary>REGDB_E_CLASSNOTREG — class not registered in the COM catalogue.</summary>
    public const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

    /// <summary>MF_E_INVALIDMEDIATYPE — input media type incompatible with the transform.</summary>
    public const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);

    /// <summary>MF_E_NOTACCEPTING — caller must drain pending output first.</summary>
    public const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    /// <summary>MF_E_NO_MORE_TYPES — enumerator ran out of advertised media types.</summary>
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);

    /// <summary>MF_E_ATTRIBUTENOTFOUND — attribute on the sample / media type is absent.</summary>
    public const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);

    /// <summary>MF_E_TRANSFORM_TYPE_NOT_SET — caller must SetInputType/SetOutputType before ProcessInput.</summary>
    public const int MF_E_TRANSFORM_TYPE_NOT_SET = unchecked((int)0xC00D6D60);

    /// <summary>MF_E_TRANSFORM_STREAM_CHANGE — MFT changed output type; re-read output type.</summary>
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    /// <summary>MF_E_TRANSFORM_NEED_MORE_INPUT — MFT cannot produce output until it has more input.</summary>
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);

    /// <summary>MFT_OUTPUT_STREAM_PROVIDES_SAMPLES — MFT allocates the output sample itself.</summary>
    public const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;

    /// <summary>MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES — MFT can allocate output but caller may supply one.</summary>
    public const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    /// <summary>MFVideoTransferMatrix_BT709 — HD colour matrix.</summary>
    public const uint MFVideoTransferMatrix_BT709 = 0x00000001;

    /// <summary>MFVideoTransferMatrix_BT601 — SD colour matrix.</summary>
    public const uint MFVideoTransferMatrix_BT601 = 0x00000002;

    /// <summary>MFNominalRange_0_255 — full-range luma (0..255).</summary>
    public const uint MFNominalRange_0_255 = 0x00000001;

    /// <summary>MFNominalRange_16_235 — studio range luma (16..235).</summary>
    public const uint MFNominalRange_16_235 = 0x00000002;

    /// <summary>
    /// True when the output stream flags say the MFT provides (or can provide) its own output sample.
    /// </summary>
    public static bool MftProvidesSamples(uint outputStreamFlags)
    {
        // Either flag counts, so a transform that merely can allocate is treated the same as one
        // that must.
        return (outputStreamFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
    }

    /// <summary>Format an HRESULT as <c>0xXXXXXXXX</c> for diagnostics.</summary>
    public static string FormatHResult(int hr)
    {
        // The unchecked cast keeps the bit pattern, so negative failure codes print as eight hex
        // digits instead of with a minus sign.
        return $"0x{unchecked((uint)hr):X8}";
    }
}
