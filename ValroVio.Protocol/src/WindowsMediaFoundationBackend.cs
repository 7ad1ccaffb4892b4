/*
 * Decodes annex-b access units through a Media Foundation decoder reached via
 * IMfDecodePumpBackend, and turns its NV12 output into BGRA frames. NegotiateNv12Output picks an
 * NV12 output type, reads back what the decoder accepted, computes an Nv12FrameLayout from it and
 * fetches the output stream info. PumpFrame feeds one unit and drains output through
 * DrainOutputLoop. The caller holds the layout and stream info between frames and passes them by
 * ref. When the decoder reports a stream change, DrainOutputLoop negotiates again and overwrites
 * both values.
 */
using System.Runtime.InteropServices;

namespace ValroVio.Protocol;

/// <summary>
/// Step names the backend call that failed, or "Ready" on success. Layout is null when negotiation
/// fails before a type is set, but it is filled in when only GetOutputStreamInfo failed.
/// </summary>
public sealed record MfNegotiationOutcome(
    bool Success,
    int HResult,
    string Step,
    Nv12FrameLayout? Layout,
    MfStreamInfoSnapshot StreamInfo,
    string? Detail = null);

/// <summary>
/// Decoded is true only when a BGRA frame came out. Layout is returned even on failure, so the
/// caller also sees a layout that changed during a stream change.
/// </summary>
public sealed record MfPumpFrameOutcome(
    bool Decoded,
    int HResult,
    string Step,
    bool StreamChanged,
    bool NeedMoreInput,
    Nv12FrameLayout? Layout,
    byte[]? BgraFrame);

/// <summary>Provider-independent NV12 negotiation/pump logic for Media Foundation decoder backends.</summary>
public static class MfDecodePumpEngine
{
    /// <summary>
    /// Subtype GUID that each offered output type is compared against.
    /// </summary>
    public static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00aa00389b71");

    public static MfNegotiationOutcome NegotiateNv12Output(
        IMfDecodePumpBackend backend,
        int fallbackDisplayWidth,
        int fallbackDisplayHeight,
        Action<string>? log = null)
    {
        // MF_E_NO_MORE_TYPES (-1072875847 / 0xC00D36B9): enumeration ended before an NV12 candidate was found.

        MfOutputTypeCandidate? nv12Candidate = null;
        // Kept as the reported HResult if all 64 indices are scanned with no error and no NV12
        // match.
        var availableResult = MfConstants.MF_E_NO_MORE_TYPES;
        // At most 64 indices are tried, and the first NV12 type found is used even if later ones
        // exist.
        for (uint index = 0; index < 64; index++)
        {
            var hr = backend.GetOutputAvailableType(index, out var candidate);
            if (hr == MfConstants.MF_E_NO_MORE_TYPES)
            {
                availableResult = hr;
                break;
            }

            // Any other failure, or a success with no candidate, stops the scan and reports that
            // hr. In the null-candidate case the failed outcome carries hr 0.
            if (hr != 0 || candidate is null)
            {
                availableResult = hr;
                if (log is not null)
                {
                    log($"[MF] GetOutputAvailableType(index={index}) failed hr={MfConstants.FormatHResult(hr)}");
                }

                break;
            }

            if (candidate.Subtype == MFVideoFormat_NV12)
            {
                nv12Candidate = candidate;
                break;
            }
        }

        if (nv12Candidate is null)
        {
            return new MfNegotiationOutcome(
                Success: false,
                HResult: availableResult,
                Step: "GetOutputAvailableType(NV12)",
                Layout: null,
                StreamInfo: default,
                Detail: "MFT did not offer an NV12 output media type");
        }

        var setResult = backend.SetOutputType(nv12Candidate);
        if (setResult != 0)
        {
            return new MfNegotiationOutcome(
                Success: false,
                HResult: setResult,
                Step: "SetOutputType(NV12)",
                Layout: null,
                StreamInfo: default,
                Detail: $"MFT SetOutputType rejected its own NV12 candidate (hr={MfConstants.FormatHResult(setResult)})");
        }

        // Use what the MFT actually accepted (Windows round-trips aperture/stride/range).
        var layoutCandidate = nv12Candidate;
        // The layout comes from the current type when it can be read. A non-zero hr is logged and
        // the candidate is used instead. An hr of 0 with a null type also falls back to the
        // candidate, but without a log line.
        var currentTypeResult = backend.GetOutputCurrentType(out var current);
        if (currentTypeResult == 0 && current is not null)
        {
            layoutCandidate = current;
        }
        else if (currentTypeResult != 0 && log is not null)
        {
            log($"[MF] GetOutputCurrentType returned hr={MfConstants.FormatHResult(currentTypeResult)}; " +
                "using accepted candidate attributes");
        }

        // Whichever type was chosen above supplies the sizes, stride, apertures and colour
        // attributes. The fallback display size is passed through for the layout computation.
        var layout = Nv12FrameLayout.Compute(
            layoutCandidate.CodedWidth,
            layoutCandidate.CodedHeight,
            layoutCandidate.DefaultStride,
            layoutCandidate.MinDisplayAperture,
            layoutCandidate.GeometricAperture,
            fallbackDisplayWidth,
            fallbackDisplayHeight,
            layoutCandidate.YuvMatrix,
            layoutCandidate.NominalRange);

        // DrainOutputLoop uses these stream flags to decide whether the decoder supplies samples
        // or the caller must size a buffer. If this call fails, the layout computed above is still
        // returned.
        var streamInfoResult = backend.GetOutputStreamInfo(out var streamInfo);
        if (streamInfoResult != 0)
        {
            return new MfNegotiationOutcome(
                Success: false,
                HResult: streamInfoResult,
                Step: "GetOutputStreamInfo",
                Layout: layout,
                StreamInfo: default,
                Detail: $"GetOutputStreamInfo failed (hr={MfConstants.FormatHResult(streamInfoResult)})");
        }

        if (log is not null)
        {
            log($"[MF] Negotiated NV12 output: {layout.FormatLogSummary()} " +
                $"streamFlags=0x{streamInfo.Flags:X8} providesSamples={MfConstants.MftProvidesSamples(streamInfo.Flags)} " +
                $"cbSize={streamInfo.CbSize}");
        }

        return new MfNegotiationOutcome(
            Success: true,
            HResult: 0,
            Step: "Ready",
            Layout: layout,
            StreamInfo: streamInfo);
    }

    /// <summary>
    /// Feed one annex-b access unit and drain decoded output as BGRA (<see cref="Nv12ToBgraConverter"/>).
    /// </summary>
    public static MfPumpFrameOutcome PumpFrame(
        IMfDecodePumpBackend backend,
        byte[] annexB,
        long sampleTimeHns,
        ref Nv12FrameLayout layout,
        ref MfStreamInfoSnapshot streamInfo,
        int fallbackDisplayWidth,
        int fallbackDisplayHeight,
        Action<string>? log = null)
    {
        // MF_E_NOTACCEPTING (-1072875851): drain output first, then retry once.

        var streamChanged = false;
        byte[]? latestBgra = null;

        var inputResult = backend.ProcessInput(annexB, sampleTimeHns);
        // When the decoder refuses input, draining first makes room. Any frame decoded here stays
        // in latestBgra. The drain's own result is ignored, and the input is retried exactly once.
        if (inputResult == MfConstants.MF_E_NOTACCEPTING)
        {
            if (log is not null)
            {
                log($"[MF] ProcessInput returned MF_E_NOTACCEPTING ({MfConstants.FormatHResult(inputResult)}); draining output");
            }

            DrainOutputLoop(
                backend, ref layout, ref streamInfo,
                fallbackDisplayWidth, fallbackDisplayHeight,
                ref streamChanged, ref latestBgra,
                out _, out _, log);

            inputResult = backend.ProcessInput(annexB, sampleTimeHns);
        }

        // On failure here, latestBgra may still hold a frame from the first drain, and that frame
        // is returned with Decoded false.
        if (inputResult != 0)
        {
            return new MfPumpFrameOutcome(false, inputResult, "ProcessInput", streamChanged, false, layout, latestBgra);
        }

        // latestBgra is only overwritten when a frame converts, so a frame from the first drain
        // survives if this drain produces none.
        var outputResult = DrainOutputLoop(
            backend, ref layout, ref streamInfo,
            fallbackDisplayWidth, fallbackDisplayHeight,
            ref streamChanged, ref latestBgra,
            out var step, out var needMoreInput, log);

        // A frame from either drain counts as success, and outputResult is then discarded.
        if (latestBgra is not null)
        {
            return new MfPumpFrameOutcome(true, 0, "OK", streamChanged, false, layout, latestBgra);
        }

        return new MfPumpFrameOutcome(
            false,
            outputResult,
            step,
            streamChanged,
            needMoreInput,
            layout,
            null);
    }

    /// <summary>
    /// Returns as soon as one frame has converted, so at most one frame is produced per call. The
    /// loop only repeats after stream changes, with six ProcessOutput attempts at most.
    /// </summary>
    private static int DrainOutputLoop(
        IMfDecodePumpBackend backend,
        ref Nv12FrameLayout layout,
        ref MfStreamInfoSnapshot streamInfo,
        int fallbackDisplayWidth,
        int fallbackDisplayHeight,
        ref bool streamChanged,
        ref byte[]? latestBgra,
        out string step,
        out bool needMoreInput,
        Action<string>? log)
    {

        step = "ProcessOutput";
        needMoreInput = false;

        for (var safety = 0; safety < 6; safety++)
        {
            // When the decoder does not provide samples, the buffer is the larger of CbSize and
            // the layout's minimum. So a CbSize of 0 still yields a buffer big enough for one NV12
            // frame.
            var providesSamples = MfConstants.MftProvidesSamples(streamInfo.Flags);
            var outputSampleByteCount = providesSamples
                ? 0u
                : (uint)Math.Max((long)streamInfo.CbSize, layout.MinimumContiguousBytes());

            var result = backend.ProcessOutput(providesSamples, outputSampleByteCount, out var output);
            if (result == MfConstants.MF_E_TRANSFORM_STREAM_CHANGE)
            {
                streamChanged = true;
                if (log is not null)
                {
                    log($"[MF] ProcessOutput returned MF_E_TRANSFORM_STREAM_CHANGE ({MfConstants.FormatHResult(result)}); " +
                        "renegotiating NV12 output type");
                }

                // This calls negotiation again with the same fallbacks. On success the ref layout
                // and stream info are replaced, and ProcessOutput is retried with them.
                var renegotiated = NegotiateNv12Output(backend, fallbackDisplayWidth, fallbackDisplayHeight, log);
                if (!renegotiated.Success || renegotiated.Layout is null)
                {
                    step = $"StreamChange/{renegotiated.Step}";
                    return renegotiated.HResult;
                }

                layout = renegotiated.Layout;
                streamInfo = renegotiated.StreamInfo;
                continue;
            }

            // needMoreInput is set so the caller can treat this as "no frame yet" rather than as a
            // failure.
            if (result == MfConstants.MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                needMoreInput = true;
                step = "NeedMoreInput";
                return result;
            }

            if (result != 0)
            {
                step = "ProcessOutput";
                return result;
            }

            // A success code with no frame is mapped to E_INVALIDARG.
            if (output is null)
            {
                step = "ProcessOutput(NullFrame)";
                return MfConstants.E_INVALIDARG;
            }

            // If the frame reports no pitch, the negotiated default stride is used.
            var sourcePitch = output.Pitch > 0 ? output.Pitch : layout.DefaultStride;
            // Four bytes per display pixel, e.g. 1920x1080 gives 8,294,400 bytes, sized from the
            // display size rather than the coded size.
            var bgra = new byte[layout.DisplayWidth * layout.DisplayHeight * 4];
            if (!Nv12ToBgraConverter.Convert(output.Nv12Bytes, sourcePitch, layout, bgra, out var convError))
            {
                if (log is not null)
                {
                    log($"[MF] NV12->BGRA conversion failed: {convError}");
                }

                step = "ConvertNv12ToBgra";
                return MfConstants.E_INVALIDARG;
            }

            latestBgra = bgra;
            step = "OK";
            return 0;
        }

        // Reached only after six stream changes in a row with no frame, no error and no request
        // for input.
        step = "StreamChangeLoopExceeded";
        return MfConstants.MF_E_TRANSFORM_STREAM_CHANGE;
    }
}
