/*
 * Decodes compressed H.264, HEVC or AV1 frames into BGRA pixel arrays by driving a Media
 * Foundation decoder transform directly through hand-declared COM interfaces. ConfigureDetailed
 * must run first: it starts Media Foundation, activates the decoder for the codec, sets the coded
 * input type, negotiates an NV12 output type and sends the start-of-stream messages. Each
 * DecodeToBgra call then rewrites length-prefixed NAL units into start-code form (AV1 passes
 * through), wraps them in a sample, feeds ProcessInput and drains at most one frame, which
 * ExtractAndConvertSampleLocked converts from NV12 into one of two alternating BGRA arrays. The
 * MFT, negotiated layout, reusable output sample, keyframe gate and error counters are shared
 * state guarded by one lock, and a mid-stream format change renegotiates the output type and
 * layout before draining resumes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>
/// Media Foundation decoder MFT (H.264 / HEVC / AV1) that converts decoded NV12 frames to BGRA.
/// Public entry point for decoding ValroVio video frames into BGRA bitmaps.
/// </summary>
public sealed partial class MediaFoundationVideoDecoder : IDisposable
{
    // MF constants
    private const uint MF_VERSION = 0x00020070;
    /// <summary>
    /// Passed as the flags argument to the single MFStartup call in ConfigureDetailed.
    /// </summary>
    private const uint MFSTARTUP_LITE = 0x00000001;
    /// <summary>
    /// Written to the input type's MF_MT_INTERLACE_MODE so the decoder is told the coded stream is
    /// progressive.
    /// </summary>
    private const uint MFVideoInterlaceMode_Progressive = 2;

    // MFT_MESSAGE_TYPE values sent when the stream starts.
    private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    /// <summary>
    /// Sent right after BEGIN_STREAMING; a failure is logged and configuration still reports
    /// success.
    /// </summary>
    private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    // CLSIDs for Microsoft Media Foundation DECODER MFTs:
    //   CMSH264DecoderMFT  — H.264 decoder
    //   CMSH265DecoderMFT  — HEVC decoder
    //   MSAV1DecoderMFT    — AV1 decoder
    private static readonly Guid CLSID_CMSH264DecoderMFT = new("62CE7E72-4C71-4d20-B15D-452831A87D9D");
    /// <summary>
    /// Activation class used when the normalized codec name is "hevc".
    /// </summary>
    private static readonly Guid CLSID_CMSH265DecoderMFT = new("420A51A3-D605-430C-B4FC-45274FA6C562");
    /// <summary>
    /// Activation class used when the normalized codec name is "av1".
    /// </summary>
    private static readonly Guid CLSID_MSAV1DecoderMFT = new("0074F735-5865-4323-9E03-65F6C0544A2A");
    /// <summary>
    /// Written as the input type's major type for every codec.
    /// </summary>
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71"); // 'vids'
    /// <summary>
    /// Input subtype paired with the H.264 decoder, which is also the fallback for any normalized
    /// codec name other than "hevc" or "av1".
    /// </summary>
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_HEVC = new("43564548-0000-0010-8000-00aa00389b71"); // 'HEVC'
    private static readonly Guid MFVideoFormat_AV1 = new("31305641-0000-0010-8000-00aa00389b71"); // 'AV01'
    /// <summary>NV12 subtype (shared with MfDecodePumpEngine so there's one source of truth).</summary>
    private static readonly Guid MFVideoFormat_NV12 = MfDecodePumpEngine.MFVideoFormat_NV12;

    // MF attribute GUIDs (Media Foundation)
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    /// <summary>
    /// Key for the input subtype and for checking each enumerated output candidate against NV12.
    /// </summary>
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    /// <summary>
    /// Key for a packed 64-bit width/height: written to the input type from the requested size and
    /// read back from the negotiated output type as the coded size.
    /// </summary>
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    /// <summary>
    /// Key under which the progressive interlace mode is stored on the input type.
    /// </summary>
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    /// <summary>
    /// Read as an unsigned 32-bit value and reinterpreted as signed, so a value with the top bit
    /// set arrives as a negative stride hint.
    /// </summary>
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    /// <summary>
    /// Read as a blob of at least 16 bytes; when present it is passed to Nv12FrameLayout.Compute as
    /// the preferred visible region.
    /// </summary>
    private static readonly Guid MF_MT_MINIMUM_DISPLAY_APERTURE = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    /// <summary>
    /// Read the same way as the minimum display aperture and passed alongside it as a second
    /// aperture candidate.
    /// </summary>
    private static readonly Guid MF_MT_GEOMETRIC_APERTURE = new("66758743-7e5f-400d-980a-aa8596c85696");
    /// <summary>
    /// Optional; when the output type does not carry it, null is passed on to the layout instead of
    /// a value.
    /// </summary>
    private static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    /// <summary>
    /// Optional like the YUV matrix; its presence or absence is forwarded to
    /// Nv12FrameLayout.Compute unchanged.
    /// </summary>
    private static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    // Low-latency hints: avoid DPB / reorder buffering where the MFT honors them.
    private static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>
    /// Receives info and warning lines for negotiation results, non-fatal HRESULTs and throttled
    /// decode errors.
    /// </summary>
    private readonly ClientRollingLog _log;

    /// <summary>
    /// Decoder instance; null means not configured, and every failed ConfigureDetailed path returns
    /// with it null so DecodeToBgra reports DecoderNotConfigured.
    /// </summary>
    private IMFTransform? _mft;
    /// <summary>
    /// Output sample supplied to the MFT when it does not allocate its own; created lazily by
    /// EnsureReusableOutputLocked and dropped on every renegotiation.
    /// </summary>
    private MediaFoundationVideoDecoder.IMFSample? _reusableOutSample;
    /// <summary>
    /// Memory buffer attached to the reusable sample; its current length is reset to zero before
    /// each ProcessOutput.
    /// </summary>
    private MediaFoundationVideoDecoder.IMFMediaBuffer? _reusableOutBuf;
    /// <summary>
    /// Raw COM pointer to the reusable sample placed into MFT_OUTPUT_DATA_BUFFER; it holds its own
    /// reference, released in ReleaseReusableOutputLocked.
    /// </summary>
    private nint _reusableOutSamplePtr;
    /// <summary>
    /// Capacity the reusable buffer was created with; zero forces EnsureReusableOutputLocked to
    /// rebuild.
    /// </summary>
    private uint _reusableOutBufSize;
    /// <summary>
    /// Stream info captured at the last successful negotiation; its flags decide whether the MFT
    /// provides output samples and its cbSize sets a minimum output capacity.
    /// </summary>
    private MFT_OUTPUT_STREAM_INFO _outputStreamInfo;
    /// <summary>
    /// Set once MFStartup succeeds and cleared only by Dispose, so reconfiguring the same instance
    /// does not start Media Foundation again.
    /// </summary>
    private bool _mfStarted;
    /// <summary>
    /// Requested coded width after clamping to at least 2; used for the input type and as the
    /// fallback display width.
    /// </summary>
    private int _requestedWidth;
    /// <summary>
    /// Requested coded height after clamping to at least 2, with the same roles as the width.
    /// </summary>
    private int _requestedHeight;
    /// <summary>
    /// Placeholder layout used until ConfigureDetailed replaces it; negotiation later overwrites it
    /// with values read from the output type.
    /// </summary>
    private Nv12FrameLayout _layout = new(1920, 1080, 1920, 0, 0, 1920, 1080, false, false);
    /// <summary>
    /// Size of each NAL length prefix: 4 reads a 32-bit big-endian length, any other value reads a
    /// 16-bit one.
    /// </summary>
    private int _nalHeaderLen = 4;
    /// <summary>
    /// Normalized codec name; "av1" skips the start-code rewrite in DecodeToBgra.
    /// </summary>
    private string _codec = "h264"; // "h264" | "hevc" | "av1"
    /// <summary>
    /// Parameter sets concatenated with 4-byte start codes, prepended to every keyframe's converted
    /// payload.
    /// </summary>
    private byte[] _parameterSetsAnnexB = Array.Empty<byte>();
    /// <summary>
    /// Two BGRA arrays used alternately, so the array returned by one decode is written again two
    /// extraction attempts later.
    /// </summary>
    private readonly byte[][] _bgraBuffers = new byte[2][];
    private int _bgraIndex;
    /// <summary>
    /// Keyframe gate: while true, non-keyframe input is skipped without touching the MFT.
    /// </summary>
    private bool _awaitingKeyframe = true;
    /// <summary>
    /// Serializes configuration, decoding, keyframe requests and disposal, since all of them touch
    /// the MFT and the shared buffers.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set by the first successful conversion; also suppresses the need-more-input log once frames
    /// have appeared.
    /// </summary>
    private bool _loggedFirstDecodedFrame;
    /// <summary>
    /// Limits the need-more-input info line to a single log entry per configuration.
    /// </summary>
    private bool _loggedNeedMoreInput;
    /// <summary>
    /// Running count of recorded decode errors, reset by ConfigureDetailed and used to throttle
    /// warning output.
    /// </summary>
    private int _decodeErrorLogCount;
    /// <summary>
    /// Name of the last decode outcome, such as "OK", "NeedMoreInput", "AwaitingKeyframe" or a
    /// failing step.
    /// </summary>
    public string LastDecodeStep { get; private set; } = string.Empty;

    /// <summary>
    /// Called lazily from ConfigureDetailed only while _mfStarted is false.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(uint version, uint dwFlags);

    /// <summary>
    /// Called only from Dispose, and only when a prior MFStartup succeeded.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static extern int MFShutdown();

    /// <summary>
    /// Creates the empty media type that ConfigureDetailed fills with major type, subtype,
    /// interlace mode and frame size.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaType(out IMFMediaType ppMFType);

    /// <summary>
    /// Used both for the per-frame input sample and for the reusable output sample.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSample(out IMFSample ppIMFSample);

    /// <summary>
    /// Allocates system-memory buffers: one sized to each input payload, and one output buffer
    /// sized by EnsureReusableOutputLocked.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBuffer(uint cbMaxLength, out IMFMediaBuffer ppBuffer);

    public MediaFoundationVideoDecoder(ClientRollingLog? log = null)
    {
        // A null log falls back to the shared default instance.
        _log = log ?? ClientRollingLog.Default;
    }

    /// <summary>
    /// Display width from the current layout, which can change after a stream-change renegotiation.
    /// </summary>
    public int Width => _layout.DisplayWidth;
    public int Height => _layout.DisplayHeight;
    /// <summary>
    /// Full negotiated layout, including stride and crop, as last computed from the output media
    /// type.
    /// </summary>
    public Nv12FrameLayout CurrentLayout => _layout;

    /// <summary>Codec used for the last successful Configure(...) call ("h264" / "hevc" / "av1").</summary>
    public string ActiveCodec => _codec;

    /// <summary>Last <see cref="ConfigureDetailed"/> result.</summary>
    public DecoderConfigureResult LastConfigureResult { get; private set; }

    /// <summary>HRESULT from the most recent failed <see cref="DecodeToBgra"/> call (for tests).</summary>
    public int LastDecodeHResult { get; private set; }

    /// <summary>Test-only override for the VALROVIO_FORCE_MF_FAIL environment variable read by <see cref="ConfigureDetailed"/>.</summary>
    public static string? ForceFailModeOverride { get; set; }

    /// <summary>
    /// Configure the decoder MFT with frame dimensions, codec and parameter sets.
    /// Returns false if the Microsoft Media Foundation DECODER MFT for the requested codec
    /// can't be instantiated (e.g. HEVC/AV1 decoders not installed on a given Windows build),
    /// in which case the caller can fall back to another decoder.
    /// </summary>
    public bool Configure(int width, int height, int nalHeaderLen, List<byte[]> parameterSets, string codec = "h264")
        => ConfigureDetailed(width, height, nalHeaderLen, parameterSets, codec).Success;

    /// <summary>
    /// Configure the decoder and return a classified result for diagnostics.
    /// Sets <see cref="MF_MT_SUBTYPE"/> on the input type before <c>SetInputType</c>.
    /// </summary>
    public DecoderConfigureResult ConfigureDetailed(int width, int height, int nalHeaderLen, List<byte[]> parameterSets, string codec = "h264")
    {
        // Held for the whole configuration so no decode can run against a half-built MFT.
        lock (_lock)
        {
            // The previous MFT and reusable output are released before anything else, so any
            // failure below leaves the decoder unconfigured.
            DisposeMft();

            // Width is clamped to a minimum of 2, e.g. 0 or 1 becomes 2.
            _requestedWidth = Math.Max(2, width);
            // Height is clamped the same way, e.g. a negative height becomes 2.
            _requestedHeight = Math.Max(2, height);
            // Provisional layout with stride equal to width and no crop offsets, replaced once
            // NV12 negotiation reads the decoder's actual attributes.
            _layout = new Nv12FrameLayout(
                _requestedWidth,
                _requestedHeight,
                _requestedWidth,
                0,
                0,
                _requestedWidth,
                _requestedHeight,
                false,
                false);
            // A zero or negative prefix length falls back to 4.
            _nalHeaderLen = nalHeaderLen > 0 ? nalHeaderLen : 4;
            _codec = DecoderConfigureResult.NormalizeCodecName(codec);
            // Sizes both BGRA arrays for the provisional display size, e.g. 1920 x 1080 gives
            // 8,294,400 bytes each.
            EnsureBgraBuffersLocked(_layout.DisplayWidth, _layout.DisplayHeight);
            // A fresh configuration refuses delta frames until the first keyframe arrives.
            _awaitingKeyframe = true;
            // Log-once flags and the error counter restart so each configuration logs its own
            // first frame and first errors.
            _loggedFirstDecodedFrame = false;
            _loggedNeedMoreInput = false;
            _decodeErrorLogCount = 0;
            LastDecodeHResult = 0;
            LastDecodeStep = string.Empty;

            // Combine parameter sets into one Annex B blob for decoder init.
            using (var ms = new MemoryStream())
            {
                // Each parameter set gets a 4-byte start code, e.g. sets of 20 and 4 bytes give a
                // 32-byte blob; an empty list gives an empty blob and keyframes get no prefix.
                foreach (var ps in parameterSets)
                {
                    ms.Write(new byte[] { 0, 0, 0, 1 });
                    ms.Write(ps);
                }
                _parameterSetsAnnexB = ms.ToArray();
            }

            // Chooses the activation class and input subtype together, so the two always match the
            // normalized codec.
            var (clsid, subtype) = _codec switch
            {
                "hevc" => (CLSID_CMSH265DecoderMFT, MFVideoFormat_HEVC),
                "av1" => (CLSID_MSAV1DecoderMFT, MFVideoFormat_AV1),
                _ => (CLSID_CMSH264DecoderMFT, MFVideoFormat_H264),
            };

            // A non-null static override replaces the environment variable.
            var forceFail = ForceFailModeOverride
                ?? Environment.GetEnvironmentVariable("VALROVIO_FORCE_MF_FAIL");
            // The simulated failure returns before MFStartup with the class-not-registered
            // HRESULT, so callers see it like a missing decoder.
            if (DecoderConfigureResult.ShouldForceFail(forceFail, _codec))
            {
                var fail = new DecoderConfigureResult(
                    Success: false,
                    Codec: _codec,
                    Clsid: clsid,
                    Step: "SimulatedForceFail",
                    HResult: MfConstants.REGDB_E_CLASSNOTREG,
                    ErrorMessage: $"Simulated MF failure (VALROVIO_FORCE_MF_FAIL={forceFail})",
                    UsedDxgi: false,
                    SimulatedFailure: true);
                LastConfigureResult = fail;
                return fail;
            }

            IMFMediaType? inputType = null;
            IMFAttributes? mftAttrs = null;
            try
            {
                // Media Foundation is started at most once per instance; later configurations
                // reuse it.
                if (!_mfStarted)
                {
                    var hrStart = MFStartup(MF_VERSION, MFSTARTUP_LITE);
                    if (hrStart != 0)
                    {
                        var fail = new DecoderConfigureResult(
                            Success: false,
                            Codec: _codec,
                            Clsid: clsid,
                            Step: "MFStartup",
                            HResult: hrStart,
                            ErrorMessage: "MFStartup failed",
                            UsedDxgi: false,
                            SimulatedFailure: false);
                        LastConfigureResult = fail;
                        return fail;
                    }
                    _mfStarted = true;
                }

                // A null type is reported as class not registered; activation errors that throw
                // are handled by the catch below with the exception's HResult.
                var mftType = Type.GetTypeFromCLSID(clsid);
                if (mftType == null)
                {
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: "GetTypeFromCLSID",
                        HResult: MfConstants.REGDB_E_CLASSNOTREG,
                        ErrorMessage: "COM CLSID not registered",
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // The as-cast yields null when the created object does not expose IMFTransform,
                // which is reported the same way as a null activation.
                _mft = Activator.CreateInstance(mftType) as IMFTransform;
                if (_mft == null)
                {
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: "CreateInstance",
                        HResult: MfConstants.REGDB_E_CLASSNOTREG,
                        ErrorMessage: "MFT COM activation returned null",
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // Optional low-latency hint: prefer prompt output over larger DPB buildup.
                // The low-latency flag is only a hint. Failure to read or set it is logged and
                // configuration continues.
                var hrAttrs = _mft.GetAttributes(out mftAttrs);
                // Only a successful call with a non-null store reaches the low-latency write;
                // everything else is logged at info level.
                if (hrAttrs == MfConstants.S_OK && mftAttrs != null)
                {
                    var lowLatencyKey = MF_LOW_LATENCY;
                    // Value 1 switches the low-latency attribute on.
                    var hrLowLat = mftAttrs.SetUINT32(ref lowLatencyKey, 1);
                    if (hrLowLat != 0)
                        _log.Info($"[MF] SetUINT32(MF_LOW_LATENCY) returned hr={MfConstants.FormatHResult(hrLowLat)} (non-fatal)");
                }
                else
                {
                    _log.Info($"[MF] GetAttributes returned hr={MfConstants.FormatHResult(hrAttrs)} (non-fatal)");
                }

                // --- Input (coded) media type: MAJOR + SUBTYPE + size + interlace -------

                var hrCreateType = MFCreateMediaType(out inputType);
                // Both a failing HRESULT and a null type abort; the MFT is released so the decoder
                // stays unconfigured.
                if (hrCreateType != 0 || inputType == null)
                {
                    DisposeMft();
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: "MFCreateMediaType(In)",
                        HResult: hrCreateType,
                        ErrorMessage: "MFCreateMediaType failed",
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // The keys and values are copied into locals because the SetGUID and Set*
                // signatures take ref parameters and readonly fields cannot be passed by ref.
                var majGuid = MF_MT_MAJOR_TYPE;
                var major = MFMediaType_Video;
                var subGuid = MF_MT_SUBTYPE;
                var subVal = subtype;
                var fsGuid = MF_MT_FRAME_SIZE;
                var ilGuid = MF_MT_INTERLACE_MODE;
                // Each setter runs only if the previous one returned 0, so hrIn ends up holding
                // the first failing HRESULT.
                var hrIn = inputType.SetGUID(ref majGuid, ref major);
                if (hrIn == 0) hrIn = inputType.SetGUID(ref subGuid, ref subVal);
                if (hrIn == 0) hrIn = inputType.SetUINT32(ref ilGuid, MFVideoInterlaceMode_Progressive);
                // The clamped requested size is packed into the single 64-bit frame-size
                // attribute.
                if (hrIn == 0) hrIn = inputType.SetUINT64(ref fsGuid, MfVideoArea.PackFrameSize(_requestedWidth, _requestedHeight));
                // Any attribute failure aborts before SetInputType, releasing the MFT.
                if (hrIn != 0)
                {
                    DisposeMft();
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: "SetInputTypeAttributes",
                        HResult: hrIn,
                        ErrorMessage: "Setting input media type attributes failed",
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // The input type must be accepted before output types are enumerated, so this
                // precedes NV12 negotiation.
                var hrInType = _mft.SetInputType(0, inputType, 0);
                if (hrInType != 0)
                {
                    DisposeMft();
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: "SetInputType",
                        HResult: hrInType,
                        ErrorMessage: "MFT SetInputType rejected codec/size",
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // --- Output media type: select NV12 (prefer over HDR/10-bit variants) ----

                var negotiate = NegotiateNv12OutputTypeLocked("Configure");
                // Negotiation failure reports the negotiation's own step and HRESULT rather than a
                // generic configure step.
                if (!negotiate.Success)
                {
                    DisposeMft();
                    var fail = new DecoderConfigureResult(
                        Success: false,
                        Codec: _codec,
                        Clsid: clsid,
                        Step: negotiate.Step,
                        HResult: negotiate.HResult,
                        ErrorMessage: negotiate.Detail,
                        UsedDxgi: false,
                        SimulatedFailure: false);
                    LastConfigureResult = fail;
                    return fail;
                }

                // Streaming messages are sent only after both input and output types are set;
                // their failures do not fail configuration.
                var hrBegin = _mft.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0);
                if (hrBegin != 0)
                    _log.Warn($"[MF] ProcessMessage(NOTIFY_BEGIN_STREAMING) returned hr={MfConstants.FormatHResult(hrBegin)}");

                var hrStartStream = _mft.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0);
                if (hrStartStream != 0)
                    _log.Warn($"[MF] ProcessMessage(NOTIFY_START_OF_STREAM) returned hr={MfConstants.FormatHResult(hrStartStream)}");

                // Success result; its message carries the negotiated layout summary for
                // diagnostics.
                var ok = new DecoderConfigureResult(
                    Success: true,
                    Codec: _codec,
                    Clsid: clsid,
                    Step: "Ready",
                    HResult: 0,
                    ErrorMessage: $"softwareMFT {_layout.FormatLogSummary()}",
                    UsedDxgi: false,
                    SimulatedFailure: false);
                LastConfigureResult = ok;
                return ok;
            }
            catch (Exception ex)
            {
                // Any exception releases the MFT and is reported under the exception type name
                // with its HResult.
                DisposeMft();
                var fail = new DecoderConfigureResult(
                    Success: false,
                    Codec: _codec,
                    Clsid: clsid,
                    Step: ex.GetType().Name,
                    HResult: ex.HResult,
                    ErrorMessage: ex.Message,
                    UsedDxgi: false,
                    SimulatedFailure: false);
                LastConfigureResult = fail;
                return fail;
            }
            finally
            {
                // Only the local media type and attribute store are released here; on success _mft
                // is kept for decoding.
                ReleaseCom(ref inputType);
                ReleaseCom(ref mftAttrs);
            }
        }
    }

    /// <summary>
    /// Used by ConfigureDetailed and by DrainOutputLocked on a stream change; on success it
    /// replaces _layout, resizes the BGRA arrays, stores new stream info and drops the reusable
    /// output sample so it is rebuilt for the new size.
    /// </summary>
    private MfNegotiationOutcome NegotiateNv12OutputTypeLocked(string reason)
    {
        if (_mft == null)
        {
            // Without an MFT there is nothing to negotiate, so the outcome fails with an
            // invalid-argument HRESULT.
            return new MfNegotiationOutcome(Success: false, HResult: MfConstants.E_INVALIDARG,
                Step: "Negotiate(NullMft)", Layout: null, default, Detail: "MFT is null");
        }

        IMFMediaType? nv12 = null;
        IMFMediaType? current = null;
        // Starts as no-more-types, so a scan that never matches still reports a meaningful
        // HRESULT.
        int lastEnumHr = MfConstants.MF_E_NO_MORE_TYPES;

        try
        {
            // Enumerate concrete output types; MFT is free to order Main vs Main10. Prefer NV12.
            for (uint i = 0; i < 64; i++)
            {
                // Scans at most 64 output types by index in the MFT's own order.
                var hrEnum = _mft.GetOutputAvailableType(0, i, out var candidate);
                // The normal end of enumeration stops the scan without a warning.
                if (hrEnum == MfConstants.MF_E_NO_MORE_TYPES)
                {
                    lastEnumHr = hrEnum;
                    break;
                }
                // Any other failure, or a null type with success, stops the scan and is logged
                // with the failing index.
                if (hrEnum != 0 || candidate == null)
                {
                    lastEnumHr = hrEnum;
                    _log.Warn($"[MF] {reason}: GetOutputAvailableType(index={i}) failed hr={MfConstants.FormatHResult(hrEnum)}");
                    break;
                }

                var subKey = MF_MT_SUBTYPE;
                var hrSub = candidate.GetGUID(ref subKey, out var subPick);
                // Only an exact NV12 subtype wins; e.g. P010 at index 0 and NV12 at index 1
                // selects index 1.
                if (hrSub == 0 && subPick == MFVideoFormat_NV12)
                {
                    // The candidate's reference moves to nv12 and is released by the finally
                    // block, not inside the loop.
                    nv12 = candidate;
                    break;
                }

                // Not NV12 — release and continue scanning (e.g. P010 / ARGB offered).
                ReleaseCom(ref candidate);
            }

            // No NV12 offer fails the negotiation with the last enumeration HRESULT.
            if (nv12 == null)
            {
                _log.Warn($"[MF] {reason}: no NV12 output media type offered (lastHr={MfConstants.FormatHResult(lastEnumHr)})");
                return new MfNegotiationOutcome(Success: false, HResult: lastEnumHr,
                    Step: "GetOutputAvailableType(NV12)", Layout: null, default, Detail: "MFT did not offer NV12 output type");
            }

            // Apply NV12 as the output type so the MFT actually uses it for subsequent ProcessOutput.
            var hrSetOut = _mft.SetOutputType(0, nv12, 0);
            // A rejected output type fails negotiation, leaving layout and stream info from
            // before.
            if (hrSetOut != 0)
            {
                _log.Warn($"[MF] {reason}: SetOutputType(NV12) failed hr={MfConstants.FormatHResult(hrSetOut)}");
                return new MfNegotiationOutcome(Success: false, HResult: hrSetOut,
                    Step: "SetOutputType(NV12)", Layout: null, default, Detail: $"SetOutputType(NV12) failed hr={MfConstants.FormatHResult(hrSetOut)}");
            }

            // Attributes come from the MFT's current type when it can be read, otherwise from the
            // accepted candidate.
            var attrSource = nv12;
            var hrCur = _mft.GetOutputCurrentType(0, out current);
            if (hrCur == 0 && current != null)
                attrSource = current;
            else if (hrCur != 0)
            {
                _log.Info($"[MF] {reason}: GetOutputCurrentType returned hr={MfConstants.FormatHResult(hrCur)}; " +
                          $"reading accepted candidate attributes");
            }

            // The requested size serves as fallback whenever the type lacks a usable frame size or
            // aperture.
            _layout = ReadNv12LayoutFromMediaType(attrSource, _requestedWidth, _requestedHeight);
            // BGRA arrays are reallocated only when the display size actually changed.
            EnsureBgraBuffersLocked(_layout.DisplayWidth, _layout.DisplayHeight);

            // The layout is already updated when this fails, so the failure outcome still carries
            // it.
            var hrStream = _mft.GetOutputStreamInfo(0, out var streamInfo);
            if (hrStream != 0)
            {
                _log.Warn($"[MF] {reason}: GetOutputStreamInfo failed hr={MfConstants.FormatHResult(hrStream)}");
                return new MfNegotiationOutcome(Success: false, HResult: hrStream,
                    Step: "GetOutputStreamInfo", Layout: _layout, default, Detail: $"GetOutputStreamInfo failed hr={MfConstants.FormatHResult(hrStream)}");
            }
            // Stored before releasing the old output so the next drain reads the new flags and
            // cbSize.
            _outputStreamInfo = streamInfo;

            // The old reusable sample may be too small or shaped for the previous format, so it is
            // dropped and rebuilt on the next drain.
            ReleaseReusableOutputLocked();

            var snapshot = new MfStreamInfoSnapshot(_outputStreamInfo.dwFlags, _outputStreamInfo.cbSize);
            _log.Info($"[MF] {reason}: negotiated NV12 {_layout.FormatLogSummary()} " +
                      $"streamFlags=0x{_outputStreamInfo.dwFlags:X8} providesSamples={MfConstants.MftProvidesSamples(_outputStreamInfo.dwFlags)} " +
                      $"cbSize={_outputStreamInfo.cbSize}");

            return new MfNegotiationOutcome(Success: true, HResult: 0, Step: "Ready",
                Layout: _layout, StreamInfo: snapshot, Detail: null);
        }
        finally
        {
            // Releases both the current type and the chosen candidate; the MFT keeps whatever it
            // accepted through SetOutputType.
            ReleaseCom(ref current);
            ReleaseCom(ref nv12);
        }
    }

    /// <summary>
    /// Prefer stride/aperture/range from the negotiated NV12 type; MF_MT_FRAME_SIZE for coded dimensions.
    /// </summary>
    private static Nv12FrameLayout ReadNv12LayoutFromMediaType(IMFAttributes attrs, int fallbackDisplayWidth, int fallbackDisplayHeight)
    {
        // Coded size starts at the requested size and is replaced only by a valid frame size from
        // the media type.
        var codedW = fallbackDisplayWidth;
        var codedH = fallbackDisplayHeight;

        var szK = MF_MT_FRAME_SIZE;
        // An unreadable or zero packed value keeps the fallback; unpacked dimensions below 2 are
        // also rejected.
        if (attrs.GetUINT64(ref szK, out var packedSize) == 0 && packedSize != 0)
        {
            var (w, h) = MfVideoArea.UnpackFrameSize(packedSize);
            if (w >= 2 && h >= 2)
            {
                codedW = w;
                codedH = h;
            }
        }

        int? strideHint = null;
        var sk = MF_MT_DEFAULT_STRIDE;
        // A missing or zero stride leaves the hint null.
        if (attrs.GetUINT32(ref sk, out var strideU) == 0 && strideU != 0)
            strideHint = unchecked((int)strideU);

        // Each aperture is optional; a missing, short or unparsable blob yields null.
        var mdaTry = TryReadVideoArea(attrs, MF_MT_MINIMUM_DISPLAY_APERTURE);
        var gaTry = TryReadVideoArea(attrs, MF_MT_GEOMETRIC_APERTURE);

        uint? yuvMat = null;
        var ymk = MF_MT_YUV_MATRIX;
        // The matrix is recorded whenever the read succeeds, including a value of zero.
        if (attrs.GetUINT32(ref ymk, out var ymV) == 0)
            yuvMat = ymV;

        uint? nomRange = null;
        var nrk = MF_MT_VIDEO_NOMINAL_RANGE;
        if (attrs.GetUINT32(ref nrk, out var nrV) == 0)
            nomRange = nrV;

        // All gathered hints, including the nulls for missing ones, are combined into the final
        // layout by Nv12FrameLayout.Compute.
        return Nv12FrameLayout.Compute(
            codedWidth: codedW,
            codedHeight: codedH,
            defaultStride: strideHint,
            minDisplayAperture: mdaTry,
            geometricAperture: gaTry,
            fallbackDisplayWidth: fallbackDisplayWidth,
            fallbackDisplayHeight: fallbackDisplayHeight,
            yuvMatrix: yuvMat,
            nominalRange: nomRange);
    }

    /// <summary>
    /// Reads an aperture blob in two calls, size then contents; anything under 16 bytes at either
    /// step gives null.
    /// </summary>
    private static MfVideoArea? TryReadVideoArea(IMFAttributes attrs, Guid key)
    {
        var k = key;
        if (attrs.GetBlobSize(ref k, out var sz) != 0 || sz < 16)
            return null;

        // The array is sized to the reported blob size so GetBlob can fill it in one call.
        var buf = new byte[sz];
        if (attrs.GetBlob(ref k, buf, sz, out var got) != 0 || got < 16)
            return null;

        // Parses only the bytes GetBlob reported as written.
        return MfVideoArea.TryParseBlob(buf.AsSpan(0, unchecked((int)got)), out var a) ? a : null;
    }

    /// <summary>
    /// Re-arms the keyframe gate so the next non-keyframe inputs are skipped until a keyframe
    /// arrives.
    /// </summary>
    public void RequireKeyframe()
    {
        lock (_lock)
        {
            _awaitingKeyframe = true;
        }
    }

    /// <summary>
    /// Decode one frame. <paramref name="avccPayload"/> for h264/hevc must be AVCC (4/2-byte NAL lengths).
    /// For AV1 the payload is passed to the MFT unchanged.
    /// On success returns a BGRA buffer of size Width * Height * 4; otherwise null.
    /// </summary>
    public byte[]? DecodeToBgra(byte[] avccPayload, ulong timestampMicros, bool isKeyframe)
    {
        // Held for the whole decode so configuration or disposal cannot release the MFT mid-call.
        lock (_lock)
        {
            // Decoding before a successful configuration returns null with an invalid-argument
            // HRESULT.
            if (_mft == null)
            {
                LastDecodeStep = "DecoderNotConfigured";
                LastDecodeHResult = MfConstants.E_INVALIDARG;
                return null;
            }

            // Skipped delta frames report HResult 0 and do not count as decode errors.
            if (_awaitingKeyframe && !isKeyframe)
            {
                // Start decoding only after we have a keyframe and parameter sets.
                LastDecodeStep = "AwaitingKeyframe";
                LastDecodeHResult = 0;
                return null;
            }
            // Any keyframe clears the gate before decoding; only an exception below sets it again.
            if (isKeyframe)
                _awaitingKeyframe = false;

            // For H.264/HEVC we convert AVCC -> AnnexB because Media Foundation's H.264 MFT
            // expects start-code framed sequence/picture parameter sets plus slice data.
            // AV1 payloads are passed through unchanged.
            var annexB = _codec == "av1" ? avccPayload : ConvertAvccToAnnexB(avccPayload, isKeyframe);
            // Empty output happens when no complete NAL unit was found and no parameter sets were
            // prepended, or when an AV1 payload is empty.
            if (annexB.Length == 0)
            {
                RecordDecodeErrorLocked("EmptyAnnexB", MfConstants.E_INVALIDARG,
                    $"avccLen={avccPayload.Length} key={isKeyframe}");
                return null;
            }

            IMFSample? inSample = null;
            IMFMediaBuffer? inBuf = null;
            try
            {
                // A new input sample and buffer are made for every frame and released in the
                // finally block.
                var hrInSample = MFCreateSample(out inSample);
                if (hrInSample != 0 || inSample == null)
                {
                    RecordDecodeErrorLocked("MFCreateSample(In)", hrInSample);
                    return null;
                }

                // The input buffer is sized exactly to the converted payload.
                var hrInBuf = MFCreateMemoryBuffer((uint)annexB.Length, out inBuf);
                if (hrInBuf != 0 || inBuf == null)
                {
                    RecordDecodeErrorLocked("MFCreateMemoryBuffer(In)", hrInBuf);
                    return null;
                }

                // Only the data pointer is used; the reported maximum and current lengths are
                // discarded.
                var hrInLock = inBuf.Lock(out nint ptr, out _, out _);
                if (hrInLock != 0 || ptr == nint.Zero)
                {
                    RecordDecodeErrorLocked("InputBuffer.Lock", hrInLock);
                    return null;
                }
                try
                {
                    // The copy is wrapped so the buffer is unlocked even if the copy throws.
                    Marshal.Copy(annexB, 0, ptr, annexB.Length);
                }
                finally
                {
                    var hrInUnlock = inBuf.Unlock();
                    if (hrInUnlock != 0)
                        RecordDecodeErrorLocked("InputBuffer.Unlock", hrInUnlock);
                }

                // The current length tells the MFT how many bytes of the buffer hold data; without
                // it the sample would appear empty.
                var hrSetLen = inBuf.SetCurrentLength((uint)annexB.Length);
                if (hrSetLen != 0)
                {
                    RecordDecodeErrorLocked("InputBuffer.SetCurrentLength", hrSetLen);
                    return null;
                }

                // The buffer is attached to the sample; both are still released locally in the
                // finally block.
                var hrAddBuf = inSample.AddBuffer(inBuf);
                if (hrAddBuf != 0)
                {
                    RecordDecodeErrorLocked("InputSample.AddBuffer", hrAddBuf);
                    return null;
                }

                // Microseconds become 100-nanosecond units by multiplying by 10, e.g. 33,333
                // becomes 333,330.
                var hrTime = inSample.SetSampleTime((long)timestampMicros * 10L);
                if (hrTime != 0)
                    _log.Warn($"[MF] InputSample.SetSampleTime failed hr={MfConstants.FormatHResult(hrTime)}");

                var hrIn = _mft.ProcessInput(0, inSample, 0);
                // When the MFT is full, pending output is drained and input is retried exactly
                // once; a second refusal is recorded as a ProcessInput error.
                if (hrIn == MfConstants.MF_E_NOTACCEPTING)
                {
                    // Process pending output first, then retry instead of failing hard.
                    _log.Info($"[MF] ProcessInput returned MF_E_NOTACCEPTING ({MfConstants.FormatHResult(hrIn)}); draining output queue before retry");
                    DrainOutputLocked();
                    hrIn = _mft.ProcessInput(0, inSample, 0);
                }

                if (hrIn != 0)
                {
                    RecordDecodeErrorLocked("ProcessInput", hrIn,
                        $"annexBLen={annexB.Length} key={isKeyframe}");
                    return null;
                }

                // At most one frame is returned per input; need-more-input yields null without an
                // error.
                return DrainOutputLocked();
            }
            catch (Exception ex)
            {
                // An exception re-arms the keyframe gate so decoding restarts cleanly from the
                // next keyframe.
                RecordDecodeErrorLocked(ex.GetType().Name, ex.HResult, ex.Message);
                _awaitingKeyframe = true;
                return null;
            }
            finally
            {
                // Local references to the input buffer and sample are dropped whether decoding
                // succeeded or not.
                ReleaseCom(ref inBuf);
                ReleaseCom(ref inSample);
            }
        }
    }

    /// <summary>
    /// Calls ProcessOutput up to 6 times, returning the first converted frame; only a stream change
    /// continues the loop, and need-more-input or any error returns at once.
    /// </summary>
    private byte[]? DrainOutputLocked()
    {
        if (_mft == null)
            return null;

        byte[]? lastFrame = null;
        // Bounds the number of consecutive stream changes handled within one drain.
        for (int guard = 0; guard < 6; guard++)
        {
            // Recomputed per iteration because a renegotiation replaces the stream info.
            var providesSamples = MfConstants.MftProvidesSamples(_outputStreamInfo.dwFlags);

            IMFSample? outSample = null;
            // Zeroed so no stale sample or event pointer is passed when the MFT allocates its own
            // output.
            var outBuf = new MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = 0,
                pSample = IntPtr.Zero,
                dwStatus = 0,
                pEvents = IntPtr.Zero,
            };

            try
            {
                if (!providesSamples)
                {
                    // Capacity is the larger of the MFT's cbSize and the layout's minimum, e.g.
                    // 3,110,400 versus 3,133,440 gives 3,133,440.
                    var wantBytes = _layout.MinimumContiguousBytes();
                    var cap = (uint)Math.Max((ulong)_outputStreamInfo.cbSize, (ulong)wantBytes);

                    // Reuses the existing output sample when large enough, otherwise builds a new
                    // one.
                    var outputReady = EnsureReusableOutputLocked(cap, out var failHr, out var failStep);
                    if (!outputReady)
                    {
                        RecordDecodeErrorLocked(failStep, failHr, $"neededBytes={cap}");
                        return lastFrame;
                    }

                    // Reset buffer length so MFT does not see stale "frame already produced" state.
                    var hrReset = _reusableOutBuf!.SetCurrentLength(0);
                    // Failure to reset the buffer length stops the drain and records the step.
                    if (hrReset != 0)
                    {
                        RecordDecodeErrorLocked("OutputBuffer.SetCurrentLength(0)", hrReset);
                        return lastFrame;
                    }
                    // The reusable sample pointer is lent to the MFT; ownership stays with the
                    // decoder, so the finally block does not release it in this mode.
                    outBuf.pSample = _reusableOutSamplePtr;
                }

                // One output buffer is requested for stream 0.
                var hrOut = _mft.ProcessOutput(0, 1, ref outBuf, out var status);

                // Event collections returned by the MFT are released immediately; the finally
                // block repeats the check for paths that throw.
                if (outBuf.pEvents != IntPtr.Zero)
                {
                    Marshal.Release(outBuf.pEvents);
                    outBuf.pEvents = IntPtr.Zero;
                }

                // A format change, such as a new resolution, renegotiates NV12 and retries
                // ProcessOutput with the new layout.
                if (hrOut == MfConstants.MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    _log.Info($"[MF] ProcessOutput returned MF_E_TRANSFORM_STREAM_CHANGE ({MfConstants.FormatHResult(hrOut)}, status=0x{status:X8}); " +
                              $"renegotiating NV12 output type");
                    var reneg = NegotiateNv12OutputTypeLocked("StreamChange");
                    if (!reneg.Success)
                    {
                        RecordDecodeErrorLocked($"StreamChange/{reneg.Step}", reneg.HResult, reneg.Detail);
                        return lastFrame;
                    }
                    // Retry drain with the new output type.
                    continue;
                }

                // Need-more-input is the normal state when the decoder has buffered input but has
                // no picture ready.
                if (hrOut == MfConstants.MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    LastDecodeHResult = hrOut;
                    LastDecodeStep = "NeedMoreInput";
                    // Logged once per configuration, and only before the first decoded frame.
                    if (!_loggedNeedMoreInput && !_loggedFirstDecodedFrame)
                    {
                        _loggedNeedMoreInput = true;
                        _log.Info($"[MF] ProcessOutput returned MF_E_TRANSFORM_NEED_MORE_INPUT ({MfConstants.FormatHResult(hrOut)}) — waiting for additional bitstream data");
                    }
                    return lastFrame;
                }

                // Any other failing HRESULT is recorded with stream flags and layout for
                // diagnosis.
                if (hrOut != 0)
                {
                    RecordDecodeErrorLocked("ProcessOutput", hrOut,
                        $"status=0x{status:X8} providesSamples={providesSamples} streamFlags=0x{_outputStreamInfo.dwFlags:X8} " +
                        $"cbSize={_outputStreamInfo.cbSize} layout={_layout.FormatLogSummary()}");
                    return lastFrame;
                }

                // In caller-allocated mode the frame lands in the reusable sample; otherwise it
                // must come back through pSample.
                IMFSample? producedSample = providesSamples ? null : _reusableOutSample;
                if (providesSamples && outBuf.pSample != IntPtr.Zero)
                {
                    // Wraps the MFT's sample pointer in a runtime wrapper; the finally block
                    // releases both the wrapper and the raw pointer reference.
                    outSample = (MediaFoundationVideoDecoder.IMFSample?)Marshal.GetObjectForIUnknown(outBuf.pSample);
                    producedSample = outSample;
                }

                // Success with no sample is recorded as an error instead of being treated as a
                // frame.
                if (producedSample == null)
                {
                    RecordDecodeErrorLocked("ProcessOutput(NullSample)",
                        MfConstants.E_INVALIDARG, $"providesSamples={providesSamples}");
                    return lastFrame;
                }

                // Conversion errors are recorded inside the extraction method, so a null here
                // needs no further recording.
                var frame = ExtractAndConvertSampleLocked(producedSample);
                if (frame != null)
                {
                    lastFrame = frame;
                    LastDecodeHResult = 0;
                    LastDecodeStep = "OK";
                    return lastFrame;
                }
                return lastFrame;
            }
            finally
            {
                // Covers exceptions thrown after ProcessOutput returned events but before the
                // earlier release ran.
                if (outBuf.pEvents != IntPtr.Zero)
                {
                    Marshal.Release(outBuf.pEvents);
                    outBuf.pEvents = IntPtr.Zero;
                }
                // Only MFT-allocated samples are owned by this loop and released here.
                if (providesSamples)
                {
                    ReleaseCom(ref outSample);
                    if (outBuf.pSample != IntPtr.Zero)
                        Marshal.Release(outBuf.pSample);
                }
            }
        }

        // Reached only after six consecutive stream-change iterations without output.
        RecordDecodeErrorLocked("StreamChangeLoopExceeded", MfConstants.MF_E_TRANSFORM_STREAM_CHANGE);
        return lastFrame;
    }

    /// <summary>
    /// Converts one decoded NV12 sample into a BGRA array, first through IMF2DBuffer with the
    /// buffer's own pitch, then through a contiguous copy using the layout's stride.
    /// </summary>
    private unsafe byte[]? ExtractAndConvertSampleLocked(IMFSample sample)
    {
        IMFMediaBuffer? buf = null;
        IMFMediaBuffer? contigTmp = null;
        try
        {
            // Reuse output BGRA bounce buffers across frames so GC does not churn at 60 fps.
            var dest = AcquireNextBgraBufferLocked();

            // Fast path: IMF2DBuffer gives a direct pitch + base pointer into the frame.
            if (sample.GetBufferCount(out var bufCount) == 0 && bufCount == 1
                && sample.GetBufferByIndex(0, out buf) == 0
                && buf is IMF2DBuffer buf2D)
            {
                // Lock2D reports the actual row pitch, which can be wider than the frame.
                var hr2 = buf2D.Lock2D(out var dataPtr, out var pitch);
                // A failed lock, null pointer or non-positive pitch skips the fast path.
                if (hr2 == 0 && dataPtr != nint.Zero && pitch > 0)
                {
                    try
                    {
                        // Length -1 is passed since Lock2D reports only the pitch; conversion
                        // writes into the array acquired for this frame.
                        if (Nv12ToBgraConverter.Convert((byte*)dataPtr, bufferLength: -1, pitch: pitch, _layout, dest, out var err))
                        {
                            if (!_loggedFirstDecodedFrame)
                            {
                                _loggedFirstDecodedFrame = true;
                                _log.Info($"[MF] First decoded NV12 frame via IMF2DBuffer::Lock2D pitch={pitch} {_layout.FormatLogSummary()}");
                            }
                            // The returned array is one of the two shared BGRA buffers, not a
                            // fresh copy.
                            return dest;
                        }
                        RecordDecodeErrorLocked("ConvertNv12ToBgra(Lock2D)", MfConstants.E_INVALIDARG, err);
                        return null;
                    }
                    finally
                    {
                        // Unlock runs after both successful and failed conversion.
                        var hrUnlock = buf2D.Unlock2D();
                        if (hrUnlock != 0)
                            RecordDecodeErrorLocked("IMF2DBuffer.Unlock2D", hrUnlock);
                    }
                }
                // Only a failing Lock2D HRESULT is logged; the other skip reasons fall through
                // silently.
                if (hr2 != 0)
                {
                    _log.Info($"[MF] IMF2DBuffer::Lock2D returned hr={MfConstants.FormatHResult(hr2)} pitch={pitch}; falling back to ConvertToContiguousBuffer");
                }
            }

            // Fallback: contiguous NV12 with the pitch taken from the negotiated layout.
            var hrMake = sample.ConvertToContiguousBuffer(out contigTmp);
            // Without a contiguous buffer no frame can be produced, so the step is recorded.
            if (hrMake != 0 || contigTmp == null)
            {
                RecordDecodeErrorLocked("ConvertToContiguousBuffer", hrMake);
                return null;
            }

            // curLen bounds how many bytes the converter may read.
            var hrL = contigTmp.Lock(out nint nptr, out _, out var curLen);
            if (hrL != 0 || nptr == nint.Zero)
            {
                RecordDecodeErrorLocked("OutputBuffer.Lock", hrL);
                return null;
            }

            try
            {
                // Pitch is the layout's stride when positive, otherwise the coded width, e.g. no
                // stride and width 1920 gives 1920.
                var pitch = _layout.DefaultStride > 0 ? _layout.DefaultStride : _layout.CodedWidth;
                // The converter checks against the locked current length; a failure message is
                // recorded together with curLen.
                if (Nv12ToBgraConverter.Convert((byte*)nptr, bufferLength: (int)curLen, pitch: pitch, _layout, dest, out var cErr))
                {
                    if (!_loggedFirstDecodedFrame)
                    {
                        _loggedFirstDecodedFrame = true;
                        _log.Info($"[MF] First decoded NV12 frame via ContiguousBuffer::Lock pitch={pitch} curLen={curLen} {_layout.FormatLogSummary()}");
                    }
                    return dest;
                }
                RecordDecodeErrorLocked("ConvertNv12ToBgra(Contiguous)", MfConstants.E_INVALIDARG, $"{cErr} (curLen={curLen})");
                return null;
            }
            finally
            {
                // Unlock failure is recorded but does not change the returned frame.
                var hrU = contigTmp.Unlock();
                if (hrU != 0)
                    RecordDecodeErrorLocked("OutputBuffer.Unlock", hrU);
            }
        }
        finally
        {
            // Releases the contiguous buffer and the buffer fetched by index, whichever were
            // obtained.
            ReleaseCom(ref contigTmp);
            ReleaseCom(ref buf);
        }
    }

    /// <summary>
    /// Keeps the existing output sample when every piece is present and its capacity covers the
    /// need, e.g. 3,133,440 held for 3,110,400 wanted; otherwise rebuilds from scratch.
    /// </summary>
    private bool EnsureReusableOutputLocked(uint neededBytes, out int hr, out string step)
    {
        hr = 0;
        step = "OK";

        if (_reusableOutSample != null && _reusableOutBuf != null &&
            _reusableOutSamplePtr != nint.Zero &&
            _reusableOutBufSize >= neededBytes)
            return true;

        // Partial or undersized state is released before rebuilding.
        ReleaseReusableOutputLocked();

        // Output parameters write straight into the fields, so a failure path releases whatever
        // was already created.
        hr = MFCreateSample(out _reusableOutSample);
        if (hr != 0 || _reusableOutSample == null)
        {
            step = "MFCreateSample(Out)";
            ReleaseReusableOutputLocked();
            return false;
        }

        hr = MFCreateMemoryBuffer(neededBytes, out _reusableOutBuf);
        if (hr != 0 || _reusableOutBuf == null)
        {
            step = "MFCreateMemoryBuffer(Out)";
            ReleaseReusableOutputLocked();
            return false;
        }

        // The buffer must be attached before the sample is handed to the MFT.
        hr = _reusableOutSample.AddBuffer(_reusableOutBuf);
        if (hr != 0)
        {
            step = "OutputSample.AddBuffer";
            ReleaseReusableOutputLocked();
            return false;
        }

        // Obtains the raw interface pointer placed into MFT_OUTPUT_DATA_BUFFER; this adds a
        // reference released by ReleaseReusableOutputLocked.
        _reusableOutSamplePtr = Marshal.GetComInterfaceForObject(_reusableOutSample, typeof(IMFSample));
        // Records the capacity so the next call can reuse the sample when the need does not grow.
        _reusableOutBufSize = neededBytes;
        return true;
    }

    /// <summary>
    /// Allocates width x height x 4 bytes per array, e.g. 1280 x 720 gives 3,686,400; both arrays
    /// are replaced only when the needed size differs.
    /// </summary>
    private void EnsureBgraBuffersLocked(int displayWidth, int displayHeight)
    {
        var needed = displayWidth * displayHeight * 4;
        if (_bgraBuffers[0] == null || _bgraBuffers[0].Length != needed)
        {
            _bgraBuffers[0] = new byte[needed];
            _bgraBuffers[1] = new byte[needed];
            // Resetting the index means the next acquire returns buffer 1.
            _bgraIndex = 0;
        }
    }

    /// <summary>
    /// Checks size against the current layout, then flips the index so consecutive frames alternate
    /// between the two arrays.
    /// </summary>
    private byte[] AcquireNextBgraBufferLocked()
    {
        EnsureBgraBuffersLocked(_layout.DisplayWidth, _layout.DisplayHeight);
        _bgraIndex ^= 1;
        return _bgraBuffers[_bgraIndex];
    }

    /// <summary>
    /// Every error updates the last step and HRESULT; warnings are written for errors 1 to 15 and
    /// then for every 100th, such as 100 and 200.
    /// </summary>
    private void RecordDecodeErrorLocked(string step, int hr, string? detail = null)
    {
        LastDecodeStep = step;
        LastDecodeHResult = hr;
        _decodeErrorLogCount++;
        if (_decodeErrorLogCount <= 15 || _decodeErrorLogCount % 100 == 0)
        {
            var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail;
            _log.Warn($"[MF] Decode error #{_decodeErrorLogCount}: step={step} hr={MfConstants.FormatHResult(hr)}{suffix}");
        }
    }

    /// <summary>
    /// Rewrites each length-prefixed NAL unit as a 4-byte start code followed by the unit, e.g. 00
    /// 00 00 05 plus 5 bytes becomes 00 00 00 01 plus the same 5 bytes.
    /// </summary>
    private byte[] ConvertAvccToAnnexB(byte[] avcc, bool prependParameterSets)
    {
        // Initial capacity covers the payload, the parameter sets and a little room for the larger
        // start codes.
        using var ms = new MemoryStream(avcc.Length + _parameterSetsAnnexB.Length + 32);
        if (prependParameterSets && _parameterSetsAnnexB.Length > 0)
            ms.Write(_parameterSetsAnnexB);

        int pos = 0;
        // Trailing bytes shorter than one length prefix are ignored.
        while (pos + _nalHeaderLen <= avcc.Length)
        {
            // A prefix length of 4 reads 32 bits; every other value reads 16 bits.
            int nalSize = _nalHeaderLen switch
            {
                4 => (int)BinaryPrimitives.ReadUInt32BigEndian(avcc.AsSpan(pos, 4)),
                _ => BinaryPrimitives.ReadUInt16BigEndian(avcc.AsSpan(pos, 2))
            };
            pos += _nalHeaderLen;
            // A zero size, a 32-bit length that turns negative as int, or a unit running past the
            // payload stops parsing and keeps what was already written.
            if (nalSize <= 0 || pos + nalSize > avcc.Length)
                break;

            ms.Write(new byte[] { 0, 0, 0, 1 });
            ms.Write(avcc, pos, nalSize);
            pos += nalSize;
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Releases the raw sample pointer first, then the wrappers, and zeroes the size so the next
    /// request rebuilds.
    /// </summary>
    private void ReleaseReusableOutputLocked()
    {
        if (_reusableOutSamplePtr != nint.Zero)
        {
            Marshal.Release(_reusableOutSamplePtr);
            _reusableOutSamplePtr = nint.Zero;
        }

        ReleaseCom(ref _reusableOutBuf);
        ReleaseCom(ref _reusableOutSample);
        _reusableOutBufSize = 0;
    }

    /// <summary>
    /// Releases only runtime COM wrappers, swallows release exceptions and always clears the
    /// reference so later calls see null.
    /// </summary>
    private static void ReleaseCom<T>(ref T? obj) where T : class
    {
        if (obj != null)
        {
            try
            {
                if (Marshal.IsComObject(obj))
                    Marshal.ReleaseComObject(obj);
            }
            catch { }
            obj = null;
        }
    }

    /// <summary>
    /// Drops the output sample before the MFT that filled it; Media Foundation itself stays
    /// started.
    /// </summary>
    private void DisposeMft()
    {
        ReleaseReusableOutputLocked();
        ReleaseCom(ref _mft);
    }

    /// <summary>
    /// Shuts Media Foundation down only if this instance started it; afterwards a new
    /// ConfigureDetailed would start it again.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            DisposeMft();
            if (_mfStarted)
            {
                MFShutdown();
                _mfStarted = false;
            }
        }
    }

    /// <summary>
    /// Reached only by casting a sample's buffer; a buffer without this interface sends extraction
    /// to the contiguous path.
    /// </summary>
    [ComImport]
    [Guid("7DC9D5F9-9ED9-44ec-9BBF-0600BB589FBB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMF2DBuffer
    {
        [PreserveSig] int Lock2D(out nint pbScanline0, out int plPitch);
        [PreserveSig] int Unlock2D();
        [PreserveSig] int GetScanline0AndPitch(out nint pbScanline0, out int plPitch);
        [PreserveSig] int IsContiguousFormat([MarshalAs(UnmanagedType.Bool)] out bool pfIsContiguous);
        [PreserveSig] int GetContiguousLength(out uint pcbLength);
        [PreserveSig] int ContiguousCopyTo(nint pbDestBuffer, uint cbDestBuffer);
        [PreserveSig] int ContiguousCopyFrom(nint pbSrcBuffer, uint cbSrcBuffer);
    }

    /// <summary>
    /// Methods declared as parameterless void are placeholders that hold their slots in native
    /// order; only the slots with real signatures are called.
    /// </summary>
    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        /// <summary>
        /// Placeholder slot; calling it would not match the native signature.
        /// </summary>
        void GetItem();
        void GetItemType();
        void CompareItem();
        void Compare();
        [PreserveSig] int GetUINT32(ref Guid guidKey, out uint punValue);
        [PreserveSig] int GetUINT64(ref Guid guidKey, out ulong punValue);
        void GetDouble();
        [PreserveSig] int GetGUID(ref Guid guidKey, out Guid pguidValue);
        void GetStringLength();
        void GetString();
        void GetAllocatedString();
        [PreserveSig] int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);
        [PreserveSig] int GetBlob(ref Guid guidKey, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, uint cbBufSize, out uint pcbBlobSize);
        void GetAllocatedBlob();
        void GetUnknown();
        void SetItem();
        void DeleteItem();
        void DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid guidKey, uint unValue);
        [PreserveSig] int SetUINT64(ref Guid guidKey, ulong unValue);
        void SetDouble();
        [PreserveSig] int SetGUID(ref Guid guidKey, ref Guid guidValue);
    }

    /// <summary>
    /// IMFMediaType inherits IMFAttributes: the attribute slots are declared again with new so
    /// they sit at the same vtable offsets, and a media type can be passed where IMFAttributes is
    /// expected.
    /// </summary>
    [ComImport]
    [Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType : IMFAttributes
    {
        /// <summary>
        /// Slots redeclared in the same order as IMFAttributes so the vtable offsets line up.
        /// </summary>
        new void GetItem();
        new void GetItemType();
        new void CompareItem();
        new void Compare();
        [PreserveSig] new int GetUINT32(ref Guid guidKey, out uint punValue);
        [PreserveSig] new int GetUINT64(ref Guid guidKey, out ulong punValue);
        new void GetDouble();
        [PreserveSig] new int GetGUID(ref Guid guidKey, out Guid pguidValue);
        new void GetStringLength();
        new void GetString();
        new void GetAllocatedString();
        [PreserveSig] new int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);
        [PreserveSig] new int GetBlob(ref Guid guidKey, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, uint cbBufSize, out uint pcbBlobSize);
        new void GetAllocatedBlob();
        new void GetUnknown();
        new void SetItem();
        new void DeleteItem();
        new void DeleteAllItems();
        [PreserveSig] new int SetUINT32(ref Guid guidKey, uint unValue);
        [PreserveSig] new int SetUINT64(ref Guid guidKey, ulong unValue);
        new void SetDouble();
        [PreserveSig] new int SetGUID(ref Guid guidKey, ref Guid guidValue);
    }

    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, which lets callers record each failing
    /// step.
    /// </summary>
    [ComImport]
    [Guid("045FA593-8799-42b8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out nint ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out uint pcbCurrentLength);
        [PreserveSig] int SetCurrentLength(uint cbCurrentLength);
        [PreserveSig] int GetMaxLength(out uint pcbMaxLength);
    }

    [ComImport]
    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        // IMFAttributes slots (not called through this interface).
        void _AttrGetItem();
        /// <summary>
        /// Placeholders keep the sample-specific methods below at their native offsets.
        /// </summary>
        void _AttrGetItemType();
        void _AttrCompareItem();
        void _AttrCompare();
        void _AttrGetUINT32();
        void _AttrGetUINT64();
        void _AttrGetDouble();
        void _AttrGetGUID();
        void _AttrGetStringLength();
        void _AttrGetString();
        void _AttrGetAllocatedString();
        void _AttrGetBlobSize();
        void _AttrGetBlob();
        void _AttrGetAllocatedBlob();
        void _AttrGetUnknown();
        void _AttrSetItem();
        void _AttrDeleteItem();
        void _AttrDeleteAllItems();
        void _AttrSetUINT32();
        void _AttrSetUINT64();
        void _AttrSetDouble();
        void _AttrSetGUID();
        void _AttrSetString();
        void _AttrSetBlob();
        void _AttrSetUnknown();
        void _AttrLockStore();
        void _AttrUnlockStore();
        void _AttrGetCount();
        void _AttrGetItemByIndex();
        void _AttrCopyAllItems();

        /// <summary>
        /// Sample-specific slots begin here, after the full attribute slot list.
        /// </summary>
        void GetSampleFlags();
        void SetSampleFlags();
        [PreserveSig] int GetSampleTime(out long phnsSampleTime);
        [PreserveSig] int SetSampleTime(long hnsSampleTime);
        [PreserveSig] int GetSampleDuration(out long phnsSampleDuration);
        [PreserveSig] int SetSampleDuration(long hnsSampleDuration);
        [PreserveSig] int GetBufferCount(out uint pdwBufferCount);
        [PreserveSig] int GetBufferByIndex(uint dwIndex, out IMFMediaBuffer ppBuffer);
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
        [PreserveSig] int AddBuffer(IMFMediaBuffer pBuffer);
    }

    /// <summary>
    /// Declared in native vtable order; void members hold positions only and are never called.
    /// </summary>
    [ComImport]
    [Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransform
    {
        [PreserveSig] int GetStreamLimits(out uint pdwInputMinimum, out uint pdwInputMaximum, out uint pdwOutputMinimum, out uint pdwOutputMaximum);
        [PreserveSig] int GetStreamCount(out uint pcInputStreams, out uint pcOutputStreams);
        void GetStreamIDs();
        void GetInputStreamInfo();
        [PreserveSig] int GetOutputStreamInfo(uint dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo);
        [PreserveSig] int GetAttributes(out IMFAttributes pAttributes);
        void GetInputStreamAttributes();
        void GetOutputStreamAttributes();
        void DeleteInputStream();
        void AddInputStreams();
        void GetInputAvailableType();
        [PreserveSig] int GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, out IMFMediaType ppType);
        [PreserveSig] int SetInputType(uint dwInputStreamID, IMFMediaType pType, uint dwFlags);
        [PreserveSig] int SetOutputType(uint dwOutputStreamID, IMFMediaType pType, uint dwFlags);
        void GetInputCurrentType();
        [PreserveSig] int GetOutputCurrentType(uint dwOutputStreamID, out IMFMediaType ppType);
        void GetInputStatus();
        void GetOutputStatus();
        void SetOutputBounds();
        void ProcessEvent();
        [PreserveSig] int ProcessMessage(uint eMessage, nint ulParam);
        [PreserveSig] int ProcessInput(uint dwInputStreamID, IMFSample pSample, uint dwFlags);
        [PreserveSig] int ProcessOutput(uint dwFlags, uint cOutputBufferCount, ref MFT_OUTPUT_DATA_BUFFER pOutputSamples, out uint pdwStatus);
    }

    /// <summary>
    /// Sequential layout matching the native output-buffer structure; pSample is in and out,
    /// carrying either the lent sample or one allocated by the MFT.
    /// </summary>
    private struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public nint pSample;
        public uint dwStatus;
        public nint pEvents;
    }

    /// <summary>
    /// Filled by GetOutputStreamInfo; dwFlags and cbSize drive output allocation, while cbAlignment
    /// is not read.
    /// </summary>
    private struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }
}
