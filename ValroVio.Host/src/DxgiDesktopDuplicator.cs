using System.Runtime.InteropServices;
using System.Security.Principal;
using ValroVio.Protocol;
namespace ValroVio.Host;
public sealed class DxgiDesktopDuplicator : IDisposable
{
private const int D3D_DRIVER_TYPE_HARDWARE = 1;
private const uint D3D11_SDK_VERSION = 7;
private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
private const uint D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
private const uint D3D11_USAGE_DEFAULT = 0;
private const uint D3D11_USAGE_STAGING = 3;
private const uint D3D11_CPU_ACCESS_READ = 0x20000;
private const uint D3D11_MAP_READ = 1;
const uint D3D11_BIND_RENDER_TARGET = 0x20;
const uint DXGI_FORMAT_NV12 = 103;
private const int ConvertMaxBands = 8;

[DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
private static extern int D3D11CreateDevice(nint pAdapter, int DriverType, nint Software, uint Flags, nint pFeatureLevels, uint FeatureLevels, uint SDKVersion, out nint ppDevice, out int pFeatureLevel, out nint ppImmediateContext);

[StructLayout(LayoutKind.Sequential)]
private struct D3D11_TEXTURE2D_DESC
{
public uint Width, Height, MipLevels, ArraySize, Format;
public uint SampleCount, SampleQuality, Usage, BindFlags;
public uint CPUAccessFlags, MiscFlags;
}
[StructLayout(LayoutKind.Sequential)]
private struct D3D11_MAPPED_SUBRESOURCE
{
public nint pData;
public uint RowPitch, DepthPitch;
}
[StructLayout(LayoutKind.Sequential)]
private struct D3D11_VIDEO_PROCESSOR_CONTENT_DESC
{
public uint InputFrameFormat, InputFpsNum, InputFpsDen;
public uint InputWidth, InputHeight;
public uint OutputFpsNum, OutputFpsDen;
public uint OutputWidth, OutputHeight;
public uint Usage;
}
[StructLayout(LayoutKind.Sequential)]
private struct D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
{
public uint FourCC;
public uint ViewDimension;
public uint MipSlice;
public uint ArraySlice;
}
[StructLayout(LayoutKind.Sequential)]
private struct D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
{
public uint ViewDimension;
public uint MipSlice;
public uint Pad1, Pad2;
}
[StructLayout(LayoutKind.Sequential)]
private struct D3D11_VIDEO_PROCESSOR_STREAM
{
public int Enable;
public uint OutputIndex;
public uint InputFrameOrField;
public uint PastFrames;
public uint FutureFrames;
public nint ppPastSurfaces;
public nint pInputSurface;
public nint ppFutureSurfaces;
public nint ppPastSurfacesRight;
public nint pInputSurfaceRight;
public nint ppFutureSurfacesRight;
}
[StructLayout(LayoutKind.Sequential)]
private struct DXGI_OUTDUPL_FRAME_INFO
{
public long LastPresentTime, LastMouseUpdateTime;
public uint AccumulatedFrames;
public int RectsCoalesced, ProtectedContentMaskedOut;
public long PointerPosX, PointerPosY;
public uint TotalMetadataBufferSize, PointerShapeBufferSize;
}
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetAdapterDel(nint self, out nint adapter);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumOutputsDel(nint self, uint idx, out nint output);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DuplicateOutputDel(nint self, nint device, out nint dup);
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
private struct DXGI_ADAPTER_DESC
{
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
	public string Description;
	public uint VendorId, DeviceId, SubSysId, Revision;
	public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
	public long AdapterLuid;
}
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetAdapterDescDel(nint self, out DXGI_ADAPTER_DESC desc);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AcquireNextFrameDel(nint self, uint timeout, out DXGI_OUTDUPL_FRAME_INFO info, out nint res);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseFrameDel(nint self);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GetTexDescDel(nint self, out D3D11_TEXTURE2D_DESC desc);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyResourceDel(nint self, nint dst, nint src);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapDel(nint self, nint res, uint sub, uint mapType, uint mapFlags, out D3D11_MAPPED_SUBRESOURCE mapped);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapDel(nint self, nint res, uint sub);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture2DDel(nint self, ref D3D11_TEXTURE2D_DESC desc, nint initData, out nint tex);
// D3D11 Video Processor delegates
[StructLayout(LayoutKind.Sequential)]
private struct RECT { public int Left, Top, Right, Bottom; }
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
private delegate int CreateVideoProcessorEnumeratorDel(nint self, ref D3D11_VIDEO_PROCESSOR_CONTENT_DESC desc, out nint ppEnum);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
private delegate int CreateVideoProcessorDel(nint self, nint pEnum, uint rateConversionIndex, out nint ppVp);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
private delegate int CreateVideoProcessorInputViewDel(nint self, nint pResource, nint pEnum, ref D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC desc, out nint ppView);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
private delegate int CreateVideoProcessorOutputViewDel(nint self, nint pResource, nint pEnum, ref D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC desc, out nint ppView);
[UnmanagedFunctionPointer(CallingConvention.StdCall)]
private delegate int VideoProcessorBltDel(nint self, nint vp, nint outputView, uint outputFrame, uint streamCount, ref D3D11_VIDEO_PROCESSOR_STREAM streams);
// ID3D11VideoContext VTable offsets:
//   13: VideoProcessorSetOutputTargetRect
//   15: VideoProcessorSetOutputColorSpace
//   27: VideoProcessorSetStreamFrameFormat
//   28: VideoProcessorSetStreamColorSpace
//   30: VideoProcessorSetStreamSourceRect
//   31: VideoProcessorSetStreamDestRect
//   37: VideoProcessorSetStreamAutomaticProcessingMode
//   53: VideoProcessorBlt
// ID3D11VideoDevice VTable offsets:
//   4: CreateVideoProcessor
//   8: CreateVideoProcessorInputView
//   9: CreateVideoProcessorOutputView
//   10: CreateVideoProcessorEnumerator
// ID3D11Device VTable offset:
//   5: CreateTexture2D
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetOutputTargetRectDel(nint self, nint vp, int enable, ref RECT rect);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetOutputColorSpaceDel(nint self, nint vp, ref uint colorSpace);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetStreamFrameFormatDel(nint self, nint vp, uint streamIdx, uint format);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetStreamColorSpaceDel(nint self, nint vp, uint streamIdx, ref uint colorSpace);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetStreamSourceRectDel(nint self, nint vp, uint streamIdx, int enable, ref RECT rect);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetStreamDestRectDel(nint self, nint vp, uint streamIdx, int enable, ref RECT rect);
[UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VpSetStreamAutoProcessingModeDel(nint self, nint vp, uint streamIdx, int enable);
private static readonly Guid IID_ID3D11VideoDevice = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
private static readonly Guid IID_ID3D11VideoContext = new("61F21C45-3C0E-4a74-9CEA-67100D9AB5E4");
private nint _device, _context, _duplication;
private nint _stagingTex;
private int _stagingSrcWidth, _stagingSrcHeight;
private uint _stagingSrcFormat;
// D3D11 Video Processor pipeline (GPU-side BGRA->NV12 using VPBlt).
// Lazily created on first frame once we know source dimensions/format.
private nint _videoDevice;
private nint _videoContext;
private nint _vpEnum;
private nint _vp;
private nint _vpInputTex;
private nint _vpInputView;
private nint _vpOutputNv12Tex;
private nint _vpOutputView;
private nint _vpStagingNv12Tex;
private uint _vpSrcFormat;
private uint _vpTexSrcW, _vpTexSrcH;
private int _vpSrcW, _vpSrcH;
private int _vpDstW, _vpDstH;
private bool _vpDisabled;
private int _width, _height;
private byte[] _nv12Buffer = Array.Empty<byte>();
private bool _hasCapturedInitialFrame;
private bool _disabled;
/// <summary>
/// Becomes true after the first successful initialization on this duplicator instance.
/// Prevents premature permanent disables during transient session-attach windows.
/// </summary>
private bool _everSucceeded;
/// <summary>
/// Logs the first successful frame so operators can confirm which conversion path is active.
/// </summary>
private bool _loggedFirstFrame;
/// <summary>
/// Human-readable GPU adapter description (e.g. "NVIDIA GeForce RTX 5060").
/// Populated during initialization for diagnostics.
/// </summary>
public string AdapterDescription { get; private set; } = "Unknown";
/// <summary>
/// Vendor name derived from the DXGI adapter's PCI Vendor ID.
/// </summary>
public string AdapterVendor { get; private set; } = "Unknown";
/// <summary>
/// Raw PCI Vendor ID reported by <c>IDXGIAdapter::GetDesc</c>.
/// </summary>
public uint AdapterVendorId { get; private set; }
/// <summary>
/// Last HRESULT captured during <see cref="TryInitialize"/> or <see cref="CaptureNV12"/>.
/// 0 means success, so the real DXGI error code is visible instead of just a
/// vague "failed" message.
/// </summary>
private int _lastErrorHResult;
public int LastErrorHResult => _lastErrorHResult;
public bool IsAvailable => !_disabled && _duplication != IntPtr.Zero;
public bool IsPermanentlyUnsupported => _disabled;
public string? PermanentDisableReason { get; private set; }
public int Width => _width;
public int Height => _height;
/// <summary>
/// True when we already have a NV12 frame we can reuse on a no-new-frame timeout tick.
/// </summary>
public bool HasCachedFrame => _hasCapturedInitialFrame && _nv12Buffer.Length > 0;
/// <summary>
/// Exposes the current cached frame so higher layers can reuse the last good capture
/// when a poll tick timed out before the display produced a new frame.
/// </summary>
public byte[]? CachedNv12Buffer => HasCachedFrame ? _nv12Buffer : null;
/// <summary>
/// True only when the last <see cref="CaptureNV12"/> observed a new desktop frame.
/// Timeouts and same-frame reuse keep this false.
/// </summary>
public bool LastFrameWasNew { get; private set; }
/// <summary>
/// True when the most recent NV12 produced for the encoder came from the GPU
/// D3D11 VideoProcessor path (zero CPU readback of RGB). False means the
/// CPU-side BGRA->NV12 fallback ran (staging + Map + parallel scalar). Helpful
/// for diagnostics; safe to read after <see cref="CaptureNV12"/>.
/// </summary>
public bool UsingGpuVideoProcessor { get; private set; }
/// <summary>
/// Timestamp in microseconds taken when the last new desktop frame was acquired.
/// </summary>
public ulong LastCaptureTimestampMicros { get; private set; }
/// <summary>
/// Resets capture state so the next poll cycle re-initializes DXGI Desktop
/// Duplication from scratch with the current thread desktop ownership.
/// </summary>
public void ResetForRebuild(string reason)
{
// With nothing allocated this does nothing and logs nothing. Permanent disable state is never
// cleared here.
if (_duplication != IntPtr.Zero || _device != IntPtr.Zero)
{
HostLog.Info($"[DXGI] Releasing Desktop Duplication for rebuild ({reason})");
ReleaseAll();
}
}
private void MarkPermanentlyDisabled(string reason)
{
_disabled = true;
PermanentDisableReason = reason;
HostLog.Info($"[DXGI] Permanently disabled: {reason}");
}
/// <summary>
/// Initialization failures are retried forever (locked desktop, UAC,
/// WinRE, service session convergence). Never set <see cref="_disabled"/>
/// from this path — that only happens via the platform classifier.
/// </summary>
private int _lastInitFailHr;
private long _lastInitFailLogMs;
private void LogInitFailureRateLimited(string step, int hr)
{
_lastErrorHResult = hr;
var now = Environment.TickCount64;
// The same HRESULT is logged at most once every 5000 ms. A different HRESULT is logged
// immediately, so a change in failure mode is never hidden. _lastErrorHResult is always updated,
// even when the log line is skipped.
if (hr != _lastInitFailHr || (now - _lastInitFailLogMs) >= 5000)
{
_lastInitFailHr = hr;
_lastInitFailLogMs = now;
if (DxgiErrorClassifier.IsExpectedDesktopSwitchError(hr))
{
HostLog.Info($"[DXGI] {step} transient hr=0x{hr:X8} (will retry automatically)");
}
else
{
HostLog.Warn($"[DXGI] {step} failed hr=0x{hr:X8} (will retry automatically)");
}
}
}
// Minimal D3D11 + DXGI Desktop Duplication for NV12 staging.
public unsafe bool TryInitialize(int outputIndex = 0)
{
// _disabled is set only by the platform classifier and stays set for the life of this instance.
// Every other failure returns false and is retried on a later call.
if (_disabled)
{
return false;
}
// An existing duplication is reused. Callers force a rebuild through ResetForRebuild or through
// the ReleaseAll calls on capture errors.
if (_duplication != IntPtr.Zero)
{
return true;
}
var sessionId = Win32DesktopInterop.GetCurrentSessionId();
var remoteSession = Win32DesktopInterop.IsRemoteRdpSession();
// Checked with HRESULT 0 before any device is created, so environments classified as unable to
// capture are rejected without touching D3D11.
if (DxgiErrorClassifier.TryGetPermanentDisableReason(sessionId, remoteSession, errorHResult: 0, hasEverSucceeded: _everSucceeded, out var earlyReason))
{
MarkPermanentlyDisabled(earlyReason!);
return false;
}
// Leftovers from a partial earlier attempt are released so each attempt starts from zero
// references.
ReleaseAll();
// Captured before this attempt can set _everSucceeded, so the log can tell a first init from a
// rebuild.
var wasInitializedBefore = _everSucceeded;
try
{
// BGRA support is critical for DXGI Desktop Duplication on some systems.
// Retry without VIDEO_SUPPORT first, then without any special flags.
uint[] flagCandidates = { D3D11_CREATE_DEVICE_VIDEO_SUPPORT | D3D11_CREATE_DEVICE_BGRA_SUPPORT, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0u };
int hr = -1;
int featureLevel = 0;
uint usedFlags = 0;
foreach (var flags in flagCandidates)
{
hr = D3D11CreateDevice(IntPtr.Zero, D3D_DRIVER_TYPE_HARDWARE, IntPtr.Zero, flags, IntPtr.Zero, 0, D3D11_SDK_VERSION, out _device, out featureLevel, out _context);
if (hr == 0 && _device != IntPtr.Zero)
{
usedFlags = flags;
break;
}
}
if (hr != 0 || _device == IntPtr.Zero)
{
ReleaseAll();
_lastErrorHResult = hr;
if (DxgiErrorClassifier.TryGetPermanentDisableReason(
sessionId, remoteSession, hr, _everSucceeded, out var reason))
{
MarkPermanentlyDisabled(reason!);
}
else
{
LogInitFailureRateLimited("D3D11CreateDevice", hr);
}
return false;
}
var dxgiDeviceIid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
hr = Marshal.QueryInterface(_device, in dxgiDeviceIid, out var dxgiDevice);
if (hr != 0)
{
ReleaseAll();
if (DxgiErrorClassifier.TryGetPermanentDisableReason(
sessionId, remoteSession, hr, _everSucceeded, out var reason))
{
MarkPermanentlyDisabled(reason!);
}
else
{
LogInitFailureRateLimited("QueryInterface(IDXGIDevice)", hr);
}
return false;
}
try
{
// IDXGIDevice::GetAdapter is at vtable slot 7. Every slot index in this file depends on the exact
// interface layout; a wrong index calls an unrelated method.
var getAdapter = Marshal.GetDelegateForFunctionPointer<GetAdapterDel>(GetVTableEntry(dxgiDevice, 7));
hr = getAdapter(dxgiDevice, out var adapter);
if (hr != 0 || adapter == IntPtr.Zero)
{
ReleaseAll();
LogInitFailureRateLimited("GetAdapter", hr);
return false;
}
try
{
// Query adapter description for diagnostics (GPU name + vendor).
var getAdapterDesc = Marshal.GetDelegateForFunctionPointer<GetAdapterDescDel>(GetVTableEntry(adapter, 8));
// The adapter description is for diagnostics only. If GetDesc fails the properties keep their
// previous values and initialization continues.
if (getAdapterDesc(adapter, out var adapterDesc) == 0)
{
// The fixed 128-character buffer may carry trailing NULs and spaces, which are trimmed for the
// log.
AdapterDescription = adapterDesc.Description?.TrimEnd('\0').Trim() ?? "Unknown";
AdapterVendorId = adapterDesc.VendorId;
AdapterVendor = MapVendorId(adapterDesc.VendorId);
}
var enumOutputs = Marshal.GetDelegateForFunctionPointer<EnumOutputsDel>(GetVTableEntry(adapter, 7));
hr = enumOutputs(adapter, (uint)outputIndex, out var output);
if (hr != 0 || output == IntPtr.Zero)
{
ReleaseAll();
LogInitFailureRateLimited($"EnumOutputs({outputIndex})", hr);
return false;
}
try
{
// IDXGIOutput1 exposes DuplicateOutput.
var iidOutput1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
hr = Marshal.QueryInterface(output, in iidOutput1, out var output1);
if (hr != 0)
{
ReleaseAll();
if (DxgiErrorClassifier.TryGetPermanentDisableReason(
sessionId, remoteSession, hr, _everSucceeded, out var reason))
{
MarkPermanentlyDisabled(reason!);
}
else
{
LogInitFailureRateLimited("QueryInterface(IDXGIOutput1)", hr);
}
return false;
}
try
{
var duplicateOutput = Marshal.GetDelegateForFunctionPointer<DuplicateOutputDel>(GetVTableEntry(output1, 22));
// The duplication is bound to this thread's current desktop. After a desktop switch it reports
// ACCESS_LOST and has to be recreated.
hr = duplicateOutput(output1, _device, out _duplication);
if (hr != 0 || _duplication == IntPtr.Zero)
{
ReleaseAll();
_lastErrorHResult = hr;
if (DxgiErrorClassifier.TryGetPermanentDisableReason(
sessionId, remoteSession, hr, _everSucceeded, out var reason))
{
MarkPermanentlyDisabled(reason!);
}
else
{
LogInitFailureRateLimited("DuplicateOutput", hr);
}
return false;
}
// These are reset only after a full success. _everSucceeded later lets the classifier treat
// failures on a working machine as transient. Clearing _vpDisabled gives the GPU path another try
// on the new device.
_everSucceeded = true;
_lastErrorHResult = 0;
_loggedFirstFrame = false;
_vpDisabled = false;
var mode = wasInitializedBefore ? "rebuilt" : "initialized";
HostLog.Info($"[DXGI] Desktop Duplication {mode} (output={outputIndex}, featureLevel=0x{featureLevel:X}, flags=0x{usedFlags:X}, gpu=\"{AdapterDescription}\", vendor={AdapterVendor} [0x{AdapterVendorId:X4}], desktop={Win32DesktopInterop.GetCurrentThreadDesktopName()})");
return true;
}
finally
{
Marshal.Release(output1);
}
}
finally
{
Marshal.Release(output);
}
}
finally
{
Marshal.Release(adapter);
}
}
finally
{
Marshal.Release(dxgiDevice);
}
}
catch (Exception ex)
{
// Any COM or marshalling exception releases everything and falls back to the same retry path as an
// HRESULT failure.
ReleaseAll();
LogInitFailureRateLimited($"TryInitialize({ex.GetType().Name}: {ex.Message})", ex.HResult);
return false;
}
}
// PCI Vendor IDs we recognise. Anything else is reported as its raw hex id.
private static string MapVendorId(uint vendorId) => vendorId switch
{
0x10DE => "NVIDIA",
0x8086 => "Intel",
0x1002 or 0x1022 => "AMD",
0x4D4F or 0x5143 => "Qualcomm",
0x1414 => "Microsoft",
_ => $"Vendor(0x{vendorId:X4})"
};
/// <summary>
/// Acquires a desktop frame and produces an NV12 buffer.
/// On timeout the last captured frame is returned (or null if there is none yet).
/// Returns null on device errors or when the frame could not be read.
/// </summary>
/// <remarks>
/// Two paths are tried in order:
/// 1. <b>D3D11 Video Processor</b> (preferred when supported by the driver): the
/// source texture is copied into the VP input texture and converted by VPBlt
/// into an NV12 render-target texture. We then do a single CopyResource into a
/// CPU-readable staging tex and Map it, copying the NV12 planes into
/// <see cref="_nv12Buffer"/>. This skips the CPU-side BGRA->NV12 conversion.
/// 2. Automatic fallback to BGRA staging + Map + parallel BT.709 narrow-range
/// YUV conversion once the VP path has failed.
/// </remarks>
public unsafe byte[]? CaptureNV12(int timeoutMs = 16, int targetWidth = 0, int targetHeight = 0)
{
// Cleared first so every early return, including timeouts and errors, reports that no new desktop
// frame was seen.
LastFrameWasNew = false;
if (!IsAvailable)
{
return null;
}
try
{
var resource = IntPtr.Zero;
var acquire = Marshal.GetDelegateForFunctionPointer<AcquireNextFrameDel>(GetVTableEntry(_duplication, 8));
var hr = acquire(_duplication, (uint)timeoutMs, out var info, out resource);
if (hr == CaptureRecoveryConstants.DXGI_ERROR_WAIT_TIMEOUT)
{
// A timeout means the desktop did not present within timeoutMs. The previous NV12 buffer is
// returned as is, the same array instance, and LastFrameWasNew stays false. Before any frame has
// been captured this returns null.
return _hasCapturedInitialFrame && _nv12Buffer.Length > 0 ? _nv12Buffer : null;
}
// Any non-zero HRESULT or a null resource is treated like ACCESS_LOST: everything is released and
// the next TryInitialize call rebuilds the duplication. Timeout was handled above, so it never
// reaches this branch.
if (hr == CaptureRecoveryConstants.DXGI_ERROR_ACCESS_LOST || hr != 0 || resource == IntPtr.Zero)
{
// ACCESS_LOST is the normal path when the lock-screen desktop
// or a UAC secure desktop replaces the interactive desktop, and
// when an RDP client disconnects or reconnects. Desktop
// Duplication must be rebuilt against the new desktop, so
// release the duplication and the device; the next
// TryInitialize call re-opens against the new desktop.
_lastErrorHResult = hr;
if (DxgiErrorClassifier.IsExpectedDesktopSwitchError(hr))
{
HostLog.Info($"[DXGI] AcquireNextFrame ACCESS_LOST/desktop switch hr=0x{hr:X8} (releasing DXGI for auto-recovery)");
}
else
{
HostLog.Warn($"[DXGI] AcquireNextFrame failed hr=0x{hr:X8} (releasing DXGI for auto-recovery)");
}
ReleaseAll();
return null;
}
// A frame counts as new only when something was presented. Acquires that carry neither a present
// time nor accumulated frames do not count, for example a pointer-only update.
var dirtyFrame = info.LastPresentTime != 0 || info.AccumulatedFrames > 0;
// After the first capture, a frame that was not presented is released without any conversion. The
// very first acquire is always converted so that a cached buffer exists.
if (_hasCapturedInitialFrame && !dirtyFrame)
{
try
{
// The resource reference is dropped before ReleaseFrame. The finally block makes sure the frame is
// handed back to the duplication even if Release throws; otherwise the next AcquireNextFrame would
// fail.
Marshal.Release(resource);
}
finally
{
Marshal.GetDelegateForFunctionPointer<ReleaseFrameDel>(GetVTableEntry(_duplication, 14))(_duplication);
}
return _nv12Buffer.Length > 0 ? _nv12Buffer : null;
}
LastCaptureTimestampMicros = ValroVioConstants.NowMicros();
try
{
var iidTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
hr = Marshal.QueryInterface(resource, in iidTex, out var tex);
if (hr != 0)
{
HostLog.Warn($"[DXGI] QueryInterface(ID3D11Texture2D) failed hr=0x{hr:X8}");
return null;
}
try
{
var getDesc = Marshal.GetDelegateForFunctionPointer<GetTexDescDel>(GetVTableEntry(tex, 10));
getDesc(tex, out var src);
// Masking off the low bit rounds the width and height down to even values, which 2x2 chroma
// subsampling requires. For example, 1367x769 becomes 1366x768. The odd last column or row is
// dropped.
int w = (int)src.Width & ~1;
int h = (int)src.Height & ~1;
if (w < 2 || h < 2)
{
return null;
}
// Resolve target output dims. Default (0/0) preserves the
// original src-resolution behaviour.
int dstW = (targetWidth >= 64 && targetHeight >= 64) ? (targetWidth & ~1) : (w & ~1);
int dstH = (targetWidth >= 64 && targetHeight >= 64) ? (targetHeight & ~1) : (h & ~1);
// Try the GPU VideoProcessor first. Disabled once it has
// failed once (rare - e.g. fmt we can't feed the VP) so we
// don't retry-spin the device every frame.
if (!_vpDisabled && TryCaptureViaGpuVideoProcessor(tex, src, w, h, dstW, dstH))
{
_hasCapturedInitialFrame = true;
LastFrameWasNew = true;
return _nv12Buffer;
}
// The CPU path converts at source resolution (w x h). targetWidth and targetHeight only take
// effect on the GPU path, so the buffer size depends on which path ran.
EnsureStagingTexture(src);
var copyResource = Marshal.GetDelegateForFunctionPointer<CopyResourceDel>(GetVTableEntry(_context, 47));
copyResource(_context, _stagingTex, tex);
var map = Marshal.GetDelegateForFunctionPointer<MapDel>(GetVTableEntry(_context, 14));
var unmap = Marshal.GetDelegateForFunctionPointer<UnmapDel>(GetVTableEntry(_context, 15));
hr = map(_context, _stagingTex, 0, D3D11_MAP_READ, 0, out var mapped);
if (hr == 0)
{
try
{
// The buffer is reallocated only when the size changes. For 1920x1080 it holds 1920*1080*3/2 =
// 3,110,400 bytes: a 2,073,600-byte Y plane followed by 1,036,800 interleaved UV bytes.
if (_width != w || _height != h || _nv12Buffer.Length != w * h * 3 / 2)
{
_width = w;
_height = h;
_nv12Buffer = new byte[w * h * 3 / 2];
}
// DXGI_FORMAT_R8G8B8A8_UNORM (28) and _TYPELESS (29) are
// RGBA byte order. Everything else we treat as BGRA
// (DXGI_FORMAT_B8G8R8A8_UNORM = 87, _TYPELESS = 88,
// B8G8R8X8 = 90/91).
bool isRgba = src.Format == 28 || src.Format == 29;
// mapped.pData is valid only between Map and Unmap, so the conversion must finish inside this try
// block before the finally unmaps the texture.
ConvertPitchedBgraToNv12((byte*)mapped.pData, (int)mapped.RowPitch, w, h, _nv12Buffer, isRgba);
UsingGpuVideoProcessor = false;
_hasCapturedInitialFrame = true;
LastFrameWasNew = true;
if (!_loggedFirstFrame)
{
_loggedFirstFrame = true;
HostLog.Info($"[DXGI] First frame captured {w}x{h} format={src.Format} isRgba={isRgba} pitch={mapped.RowPitch} path=CPU-Fallback(BT.709, parallel)");
}
return _nv12Buffer;
}
finally
{
unmap(_context, _stagingTex, 0);
}
}
HostLog.Warn($"[DXGI] Map(staging) failed hr=0x{hr:X8}");
return null;
}
finally
{
Marshal.Release(tex);
}
}
finally
{
// Every path that got past the timeout and error checks ends here. The frame is released exactly
// once, and only after the texture interface has been released in the inner finally.
Marshal.Release(resource);
Marshal.GetDelegateForFunctionPointer<ReleaseFrameDel>(GetVTableEntry(_duplication, 14))(_duplication);
}
}
catch (Exception ex)
{
HostLog.Warn($"[DXGI] CaptureNV12 exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}");
// An exception leaves device state unknown, so the whole pipeline is torn down. _disabled is not
// touched, which means the next tick reinitializes.
ReleaseAll();
return null;
}
}
/// <summary>
/// Converts the acquired desktop texture to NV12 through the D3D11 Video
/// Processor and copies the result into <see cref="_nv12Buffer"/>. The
/// pipeline is created lazily on first use.
/// </summary>
/// <returns>True if the frame was converted; false on any failure
/// (caller falls back to CPU conversion and the VP path is disabled).</returns>
private unsafe bool TryCaptureViaGpuVideoProcessor(nint tex2d, D3D11_TEXTURE2D_DESC srcDesc, int srcW, int srcH, int dstW, int dstH)
{
// (Re)build the pipeline if needed.
if (!EnsureVideoProcessor(srcDesc, srcW, srcH, dstW, dstH))
{
return false;
}
try
{
// Copy source RGBA into our VP-input texture. We do this every
// frame because the desktop texture is owned by the duplication
// and only valid until ReleaseFrame; the VPInput tex is the
// long-lived counterpart we hand to the GPU VP.
var copyResource = Marshal.GetDelegateForFunctionPointer<CopyResourceDel>(GetVTableEntry(_context, 47));
// VideoProcessorBlt reads from the input view over _vpInputTex, so the desktop texture must be
// copied into it before the Blt. The copy also must happen before ReleaseFrame invalidates the
// source.
copyResource(_context, _vpInputTex, tex2d);
// VPBlt: source RGBA -> destination NV12 (BT.709 narrow).
var streams = new D3D11_VIDEO_PROCESSOR_STREAM
{
Enable = 1,
OutputIndex = 0,
InputFrameOrField = 0,
PastFrames = 0,
FutureFrames = 0,
pInputSurface = _vpInputView
};
var vpBlt = Marshal.GetDelegateForFunctionPointer<VideoProcessorBltDel>(GetVTableEntry(_videoContext, 53));
// One stream, output frame 0. The stream struct is passed by ref so that streamCount 1 matches a
// single element.
int hr = vpBlt(_videoContext, _vp, _vpOutputView, 0, 1, ref streams);
if (hr != 0)
{
HostLog.Warn($"[DXGI] VideoProcessorBlt failed hr=0x{hr:X8}; falling back to CPU BGRA->NV12");
DisableVideoProcessor();
return false;
}
// Now stage NV12 from the GPU output to a CPU-readable tex.
copyResource(_context, _vpStagingNv12Tex, _vpOutputNv12Tex);
var map = Marshal.GetDelegateForFunctionPointer<MapDel>(GetVTableEntry(_context, 14));
var unmap = Marshal.GetDelegateForFunctionPointer<UnmapDel>(GetVTableEntry(_context, 15));
hr = map(_context, _vpStagingNv12Tex, 0, D3D11_MAP_READ, 0, out var nv);
if (hr != 0 || nv.pData == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] Map(NV12 staging) failed hr=0x{hr:X8}; falling back to CPU BGRA->NV12");
DisableVideoProcessor();
return false;
}
try
{
// For example, 1280x720 gives 1,382,400 bytes: 921,600 for Y and 460,800 for UV.
int dstSize = dstW * dstH * 3 / 2;
if (_width != dstW || _height != dstH || _nv12Buffer.Length != dstSize)
{
_width = dstW;
_height = dstH;
_nv12Buffer = new byte[dstSize];
}
// NV12 layout: Y plane (width*height) followed by the
// interleaved UV plane (width*height/2). Copy it row-wise so
// we drop the GPU pitch padding (rows are dstWidth bytes;
// GPU pitch is usually padded up).
byte* src = (byte*)nv.pData;
int pitch = (int)nv.RowPitch; // bytes per row in our NV12
fixed (byte* dst = _nv12Buffer)
{
// When the row pitch equals the width, both planes are contiguous in the mapped memory, so a
// single copy suffices.
if (pitch == dstW)
{
Buffer.MemoryCopy(src, dst, dstSize, dstSize);
}
else
{
for (int y = 0; y < dstH; y++)
{
Buffer.MemoryCopy(src + (long)y * pitch, dst + (long)y * dstW, dstW, dstW);
}
// In the mapped NV12 texture the UV plane starts dstH rows of pitch bytes after the start, not at
// dstW*dstH.
byte* srcUv = src + (long)dstH * pitch;
byte* dstUv = dst + (long)dstH * dstW;
int uvRows = dstH / 2;
for (int y = 0; y < uvRows; y++)
{
Buffer.MemoryCopy(srcUv + (long)y * pitch, dstUv + (long)y * dstW, dstW, dstW);
}
}
}
UsingGpuVideoProcessor = true;
if (!_loggedFirstFrame)
{
_loggedFirstFrame = true;
HostLog.Info($"[DXGI] First frame captured src={srcW}x{srcH} -> out={dstW}x{dstH} format={srcDesc.Format} nv12Pitch={nv.RowPitch} path=GPU-VideoProcessor(BT.709)");
}
return true;
}
finally
{
unmap(_context, _vpStagingNv12Tex, 0);
}
}
catch (Exception ex)
{
HostLog.Warn($"[DXGI] GPU VideoProcessor exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}; falling back to CPU BGRA->NV12");
DisableVideoProcessor();
return false;
}
}
/// <summary>
/// Builds the D3D11 Video Processor pipeline (enumerator, processor, input
/// view, output view, staging tex) sized for the chosen src->dst. Releases
/// any previous pipeline. Returns false on any failure; the VP path is disabled.
/// </summary>
private unsafe bool EnsureVideoProcessor(D3D11_TEXTURE2D_DESC srcDesc, int srcW, int srcH, int dstW, int dstH)
{
// The pipeline is reused only when the texture format, texture size, source rect size and output
// size all match. Any difference rebuilds every VP object.
if (_vp != IntPtr.Zero
&& _vpSrcFormat == srcDesc.Format
&& _vpTexSrcW == srcDesc.Width && _vpTexSrcH == srcDesc.Height
&& _vpSrcW == srcW && _vpSrcH == srcH
&& _vpDstW == dstW && _vpDstH == dstH)
{
return true;
}
// Reuse-or-rebuild: first call or dim/fmt change -> tear down and make new.
ReleaseVideoProcessorPipeline();
try
{
// The video device and video context interfaces survive a pipeline rebuild. They are released only
// by DisableVideoProcessor or ReleaseAll.
if (_videoDevice == IntPtr.Zero)
{
var iidVD = IID_ID3D11VideoDevice;
int hrVd = Marshal.QueryInterface(_device, in iidVD, out _videoDevice);
if (hrVd != 0 || _videoDevice == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] QueryInterface(ID3D11VideoDevice) failed hr=0x{hrVd:X8}; using CPU BGRA->NV12 fallback");
DisableVideoProcessor();
return false;
}
}
if (_videoContext == IntPtr.Zero)
{
var iidVC = IID_ID3D11VideoContext;
int hrVc = Marshal.QueryInterface(_context, in iidVC, out _videoContext);
if (hrVc != 0 || _videoContext == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] QueryInterface(ID3D11VideoContext) failed hr=0x{hrVc:X8}; using CPU BGRA->NV12 fallback");
DisableVideoProcessor();
return false;
}
}
// Video processor content descriptor.
var contentDesc = new D3D11_VIDEO_PROCESSOR_CONTENT_DESC
{
InputFrameFormat = 0, // progressive
InputFpsNum = 60, InputFpsDen = 1,
InputWidth = (uint)srcW, InputHeight = (uint)srcH,
OutputFpsNum = 60, OutputFpsDen = 1,
OutputWidth = (uint)dstW, OutputHeight = (uint)dstH,
Usage = D3D11_USAGE_DEFAULT
};
// CreateVideoProcessorEnumerator
var createVPEnum = Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorEnumeratorDel>(GetVTableEntry(_videoDevice, 10));
int hrEnum = createVPEnum(_videoDevice, ref contentDesc, out _vpEnum);
if (hrEnum != 0 || _vpEnum == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateVideoProcessorEnumerator({srcW}x{srcH}->{dstW}x{dstH}) failed hr=0x{hrEnum:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// CreateVideoProcessor
var createVP = Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorDel>(GetVTableEntry(_videoDevice, 4));
int hrVp = createVP(_videoDevice, _vpEnum, 0, out _vp);
if (hrVp != 0 || _vp == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateVideoProcessor failed hr=0x{hrVp:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// Source-side texture (BGRA), used as input view binding.
var createTex = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDel>(GetVTableEntry(_device, 5));
// The copy of the duplication texture has the same size and format. BindFlags 0 with default usage
// makes it a valid CopyResource target and input-view resource here.
var srcTexDesc = new D3D11_TEXTURE2D_DESC
{
Width = srcDesc.Width, Height = srcDesc.Height,
MipLevels = 1, ArraySize = 1,
Format = srcDesc.Format,
SampleCount = 1, SampleQuality = 0,
Usage = D3D11_USAGE_DEFAULT,
BindFlags = 0,
CPUAccessFlags = 0,
MiscFlags = 0
};
int hr = createTex(_device, ref srcTexDesc, IntPtr.Zero, out _vpInputTex);
if (hr != 0 || _vpInputTex == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateTexture2D(VP input {srcDesc.Width}x{srcDesc.Height} fmt={srcDesc.Format}) failed hr=0x{hr:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// CreateVideoProcessorInputView (binds _vpInputTex -> _vpEnum)
var ivDesc = new D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
{
FourCC = 0, ViewDimension = 1, MipSlice = 0, ArraySlice = 0
};
var createIV = Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorInputViewDel>(GetVTableEntry(_videoDevice, 8));
hr = createIV(_videoDevice, _vpInputTex, _vpEnum, ref ivDesc, out _vpInputView);
if (hr != 0 || _vpInputView == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateVideoProcessorInputView failed hr=0x{hr:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// Output NV12 render-target texture, sized dstW x dstH exactly.
var outTexDesc = new D3D11_TEXTURE2D_DESC
{
Width = (uint)dstW, Height = (uint)dstH,
MipLevels = 1, ArraySize = 1,
Format = DXGI_FORMAT_NV12,
SampleCount = 1, SampleQuality = 0,
Usage = D3D11_USAGE_DEFAULT,
BindFlags = D3D11_BIND_RENDER_TARGET,
CPUAccessFlags = 0,
MiscFlags = 0
};
hr = createTex(_device, ref outTexDesc, IntPtr.Zero, out _vpOutputNv12Tex);
if (hr != 0 || _vpOutputNv12Tex == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateTexture2D(VP NV12 output {dstW}x{dstH}) failed hr=0x{hr:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
var ovDesc = new D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
{
ViewDimension = 1, MipSlice = 0
};
var createOV = Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorOutputViewDel>(GetVTableEntry(_videoDevice, 9));
hr = createOV(_videoDevice, _vpOutputNv12Tex, _vpEnum, ref ovDesc, out _vpOutputView);
if (hr != 0 || _vpOutputView == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateVideoProcessorOutputView(NV12) failed hr=0x{hr:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// Staging NV12 tex (CPU read) sized dstW x dstH.
var stagingNv12Desc = new D3D11_TEXTURE2D_DESC
{
Width = (uint)dstW, Height = (uint)dstH,
MipLevels = 1, ArraySize = 1,
Format = DXGI_FORMAT_NV12,
SampleCount = 1, SampleQuality = 0,
Usage = D3D11_USAGE_STAGING,
BindFlags = 0,
CPUAccessFlags = D3D11_CPU_ACCESS_READ,
MiscFlags = 0
};
hr = createTex(_device, ref stagingNv12Desc, IntPtr.Zero, out _vpStagingNv12Tex);
if (hr != 0 || _vpStagingNv12Tex == IntPtr.Zero)
{
HostLog.Warn($"[DXGI] CreateTexture2D(NV12 staging {dstW}x{dstH}) failed hr=0x{hr:X8}; using CPU fallback");
DisableVideoProcessor();
return false;
}
// Color space config (D3D11_VIDEO_PROCESSOR_COLOR_SPACE bitfields):
// the input color space tells the VP how to interpret the source pixels,
// the output color space how to generate the YUV plane bytes
// (BT.709 matrix, nominal range 16-235).
uint contentColorSpace = 0x20;
uint outputColorSpace = 0x14;
// Only the even srcW x srcH region is read, so the odd edge column or row, when present, is
// excluded just as on the CPU path.
var sourceRect = new RECT { Left = 0, Top = 0, Right = srcW, Bottom = srcH };
var dstTargetRect = new RECT { Left = 0, Top = 0, Right = dstW, Bottom = dstH };
// Wire up VP context state: source/dest rects and color spaces.
// Stream 0 is the only stream we ever push.
var setStreamFrameFormat = Marshal.GetDelegateForFunctionPointer<VpSetStreamFrameFormatDel>(GetVTableEntry(_videoContext, 27));
var setStreamAutoProcessingMode = Marshal.GetDelegateForFunctionPointer<VpSetStreamAutoProcessingModeDel>(GetVTableEntry(_videoContext, 37));
var setStreamColorSpace = Marshal.GetDelegateForFunctionPointer<VpSetStreamColorSpaceDel>(GetVTableEntry(_videoContext, 28));
var setOutputColorSpace = Marshal.GetDelegateForFunctionPointer<VpSetOutputColorSpaceDel>(GetVTableEntry(_videoContext, 15));
var setStreamSourceRect = Marshal.GetDelegateForFunctionPointer<VpSetStreamSourceRectDel>(GetVTableEntry(_videoContext, 30));
var setStreamDestRect = Marshal.GetDelegateForFunctionPointer<VpSetStreamDestRectDel>(GetVTableEntry(_videoContext, 31));
var setOutputTargetRect = Marshal.GetDelegateForFunctionPointer<VpSetOutputTargetRectDel>(GetVTableEntry(_videoContext, 13));
// Disable VP autoprocessing (no frame blending/denoise — we want
// a plain BGRA->NV12 conversion, the same as the CPU path).
setStreamFrameFormat(_videoContext, _vp, 0, 0); // progressive
setStreamAutoProcessingMode(_videoContext, _vp, 0, 0);
setStreamColorSpace(_videoContext, _vp, 0, ref contentColorSpace);
setOutputColorSpace(_videoContext, _vp, ref outputColorSpace);
setStreamSourceRect(_videoContext, _vp, 0, 1, ref sourceRect);
setStreamDestRect(_videoContext, _vp, 0, 1, ref dstTargetRect);
setOutputTargetRect(_videoContext, _vp, 1, ref dstTargetRect);
// The cache keys are written only after every step succeeded, so a partial build can never match
// the reuse check above.
_vpSrcFormat = srcDesc.Format;
_vpTexSrcW = srcDesc.Width;
_vpTexSrcH = srcDesc.Height;
_vpSrcW = srcW; _vpSrcH = srcH;
_vpDstW = dstW; _vpDstH = dstH;
HostLog.Info($"[DXGI] D3D11 GPU VideoProcessor initialized: {srcW}x{srcH} (fmt={srcDesc.Format}) -> {dstW}x{dstH} NV12 (BT.709 16-235)");
return true;
}
catch (Exception ex)
{
HostLog.Warn($"[DXGI] EnsureVideoProcessor exception hr=0x{ex.HResult:X8}: {ex.GetType().Name}: {ex.Message}; using CPU fallback");
DisableVideoProcessor();
return false;
}
}
/// <summary>
/// Disables the GPU VP path until the next successful initialization.
/// Called after any VP-init or VPBlt failure so we don't repeatedly
/// retry-spin the device.
/// </summary>
private void DisableVideoProcessor()
{
// The GPU path stays off for every later frame until TryInitialize succeeds again, even if the
// failure was transient.
_vpDisabled = true;
UsingGpuVideoProcessor = false;
ReleaseVideoProcessorPipeline();
if (_videoContext != IntPtr.Zero) { Marshal.Release(_videoContext); _videoContext = IntPtr.Zero; }
if (_videoDevice != IntPtr.Zero) { Marshal.Release(_videoDevice); _videoDevice = IntPtr.Zero; }
}
private void ReleaseVideoProcessorPipeline()
{
// Views are released before the textures they reference, and the processor before its enumerator.
if (_vpStagingNv12Tex != IntPtr.Zero) { Marshal.Release(_vpStagingNv12Tex); _vpStagingNv12Tex = IntPtr.Zero; }
if (_vpOutputView != IntPtr.Zero) { Marshal.Release(_vpOutputView); _vpOutputView = IntPtr.Zero; }
if (_vpOutputNv12Tex != IntPtr.Zero) { Marshal.Release(_vpOutputNv12Tex); _vpOutputNv12Tex = IntPtr.Zero; }
if (_vpInputView != IntPtr.Zero) { Marshal.Release(_vpInputView); _vpInputView = IntPtr.Zero; }
if (_vpInputTex != IntPtr.Zero) { Marshal.Release(_vpInputTex); _vpInputTex = IntPtr.Zero; }
if (_vp != IntPtr.Zero) { Marshal.Release(_vp); _vp = IntPtr.Zero; }
if (_vpEnum != IntPtr.Zero) { Marshal.Release(_vpEnum); _vpEnum = IntPtr.Zero; }
_vpSrcFormat = 0;
_vpTexSrcW = 0; _vpTexSrcH = 0;
_vpSrcW = 0; _vpSrcH = 0;
_vpDstW = 0; _vpDstH = 0;
}
private void EnsureStagingTexture(D3D11_TEXTURE2D_DESC src)
{
// The staging texture is keyed on full source width, height and format, not on the even-rounded
// size, because CopyResource needs identical dimensions and format.
if (_stagingTex != IntPtr.Zero && _stagingSrcWidth == (int)src.Width && _stagingSrcHeight == (int)src.Height && _stagingSrcFormat == src.Format)
{
return;
}
if (_stagingTex != IntPtr.Zero)
{
Marshal.Release(_stagingTex);
_stagingTex = IntPtr.Zero;
}
// Copying src keeps its size, format, mips and samples, which CopyResource requires. Only the
// usage and access fields are changed to make the texture CPU-readable.
var stagingDesc = src;
stagingDesc.Usage = D3D11_USAGE_STAGING;
stagingDesc.BindFlags = 0;
stagingDesc.CPUAccessFlags = D3D11_CPU_ACCESS_READ;
stagingDesc.MiscFlags = 0;
var create = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDel>(GetVTableEntry(_device, 5));
create(_device, ref stagingDesc, IntPtr.Zero, out _stagingTex);
_stagingSrcWidth = (int)src.Width;
_stagingSrcHeight = (int)src.Height;
_stagingSrcFormat = src.Format;
}
// BT.709 narrow-range YUV into NV12 (Y plane + interleaved UV plane). Row pitch may
// exceed width*4; scalar conversion only (no external libs). Chroma is a 2x2 average.
//
// Parallelism: the row range is split into horizontal bands run across up to
// ConvertMaxBands threads. Each band writes to a disjoint slice of the NV12 output,
// so the only synchronisation is the final Parallel.For join. Below 64 row pairs
// (under 128 rows total) we stay single-threaded.
/// <summary>
/// When <paramref name="isRgba"/> is true each source pixel is R,G,B,A
/// (formats 28/29); otherwise B,G,R,A. The R/B byte offsets are computed once
/// so the inner loop avoids a per-pixel branch.
/// </summary>
private static unsafe void ConvertPitchedBgraToNv12(byte* bgra, int pitch, int w, int h, byte[] nv12, bool isRgba = false)
{
int uvStart = w * h;
int rOff = isRgba ? 0 : 2;
int bOff = isRgba ? 2 : 0;
int rowPairs = h / 2;
// With fewer than 64 row pairs (under 128 rows) the conversion stays single-threaded. Otherwise it
// uses one band per processor, capped at ConvertMaxBands.
int bands = rowPairs >= 64 ? Math.Clamp(Environment.ProcessorCount, 1, ConvertMaxBands) : 1;
fixed (byte* nv12Ptr = nv12)
{
// Pinned pointers can't survive closure capture into
// Parallel.For, so cast the byte* to nint once and feed
// that into the per-band helper.
nint srcAddr = (nint)bgra;
nint dstAddr = (nint)nv12Ptr;
if (bands <= 1)
{
ConvertBgraBand(srcAddr, dstAddr, pitch, w, uvStart, rOff, bOff, 0, rowPairs);
return;
}
Parallel.For(0, bands, band =>
{
// Every band handles the row pairs in [rowPairs * band / bands,
// rowPairs * (band + 1) / bands). Together the bands cover
// [0, rowPairs) with no gaps and no overlap, so the output is
// byte-for-byte the same as the single-threaded path.
int startPair = band * rowPairs / bands;
int endPair = ((band + 1) * rowPairs) / bands;
ConvertBgraBand(srcAddr, dstAddr, pitch, w, uvStart, rOff, bOff, startPair, endPair);
});
}
}
// Worker: rows [2*startPair, 2*endPair). Y uses every pixel, UV uses
// a 2x2 average so chroma is averaged rather than aliased. One iteration
// handles a 2x2 source quad.
private static unsafe void ConvertBgraBand(nint srcAddr, nint dstAddr, int pitch, int w, int uvStart, int rOff, int bOff, int startPair, int endPair)
{
byte* bgra = (byte*)srcAddr;
byte* dst = (byte*)dstAddr;
byte* uv = dst + uvStart;
for (int rowPair = startPair; rowPair < endPair; rowPair++)
{
int yTop = rowPair * 2;
byte* row0 = bgra + (long)yTop * pitch;
byte* row1 = row0 + pitch;
byte* yOut0 = dst + (long)yTop * w;
byte* yOut1 = yOut0 + w;
// Each UV row is w bytes: w/2 U,V pairs for one row pair. That is why the UV offset is rowPair*w
// and x indexes it directly.
byte* uvOut = uv + (long)rowPair * w;
for (int x = 0; x < w; x += 2)
{
int p0 = x * 4;
int p1 = p0 + 4;
int r00 = row0[p0 + rOff], g00 = row0[p0 + 1], b00 = row0[p0 + bOff];
int r01 = row0[p1 + rOff], g01 = row0[p1 + 1], b01 = row0[p1 + bOff];
int r10 = row1[p0 + rOff], g10 = row1[p0 + 1], b10 = row1[p0 + bOff];
int r11 = row1[p1 + rOff], g11 = row1[p1 + 1], b11 = row1[p1 + bOff];
// Integer BT.709 narrow-range luma: the weights sum to 220. For a white pixel, (220*255+128)>>8 =
// 219, plus 16 gives 235. For black the result is 16. The result always fits in a byte.
int y00 = ((47 * r00 + 157 * g00 + 16 * b00 + 128) >> 8) + 16;
int y01 = ((47 * r01 + 157 * g01 + 16 * b01 + 128) >> 8) + 16;
int y10 = ((47 * r10 + 157 * g10 + 16 * b10 + 128) >> 8) + 16;
int y11 = ((47 * r11 + 157 * g11 + 16 * b11 + 128) >> 8) + 16;
yOut0[x] = (byte)y00;
yOut0[x + 1] = (byte)y01;
yOut1[x] = (byte)y10;
yOut1[x + 1] = (byte)y11;
// The +2 rounds the 4-sample average to the nearest value instead of truncating it.
int rAvg = (r00 + r01 + r10 + r11 + 2) >> 2;
int gAvg = (g00 + g01 + g10 + g11 + 2) >> 2;
int bAvg = (b00 + b01 + b10 + b11 + 2) >> 2;
// Each chroma weight set sums to zero, so any grey (equal channels) yields U = V = 128.
int u = ((-26 * rAvg - 86 * gAvg + 112 * bAvg + 128) >> 8) + 128;
int v = ((112 * rAvg - 102 * gAvg - 10 * bAvg + 128) >> 8) + 128;
// The UV plane interleaves U and V, so x is already the offset.
uvOut[x] = (byte)u;
uvOut[x + 1] = (byte)v;
}
}
}
/// <summary>
/// Reads the function pointer at the given vtable slot of a COM interface pointer.
/// </summary>
private static IntPtr GetVTableEntry(IntPtr comObj, int index)
{
var vtable = Marshal.ReadIntPtr(comObj);
return Marshal.ReadIntPtr(vtable, index * IntPtr.Size);
}
private void ReleaseAll()
{
// The release order is VP objects, video interfaces, staging, duplication, then context and device
// last, because every other object was created from the device.
ReleaseVideoProcessorPipeline();
if (_videoContext != IntPtr.Zero)
{
Marshal.Release(_videoContext);
_videoContext = IntPtr.Zero;
}
if (_videoDevice != IntPtr.Zero)
{
Marshal.Release(_videoDevice);
_videoDevice = IntPtr.Zero;
}
if (_stagingTex != IntPtr.Zero)
{
Marshal.Release(_stagingTex);
_stagingTex = IntPtr.Zero;
}
if (_duplication != IntPtr.Zero)
{
Marshal.Release(_duplication);
_duplication = IntPtr.Zero;
}
if (_context != IntPtr.Zero)
{
Marshal.Release(_context);
_context = IntPtr.Zero;
}
if (_device != IntPtr.Zero)
{
Marshal.Release(_device);
_device = IntPtr.Zero;
}
_stagingSrcWidth = 0;
_stagingSrcHeight = 0;
_stagingSrcFormat = 0;
// Clearing this makes the next successful acquire convert even an unchanged frame, so the cache is
// rebuilt after recovery.
_hasCapturedInitialFrame = false;
LastFrameWasNew = false;
UsingGpuVideoProcessor = false;
// _duplication == IntPtr.Zero now reports IsAvailable == false so the
// caller re-enters the TryInitialize() path on the next tick.
// Intentionally NOT touching _disabled here: that flag is only set when
// the platform classifier says capture is impossible. Every other
// failure must be retried with the current thread desktop ownership.
}
public void Dispose()
{
ReleaseAll();
}
}
