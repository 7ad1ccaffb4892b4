/*
 * Turns raw NV12 frames into encoded frames with one Media Foundation encoder transform at a time.
 * Configure walks codec candidates from the requested codec down to H.264, trying enumerated
 * hardware transforms before the software one created by class ID, and sets output type, input
 * type and ICodecAPI settings before streaming starts. Each encode stamps the frame with a time
 * from a counter, pushes it through the synchronous ProcessInput/ProcessOutput pair or the
 * asynchronous event-credit loop, maps the output back to its capture time and converts it with
 * ConvertAnnexBToAvcc. A hardware failure while encoding blocks that codec's hardware path,
 * reconfigures, and re-encodes the same frame once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Managed Windows encoder that wraps Media Foundation H.264 and HEVC Media Foundation Transforms (MFT).
/// It converts exported framebuffers to Annex-B bitstreams and splits them into parameter sets and AVCC payloads for transmission.
/// Supports hardware-accelerated H.264/HEVC MFTs (async or sync) when available, and falls back to the Microsoft software MFT.
/// </summary>
public sealed partial class MediaFoundationH264Encoder : IDisposable
{
    /// <summary>
    /// Guards the transform and all per-stream state. The public methods that configure, encode,
    /// tune or dispose take it, and every method whose name ends in Locked expects the caller to
    /// already hold it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Capture timestamps in submission order. They are the fallback when an output sample's time
    /// is not found in _sampleTimeToCaptureMicros, and one entry is dequeued whenever a mapped
    /// timestamp is consumed so the two stay in step; RecordSampleTimestampLocked caps it at 64
    /// entries.
    /// </summary>
    private readonly Queue<ulong> _pendingTimestamps = new();

    // Maps each submitted sample time to its capture timestamp until the encoder
    // returns that sample.
    private readonly Dictionary<long, ulong> _sampleTimeToCaptureMicros = new(capacity: 64);
    /// <summary>
    /// Insertion order of the keys in _sampleTimeToCaptureMicros, so the oldest mapping can be
    /// evicted once 64 are outstanding, for example when samples never come back out of the
    /// encoder.
    /// </summary>
    private readonly Queue<long> _sampleTimeOrder = new(capacity: 64);

    /// <summary>
    /// Codec names whose hardware transform failed while encoding. Entries are only ever added, so
    /// ConfigureLocked keeps choosing the software path for these codecs for the rest of this
    /// instance's life; lookups ignore case.
    /// </summary>
    private readonly HashSet<string> _disabledHardwareCodecs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Two reusable input samples for synchronous transforms, each paired by index with the buffer
    /// in _syncInBufs. EncodeNV12Locked alternates between slot 0 and slot 1, so consecutive frames
    /// never write into the same sample.
    /// </summary>
    private readonly IMFSample?[] _syncInSamples = new IMFSample?[2];
    private readonly IMFMediaBuffer?[] _syncInBufs = new IMFMediaBuffer?[2];
    /// <summary>
    /// Holds the bytes copied out of the latest output buffer. It grows in
    /// DrainSingleProcessOutputLocked and is reused across frames, so only the first length bytes
    /// handed to ConvertAnnexBToAvcc are meaningful.
    /// </summary>
    private byte[] _annexBScratch = Array.Empty<byte>();
    /// <summary>
    /// Reused stream for building the length-prefixed payload; ConvertAnnexBToAvcc sets its length
    /// to zero before each sample and copies it out with ToArray. It starts with 256 KiB of
    /// capacity.
    /// </summary>
    private readonly MemoryStream _avccScratch = new(256 * 1024);
    private string _encoderName = "Unconfigured";
    private string _encoderVendor = "Unknown";
    /// <summary>
    /// GOP length in seconds, multiplied by _fps to give the frame count sent to the encoder: the
    /// default 12 s at 60 fps gives 720 frames.
    /// </summary>
    private int _keyframeIntervalSeconds = 12;
    private int _fps = 60;
    /// <summary>
    /// Codec actually running, which can differ from RequestedCodec after the search falls down the
    /// candidate list. Volatile because ActiveCodec is read without the lock.
    /// </summary>
    private volatile string _activeCodec = "h264";

    /// <summary>
    /// Byte size the sync input buffers were created for; a frame of a different length tears the
    /// ring down and rebuilds it at the new size.
    /// </summary>
    private uint _syncInBufSize;
    private int _syncInSlot;
    /// <summary>
    /// Output sample and buffer handed to transforms that do not allocate their own output. They
    /// are kept across frames and replaced only when a larger buffer is needed.
    /// </summary>
    private IMFSample? _reusableOutSample;
    private IMFMediaBuffer? _reusableOutBuf;
    /// <summary>
    /// Raw COM pointer for _reusableOutSample that is placed in MFT_OUTPUT_DATA_BUFFER.pSample. It
    /// holds its own reference, which ReleaseReusableOutputLocked releases.
    /// </summary>
    private IntPtr _reusableOutSamplePtr;
    private uint _reusableOutBufSize;
    /// <summary>
    /// Current encoder transform; null means unconfigured or torn down, and every encode entry
    /// point returns null in that state.
    /// </summary>
    private IMFTransform? _mft;
    /// <summary>
    /// Activation object of the hardware transform in use, kept so DisposeMftLocked can call
    /// ShutdownObject on it; it stays null for software transforms.
    /// </summary>
    private IMFActivate? _activeActivate;
    /// <summary>
    /// Event source for async transforms, taken from _mft after the unlock; it is set only together
    /// with _isAsyncMft and cleared with it.
    /// </summary>
    private IMFMediaEventGenerator? _eventGen;
    /// <summary>
    /// Stream identifiers from GetStreamIDs; both stay 0 when that call does not succeed.
    /// </summary>
    private uint _inStreamId;
    private uint _outStreamId;
    private bool _isHardware;
    private bool _isAsyncMft;
    /// <summary>
    /// METransformNeedInput events not yet spent; each ProcessInput on an async transform consumes
    /// one.
    /// </summary>
    private int _asyncInputCredits;
    /// <summary>
    /// METransformHaveOutput events not yet spent; each async ProcessOutput consumes one.
    /// </summary>
    private int _asyncOutputCredits;
    /// <summary>
    /// Successive encode calls that returned no frame. Reaching 20 on a hardware transform triggers
    /// the software fallback, and any returned frame resets it.
    /// </summary>
    private int _consecutiveEmptyOutputs;
    /// <summary>
    /// Raised with Interlocked on each successful configuration, including one made by the
    /// automatic fallback, so readers of Generation can tell the encoder was replaced.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Stored as an int so Volatile.Read and Volatile.Write can publish it to HasPendingKeyframe
    /// readers. 1 means a keyframe is expected; it drops to 0 when an output frame is a keyframe or
    /// when the transform is torn down.
    /// </summary>
    private int _pendingKeyframeFlag;
    /// <summary>
    /// Tick count of the last keyframe request that got through, the basis of the 350 ms throttle
    /// in RequestKeyframe.
    /// </summary>
    private long _lastForcedKeyframeTickMs;
    private bool _loggedFirstRefinement;
    /// <summary>
    /// True between a successful MFStartup and Dispose, so startup happens once per instance rather
    /// than once per Configure.
    /// </summary>
    private bool _mfStarted;
    private int _width;
    private int _height;
    /// <summary>
    /// Frames submitted since configuration. Multiplied by the frame duration it gives each
    /// sample's nominal time, and it selects the longer first-frame timeouts on the async path.
    /// </summary>
    private long _frameIndex;
    /// <summary>
    /// Last HRESULT logged for ProcessInput and for ProcessOutput, so a failure repeating every
    /// frame is logged once until its code changes; _processOutputHrCount and _loggedExceptionCount
    /// cap repeated entries at five.
    /// </summary>
    private int _loggedProcessInputHr;
    private int _loggedProcessOutputHr;
    private int _processOutputHrCount;
    private int _loggedExceptionCount;
    private bool _loggedFirstEncodedFrame;
    /// <summary>
    /// Most recent parameter sets seen in the bitstream. ConvertAnnexBToAvcc attaches them to every
    /// keyframe, and ConfigureLocked resets them to null.
    /// </summary>
    private byte[]? _lastVps;
    private byte[]? _lastSps;
    private byte[]? _lastPps;
    private volatile bool _hdr10;
    private volatile bool _isReady;
    private volatile int _configuredBitrate;
    private volatile bool _configuredRelayCap;

    /// <summary>
    /// Class IDs of the software encoders; TryConfigureSoftwareMftLocked creates these directly
    /// through COM without any enumeration.
    /// </summary>
    private static readonly Guid CLSID_CMSH264EncoderMFT = new("6ca50344-051a-4ded-9779-a43305165e35");
    private static readonly Guid CLSID_CMSH265EncoderMFT = new("F2F84074-8BCA-40BD-9159-E880F673DD3B");
    private static readonly Guid CLSID_MSAV1EncoderMFT = new("91C36E5E-26E9-4A6A-B59D-952E2897B4F5");

    /// <summary>
    /// Identifiers passed to MFTEnumEx and IMFActivate, plus keys read from or written to the
    /// transform's attribute store.
    /// </summary>
    private static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    private static readonly Guid MFT_ENUM_HARDWARE_VENDOR_ID_Attribute = new("3aecb0cc-035b-4bcc-8185-2b8d551ef3af");
    private static readonly Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    private static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");

    /// <summary>
    /// Major type and subtype values written into MF_MT_MAJOR_TYPE and MF_MT_SUBTYPE of the media
    /// types built below.
    /// </summary>
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_HEVC = new("43564548-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_AV1 = new("31305641-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Media type attribute keys used by TrySetOutputTypeLocked and TrySetInputTypeLocked.
    /// </summary>
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MF_MT_VIDEO_PRIMARIES = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    private static readonly Guid MF_MT_TRANSFER_FUNCTION = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    private static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    private static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");

    /// <summary>
    /// ICodecAPI property keys; their values travel as NativeVariant through ICodecAPI.SetValue and
    /// GetValue.
    /// </summary>
    private static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CODECAPI_AVEncCommonLowLatency = new("9d3ecd55-89e8-490a-970a-0c9548d5a56e");
    private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    private static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CODECAPI_AVEncCommonMaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    private static readonly Guid CODECAPI_AVEncCommonBufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");
    private static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CODECAPI_AVEncVideoMaxQP = new("3daf6f66-a6a7-45e0-a8e5-f2743f46a3a2");

    /// <summary>
    /// Arguments for MFStartup and the MFTEnumEx flags; the hardware search combines the hardware
    /// and sort-and-filter flags.
    /// </summary>
    private const uint MF_VERSION = 0x00020070;
    private const uint MFSTARTUP_LITE = 0x00000001;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;
    private const uint MF_EVENT_FLAG_NO_WAIT = 0x00000001;
    /// <summary>
    /// Media event types that PollAsyncEventsLocked acts on; events of any other type are read and
    /// discarded.
    /// </summary>
    private const uint MEError = 1;
    private const uint METransformNeedInput = 601;
    private const uint METransformHaveOutput = 602;
    private const uint METransformDrainComplete = 603;
    /// <summary>
    /// Messages sent once after both media types are set and before the first input.
    /// </summary>
    private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
    /// <summary>
    /// Output stream flags; either one makes DrainSingleProcessOutputLocked pass a null sample and
    /// take the sample the transform allocates.
    /// </summary>
    private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    private const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    /// <summary>
    /// Failure HRESULTs compared against the int results of the PreserveSig methods; unchecked is
    /// needed because each value has its high bit set and does not fit a signed int literal.
    /// </summary>
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    private const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    private const int MF_E_TRANSFORM_TYPE_NOT_SET = unchecked((int)0xC00D6D60);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);

    /// <summary>
    /// Flat Media Foundation exports. Each returns an HRESULT where 0 means success, and callers
    /// test for a non-zero result.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint dwFlags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IMFMediaType ppMFType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IMFSample ppIMFSample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMemoryBuffer(uint cbMaxLength, out IMFMediaBuffer ppBuffer);

    // MFTEnumEx with separate input and output GUIDs. Hardware MFTs may be
    // registered with a specific input subtype (for example NV12) rather than MF_GUID_NULL.
    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFTEnumEx(
        Guid guidCategory,
        uint flags,
        ref MFT_REGISTER_TYPE_INFO pInputType,
        ref MFT_REGISTER_TYPE_INFO pOutputType,
        out IntPtr pppMFTActivate,
        out uint pnumMFTActivate);

    /// <summary>
    /// Same native MFTEnumEx bound with an IntPtr input filter, so IntPtr.Zero can be passed to
    /// enumerate regardless of input subtype.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFTEnumEx")]
    private static extern int MFTEnumExAnyInput(
        Guid guidCategory,
        uint flags,
        IntPtr pInputType,
        ref MFT_REGISTER_TYPE_INFO pOutputType,
        out IntPtr pppMFTActivate,
        out uint pnumMFTActivate);

    /// <summary>
    /// When disabled, this encoder MUST use the software MFT even if a hardware H.264/HEVC MFT exists.
    /// This gives the host service a kill-switch for unstable NVIDIA/Qualcomm/AMD/Intel MFT drivers.
    /// </summary>
    public bool AllowHardwareEncoder { get; set; }

    /// <summary>
    /// State accessors read without taking _sync, so their values can change under a concurrent
    /// Configure or fallback.
    /// </summary>
    public bool IsReady => _isReady;
    public bool IsHardware => _isHardware;
    public bool IsAsync => _isAsyncMft;
    public string EncoderName => _encoderName;
    public string EncoderVendor => _encoderVendor;

    /// <summary>
    /// Monotonic encoder-generation number. It is incremented each time an encoder
    /// has been configured successfully.
    /// </summary>
    public int Generation => Volatile.Read(ref _generation);

    /// <summary>
    /// True when a client keyframe request, encoder reset, or output-format handover requires
    /// the next real encoder output to be marked as a keyframe.
    /// </summary>
    public bool HasPendingKeyframe => Volatile.Read(ref _pendingKeyframeFlag) != 0;

    /// <summary>
    /// Volatile read, so a value stored under the lock in UpdateKeyframeIntervalSeconds is seen by
    /// other threads.
    /// </summary>
    public int KeyframeIntervalSeconds => Volatile.Read(ref _keyframeIntervalSeconds);
    public int ConfiguredBitrate => _configuredBitrate;
    public bool ConfiguredRelayCap => _configuredRelayCap;
    public int ConfiguredWidth => _width;
    public int ConfiguredHeight => _height;
    public int ConfiguredFps => _fps;
    /// <summary>
    /// The codec string from the last Configure, kept as given rather than lowercased;
    /// FallbackToSoftwareAndRetryLocked passes it back to rebuild the same candidate list.
    /// </summary>
    public string RequestedCodec { get; private set; } = "h264";
    public string ActiveCodec => _activeCodec;
    public bool IsHdr10 => _hdr10;
    /// <summary>
    /// Parameter sets last extracted from output; LastVps stays null while H.264 is active because
    /// only HEVC fills it.
    /// </summary>
    public byte[]? LastVps => _lastVps;
    public byte[]? LastSps => _lastSps;
    public byte[]? LastPps => _lastPps;

    /// <summary>
    /// Takes the lock and rebuilds the encoder. Returns false when Media Foundation will not start
    /// or every candidate fails, and in that case _mft is left null.
    /// </summary>
    public bool Configure(int width, int height, int fps = 60, int bitrate = 12_000_000, string preferredCodec = "h264", bool hdr10 = false, bool constrainKeyframes = false)
    {
        lock (_sync)
        {
            return ConfigureLocked(width, height, fps, bitrate, preferredCodec, hdr10, constrainKeyframes);
        }
    }

    private bool ConfigureLocked(int width, int height, int fps, int bitrate, string preferredCodec, bool hdr10, bool constrainKeyframes)
    {
        // Stored before anything can fail, so a later fallback reconfigures with the same request
        // even if this call returns false.
        RequestedCodec = preferredCodec;
        // The previous MFT is torn down first. DisposeMftLocked clears the pending keyframe flag,
        // and the Volatile.Write below sets it again for the new encoder.
        DisposeMftLocked();

        // Width and height are forced even and at least 2, because NV12 chroma is subsampled by
        // two in each direction: 1921x1081 becomes 1920x1080, and 1 becomes 0 and then 2.
        width = Math.Max(2, width & ~1);
        height = Math.Max(2, height & ~1);

        _width = width;
        _height = height;
        // Frame rate is clamped to 15..120, so 144 becomes 120 and 10 becomes 15. Everything after
        // this, including media types and GOP size, uses _fps rather than the argument.
        _fps = Math.Clamp(fps, 15, 120);
        _hdr10 = hdr10;
        _configuredBitrate = bitrate;
        _configuredRelayCap = constrainKeyframes;
        // Per-stream counters, timestamp maps, cached parameter sets and log throttles all start
        // fresh for the transform about to be created.
        _frameIndex = 0;
        _pendingTimestamps.Clear();
        _sampleTimeToCaptureMicros.Clear();
        _sampleTimeOrder.Clear();
        _lastVps = null;
        _lastSps = null;
        _lastPps = null;
        _loggedProcessInputHr = 0;
        _loggedProcessOutputHr = 0;
        _processOutputHrCount = 0;
        _loggedExceptionCount = 0;
        _loggedFirstEncodedFrame = false;
        _loggedFirstRefinement = false;
        _consecutiveEmptyOutputs = 0;
        // Raises the keyframe-pending flag before the candidate search begins.
        Volatile.Write(ref _pendingKeyframeFlag, 1);

        // Media Foundation starts lazily on the first Configure and is shut down only in Dispose;
        // a startup failure returns before any candidate is tried.
        if (!_mfStarted)
        {
            int initHr = MFStartup(MF_VERSION, MFSTARTUP_LITE);
            if (initHr != 0)
            {
                HostLog.Error($"[MF] MFStartup failed hr=0x{initHr:X8}");
                return false;
            }
            HostLog.Info($"[MF] MFStartup succeeded hr=0x{initHr:X8}");
            _mfStarted = true;
        }

        // Codec hierarchy.
        (string codecName, Guid clsid, Guid outputSubtype, string friendlyName)[] candidates;

        // Lowercased only for matching. Each case lists candidates from the requested codec down
        // to H.264: av1 tries AV1, HEVC, then H.264; hevc and h265 are aliases; anything
        // unrecognised gets H.264 only.
        switch (preferredCodec.ToLowerInvariant())
        {
            case "av1":
                candidates =
                [
                    ("av1", CLSID_MSAV1EncoderMFT, MFVideoFormat_AV1, "Microsoft AV1 Video Encoder MFT (Software)"),
                    ("h265", CLSID_CMSH265EncoderMFT, MFVideoFormat_HEVC, "Microsoft HEVC Video Encoder MFT (Software)"),
                    ("h264", CLSID_CMSH264EncoderMFT, MFVideoFormat_H264, "Microsoft H.264 Video Encoder MFT (Software)")
                ];
                break;
            case "hevc":
            case "h265":
                candidates =
                [
                    ("h265", CLSID_CMSH265EncoderMFT, MFVideoFormat_HEVC, "Microsoft HEVC Video Encoder MFT (Software)"),
                    ("h264", CLSID_CMSH264EncoderMFT, MFVideoFormat_H264, "Microsoft H.264 Video Encoder MFT (Software)")
                ];
                break;
            default:
                candidates =
                [
                    ("h264", CLSID_CMSH264EncoderMFT, MFVideoFormat_H264, "Microsoft H.264 Video Encoder MFT (Software)")
                ];
                break;
        }

        // Each codec tries hardware before software, and hardware is attempted only when
        // AllowHardwareEncoder is set and the codec is not in _disabledHardwareCodecs. The first
        // success ends the whole search, so software HEVC wins over hardware H.264 when HEVC was
        // requested.
        foreach (var candidate in candidates)
        {
            string codecName = candidate.codecName;
            Guid clsid = candidate.clsid;
            Guid outputSubtype = candidate.outputSubtype;
            string friendlyName = candidate.friendlyName;
            // HDR10 reaches only non-H.264 candidates; an H.264 fallback always gets SDR settings
            // even when hdr10 was requested.
            bool useHdr10 = hdr10 && codecName != "h264";

            // 1) Try matching hardware MFT.
            if (!AllowHardwareEncoder)
            {
                HostLog.Info($"[MF] {codecName}: hardware encoder disabled by config (enableHardwareEncoder=False); using software MFT");
            }
            else if (_disabledHardwareCodecs.Contains(codecName))
            {
                HostLog.Info($"[MF] {codecName}: hardware MFT disabled after earlier runtime failure; using software MFT");
            }
            else if (TryConfigureHardwareMftLocked(codecName, outputSubtype, width, height, bitrate, useHdr10, constrainKeyframes))
            {
                // The active codec is published before _isReady, and the generation rises so
                // callers notice the new encoder.
                _activeCodec = codecName;
                _isReady = true;
                Interlocked.Increment(ref _generation);
                HostLog.Info($"[MF] Encoder ready: mode=HARDWARE({(_isAsyncMft ? "async" : "sync")}) codec={codecName} name=\"{_encoderName}\" vendor={_encoderVendor} {width}x{height}@{_fps}fps bitrate={bitrate} gop={_keyframeIntervalSeconds}s relayCap={constrainKeyframes} hdr10={useHdr10}");
                return true;
            }
            else
            {
                HostLog.Info($"[MF] {codecName}: hardware MFT unavailable or failed; falling back to software MFT");
            }

            // 2) Fallback to Microsoft Software MFT.
            if (TryConfigureSoftwareMftLocked(codecName, clsid, outputSubtype, friendlyName, width, height, bitrate, useHdr10, constrainKeyframes))
            {
                // Same publication as the hardware branch, reached after hardware was skipped or
                // failed for this codec.
                _activeCodec = codecName;
                _isReady = true;
                Interlocked.Increment(ref _generation);
                HostLog.Info($"[MF] Encoder ready: mode=SOFTWARE({(_isAsyncMft ? "async" : "sync")}) codec={codecName} name=\"{_encoderName}\" vendor={_encoderVendor} {width}x{height}@{_fps}fps bitrate={bitrate} gop={_keyframeIntervalSeconds}s relayCap={constrainKeyframes} hdr10={useHdr10}");
                return true;
            }
        }

        // Every candidate failed; _isReady stays false because each failed attempt went through
        // DisposeMftLocked.
        HostLog.Error($"[MF] All encoder attempts failed for requested={preferredCodec} {width}x{height}@{_fps}fps bitrate={bitrate}");
        return false;
    }

    /// <summary>
    /// Enumerates hardware encoders that output the given subtype, wraps every activation object,
    /// and activates them in the returned order until one accepts the configuration. Activation
    /// objects never activated are released in the final block; an activated one is owned by
    /// _activeActivate and released through DisposeMftLocked.
    /// </summary>
    private bool TryConfigureHardwareMftLocked(string codecName, Guid subtype, int width, int height, int bitrate, bool enableHdr10, bool constrainKeyframes)
    {
        // Enumerate with NV12 as the input type first, then fall back to a wildcard input type.
        MFT_REGISTER_TYPE_INFO inputType = new()
        {
            guidMajorType = MFMediaType_Video,
            guidSubtype = MFVideoFormat_NV12
        };
        // The output filter is fixed to video plus the codec subtype; only the input filter
        // changes between the two enumeration calls.
        MFT_REGISTER_TYPE_INFO outputType = new()
        {
            guidMajorType = MFMediaType_Video,
            guidSubtype = subtype
        };

        // Results come back sorted, and the loop below tries the candidates in that order.
        const uint enumFlags = MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_SORTANDFILTER;
        IntPtr activatesPtr = IntPtr.Zero;
        uint count = 0;

        // First attempt requires NV12 input; if it fails or finds nothing, any returned array is
        // freed and the wildcard call runs instead.
        int hr = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, enumFlags, ref inputType, ref outputType, out activatesPtr, out count);
        if (hr != 0 || count == 0)
        {
            if (activatesPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(activatesPtr);
                activatesPtr = IntPtr.Zero;
            }

            // Wildcard input: IntPtr.Zero lets transforms registered with other input subtypes be
            // found for the same output subtype.
            hr = MFTEnumExAnyInput(MFT_CATEGORY_VIDEO_ENCODER, enumFlags,
                IntPtr.Zero, ref outputType, out activatesPtr, out count);
        }

        // Still nothing usable: whatever array came back is freed and false sends ConfigureLocked
        // on to the software transform.
        if (hr != 0 || activatesPtr == IntPtr.Zero || count == 0)
        {
            if (activatesPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(activatesPtr);
            }

            HostLog.Info($"[MF] MFTEnumEx(HARDWARE, {codecName}): hr=0x{hr:X8} count={count}");
            return false;
        }

        // Snapshot every candidate first, then activate them one at a time
        // until one accepts both media types.
        var candidates = new List<(IMFActivate Activate, string Name, string Vendor, string RawVendor)>();
        // The returned array is CoTaskMem memory owned by the caller; it is freed in the finally
        // after every element has been read.
        try
        {
            for (int i = 0; i < count; i++)
            {
                // Reads the i-th pointer out of the native array; null entries are skipped.
                IntPtr ptr = Marshal.ReadIntPtr(activatesPtr, i * IntPtr.Size);
                if (ptr == IntPtr.Zero) continue;

                // ptr is an AddRef'd IMFActivate COM pointer; wrap it, read its attributes,
                // then release our enumeration reference.
                try
                {
                    // The wrapper takes its own reference, so the array's reference is released in
                    // the inner finally whether or not reading the attributes throws.
                    IMFActivate activate = (IMFActivate)Marshal.GetObjectForIUnknown(ptr);

                    string friendlyName = string.Empty;
                    string rawVendor = string.Empty;
                    if (activate is IMFAttributes attrs)
                    {
                        friendlyName = ReadAttributeString(attrs, MFT_FRIENDLY_NAME_Attribute) ?? string.Empty;
                        rawVendor = ReadAttributeString(attrs, MFT_ENUM_HARDWARE_VENDOR_ID_Attribute) ?? string.Empty;
                    }

                    // A blank friendly name is replaced with a generated one, for example
                    // "Hardware H265 MFT #0", so logs can still tell candidates apart.
                    if (string.IsNullOrWhiteSpace(friendlyName))
                    {
                        friendlyName = $"Hardware {codecName.ToUpperInvariant()} MFT #{i}";
                    }

                    // The vendor label is derived from the name and vendor attribute text and ends
                    // up in EncoderVendor and the logs.
                    string vendor = InferVendor(friendlyName, rawVendor);
                    candidates.Add((activate, friendlyName, vendor, rawVendor));
                }
                finally
                {
                    Marshal.Release(ptr);
                }
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(activatesPtr);
        }

        HostLog.Info($"[MF] MFTEnumEx(HARDWARE, {codecName}): found {candidates.Count} candidate(s): {string.Join("; ", candidates.Select((c, idx) => $"[{idx}] name=\"{c.Name}\" vendor={c.Vendor}" + (string.IsNullOrEmpty(c.RawVendor) ? "" : " (" + c.RawVendor + ")")))}");

        bool configured = false;
        // Marks candidates whose ActivateObject succeeded, because those are owned through
        // _activeActivate and must not be released again by the final loop.
        bool[] activated = new bool[candidates.Count];

        try
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                IMFActivate activate = candidate.Activate;
                string friendlyName = candidate.Name;
                string vendor = candidate.Vendor;

                try
                {
                    Guid iidTransform = IID_IMFTransform;
                    // Creates the transform; a failure or a null pointer just moves on to the next
                    // candidate.
                    int actHr = activate.ActivateObject(ref iidTransform, out IntPtr ppv);
                    if (actHr != 0 || ppv == IntPtr.Zero)
                    {
                        HostLog.Warn($"[MF] HW[{i}] \"{friendlyName}\": ActivateObject failed hr=0x{actHr:X8}");
                        continue;
                    }

                    try
                    {
                        // The wrapper holds its own reference, so the raw pointer from
                        // ActivateObject is released straight away.
                        _mft = (IMFTransform)Marshal.GetObjectForIUnknown(ppv);
                    }
                    finally
                    {
                        Marshal.Release(ppv);
                    }

                    // Ownership of this activation object moves to _activeActivate so a later
                    // teardown can shut it down.
                    _activeActivate = activate;
                    activated[i] = true;
                    // ConfigureActivatedMftLocked tears the transform down itself on failure,
                    // leaving _mft null for the next candidate.
                    if (ConfigureActivatedMftLocked(codecName, subtype, friendlyName, vendor, true, width, height, bitrate, enableHdr10, constrainKeyframes))
                    {
                        configured = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    HostLog.Warn($"[MF] HW[{i}] \"{friendlyName}\" activation exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}");
                    // DisposeMftLocked shuts down this candidate if ActivateObject succeeded,
                    // and leaves the other candidates intact for the next probe.
                    DisposeMftLocked();
                }
            }
        }
        finally
        {
            // Candidates never activated are released here, whether or not the loop found a
            // working one.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!activated[i])
                {
                    var activate = candidates[i].Activate;
                    ReleaseCom(ref activate);
                }
            }
        }

        return configured;
    }

    /// <summary>
    /// Creates the Microsoft software encoder for the codec from its class ID and configures it.
    /// Returns false when the type cannot be resolved, the object is not an IMFTransform,
    /// configuration fails, or anything throws.
    /// </summary>
    private bool TryConfigureSoftwareMftLocked(string codecName, Guid clsid, Guid subtype, string friendlyName, int width, int height, int bitrate, bool enableHdr10, bool constrainKeyframes)
    {
        try
        {
            Type? t = Type.GetTypeFromCLSID(clsid);
            if (t == null)
            {
                HostLog.Warn($"[MF] SW {codecName}: Type.GetTypeFromCLSID({clsid}) returned null");
                return false;
            }

            // Activator.CreateInstance creates the COM object for the class ID; the as cast yields
            // null when it does not expose IMFTransform.
            object? obj = Activator.CreateInstance(t);
            _mft = obj as IMFTransform;

            if (_mft == null)
            {
                HostLog.Warn($"[MF] SW {codecName}: Activator.CreateInstance({clsid}) returned null or non-IMFTransform");
                return false;
            }

            return ConfigureActivatedMftLocked(codecName, subtype, friendlyName, "Microsoft", false, width, height, bitrate, enableHdr10, constrainKeyframes);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[MF] SW {codecName} exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}");
            DisposeMftLocked();
            return false;
        }
    }

    /// <summary>
    /// Applies the whole configuration to _mft in order: async unlock, stream IDs, codec settings,
    /// output type, input type, a second pass of codec settings when needed, then the streaming
    /// messages. Every failure path tears the transform down and returns false, and the attribute
    /// store and media types are released in finally whichever way it exits.
    /// </summary>
    private bool ConfigureActivatedMftLocked(
        string codecName,
        Guid subtype,
        string friendlyName,
        string vendor,
        bool isHardware,
        int width,
        int height,
        int bitrate,
        bool enableHdr10,
        bool constrainKeyframes)
    {
        if (_mft == null) return false;

        IMFAttributes? attrs = null;
        IMFMediaType? outType = null;
        IMFMediaType? inType = null;
        try
        {
            // Fields describing the encoder are reset first, so nothing from an earlier candidate
            // carries into this one.
            _isHardware = isHardware;
            _encoderName = friendlyName;
            _encoderVendor = vendor;
            _isAsyncMft = false;
            _eventGen = null;
            _asyncInputCredits = 0;
            _asyncOutputCredits = 0;
            _inStreamId = 0;
            _outStreamId = 0;

            // Async MFTs are unlocked through the normal IMFAttributes interface
            // by setting MF_TRANSFORM_ASYNC_UNLOCK.
            int hr = _mft.GetAttributes(out attrs);
            // A non-zero MF_TRANSFORM_ASYNC marks an async transform, which has to be unlocked and
            // is then driven by events instead of direct polling.
            if (hr == 0 && attrs != null)
            {
                Guid asyncKey = MF_TRANSFORM_ASYNC;
                Guid unlockKey = MF_TRANSFORM_ASYNC_UNLOCK;

                if (attrs.GetUINT32(ref asyncKey, out uint isAsync) == 0 && isAsync != 0)
                {
                    int unlockHr = attrs.SetUINT32(ref unlockKey, 1);
                    if (unlockHr != 0)
                    {
                        HostLog.Warn($"[MF] \"{friendlyName}\": MF_TRANSFORM_ASYNC_UNLOCK failed hr=0x{unlockHr:X8}");
                        DisposeMftLocked();
                        return false;
                    }

                    // The async transform is usable here only if the same COM object answers as
                    // IMFMediaEventGenerator, since every input and output credit arrives as an
                    // event.
                    _eventGen = _mft as IMFMediaEventGenerator;
                    if (_eventGen == null)
                    {
                        HostLog.Warn($"[MF] \"{friendlyName}\": async MFT does not expose IMFMediaEventGenerator");
                        DisposeMftLocked();
                        return false;
                    }

                    _isAsyncMft = true;
                    HostLog.Info($"[MF] \"{friendlyName}\": async MFT unlocked (hr=0x0, IMFMediaEventGenerator ready)");
                }
            }

            // Asks for one input and one output stream ID; on any failure both stay 0.
            if (_mft.GetStreamIDs(1, out uint inID, 1, out uint outID) == 0)
            {
                _inStreamId = inID;
                _outStreamId = outID;
            }

            // Codec settings go in before the types. The result says whether some were refused
            // with MF_E_TRANSFORM_TYPE_NOT_SET and need repeating once the types are set.
            bool addedLowLatency = ApplyCodecApiSettingsLocked(friendlyName, bitrate, isHardware, constrainKeyframes, "pre");

            // The output type is set before the input type. Hardware gets a second attempt with
            // the profile preference off and no colorimetry if the first combination is refused.
            hr = TrySetOutputTypeLocked(subtype, width, height, bitrate, enableHdr10, isHardware, true, out outType);
            if (hr != 0 && isHardware)
            {
                ReleaseCom(ref outType);
                hr = TrySetOutputTypeLocked(subtype, width, height, bitrate, enableHdr10, false, false, out outType);
            }

            if (hr != 0)
            {
                HostLog.Warn($"[MF] \"{friendlyName}\": SetOutputType({codecName} {width}x{height}@{_fps} br={bitrate}) failed hr=0x{hr:X8}");
                DisposeMftLocked();
                return false;
            }

            // Input type attempts go from most to least specific: colorimetry and stride, then
            // colorimetry only for any transform, then neither for hardware only.
            hr = TrySetInputTypeLocked(width, height, enableHdr10, true, true, out inType);
            if (hr != 0)
            {
                ReleaseCom(ref inType);
                hr = TrySetInputTypeLocked(width, height, enableHdr10, true, false, out inType);
            }
            if (hr != 0 && isHardware)
            {
                ReleaseCom(ref inType);
                hr = TrySetInputTypeLocked(width, height, enableHdr10, false, false, out inType);
            }
            if (hr != 0)
            {
                HostLog.Warn($"[MF] \"{friendlyName}\": SetInputType(NV12 {width}x{height}@{_fps}) failed hr=0x{hr:X8}");
                DisposeMftLocked();
                return false;
            }

            // Second pass for the settings the transform refused before its types were set.
            if (addedLowLatency)
            {
                _ = ApplyCodecApiSettingsLocked(friendlyName, bitrate, isHardware, constrainKeyframes, "post");
            }

            // Both streaming messages are sent for sync and async transforms, but only an async
            // transform's rejection of start-of-stream is fatal; the other results are just
            // logged.
            int msgHr = _mft.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
            int startHr = _mft.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);

            HostLog.Info($"[MF] \"{friendlyName}\": SetOutputType=0x0 SetInputType=0x0 streams=({_inStreamId}->{_outStreamId}) BeginStreaming=0x{msgHr:X8} StartOfStream=0x{startHr:X8}");

            if (_isAsyncMft && startHr != 0)
            {
                HostLog.Warn($"[MF] \"{friendlyName}\": async MFT rejected MFT_MESSAGE_NOTIFY_START_OF_STREAM hr=0x{startHr:X8}");
                DisposeMftLocked();
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[MF] \"{friendlyName}\": ConfigureActivatedMft exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}");
            DisposeMftLocked();
            return false;
        }
        finally
        {
            // The attribute store and both media types are local references, released on every
            // exit path, success included.
            ReleaseCom(ref attrs);
            ReleaseCom(ref inType);
            ReleaseCom(ref outType);
        }
    }

    /// <summary>
    /// Pushes low-latency and GOP settings through ICodecAPI, plus zero B-frames and optional rate
    /// control for hardware; phase is a log label that also limits the missing-interface warning to
    /// the first pass. Returns true when a key setter reported MF_E_TRANSFORM_TYPE_NOT_SET, asking
    /// the caller for the post pass; other setter failures are only logged.
    /// </summary>
    private bool ApplyCodecApiSettingsLocked(string friendlyName, int bitrate, bool isHardware, bool constrainKeyframes, string phase)
    {
        if (_mft is not ICodecAPI codecApi)
        {
            if (phase == "pre")
            {
                HostLog.Warn($"[MF] \"{friendlyName}\": MFT does not expose ICodecAPI (low-latency mode unavailable)");
            }
            return false;
        }

        // Each SetValue result is kept only for the log line, and none of them stops the
        // configuration.
        Guid lowLat = CODECAPI_AVLowLatencyMode;
        var lowLatValue = NativeVariant.FromBool(true);
        int hrLowLat = codecApi.SetValue(ref lowLat, ref lowLatValue);

        Guid commonLowLat = CODECAPI_AVEncCommonLowLatency;
        var commonLowLatValue = NativeVariant.FromBool(true);
        int hrCommonLowLat = codecApi.SetValue(ref commonLowLat, ref commonLowLatValue);

        Guid gopKey = CODECAPI_AVEncMPVGOPSize;
        // The interval is clamped to 6..30 seconds before multiplying: 60 fps with the default 12
        // s gives 720 frames, and a stored 3 would still give 60 x 6 = 360.
        uint gopFrames = (uint)(_fps * Math.Clamp(_keyframeIntervalSeconds, 6, 30));
        var gopValue = NativeVariant.FromUInt32(gopFrames);
        int hrGop = codecApi.SetValue(ref gopKey, ref gopValue);

        if (isHardware)
        {
            Guid bFrameKey = CODECAPI_AVEncMPVDefaultBPictureCount;
            // Requests zero B-frames on hardware transforms, which avoids reordering of output
            // frames.
            var bFrameValue = NativeVariant.FromUInt32(0);
            int hrBFrame = codecApi.SetValue(ref bFrameKey, ref bFrameValue);

            if (constrainKeyframes)
            {
                // Buffer size is bitrate/32 clamped to 64..256 KiB: 4,000,000 gives 125,000 bytes,
                // 12,000,000 gives 375,000 lowered to 262,144, and 1,000,000 gives 31,250 raised
                // to 65,536.
                uint bufferBytes = (uint)Math.Clamp((long)bitrate / 32, 64 * 1024, 256 * 1024);

                Guid rateMethodKey = CODECAPI_AVEncCommonRateControlMode;
                // Rate control mode 0, mean bitrate and buffer size are only set when
                // constrainKeyframes was requested for a hardware transform.
                var rateMethodValue = NativeVariant.FromUInt32(0);
                int hrRate = codecApi.SetValue(ref rateMethodKey, ref rateMethodValue);

                Guid meanBrKey = CODECAPI_AVEncCommonMeanBitRate;
                var meanBrValue = NativeVariant.FromUInt32((uint)bitrate);
                int hrMeanBr = codecApi.SetValue(ref meanBrKey, ref meanBrValue);

                Guid bufferKey = CODECAPI_AVEncCommonBufferSize;
                var bufferValue = NativeVariant.FromUInt32(bufferBytes);
                int hrBuffer = codecApi.SetValue(ref bufferKey, ref bufferValue);

                HostLog.Info($"[MF] \"{friendlyName}\" ({phase}): ICodecAPI LowLat=0x{hrLowLat:X8} CommonLowLat=0x{hrCommonLowLat:X8} BFrames(0)=0x{hrBFrame:X8} GOP({gopFrames})=0x{hrGop:X8} CBR=0x{hrRate:X8} MeanBr({bitrate})=0x{hrMeanBr:X8} VbvBytes({bufferBytes})=0x{hrBuffer:X8}");
                // On this path, refusal of low latency, rate mode or mean bitrate with
                // MF_E_TRANSFORM_TYPE_NOT_SET requests the post pass.
                return hrLowLat == MF_E_TRANSFORM_TYPE_NOT_SET || hrRate == MF_E_TRANSFORM_TYPE_NOT_SET || hrMeanBr == MF_E_TRANSFORM_TYPE_NOT_SET;
            }

            HostLog.Info($"[MF] \"{friendlyName}\" ({phase}): ICodecAPI LowLat=0x{hrLowLat:X8} CommonLowLat=0x{hrCommonLowLat:X8} BFrames(0)=0x{hrBFrame:X8} GOP({gopFrames})=0x{hrGop:X8}");
            return hrLowLat == MF_E_TRANSFORM_TYPE_NOT_SET;
        }

        HostLog.Info($"[MF] \"{friendlyName}\" ({phase}): ICodecAPI LowLat=0x{hrLowLat:X8} CommonLowLat=0x{hrCommonLowLat:X8} GOP({gopFrames}f/{_keyframeIntervalSeconds}s)=0x{hrGop:X8}");
        return hrLowLat == MF_E_TRANSFORM_TYPE_NOT_SET;
    }

    /// <summary>
    /// Builds an output media type and sets it on the transform, returning the last SetOutputType
    /// HRESULT. The created type goes back through outType even on failure so the caller can
    /// release it.
    /// </summary>
    private int TrySetOutputTypeLocked(Guid subtype, int width, int height, int bitrate, bool enableHdr10, bool preferMainProfile, bool includeColorimetry, out IMFMediaType? outType)
    {
        int hr = MFCreateMediaType(out outType);
        if (hr != 0 || outType == null) return hr;

        Guid majorTypeKey = MF_MT_MAJOR_TYPE;
        Guid majorTypeValue = MFMediaType_Video;
        Guid subtypeKey = MF_MT_SUBTYPE;
        Guid subtypeValue = subtype;

        Guid bitrateKey = MF_MT_AVG_BITRATE;
        Guid interlaceKey = MF_MT_INTERLACE_MODE;
        Guid frameSizeKey = MF_MT_FRAME_SIZE;
        Guid frameRateKey = MF_MT_FRAME_RATE;
        Guid pixelAspectKey = MF_MT_PIXEL_ASPECT_RATIO;
        Guid mpeg2ProfileKey = MF_MT_MPEG2_PROFILE;
        Guid primariesKey = MF_MT_VIDEO_PRIMARIES;
        Guid transferKey = MF_MT_TRANSFER_FUNCTION;
        Guid matrixKey = MF_MT_YUV_MATRIX;
        Guid rangeKey = MF_MT_VIDEO_NOMINAL_RANGE;

        outType.SetGUID(ref majorTypeKey, ref majorTypeValue);
        outType.SetGUID(ref subtypeKey, ref subtypeValue);
        outType.SetUINT32(ref bitrateKey, (uint)bitrate);
        outType.SetUINT32(ref interlaceKey, 2); // MFVideoInterlace_Progressive
        // Frame size packs width into the upper 32 bits and height into the lower: 1920x1080
        // becomes (1920 << 32) | 1080.
        outType.SetUINT64(ref frameSizeKey, ((ulong)(uint)width << 32) | (uint)height);
        // Frame rate is the ratio _fps/1 packed the same way; pixel aspect is 1/1.
        outType.SetUINT64(ref frameRateKey, ((ulong)(uint)_fps << 32) | 1);
        outType.SetUINT64(ref pixelAspectKey, 1UL << 32 | 1);

        if (includeColorimetry)
        {
            // HDR10 colorimetry applies only to non-H.264 subtypes and sets primaries and transfer
            // alone; the SDR branch writes the same four values as the input type.
            if (enableHdr10 && subtype != MFVideoFormat_H264)
            {
                outType.SetUINT32(ref primariesKey, 9); // MFVideoPrimaries_BT2020
                outType.SetUINT32(ref transferKey, 15); // MFVideoTransFunc_2084 / SMPTE ST.2084 PQ
            }
            else
            {
                outType.SetUINT32(ref matrixKey, 1);
                outType.SetUINT32(ref rangeKey, 2);
                outType.SetUINT32(ref primariesKey, 2);
                outType.SetUINT32(ref transferKey, 5);
            }
        }

        // The profile attribute is set only for H.264; other subtypes keep the transform's
        // default.
        if (subtype == MFVideoFormat_H264)
        {
            outType.SetUINT32(ref mpeg2ProfileKey, preferMainProfile ? (uint)77 : (uint)66);
        }

        // H.264 retry chain: with preferMainProfile the values 77, then 66, then no profile are
        // tried; without it, 66 and then no profile.
        hr = _mft.SetOutputType(_outStreamId, outType, 0);
        if (hr != 0 && subtype == MFVideoFormat_H264 && preferMainProfile)
        {
            outType.SetUINT32(ref mpeg2ProfileKey, 66);
            hr = _mft.SetOutputType(_outStreamId, outType, 0);
        }
        if (hr != 0 && subtype == MFVideoFormat_H264)
        {
            outType.DeleteItem(ref mpeg2ProfileKey);
            hr = _mft.SetOutputType(_outStreamId, outType, 0);
        }

        return hr;
    }

    /// <summary>
    /// Builds an NV12 input type with the same size and rate as the output and sets it on the
    /// transform. When included, the stride equals the width, so rows are read with no padding
    /// between them.
    /// </summary>
    private int TrySetInputTypeLocked(int width, int height, bool enableHdr10, bool includeColorimetry, bool includeStride, out IMFMediaType? inType)
    {
        int hr = MFCreateMediaType(out inType);
        if (hr != 0 || inType == null) return hr;

        Guid majorTypeKey = MF_MT_MAJOR_TYPE;
        Guid majorTypeValue = MFMediaType_Video;
        Guid subtypeKey = MF_MT_SUBTYPE;
        Guid subtypeValue = MFVideoFormat_NV12;

        Guid interlaceKey = MF_MT_INTERLACE_MODE;
        Guid frameSizeKey = MF_MT_FRAME_SIZE;
        Guid frameRateKey = MF_MT_FRAME_RATE;
        Guid pixelAspectKey = MF_MT_PIXEL_ASPECT_RATIO;
        Guid strideKey = MF_MT_DEFAULT_STRIDE;
        Guid primariesKey = MF_MT_VIDEO_PRIMARIES;
        Guid transferKey = MF_MT_TRANSFER_FUNCTION;
        Guid matrixKey = MF_MT_YUV_MATRIX;
        Guid rangeKey = MF_MT_VIDEO_NOMINAL_RANGE;

        inType.SetGUID(ref majorTypeKey, ref majorTypeValue);
        inType.SetGUID(ref subtypeKey, ref subtypeValue);
        inType.SetUINT32(ref interlaceKey, 2);
        inType.SetUINT64(ref frameSizeKey, ((ulong)(uint)width << 32) | (uint)height);
        inType.SetUINT64(ref frameRateKey, ((ulong)(uint)_fps << 32) | 1);
        inType.SetUINT64(ref pixelAspectKey, 1UL << 32 | 1);

        if (includeStride)
        {
            inType.SetUINT32(ref strideKey, (uint)width);
        }

        // No colorimetry is set on the input type when HDR10 was requested.
        if (includeColorimetry)
        {
            if (!enableHdr10)
            {
                inType.SetUINT32(ref matrixKey, 1);       // Rec.709
                inType.SetUINT32(ref rangeKey, 2);        // Limited range (16-235)
                inType.SetUINT32(ref primariesKey, 2);    // Rec.709
                inType.SetUINT32(ref transferKey, 5);     // Rec.709
            }
        }

        // Returns the HRESULT; inType goes back to the caller for release.
        return _mft.SetInputType(_inStreamId, inType, 0);
    }

    /// <summary>
    /// Reads a string attribute into a caller-allocated buffer. Returns null when the key is
    /// missing, empty, longer than 512 characters or unreadable; otherwise the trimmed text.
    /// </summary>
    private static string? ReadAttributeString(IMFAttributes attrs, Guid key)
    {
        if (attrs.GetStringLength(ref key, out uint cchLength) != 0 || cchLength == 0 || cchLength > 512)
            return null;

        // Room for cchLength UTF-16 characters plus the terminator: a 20-character name needs 42
        // bytes.
        IntPtr buf = Marshal.AllocHGlobal(((int)cchLength + 1) * sizeof(char));
        try
        {
            if (attrs.GetString(ref key, buf, cchLength + 1, out _) != 0)
                return null;

            // PtrToStringUni stops at the terminator that GetString wrote.
            string? s = Marshal.PtrToStringUni(buf);
            return s?.Trim();
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// Matches substrings in the name and vendor attribute together, ignoring case. Groups are
    /// checked in order and the first match wins, so text matching two groups gets the earlier
    /// group's label; no match gives "Hardware".
    /// </summary>
    private static string InferVendor(string name, string rawVendorId)
    {
        string combined = $"{name} {rawVendorId}";
        if (combined.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("10DE", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("NVENC", StringComparison.OrdinalIgnoreCase))
            return "NVIDIA";
        if (combined.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("8086", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("Quick Sync", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("QSV", StringComparison.OrdinalIgnoreCase))
            return "Intel";
        if (combined.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("AMF", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("1002", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("1022", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
            return "AMD";
        if (combined.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("5143", StringComparison.OrdinalIgnoreCase))
            return "Qualcomm";

        return "Hardware";
    }

    /// <summary>
    /// Clamps to 6..30 s before locking, so 3 becomes 6. A changed value is stored and, with a live
    /// ICodecAPI transform, pushed as fps x seconds (60 x 6 = 360 frames); without a transform it
    /// is only stored for the next configuration.
    /// </summary>
    public void UpdateKeyframeIntervalSeconds(int seconds)
    {
        seconds = Math.Clamp(seconds, 6, 30);
        lock (_sync)
        {
            if (_keyframeIntervalSeconds == seconds) return;
            _keyframeIntervalSeconds = seconds;
            if (_mft is ICodecAPI codecApi)
            {
                Guid gopKey = CODECAPI_AVEncMPVGOPSize;
                uint gopFrames = (uint)(_fps * seconds);
                var gopValue = NativeVariant.FromUInt32(gopFrames);
                int hr = codecApi.SetValue(ref gopKey, ref gopValue);
                HostLog.Info($"[MF] Updated GOP interval -> {seconds}s ({gopFrames} frames) hr=0x{hr:X8}");
            }
        }
    }

    /// <summary>
    /// Clamps to 500,000..60,000,000, so 100,000 becomes 500,000. The stored value feeds later
    /// refinement and fallback even without a transform; a live transform gets a new mean bitrate,
    /// and only that setter's failure is logged.
    /// </summary>
    public void UpdateBitrate(int bitrate)
    {
        bitrate = Math.Clamp(bitrate, 500_000, 60_000_000);
        lock (_sync)
        {
            if (_configuredBitrate == bitrate) return;
            _configuredBitrate = bitrate;
            if (_mft is ICodecAPI codecApi)
            {
                Guid bitrateKey = CODECAPI_AVEncCommonMeanBitRate;
                var bitrateValue = NativeVariant.FromUInt32((uint)bitrate);
                int hr = codecApi.SetValue(ref bitrateKey, ref bitrateValue);

                // A hardware transform configured with the relay cap also gets its buffer size
                // rescaled by the same bitrate/32 rule, clamped to 64..256 KiB.
                if (_isHardware && _configuredRelayCap)
                {
                    uint bufferBytes = (uint)Math.Clamp((long)bitrate / 32, 64 * 1024, 256 * 1024);
                    Guid bufferKey = CODECAPI_AVEncCommonBufferSize;
                    var bufferValue = NativeVariant.FromUInt32(bufferBytes);
                    codecApi.SetValue(ref bufferKey, ref bufferValue);
                }

                if (hr != 0)
                    HostLog.Warn($"[MF] Dynamic UpdateBitrate({bitrate}) hr=0x{hr:X8}");
            }
        }
    }

    /// <summary>
    /// Encodes one NV12 frame under the lock. Returns null when unconfigured or when no output is
    /// ready yet; a returned frame can belong to an earlier input and then carries that input's
    /// capture timestamp.
    /// </summary>
    public EncodedWinFrame? EncodeNV12(byte[] nv12, ulong timestampMicros)
    {
        lock (_sync)
        {
            if (_mft == null) return null;
            return EncodeNV12Locked(nv12, timestampMicros, true);
        }
    }

    /// <summary>
    /// Encodes one frame with a temporary quality change and then undoes it. It first tries to cap
    /// max QP at the request clamped to 12..36, and only if that setter fails raises the mean
    /// bitrate instead; the finally restores whichever change succeeded, even when encoding throws.
    /// </summary>
    public EncodedWinFrame? EncodeRefinementNV12(byte[] nv12, ulong timestampMicros, uint maxQp)
    {
        lock (_sync)
        {
            if (_mft == null) return null;

            bool changedMaxQp = false;
            bool changedBitrate = false;
            // Restore value used when the current max QP cannot be read as a VT_UI4 between 1 and
            // 51.
            uint originalMaxQp = 51;
            string method = "plain";

            if (_mft is ICodecAPI codecApi)
            {
                Guid maxQpKey = CODECAPI_AVEncVideoMaxQP;
                if (codecApi.GetValue(ref maxQpKey, out NativeVariant currentMaxQp) == 0 &&
                    currentMaxQp.vt == 19) // VT_UI4
                {
                    uint currentValue = currentMaxQp.ulVal;
                    if (currentValue >= 1 && currentValue <= 51)
                        originalMaxQp = currentValue;
                }

                var desiredMaxQp = NativeVariant.FromUInt32(Math.Clamp(maxQp, 12u, 36u));
                int hr = codecApi.SetValue(ref maxQpKey, ref desiredMaxQp);
                if (hr == 0)
                {
                    changedMaxQp = true;
                    method = $"MaxQP({maxQp})";
                }
                else
                {
                    // The boost is twice the configured bitrate, at least configured plus
                    // 2,000,000 and at most 12,000,000: 4,000,000 gives 8,000,000, 8,000,000 gives
                    // 16,000,000 lowered to 12,000,000, and 500,000 gives 1,000,000 raised to
                    // 2,500,000. The lower bound goes through Math.Min with 12,000,000, so it
                    // never exceeds the upper bound, which Math.Clamp would reject.
                    uint refinementBitrate = (uint)Math.Clamp((long)_configuredBitrate * 2,
                        Math.Min(_configuredBitrate + 2_000_000L, 12_000_000L), 12_000_000L);
                    Guid bitrateKey = CODECAPI_AVEncCommonMeanBitRate;
                    var refinementBitrateValue = NativeVariant.FromUInt32(refinementBitrate);
                    if (codecApi.SetValue(ref bitrateKey, ref refinementBitrateValue) == 0)
                    {
                        changedBitrate = true;
                        method = $"BitrateBoost({refinementBitrate})";
                    }
                }
            }

            try
            {
                EncodedWinFrame? result = EncodeNV12Locked(nv12, timestampMicros, true);
                if (result != null && !_loggedFirstRefinement)
                {
                    _loggedFirstRefinement = true;
                    HostLog.Info($"[MF] First static-screen refinement frame: method={method} key={result.IsKeyframe} avccBytes={result.AvccPayload.Length}");
                }
                return result;
            }
            finally
            {
                // _mft is checked again because a hardware fallback during the encode can replace
                // it.
                if (_mft is ICodecAPI restoreCodecApi)
                {
                    if (changedMaxQp)
                    {
                        Guid maxQpKey = CODECAPI_AVEncVideoMaxQP;
                        var originalValue = NativeVariant.FromUInt32(originalMaxQp);
                        restoreCodecApi.SetValue(ref maxQpKey, ref originalValue);
                    }

                    if (changedBitrate)
                    {
                        Guid bitrateKey = CODECAPI_AVEncCommonMeanBitRate;
                        var originalValue = NativeVariant.FromUInt32((uint)_configuredBitrate);
                        restoreCodecApi.SetValue(ref bitrateKey, ref originalValue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Core encode step: copies the frame into an input sample, stamps time and duration, then
    /// takes the async or sync path. On hardware with allowHardwareFallbackRetry, fatal errors,
    /// exceptions and long runs of empty output switch to software and re-encode the same frame
    /// once; the retry passes false, so it cannot recurse further.
    /// </summary>
    private EncodedWinFrame? EncodeNV12Locked(byte[] nv12, ulong timestampMicros, bool allowHardwareFallbackRetry)
    {
        if (_mft == null) return null;

        // Sync input samples come from a two-slot ring that stays alive across frames;
        // async input samples are created per frame and released when this call ends.
        IMFSample? inSample = null;
        IMFMediaBuffer? inBuf = null;

        try
        {
            IMFSample sample;
            IMFMediaBuffer buffer;
            if (!_isAsyncMft)
            {
                // A size change rebuilds the two-slot ring at the new length; same-size frames
                // reuse the existing samples.
                if (_syncInBufSize != nv12.Length)
                {
                    ReleaseSyncInputRingLocked();
                    _syncInBufSize = (uint)nv12.Length;
                }
                int inSlot = _syncInSlot;
                // Advances the slot so consecutive calls alternate 0, 1, 0, 1.
                _syncInSlot = (_syncInSlot + 1) & 1;
                if (_syncInSamples[inSlot] == null || _syncInBufs[inSlot] == null)
                {
                    var hrSample = MFCreateSample(out var s);
                    var hrBuf = MFCreateMemoryBuffer(_syncInBufSize, out var b);
                    // On a partial failure whatever was created is released, the slot stays empty
                    // and this frame returns null; the next use of the slot tries again.
                    if (hrSample != 0 || hrBuf != 0 || s == null || b == null)
                    {
                        ReleaseCom(ref b);
                        ReleaseCom(ref s);
                        HostLog.Warn($"[MF] CreateReusableInputSample/Buffer failed hrSample=0x{hrSample:X8} hrBuf=0x{hrBuf:X8}");
                        return null;
                    }
                    // The sample keeps the buffer attached for its lifetime; only contents and
                    // length change per frame.
                    s.AddBuffer(b);
                    _syncInSamples[inSlot] = s;
                    _syncInBufs[inSlot] = b;
                }
                sample = _syncInSamples[inSlot]!;
                buffer = _syncInBufs[inSlot]!;
            }
            else
            {
                // The async path allocates a fresh sample and buffer per frame, released in the
                // finally when this call ends.
                var hrSample = MFCreateSample(out inSample);
                var hrBuf = MFCreateMemoryBuffer((uint)nv12.Length, out inBuf);
                if (hrSample != 0 || hrBuf != 0 || inSample == null || inBuf == null)
                {
                    HostLog.Warn($"[MF] CreateInputSample/Buffer failed hrSample=0x{hrSample:X8} hrBuf=0x{hrBuf:X8}");
                    return null;
                }

                inSample.AddBuffer(inBuf);
                sample = inSample;
                buffer = inBuf;
            }
            // Both kinds of buffer were sized from nv12.Length, so the full copy fits.
            buffer.Lock(out IntPtr pData, out uint maxLen, out uint curLen);
            System.Runtime.InteropServices.Marshal.Copy(nv12, 0, pData, nv12.Length);
            buffer.Unlock();
            // The current length tells the transform how many bytes are valid.
            buffer.SetCurrentLength((uint)nv12.Length);

            // Duration is in 100 ns units: at 60 fps 10,000,000 / 60 = 166,666, so frame 3 is
            // stamped 499,998. The encoder sees only these times, and the capture time is
            // recovered by lookup on output.
            long duration = 10_000_000L / _fps;
            long nominalTimeHns = _frameIndex * duration;
            sample.SetSampleTime(nominalTimeHns);
            sample.SetSampleDuration(duration);
            // Incremented before the async call, so the first frame runs there with _frameIndex
            // equal to 1.
            _frameIndex++;
            if (_isAsyncMft)
            {
                // The async path records the timestamp before submitting, because output can be
                // drained inside EncodeAsyncMftLocked.
                RecordSampleTimestampLocked(nominalTimeHns, timestampMicros);
                var asyncResult = EncodeAsyncMftLocked(sample, timestampMicros, out bool fatalError, out string failReason, out int failHr);
                if (fatalError && _isHardware && allowHardwareFallbackRetry)
                {
                    // Per-frame objects are released before the fallback rebuilds everything;
                    // ReleaseCom nulls the locals, so the finally has nothing left to release.
                    ReleaseCom(ref inBuf);
                    ReleaseCom(ref inSample);
                    return FallbackToSoftwareAndRetryLocked(nv12, timestampMicros, failReason, failHr);
                }

                return asyncResult;
            }

            // On the sync path only accepted input gets a timestamp mapping.
            int hrInput = _mft.ProcessInput(_inStreamId, sample, 0);
            if (hrInput == 0)
            {
                RecordSampleTimestampLocked(nominalTimeHns, timestampMicros);
            }
            else if (hrInput != MF_E_NOTACCEPTING)
            {
                // A real failure is logged once per distinct HRESULT; hardware then switches to
                // software, while software returns null for this frame.
                if (hrInput != _loggedProcessInputHr)
                {
                    _loggedProcessInputHr = hrInput;
                    HostLog.Warn($"[MF] ProcessInput failed hr=0x{hrInput:X8} (frameIndex={_frameIndex})");
                }

                if (_isHardware && allowHardwareFallbackRetry)
                {
                    return FallbackToSoftwareAndRetryLocked(nv12, timestampMicros, "sync ProcessInput error", hrInput);
                }
                return null;
            }
            else if (_loggedProcessInputHr != hrInput)
            {
                // MF_E_NOTACCEPTING means output must be taken first; this frame is not
                // resubmitted, and the call goes straight to draining.
                _loggedProcessInputHr = hrInput;
                HostLog.Warn($"[MF] ProcessInput returned MF_E_NOTACCEPTING (0x{hrInput:X8}); draining ProcessOutput (frameIndex={_frameIndex})");
            }

            // Sync draining returns at most one frame per call, retrying only across output-type
            // changes.
            var drained = DrainProcessOutputLocked(timestampMicros, out int drainHr);

            if (drained == null && _isHardware && allowHardwareFallbackRetry)
            {
                // Any drain error other than need-more-input is fatal on hardware; need-more-input
                // counts as an empty call.
                if (drainHr != 0 && drainHr != MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    return FallbackToSoftwareAndRetryLocked(nv12, timestampMicros, "sync ProcessOutput error", drainHr);
                }

                // Twenty empty calls in a row on hardware, such as twenty frames each ending in
                // MF_E_TRANSFORM_NEED_MORE_INPUT, trigger the software fallback.
                if (++_consecutiveEmptyOutputs >= 20)
                {
                    return FallbackToSoftwareAndRetryLocked(nv12, timestampMicros, "sync hardware MFT produced no output for 20 frames", drainHr);
                }
            }
            else if (drained != null)
            {
                // Any frame resets the streak; on the sync path only hardware calls ever increase
                // it.
                _consecutiveEmptyOutputs = 0;
            }

            return drained;
        }
        catch (Exception ex)
        {
            // Full exception details are logged for the first five exceptions after each
            // configuration.
            if (_loggedExceptionCount < 5)
            {
                _loggedExceptionCount++;
                HostLog.Error($"[MF] EncodeNV12 exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }

            if (_isHardware && allowHardwareFallbackRetry)
            {
                ReleaseCom(ref inBuf);
                ReleaseCom(ref inSample);
                return FallbackToSoftwareAndRetryLocked(nv12, timestampMicros, "exception " + ex.GetType().Name, ex.HResult);
            }
            return null;
        }
        finally
        {
            // Releases the async per-frame objects; on the sync path these locals are null and the
            // ring samples stay alive.
            ReleaseCom(ref inBuf);
            ReleaseCom(ref inSample);
        }
    }

    /// <summary>
    /// Remembers the capture time for a sample time in two bounded structures: the map with its
    /// order queue, evicting oldest first, and the FIFO fallback queue. Each holds at most 64
    /// entries, so recording a 65th forgets the first.
    /// </summary>
    private void RecordSampleTimestampLocked(long nominalTime100ns, ulong captureMicros)
    {
        while (_sampleTimeOrder.Count >= 64)
        {
            long stale = _sampleTimeOrder.Dequeue();
            _sampleTimeToCaptureMicros.Remove(stale);
        }

        _sampleTimeOrder.Enqueue(nominalTime100ns);
        // The indexer overwrites an existing entry for the same time instead of throwing.
        _sampleTimeToCaptureMicros[nominalTime100ns] = captureMicros;

        if (_pendingTimestamps.Count >= 64)
        {
            _ = _pendingTimestamps.Dequeue();
        }
        _pendingTimestamps.Enqueue(captureMicros);
    }

    /// <summary>
    /// One async step per frame: poll events, wait for an input credit while draining at most one
    /// pending output, submit, then wait briefly for output. Returns at most one frame and reports
    /// fatal conditions through fatalError, failReason and failHr for the caller to act on.
    /// </summary>
    private EncodedWinFrame? EncodeAsyncMftLocked(
        IMFSample inSample,
        ulong timestampMicros,
        out bool fatalError,
        out string failReason,
        out int failHr)
    {
        fatalError = false;
        failReason = string.Empty;
        failHr = 0;

        if (_mft == null || _eventGen == null)
        {
            fatalError = true;
            failReason = "event generator missing";
            return null;
        }

        EncodedWinFrame? output = null;
        // Events queued since the last call are counted before the credits are checked; an error
        // event aborts.
        if (!PollAsyncEventsLocked(out failReason, out failHr))
        {
            fatalError = true;
            return null;
        }

        // The first frames get a longer wait for METransformNeedInput while the encoder
        // warms up; later frames give up after 150 ms.
        int inputCreditTimeoutMs = _frameIndex <= 2 ? 400 : 150;
        // With _frameIndex already incremented, frames 1 and 2 wait up to 400 ms and later frames
        // 150 ms.
        long inputCreditWaitDeadline = Environment.TickCount64 + inputCreditTimeoutMs;
        while (_asyncInputCredits <= 0)
        {
            // Only one frame is held at a time; further output credits stay pending for a later call.
            if (_asyncOutputCredits > 0 && output == null)
            {
                // A pending output is drained while waiting for input; the frame is held and
                // returned after this frame's input is submitted.
                _asyncOutputCredits--;
                EncodedWinFrame? drainedOutput = DrainSingleProcessOutputLocked(timestampMicros, out int drainHr, out bool drainStreamChanged);
                if (drainHr != 0 && drainHr != MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    fatalError = true;
                    failReason = "async ProcessOutput (pre-input drain) failed";
                    failHr = drainHr;
                    return null;
                }
                if (drainedOutput != null)
                    output = drainedOutput;
            }

            if (!PollAsyncEventsLocked(out failReason, out failHr))
            {
                fatalError = true;
                return null;
            }

            if (_asyncInputCredits > 0)
                break;

            // Running out of time is fatal; on hardware the caller then switches to software.
            if (Environment.TickCount64 >= inputCreditWaitDeadline)
            {
                fatalError = true;
                failReason = $"timed out waiting {inputCreditTimeoutMs}ms for METransformNeedInput (frameIndex={_frameIndex})";
                return null;
            }
            // Sleep(1) keeps this wait from turning into a hot spin loop.
            Thread.Sleep(1);
        }

        // One credit is spent per input, and a refused submission is fatal because the transform
        // had asked for input.
        _asyncInputCredits--;
        int hrInput = _mft.ProcessInput(_inStreamId, inSample, 0);
        if (hrInput != 0)
        {
            fatalError = true;
            failReason = $"async ProcessInput failed (frameIndex={_frameIndex})";
            failHr = hrInput;
            return null;
        }

        // An output drained while waiting is returned now, without waiting for this frame's own
        // output.
        if (output != null)
        {
            _consecutiveEmptyOutputs = 0;
            return output;
        }

        // Wait for the output event: 80 ms for the first frame, 14 ms afterwards.
        int outputNotificationTimeoutMs = _frameIndex == 1 ? 80 : 14;
        // _frameIndex equals 1 only for the first frame after configuration, which gets 80 ms;
        // later frames get 14 ms.
        long waitStarted = Environment.TickCount64;
        long waitDeadline = waitStarted + outputNotificationTimeoutMs;
        while (true)
        {
            // The deadline is measured by monotonic wall-clock time, not
            // by the number of Sleep(1) iterations.
            if (!PollAsyncEventsLocked(out failReason, out failHr))
            {
                fatalError = true;
                return null;
            }

            // Each output credit allows one ProcessOutput; when it yields nothing the loop keeps
            // polling until the deadline.
            if (_asyncOutputCredits > 0)
            {
                _asyncOutputCredits--;
                EncodedWinFrame? drainedOutput = DrainSingleProcessOutputLocked(timestampMicros, out int drainHr, out bool drainStreamChanged);
                if (drainHr != 0 && drainHr != MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    fatalError = true;
                    failReason = "async ProcessOutput failed";
                    failHr = drainHr;
                    return null;
                }
                if (drainedOutput != null)
                {
                    _consecutiveEmptyOutputs = 0;
                    return drainedOutput;
                }
                // No sample yet; keep waiting for the next event inside the same deadline.
                continue;
            }

            // At the deadline this call gives up on output; a frame emitted later is paired with
            // its own capture time through the timestamp map.
            long nowTicks = Environment.TickCount64;
            if (nowTicks >= waitDeadline)
                break;

            // Once the encoder already asks for more input, stop waiting after
            // 15 ms on the first frame and 4 ms afterwards.
            if (_asyncInputCredits > 0
                && nowTicks - waitStarted >= (_frameIndex == 1 ? 15 : 4))
            {
                break;
            }

            Thread.Sleep(1);
        }

        // Some async MFTs buffer a frame and produce its NALs together with a later one.
        // After 20 consecutive empty frames the encoder is treated as failed.
        if (++_consecutiveEmptyOutputs >= 20)
        {
            // The twentieth consecutive empty call is fatal, but the caller acts on fatalError
            // only for hardware transforms.
            fatalError = true;
            failReason = "async hardware MFT produced no output for 20 consecutive frames";
            return null;
        }

        return null;
    }

    /// <summary>
    /// Drains up to 32 queued events without blocking, turning need-input and have-output events
    /// into credits. Returns false on a GetEvent failure, an unreadable event type, MEError, or any
    /// event whose status is negative, that status becoming failHr.
    /// </summary>
    private bool PollAsyncEventsLocked(out string failReason, out int failHr)
    {
        failReason = string.Empty;
        failHr = 0;
        if (_eventGen == null) return false;

        // The 32-event cap bounds one poll; any remaining events are read by the next poll.
        for (int i = 0; i < 32; i++)
        {
            var hr = _eventGen.GetEvent(MF_EVENT_FLAG_NO_WAIT, out IMFMediaEvent? evt);
            // MF_E_NO_EVENTS_AVAILABLE is the normal empty-queue result of a no-wait call, not an
            // error.
            if (hr == MF_E_NO_EVENTS_AVAILABLE) break;

            if (hr != 0 || evt == null)
            {
                failReason = "IMFMediaEventGenerator.GetEvent failed";
                failHr = hr;
                return false;
            }

            try
            {
                int typeHr = evt.GetType(out uint met);
                int statusHr = evt.GetStatus(out int status);
                if (typeHr != 0)
                {
                    failReason = "IMFMediaEvent.GetType failed";
                    failHr = typeHr;
                    return false;
                }
                // A negative status is a failed HRESULT, so an event carrying one counts as an
                // error even when its type is not MEError.
                if (met == MEError || (statusHr == 0 && status < 0))
                {
                    failReason = $"async MFT signaled error event met={met}";
                    failHr = status;
                    return false;
                }

                // Need-input and have-output events each add one credit; the wait loops in
                // EncodeAsyncMftLocked spend them.
                if (met == METransformNeedInput)
                    _asyncInputCredits++;
                else if (met == METransformHaveOutput)
                    _asyncOutputCredits++;
            }
            finally
            {
                // Each event is released whichever branch returns.
                ReleaseCom(ref evt);
            }
        }

        return true;
    }

    /// <summary>
    /// Blocks hardware for the failing codec, rebuilds with the stored settings and re-encodes the
    /// same frame without further fallback. ConfigureLocked walks the whole candidate list, so the
    /// new encoder can be another codec's hardware transform rather than software.
    /// </summary>
    private EncodedWinFrame? FallbackToSoftwareAndRetryLocked(byte[] nv12, ulong timestampMicros, string reason, int hr)
    {
        string failedEncoder = _encoderName;
        string failedCodec = _activeCodec;
        HostLog.Warn($"[MF] Hardware encoder \"{failedEncoder}\" runtime failure ({reason}, hr=0x{hr:X8}); switching automatically to software MFT");

        _disabledHardwareCodecs.Add(failedCodec);
        // Reconfiguring restarts _frameIndex at 0, so the retried frame becomes frame 1 of the new
        // stream and gets the first-frame timeouts.
        if (!ConfigureLocked(_width, _height, _fps, _configuredBitrate, RequestedCodec, _hdr10, _configuredRelayCap))
        {
            HostLog.Error("[MF] Automatic fallback to software MFT failed for " + failedCodec);
            return null;
        }

        return EncodeNV12Locked(nv12, timestampMicros, allowHardwareFallbackRetry: false);
    }

    /// <summary>
    /// Sync draining: up to four single drains, continuing only while each one reports a successful
    /// output-type renegotiation; lastHr carries the final attempt's HRESULT.
    /// </summary>
    private EncodedWinFrame? DrainProcessOutputLocked(ulong timestampMicros, out int lastHr)
    {
        lastHr = 0;
        if (_mft == null) return null;

        // Retry after an output-type renegotiation, up to 4 attempts; stop as soon as an
        // attempt yields neither a frame nor a stream change.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            var result = DrainSingleProcessOutputLocked(timestampMicros, out lastHr, out bool streamChanged);
            if (result != null) return result;
            if (!streamChanged) return null;
        }
        return null;
    }

    /// <summary>
    /// Makes one ProcessOutput call and converts its sample. The output stream flags choose between
    /// a transform-allocated sample and the reusable one; the sample time is mapped back to a
    /// capture timestamp, and the copied bytes go to ConvertAnnexBToAvcc. streamChanged is true
    /// only after MF_E_TRANSFORM_STREAM_CHANGE followed by a successful renegotiation.
    /// </summary>
    private EncodedWinFrame? DrainSingleProcessOutputLocked(ulong timestampMicros, out int outHr, out bool streamChanged)
    {
        outHr = 0;
        streamChanged = false;
        if (_mft == null) return null;

        int hrInfo = _mft.GetOutputStreamInfo(_outStreamId, out MFT_OUTPUT_STREAM_INFO outInfo);
        if (hrInfo != 0)
        {
            outHr = hrInfo;
            if (_processOutputHrCount < 5)
            {
                _processOutputHrCount++;
                HostLog.Warn($"[MF] GetOutputStreamInfo failed hr=0x{hrInfo:X8}");
            }
            return null;
        }

        // Either flag counts as the transform providing its own samples, so pSample stays null for
        // it to fill.
        bool providesSamples = (outInfo.dwFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;

        IMFSample? extOutSample = null;
        IMFMediaBuffer? extOutBuf = null;

        var outData = new MFT_OUTPUT_DATA_BUFFER
        {
            dwStreamID = _outStreamId,
            pSample = IntPtr.Zero,
            dwStatus = 0,
            pEvents = IntPtr.Zero
        };

        try
        {
            if (!providesSamples)
            {
                // The reusable buffer holds at least the transform's requested size and at least
                // max(256 KiB, width x height): 1920x1080 needs 2,073,600 bytes, more than
                // 262,144.
                uint reusableTarget = Math.Max(outInfo.cbSize, (uint)Math.Max(256 * 1024, _width * _height));
                // Reallocated only when missing or too small; a smaller requirement keeps the
                // bigger buffer.
                if (_reusableOutSample == null || _reusableOutBuf == null ||
                    _reusableOutSamplePtr == IntPtr.Zero || _reusableOutBufSize < reusableTarget)
                {
                    ReleaseReusableOutputLocked();
                    var hrS = MFCreateSample(out _reusableOutSample);
                    var hrB = MFCreateMemoryBuffer(reusableTarget, out _reusableOutBuf);
                    if (hrS != 0 || hrB != 0 || _reusableOutSample == null || _reusableOutBuf == null)
                    {
                        ReleaseReusableOutputLocked();
                        HostLog.Warn($"[MF] CreateReusableOutputSample/Buffer failed hrS=0x{hrS:X8} hrB=0x{hrB:X8}");
                        outHr = hrS != 0 ? hrS : hrB;
                        return null;
                    }
                    _reusableOutSample.AddBuffer(_reusableOutBuf);
                    // The COM pointer is fetched once and cached; it carries its own reference.
                    _reusableOutSamplePtr = Marshal.GetComInterfaceForObject(
                        _reusableOutSample, typeof(IMFSample));
                    _reusableOutBufSize = reusableTarget;
                }
                // Length reset so the transform writes from the start of the reused buffer.
                _reusableOutBuf.SetCurrentLength(0);
                outData.pSample = _reusableOutSamplePtr;
            }

            // Flags 0 and one output buffer; the stream ID travels inside outData.
            int hr = _mft.ProcessOutput(0, 1, ref outData, out uint status);

            // Any event collection the transform attached is released unread.
            if (outData.pEvents != IntPtr.Zero)
            {
                Marshal.Release(outData.pEvents);
                outData.pEvents = IntPtr.Zero;
            }

            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                outHr = hr;
                // Need-more-input is logged once, and only before the first encoded frame.
                if (_processOutputHrCount == 0 && !_loggedFirstEncodedFrame)
                {
                    _processOutputHrCount++;
                    HostLog.Info($"[MF] ProcessOutput waiting for more input (0x{hr:X8}, providesSamples={providesSamples}, flags=0x{outInfo.dwFlags:X8}, cbSize={outInfo.cbSize}, frameIndex={_frameIndex})");
                }
                return null;
            }

            if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                HostLog.Info($"[MF] ProcessOutput returned MF_E_TRANSFORM_STREAM_CHANGE (0x{hr:X8}); renegotiating output type");
                // A successful renegotiation reports outHr 0 so the sync drain loop retries; a
                // failed one passes the stream-change HRESULT up.
                if (TryRenegotiateOutputTypeLocked())
                {
                    streamChanged = true;
                    outHr = 0;
                }
                else
                {
                    outHr = hr;
                }
                return null;
            }

            if (hr != 0)
            {
                outHr = hr;
                if (hr != _loggedProcessOutputHr || _processOutputHrCount < 5)
                {
                    _loggedProcessOutputHr = hr;
                    _processOutputHrCount++;
                    HostLog.Warn($"[MF] ProcessOutput hr=0x{hr:X8} status=0x{status:X8} providesSamples={providesSamples} flags=0x{outInfo.dwFlags:X8} cbSize={outInfo.cbSize} (frameIndex={_frameIndex})");
                }
                return null;
            }

            // Transform-allocated output is wrapped here; the raw reference is released in
            // finally.
            IMFSample? outSample = providesSamples ? null : _reusableOutSample;
            if (providesSamples && outData.pSample != IntPtr.Zero)
            {
                extOutSample = (IMFSample)Marshal.GetObjectForIUnknown(outData.pSample);
                outSample = extOutSample;
            }
            if (outSample == null)
            {
                HostLog.Warn($"[MF] ProcessOutput returned S_OK with null sample (providesSamples={providesSamples})");
                return null;
            }

            long sampleTime = 0;
            ulong timestamp;
            // Capture time comes from the map keyed by the returned sample time, then the FIFO,
            // then the caller's timestamp. At 60 fps an output stamped 499,998 finds the capture
            // time recorded for frame 3, and a map hit also drops one FIFO entry to keep the
            // queues in step.
            if (outSample.GetSampleTime(out sampleTime) == 0 &&
                _sampleTimeToCaptureMicros.Remove(sampleTime, out var mappedTimestamp))
            {
                timestamp = mappedTimestamp;
                if (_pendingTimestamps.Count > 0)
                    _ = _pendingTimestamps.Dequeue();
            }
            else if (_pendingTimestamps.Count > 0)
            {
                timestamp = _pendingTimestamps.Dequeue();
            }
            else
            {
                timestamp = timestampMicros;
            }

            // ConvertToContiguousBuffer gives one buffer covering the whole sample, so
            // multi-buffer output is read as a single range.
            int hrConv = outSample.ConvertToContiguousBuffer(out extOutBuf);
            if (hrConv != 0 || extOutBuf == null)
            {
                HostLog.Warn($"[MF] ConvertToContiguousBuffer failed hr=0x{hrConv:X8}");
                return null;
            }

            int hrLock = extOutBuf.Lock(out IntPtr outData0, out uint outMax, out uint outCur);
            // An empty or unlockable buffer yields no frame; Unlock runs only when Lock actually
            // succeeded.
            if (hrLock != 0 || outData0 == IntPtr.Zero || outCur == 0)
            {
                if (hrLock == 0 && outData0 != IntPtr.Zero) extOutBuf.Unlock();
                HostLog.Warn($"[MF] Output buffer Lock/empty hr=0x{hrLock:X8} curLen={outCur}");
                return null;
            }

            int nInBytes = (int)outCur;
            // Scratch grows to at least double its size or 256 KiB: with 262,144 bytes already
            // allocated, a 300,000-byte sample grows it to 524,288.
            if (_annexBScratch.Length < nInBytes)
                _annexBScratch = new byte[Math.Max(nInBytes, Math.Max(256 * 1024, _annexBScratch.Length * 2))];
            try
            {
                // The copy happens while the buffer is locked; the finally unlocks even if copying
                // throws.
                Marshal.Copy(outData0, _annexBScratch, 0, nInBytes);
            }
            finally
            {
                extOutBuf.Unlock();
            }

            var result = ConvertAnnexBToAvcc(_annexBScratch, nInBytes, timestamp);

            if (result != null)
            {
                if (result.IsKeyframe)
                {
                    // A keyframe output clears any pending request, whether it came from
                    // RequestKeyframe or from configuration.
                    Volatile.Write(ref _pendingKeyframeFlag, 0);
                }

                if (!_loggedFirstEncodedFrame)
                {
                    _loggedFirstEncodedFrame = true;
                    // Capture-to-output latency, logged once per configuration.
                    double captureToEncodedMs = Math.Max(0, (ValroVioConstants.NowMicros() - timestamp) / 1000.0);
                    HostLog.Info($"[MF] First encoded frame: mode={(_isHardware ? "HARDWARE" : "SOFTWARE")}({(_isAsyncMft ? "async" : "sync")}) encoder=\"{_encoderName}\" vendor={_encoderVendor} codec={result.Codec} key={result.IsKeyframe} avccBytes={result.AvccPayload.Length} sps={(result.Sps?.Length ?? 0)} pps={(result.Pps?.Length ?? 0)} vps={(result.Vps?.Length ?? 0)} providesSamples={providesSamples} captureToEncodedMs={captureToEncodedMs:F1} (frameIndex={_frameIndex})");
                }
            }
            return result;
        }
        finally
        {
            // The contiguous buffer is always released; for transform-allocated samples the
            // wrapper and the raw pointer are released too, while the reusable sample stays alive.
            ReleaseCom(ref extOutBuf);
            if (providesSamples)
            {
                ReleaseCom(ref extOutSample);
                if (outData.pSample != IntPtr.Zero)
                    Marshal.Release(outData.pSample);
            }
        }
    }

    /// <summary>
    /// Splits one encoder output sample from Annex-B start-code framing into the wire form: the
    /// VCL and SEI NAL units as 4-byte big-endian length-prefixed AVCC, parameter sets (VPS/SPS/PPS)
    /// taken out and cached, access unit delimiters dropped. Keyframes (H.264 IDR, HEVC IRAP) carry
    /// the latest parameter sets, since some encoders emit them only with the first IDR. AV1
    /// output is an OBU stream and passes through unchanged, a keyframe being a temporal unit that
    /// carries a sequence header. Returns null for a sample that holds no picture.
    /// </summary>
    internal EncodedWinFrame? ConvertAnnexBToAvcc(byte[] annexB, int length, ulong timestampMicros)
    {
        // The codec is read once so the whole sample is parsed as one codec; length is clamped to
        // the array, and zero or less returns null.
        string codec = _activeCodec;
        length = Math.Min(length, annexB.Length);
        if (length <= 0) return null;

        // AV1 is scanned only to detect a sequence header; the bytes go out unchanged.
        if (codec == "av1")
        {
            bool hasSequenceHeader = false;
            int p = 0;
            while (p < length)
            {
                byte header = annexB[p];
                // OBU header: type in bits 3-6, extension flag in bit 2, size flag in bit 1. A
                // header byte 0x0A is type 1 with a size field and sets hasSequenceHeader; 0x12 is
                // type 2 with a size field.
                int obuType = (header >> 3) & 0x0F;
                bool hasExtension = (header & 0x04) != 0;
                bool hasSize = (header & 0x02) != 0;
                if (obuType == 1) hasSequenceHeader = true;
                // The size field starts after the header byte and the optional extension byte.
                int q = p + 1 + (hasExtension ? 1 : 0);
                // Without obu_has_size_field the OBU runs to the end of the sample.
                if (!hasSize) break;
                ulong obuSize = 0;
                int shift = 0;
                // LEB128 size: seven bits per byte, low group first, ending at a byte without the
                // high bit, with shift limited to 56. Bytes 0x80 0x01 give 128, and 0x05 gives 5.
                while (q < length && shift < 56)
                {
                    byte b = annexB[q++];
                    obuSize |= (ulong)(b & 0x7F) << shift;
                    shift += 7;
                    if ((b & 0x80) == 0) break;
                }
                // A size running past the sample ends the scan instead of reading out of range.
                if (obuSize > (ulong)(length - q)) break;
                p = q + (int)obuSize;
            }
            // The bytes are copied because the caller's array can be the reused scratch buffer.
            return new EncodedWinFrame(annexB.AsSpan(0, length).ToArray(), hasSequenceHeader, timestampMicros, null, null, null, codec);
        }

        // H.264 and HEVC: walk the start codes, cache parameter sets, drop delimiters, and write
        // every other NAL as a 4-byte big-endian length followed by its bytes.
        bool hevc = codec == "h265";
        bool keyframe = false;
        _avccScratch.SetLength(0);
        Span<byte> lengthPrefix = stackalloc byte[4];
        // prefixLen records whether each start code had 3 or 4 bytes, so the NAL body starts right
        // after it.
        int pos = FindStartCode(annexB, 0, length, out int prefixLen);
        while (pos >= 0)
        {
            int nalStart = pos + prefixLen;
            int next = FindStartCode(annexB, nalStart, length, out int nextPrefixLen);
            // The last NAL runs to the end of the sample. In 65 88 00 00 00 00 01, FindStartCode
            // matches at the second zero, where four bytes read 00 00 00 01, so one zero remains
            // at the end of this NAL for the trim below.
            int nalEnd = next >= 0 ? next : length;
            // trailing_zero_8bits before the next start code belong to no NAL unit.
            while (nalEnd > nalStart && annexB[nalEnd - 1] == 0) nalEnd--;
            if (nalEnd > nalStart)
            {
                byte[]? copy = null;
                // HEVC takes the type from bits 1-6 of the first header byte, H.264 from the low
                // five bits: HEVC 0x40 gives 32 and 0x26 gives 19, a keyframe in 16..21; H.264
                // 0x67 gives 7 and 0x65 gives 5.
                int nalType = hevc ? (annexB[nalStart] >> 1) & 0x3F : annexB[nalStart] & 0x1F;
                if (hevc)
                {
                    // A non-null copy withholds the NAL from the payload: parameter sets are
                    // stored as fresh arrays, and delimiters get an empty marker.
                    switch (nalType)
                    {
                        case 32: _lastVps = copy = annexB[nalStart..nalEnd]; break;
                        case 33: _lastSps = copy = annexB[nalStart..nalEnd]; break;
                        case 34: _lastPps = copy = annexB[nalStart..nalEnd]; break;
                        case 35: copy = Array.Empty<byte>(); break; // AUD
                        case >= 16 and <= 21: keyframe = true; break; // BLA/IDR/CRA
                    }
                }
                else
                {
                    switch (nalType)
                    {
                        case 7: _lastSps = copy = annexB[nalStart..nalEnd]; break;
                        case 8: _lastPps = copy = annexB[nalStart..nalEnd]; break;
                        case 9: copy = Array.Empty<byte>(); break; // AUD
                        // Only type 5 marks an H.264 keyframe.
                        case 5: keyframe = true; break;
                    }
                }
                // Everything else, including SEI and slices, goes out length-prefixed with its
                // bytes copied as they are.
                if (copy == null)
                {
                    BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, nalEnd - nalStart);
                    _avccScratch.Write(lengthPrefix);
                    _avccScratch.Write(annexB, nalStart, nalEnd - nalStart);
                }
            }
            pos = next;
            prefixLen = nextPrefixLen;
        }

        // A sample holding only parameter sets or delimiters yields no frame, yet the sets stay
        // cached for the next keyframe.
        if (_avccScratch.Length == 0) return null;
        // Keyframes carry the cached sets, which can come from an earlier sample; other frames
        // carry none.
        return new EncodedWinFrame(
            _avccScratch.ToArray(),
            keyframe,
            timestampMicros,
            keyframe ? _lastSps : null,
            keyframe ? _lastPps : null,
            keyframe && hevc ? _lastVps : null,
            codec);
    }

    /// <summary>
    /// Takes the transform's first offered output type, index 0, after a stream change; returns
    /// true only if SetOutputType accepts it.
    /// </summary>
    private bool TryRenegotiateOutputTypeLocked()
    {
        if (_mft == null) return false;
        
        IMFMediaType? availType = null;
        try
        {
            int hr = _mft.GetOutputAvailableType(_outStreamId, 0, out availType);
            if (hr != 0 || availType == null)
            {
                HostLog.Warn($"[MF] GetOutputAvailableType failed hr=0x{hr:X8}");
                return false;
            }

            hr = _mft.SetOutputType(_outStreamId, availType, 0);
            HostLog.Info($"[MF] Renegotiated SetOutputType hr=0x{hr:X8}");
            return hr == 0;
        }
        finally
        {
            ReleaseCom(ref availType);
        }
    }

    /// <summary>
    /// Asks the encoder for a keyframe and raises the pending flag. Unforced requests within 350 ms
    /// of the last accepted one are ignored, so requests at ticks 1,000 and 1,200 send only the
    /// first; force always gets through and restarts the window. Without a transform the request is
    /// dropped, and COM errors are only logged.
    /// </summary>
    public void RequestKeyframe(bool force = false)
    {
        lock (_sync)
        {
            if (_mft == null) return;

            long now = Environment.TickCount64;
            if (!force && now - _lastForcedKeyframeTickMs < 350)
                return;

            _lastForcedKeyframeTickMs = now;
            // The flag rises before the encoder is asked, so HasPendingKeyframe reads true even
            // when ICodecAPI is missing or the call fails.
            Volatile.Write(ref _pendingKeyframeFlag, 1);

            try
            {
                if (_mft is ICodecAPI codecApi)
                {
                    Guid forceKey = CODECAPI_AVEncVideoForceKeyFrame;
                    var keyframeVal = NativeVariant.FromUInt32(1);
                    int hr = codecApi.SetValue(ref forceKey, ref keyframeVal);
                    HostLog.Info($"[MF] RequestKeyframe (CODECAPI_AVEncVideoForceKeyFrame, force={force}) hr=0x{hr:X8}");
                }
                else
                {
                    HostLog.Warn("[MF] RequestKeyframe skipped: encoder does not implement ICodecAPI");
                }
            }
            catch (Exception ex)
            {
                HostLog.Warn("[MF] RequestKeyframe exception: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Finds the next 00 00 01 or 00 00 00 01 at or after offset, preferring the 4-byte form at the
    /// same position, and reports its length in scLen; returns -1 with scLen 0 when none remains.
    /// The loop ends at length - 3 to keep the three-byte check in range, and the four-byte check
    /// tests i + 3 &lt; length first.
    /// </summary>
    private static int FindStartCode(byte[] buf, int offset, int length, out int scLen)
    {
        for (int i = offset; i <= length - 3; i++)
        {
            if (buf[i] == 0 && buf[i + 1] == 0)
            {
                if (i + 3 < length && buf[i + 2] == 0 && buf[i + 3] == 1) { scLen = 4; return i; }
                if (buf[i + 2] == 1) { scLen = 3; return i; }
            }
        }
        scLen = 0; return -1;
    }

    /// <summary>
    /// Releases both ring slots and resets the size and slot index, so the next sync frame rebuilds
    /// starting at slot 0.
    /// </summary>
    private void ReleaseSyncInputRingLocked()
    {
        for (int i = 0; i < _syncInSamples.Length; i++)
        {
            ReleaseCom(ref _syncInBufs[i]);
            ReleaseCom(ref _syncInSamples[i]);
        }
        _syncInBufSize = 0;
        _syncInSlot = 0;
    }

    /// <summary>
    /// Releases the cached raw pointer and both wrappers, and zeroes the size so the next drain
    /// allocates again.
    /// </summary>
    private void ReleaseReusableOutputLocked()
    {
        if (_reusableOutSamplePtr != IntPtr.Zero)
        {
            Marshal.Release(_reusableOutSamplePtr);
            _reusableOutSamplePtr = IntPtr.Zero;
        }
        ReleaseCom(ref _reusableOutBuf);
        ReleaseCom(ref _reusableOutSample);
        _reusableOutBufSize = 0;
    }

    /// <summary>
    /// Tears down the transform and everything tied to it: ready and mode flags, async credits, the
    /// pending keyframe flag, timestamp maps, the input ring and the reusable output. An activation
    /// object gets ShutdownObject before release, with any exception from it ignored; _frameIndex,
    /// cached parameter sets and Media Foundation startup are left to ConfigureLocked and Dispose.
    /// </summary>
    private void DisposeMftLocked()
    {
        _isReady = false;
        _isHardware = false;
        _isAsyncMft = false;
        _asyncInputCredits = 0;
        _asyncOutputCredits = 0;
        _consecutiveEmptyOutputs = 0;
        Volatile.Write(ref _pendingKeyframeFlag, 0);
        _eventGen = null;
        _pendingTimestamps.Clear();
        _sampleTimeToCaptureMicros.Clear();
        _sampleTimeOrder.Clear();
        ReleaseSyncInputRingLocked();
        ReleaseReusableOutputLocked();
        ReleaseCom(ref _mft);
        if (_activeActivate != null)
        {
            try { _activeActivate.ShutdownObject(); } catch { }
            ReleaseCom(ref _activeActivate);
        }
    }

    /// <summary>
    /// Releases a runtime callable wrapper and nulls the reference, so a second call on the same
    /// variable does nothing; exceptions from the release are swallowed.
    /// </summary>
    private static void ReleaseCom<T>(ref T? obj) where T : class
    {
        if (obj != null)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
            }
            catch
            {
            }
            obj = null;
        }
    }

    /// <summary>
    /// Tears down the transform, then shuts Media Foundation down if this instance started it; a
    /// second call only repeats the teardown of a null transform.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            DisposeMftLocked();
            if (_mfStarted)
            {
                MFShutdown();
                _mfStarted = false;
            }
        }
    }

    /// <summary>
    /// Explicit layout of a COM VARIANT for ICodecAPI: vt at offset 0, the value at offset 8, 24
    /// bytes in all. Only the boolean and unsigned 32-bit forms are built here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct NativeVariant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(2)] public ushort wReserved1;
        [FieldOffset(4)] public ushort wReserved2;
        [FieldOffset(6)] public ushort wReserved3;
        /// <summary>
        /// boolVal, ulVal and llVal overlap at offset 8; vt says which one is meaningful.
        /// </summary>
        [FieldOffset(8)] public short boolVal;
        [FieldOffset(8)] public uint ulVal;
        [FieldOffset(8)] public long llVal;
        [FieldOffset(16)] public long reservedPtr;

        /// <summary>
        /// True is stored as -1, the COM VARIANT_TRUE value.
        /// </summary>
        public static NativeVariant FromBool(bool value) => new()
        {
            vt = 11, // VT_BOOL
            boolVal = value ? (short)-1 : (short)0
        };

        public static NativeVariant FromUInt32(uint value) => new()
        {
            vt = 19, // VT_UI4
            ulVal = value
        };
    }

    /// <summary>
    /// Only IsSupported, IsModifiable, GetValue and SetValue have real signatures; the void entries
    /// only hold vtable slots so the later methods keep their positions.
    /// </summary>
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICodecAPI
    {
        [PreserveSig] int IsSupported(ref Guid api);
        [PreserveSig] int IsModifiable(ref Guid api);
        void GetParameterRange();
        void GetParameterValues();
        void GetDefaultValue();
        [PreserveSig] int GetValue(ref Guid api, out NativeVariant value);
        [PreserveSig] int SetValue(ref Guid api, ref NativeVariant value);
    }

    /// <summary>
    /// Input and output filter passed by reference to MFTEnumEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// Filled by GetOutputStreamInfo: dwFlags decides who allocates output samples, and cbSize is a
    /// lower bound for the reusable output buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    /// <summary>
    /// Passed by reference to ProcessOutput; pSample and pEvents are raw COM pointers whose
    /// references DrainSingleProcessOutputLocked manages by hand.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public IntPtr pSample;
        public uint dwStatus;
        public IntPtr pEvents;
    }

    /// <summary>
    /// Entries declared void with no parameters only reserve vtable slots and are never called.
    /// </summary>
    [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransform
    {
        [PreserveSig] int GetStreamLimits(out uint a, out uint b, out uint c, out uint d);
        [PreserveSig] int GetStreamCount(out uint pcInputStreams, out uint pcOutputStreams);
        [PreserveSig] int GetStreamIDs(uint dwInputIDArraySize, out uint pdwInputIDs, uint dwOutputIDArraySize, out uint pdwOutputIDs);
        void GetInputStreamInfo();
        [PreserveSig] int GetOutputStreamInfo(uint dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo);
        [PreserveSig] int GetAttributes(out IMFAttributes? pAttributes);
        void GetInputStreamAttributes();
        void GetOutputStreamAttributes();
        void DeleteInputStream();
        void AddInputStreams();
        void GetInputAvailableType();
        [PreserveSig] int GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, out IMFMediaType? ppType);
        [PreserveSig] int SetInputType(uint dwInputStreamID, IMFMediaType? pType, uint dwFlags);
        [PreserveSig] int SetOutputType(uint dwOutputStreamID, IMFMediaType? pType, uint dwFlags);
        void GetInputCurrentType();
        void GetOutputCurrentType();
        void GetInputStatus();
        void GetOutputStatus();
        void SetOutputBounds();
        void ProcessEvent();
        [PreserveSig] int ProcessMessage(uint eMessage, nint ulParam);
        [PreserveSig] int ProcessInput(uint dwInputStreamID, IMFSample? pSample, uint dwFlags);
        [PreserveSig] int ProcessOutput(uint dwFlags, uint cOutputBufferCount, ref MFT_OUTPUT_DATA_BUFFER pOutputSamples, out uint pdwStatus);
    }

    /// <summary>Activation object for an enumerated MFT.</summary>
    [ComImport, Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFActivate
    {
        // Inherited IMFAttributes slots must be present so ActivateObject/ShutdownObject
        // keep their real vtable offsets. They are never marshalled by managed callers.
        void _AttrGetItem(); void _AttrGetItemType(); void _AttrCompareItem();
        void _AttrCompare(); void _AttrGetUINT32(); void _AttrGetUINT64();
        void _AttrGetDouble(); void _AttrGetGUID(); void _AttrGetStringLength();
        void _AttrGetString(); void _AttrGetAllocatedString(); void _AttrGetBlobSize();
        void _AttrGetBlob(); void _AttrGetAllocatedBlob(); void _AttrGetUnknown();
        void _AttrSetItem(); void _AttrDeleteItem(); void _AttrDeleteAllItems();
        void _AttrSetUINT32(); void _AttrSetUINT64(); void _AttrSetDouble();
        void _AttrSetGUID(); void _AttrSetString(); void _AttrSetBlob();
        void _AttrSetUnknown(); void _AttrLockStore(); void _AttrUnlockStore();
        void _AttrGetCount(); void _AttrGetItemByIndex(); void _AttrCopyAllItems();

        [PreserveSig] int ActivateObject(ref Guid riid, out IntPtr ppv);
        [PreserveSig] int ShutdownObject();
        [PreserveSig] int DetachObject();
    }

    /// <summary>
    /// Partial IMFAttributes: only the used getters and setters have real signatures, and the
    /// declaration ends at SetGUID because no later slot is called.
    /// </summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        [PreserveSig] int GetUINT32(ref Guid guidKey, out uint punValue);
        [PreserveSig] int GetUINT64(ref Guid guidKey, out ulong punValue);
        void GetDouble();
        void GetGUID();
        [PreserveSig] int GetStringLength(ref Guid guidKey, out uint pcchLength);
        [PreserveSig] int GetString(ref Guid guidKey, IntPtr pwszValue, uint cchBufSize, out uint pcchLength);
        void GetAllocatedString(); void GetBlobSize(); void GetBlob();
        void GetAllocatedBlob(); void GetUnknown(); void SetItem();
        [PreserveSig] int DeleteItem(ref Guid guidKey);
        void DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid guidKey, uint unValue);
        [PreserveSig] int SetUINT64(ref Guid guidKey, ulong unValue);
        void SetDouble();
        [PreserveSig] int SetGUID(ref Guid guidKey, ref Guid guidValue);
    }

    /// <summary>
    /// Lock exposes the buffer memory until Unlock; SetCurrentLength marks how many bytes are
    /// valid.
    /// </summary>
    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out IntPtr ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out uint pcbCurrentLength);
        [PreserveSig] int SetCurrentLength(uint cbCurrentLength);
        [PreserveSig] int GetMaxLength(out uint pcbMaxLength);
    }

    /// <summary>
    /// Attribute slots come first because IMFSample derives from IMFAttributes; the sample methods
    /// follow in vtable order.
    /// </summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void _AttrGetItem(); void _AttrGetItemType(); void _AttrCompareItem();
        void _AttrCompare(); void _AttrGetUINT32(); void _AttrGetUINT64();
        void _AttrGetDouble(); void _AttrGetGUID(); void _AttrGetStringLength();
        void _AttrGetString(); void _AttrGetAllocatedString(); void _AttrGetBlobSize();
        void _AttrGetBlob(); void _AttrGetAllocatedBlob(); void _AttrGetUnknown();
        void _AttrSetItem(); void _AttrDeleteItem(); void _AttrDeleteAllItems();
        void _AttrSetUINT32(); void _AttrSetUINT64(); void _AttrSetDouble();
        void _AttrSetGUID(); void _AttrSetString(); void _AttrSetBlob();
        void _AttrSetUnknown(); void _AttrLockStore(); void _AttrUnlockStore();
        void _AttrGetCount(); void _AttrGetItemByIndex(); void _AttrCopyAllItems();
        void GetSampleFlags(); void SetSampleFlags();
        [PreserveSig] int GetSampleTime(out long phnsSampleTime);
        [PreserveSig] int SetSampleTime(long hnsSampleTime);
        [PreserveSig] int GetSampleDuration(out long phnsSampleDuration);
        [PreserveSig] int SetSampleDuration(long hnsSampleDuration);
        [PreserveSig] int GetBufferCount(out uint pdwBufferCount);
        [PreserveSig] int GetBufferByIndex(uint dwIndex, out IMFMediaBuffer? ppBuffer);
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer? ppBuffer);
        [PreserveSig] int AddBuffer(IMFMediaBuffer? pBuffer);
    }
    [ComImport, Guid("df598932-f10c-4e39-bba2-c308f101daa3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaEvent
    {
        // IMFAttributes placeholders preserve the inherited vtable layout before
        // the event's own methods. Managed code never calls these slots.
        void _AttrGetItem(); void _AttrGetItemType(); void _AttrCompareItem();
        void _AttrCompare(); void _AttrGetUINT32(); void _AttrGetUINT64();
        void _AttrGetDouble(); void _AttrGetGUID(); void _AttrGetStringLength();
        void _AttrGetString(); void _AttrGetAllocatedString(); void _AttrGetBlobSize();
        void _AttrGetBlob(); void _AttrGetAllocatedBlob(); void _AttrGetUnknown();
        void _AttrSetItem(); void _AttrDeleteItem(); void _AttrDeleteAllItems();
        void _AttrSetUINT32(); void _AttrSetUINT64(); void _AttrSetDouble();
        void _AttrSetGUID(); void _AttrSetString(); void _AttrSetBlob();
        void _AttrSetUnknown(); void _AttrLockStore(); void _AttrUnlockStore();
        void _AttrGetCount(); void _AttrGetItemByIndex(); void _AttrCopyAllItems();

        /// <summary>
        /// Returns the event type code that PollAsyncEventsLocked compares with MEError,
        /// METransformNeedInput and METransformHaveOutput; GetStatus supplies the event's HRESULT.
        /// </summary>
        [PreserveSig] int GetType(out uint pmet);
        [PreserveSig] int GetExtendedType(out Guid pguidExtendedType);
        [PreserveSig] int GetStatus(out int phrStatus);
    }

    /// <summary>Event delivery interface exposed by asynchronous MFTs after MF_TRANSFORM_ASYNC_UNLOCK.</summary>
    [ComImport, Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaEventGenerator
    {
        /// <summary>
        /// Only GetEvent is declared; PollAsyncEventsLocked passes MF_EVENT_FLAG_NO_WAIT so an
        /// empty queue returns at once.
        /// </summary>
        [PreserveSig] int GetEvent(uint dwFlags, out IMFMediaEvent? ppEvent);
    }
}
