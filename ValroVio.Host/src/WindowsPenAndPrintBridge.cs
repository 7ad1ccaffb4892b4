using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ValroVio.Host;

/// <summary>
/// Viewer pen, remote print and USB tunnel. Pen strokes become real pen input (pressure, tilt,
/// eraser) through a synthetic pointer device (Windows 10 1809+), or mouse input where that is
/// unavailable. Print jobs are written to a temp file and sent to the default printer through
/// the document type's "print" verb. USB tunnel bytes are relayed to the host's USB/IP server on
/// loopback (usbipd, TCP 3240) over one connection per tunnel, its replies going back.
/// </summary>
public sealed class WindowsPenAndPrintBridge
{
    private const uint PT_PEN = 3;
    private const uint POINTER_FEEDBACK_DEFAULT = 1;
    private const uint POINTER_FLAG_INRANGE = 0x2, POINTER_FLAG_INCONTACT = 0x4, POINTER_FLAG_FIRSTBUTTON = 0x10;
    private const uint POINTER_FLAG_PRIMARY = 0x2000, POINTER_FLAG_CONFIDENCE = 0x4000;
    private const uint POINTER_FLAG_DOWN = 0x10000, POINTER_FLAG_UPDATE = 0x20000, POINTER_FLAG_UP = 0x40000;
    private const int POINTER_FIRSTBUTTON_DOWN = 1, POINTER_FIRSTBUTTON_UP = 2;
    private const uint PEN_FLAG_INVERTED = 0x2, PEN_FLAG_ERASER = 0x4;
    private const uint PEN_MASK_PRESSURE = 0x1, PEN_MASK_ROTATION = 0x2, PEN_MASK_TILT_X = 0x4, PEN_MASK_TILT_Y = 0x8;
    private const int UsbIpPort = 3240;

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINTER_INFO
    {
        public uint pointerType; public uint pointerId; public uint frameId; public uint pointerFlags;
        public nint sourceDevice; public nint hwndTarget;
        public POINT ptPixelLocation, ptHimetricLocation, ptPixelLocationRaw, ptHimetricLocationRaw;
        public uint dwTime; public uint historyCount; public int InputData; public uint dwKeyStates;
        public ulong PerformanceCount; public int ButtonChangeType;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct POINTER_PEN_INFO
    {
        public POINTER_INFO pointerInfo; public uint penFlags; public uint penMask;
        public uint pressure; public uint rotation; public int tiltX; public int tiltY;
    }
    /// <summary>POINTER_TYPE_INFO: type, then the touch/pen union (sized by the larger touch info).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 152)]
    private struct POINTER_TYPE_INFO
    {
        [FieldOffset(0)] public uint type;
        /// <summary>
        /// The offset is 8, not 4, because the union holds pointer and 64-bit fields and is 8-byte
        /// aligned.
        /// </summary>
        [FieldOffset(8)] public POINTER_PEN_INFO penInfo;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint CreateSyntheticPointerDevice(uint pointerType, uint maxCount, uint mode);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool InjectSyntheticPointerInput(nint device, [In] POINTER_TYPE_INFO[] info, uint count);

    private readonly object _penLock = new();
    private nint _penDevice;
    private bool _penDeviceFailed;
    private bool _penInContact;
    private readonly ConcurrentDictionary<string, UsbTunnel> _tunnels = new();

    public void InjectPen(string kind, double x, double y, double pressure, double tiltX, double tiltY, double rotation, bool isEraser, WinDisplayInfo display)
    {
        lock (_penLock)
        {
            // The device is created on first use only. A failure is remembered, so later strokes
            // go straight to mouse input without retrying.
            if (_penDevice == 0 && !_penDeviceFailed)
            {
                _penDevice = CreateSyntheticPointerDevice(PT_PEN, 1, POINTER_FEEDBACK_DEFAULT);
                if (_penDevice == 0)
                {
                    _penDeviceFailed = true;
                    HostLog.Warn($"[Pen] CreateSyntheticPointerDevice failed err={Marshal.GetLastWin32Error()}; pen input falls back to mouse");
                }
            }

            if (_penDevice == 0)
            {
                InjectAsMouse(kind, x, y, display);
                return;
            }

            uint flags;
            var change = 0;
            switch (kind)
            {
                case "penDown":
                    flags = POINTER_FLAG_INRANGE | POINTER_FLAG_INCONTACT | POINTER_FLAG_FIRSTBUTTON | POINTER_FLAG_DOWN;
                    change = POINTER_FIRSTBUTTON_DOWN;
                    // This contact state carries into later moves. Any kind other than penDown or
                    // penUp is an update, and it keeps INCONTACT and FIRSTBUTTON only between a
                    // down and an up.
                    _penInContact = true;
                    break;
                case "penUp":
                    flags = POINTER_FLAG_INRANGE | POINTER_FLAG_UP;
                    change = POINTER_FIRSTBUTTON_UP;
                    _penInContact = false;
                    break;
                default:
                    flags = POINTER_FLAG_INRANGE | POINTER_FLAG_UPDATE
                        | (_penInContact ? POINTER_FLAG_INCONTACT | POINTER_FLAG_FIRSTBUTTON : 0);
                    break;
            }

            // 0..1 maps onto the first through the last pixel. With width 1920, x=0.5 gives 960
            // (959.5 rounds to even) and x=1 gives 1919.
            var px = display.OriginX + (int)Math.Round(Math.Clamp(x, 0, 1) * Math.Max(0, display.Width - 1));
            var py = display.OriginY + (int)Math.Round(Math.Clamp(y, 0, 1) * Math.Max(0, display.Height - 1));
            var info = new POINTER_TYPE_INFO
            {
                type = PT_PEN,
                penInfo = new POINTER_PEN_INFO
                {
                    pointerInfo = new POINTER_INFO
                    {
                        pointerType = PT_PEN,
                        pointerFlags = flags | POINTER_FLAG_PRIMARY | POINTER_FLAG_CONFIDENCE,
                        ptPixelLocation = new POINT { X = px, Y = py },
                        ButtonChangeType = change,
                    },
                    penFlags = isEraser ? PEN_FLAG_INVERTED | (_penInContact ? PEN_FLAG_ERASER : 0) : 0,
                    penMask = PEN_MASK_PRESSURE | PEN_MASK_ROTATION | PEN_MASK_TILT_X | PEN_MASK_TILT_Y,
                    // Windows pen pressure runs 0..1024, rotation 0..359 degrees, tilt -90..90.
                    pressure = kind == "penUp" ? 0u : (uint)Math.Round(Math.Clamp(pressure, 0, 1) * 1024),
                    rotation = (uint)(((int)Math.Round(rotation) % 360 + 360) % 360),
                    tiltX = (int)Math.Round(Math.Clamp(tiltX, -90, 90)),
                    tiltY = (int)Math.Round(Math.Clamp(tiltY, -90, 90)),
                },
            };
            // A failed injection is only logged. _penInContact has already changed, so the next
            // update follows the new state.
            if (!InjectSyntheticPointerInput(_penDevice, [info], 1))
                HostLog.Warn($"[Pen] InjectSyntheticPointerInput({kind}) failed err={Marshal.GetLastWin32Error()}");
        }
    }

    private static void InjectAsMouse(string kind, double x, double y, WinDisplayInfo display)
    {
        Win32Native.MoveMouseNormalized(x, y, display);
        if (kind == "penDown") Win32Native.MouseButton(0, true);
        else if (kind == "penUp") Win32Native.MouseButton(0, false);
    }

    /// <summary>printJob payload: jobID, documentName, mimeType, data (Base64), copies.</summary>
    public static JsonObject HandlePrintJob(JsonObject job)
    {
        // A missing jobID gets a new GUID, which is echoed back so the viewer can match the
        // result.
        var jobId = job["jobID"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        var result = new JsonObject { ["jobID"] = jobId };
        try
        {
            var data = Convert.FromBase64String(job["data"]?.GetValue<string>() ?? string.Empty);
            if (data.Length == 0) return Fail(result, "打印文档为空");
            // GetFileName drops any directory part, so the file lands in the job folder. An empty
            // name becomes just ".txt" or ".pdf".
            var name = Path.GetFileName(job["documentName"]?.GetValue<string>() ?? string.Empty);
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (string.IsNullOrWhiteSpace(Path.GetExtension(name)))
                name += job["mimeType"]?.GetValue<string>() == "application/pdf" ? ".pdf" : ".txt";
            // A copies value that is not a number throws and is reported through the generic catch
            // below.
            var copies = Math.Clamp(job["copies"]?.GetValue<int>() ?? 1, 1, 99);

            // Slashes in jobId are replaced so the id stays a single folder level.
            var dir = Path.Combine(Path.GetTempPath(), "ValroVio", "print", jobId.Replace('/', '_').Replace('\\', '_'));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, name);
            File.WriteAllBytes(file, data);

            // One shell "print" per copy. Each started process is disposed at once and not waited
            // on, so the file stays on disk for the handler.
            for (var i = 0; i < copies; i++)
            {
                using var p = Process.Start(new ProcessStartInfo(file)
                {
                    UseShellExecute = true,
                    Verb = "print",
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            HostLog.Info($"[Print] Job {jobId} \"{name}\" ({data.Length} bytes) x{copies} sent to the default printer");
            result["success"] = true;
            result["message"] = copies > 1 ? $"已发送到远端默认打印机（{copies} 份）" : "已发送到远端默认打印机";
            return result;
        }
        catch (FormatException)
        {
            return Fail(result, "打印数据格式无效");
        }
        catch (Win32Exception ex)
        {
            HostLog.Warn($"[Print] Job {jobId} failed: {ex.Message}");
            return Fail(result, "远端没有可打印此类文档的程序");
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[Print] Job {jobId} failed: {ex.GetType().Name}: {ex.Message}");
            return Fail(result, "远端打印失败：" + ex.Message);
        }
    }

    private static JsonObject Fail(JsonObject result, string message)
    {
        result["success"] = false;
        result["message"] = message;
        return result;
    }

    /// <summary>Writes the viewer's bytes into the tunnel's USB/IP connection; the server's replies go to reply.</summary>
    public async Task ForwardUsbTunnelAsync(string tunnelId, byte[] data, Func<byte[], Task> reply)
    {
        if (data.Length == 0) return;
        // The tunnel keeps the reply callback from its first write; later calls reuse it. Removal
        // matches both id and instance, so a closed tunnel never removes a newer tunnel with the
        // same id.
        var tunnel = _tunnels.GetOrAdd(tunnelId, id => new UsbTunnel(id, reply, t => _tunnels.TryRemove(new KeyValuePair<string, UsbTunnel>(t.Id, t))));
        try
        {
            await tunnel.WriteAsync(data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            HostLog.Warn($"[USB] Tunnel {tunnelId}: no USB/IP server on 127.0.0.1:{UsbIpPort} ({ex.GetType().Name}: {ex.Message})");
            // Closing also removes the tunnel from _tunnels, so the next data for this id opens a
            // new connection.
            tunnel.Close();
        }
    }

    private sealed class UsbTunnel
    {
        private readonly TcpClient _tcp = new();
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly Func<byte[], Task> _reply;
        private readonly Action<UsbTunnel> _onClosed;
        private Task? _connect;
        private int _closed;

        public UsbTunnel(string id, Func<byte[], Task> reply, Action<UsbTunnel> onClosed)
        {
            Id = id;
            _reply = reply;
            _onClosed = onClosed;
        }

        public string Id { get; }

        public async Task WriteAsync(byte[] data)
        {
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The connection opens on the first write, under the write lock, so concurrent
                // writes wait for it and keep their order. The read loop starts only after the
                // connect succeeds.
                if (_connect is null)
                {
                    _connect = _tcp.ConnectAsync(IPAddress.Loopback, UsbIpPort);
                    await _connect.ConfigureAwait(false);
                    _ = Task.Run(ReadLoopAsync);
                }
                await _tcp.GetStream().WriteAsync(data).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }

        private async Task ReadLoopAsync()
        {
            // The buffer is reused for every read, so each chunk is copied before it is handed to
            // _reply.
            var buffer = new byte[64 * 1024];
            try
            {
                var stream = _tcp.GetStream();
                int n;
                // A read of 0 bytes means the server closed the connection, and the loop falls
                // through to Close.
                while ((n = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                    await _reply(buffer.AsSpan(0, n).ToArray()).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
            Close();
        }

        public void Close()
        {
            // Close can be reached from both the read loop and a failed write. Only the first call
            // disposes the socket and removes the tunnel.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            _tcp.Dispose();
            _onClosed(this);
        }
    }
}
